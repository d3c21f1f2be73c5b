using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
	public static partial class AQPresStyleCatalog
	{
		/// <summary>
		/// The palette's own colours, shared by all four variants: ghost furniture in the project's
		/// colours, entourage in the accent colour, a floor tint, light site and roof fills, and the
		/// topo cut fill. Each entry sets only these values, so it layers onto an earlier entry for
		/// the same category instead of replacing it; a colour the palette leaves out stays unset.
		/// </summary>
		private static List<AQPresCategoryOverride> PaletteOverrides(AQPresPalette p)
		{
			// Nội thất "ghost": fill nhạt theo màu đồ án, nét mảnh.
			string furnLine = p.FurnLine ?? p.Thin;
			return new List<AQPresCategoryOverride>
			{
				Proj(BuiltInCategory.OST_Furniture, 1, furnLine, surfaceFill: p.FurnFill),
				Proj(BuiltInCategory.OST_FurnitureSystems, 1, furnLine, surfaceFill: p.FurnFill),
				Proj(BuiltInCategory.OST_Casework, 1, furnLine, surfaceFill: p.FurnFill),
				Proj(BuiltInCategory.OST_SpecialityEquipment, 1, furnLine, surfaceFill: p.FurnFill),
				// Người, xe: màu nhấn.
				Proj(BuiltInCategory.OST_Entourage, 1, p.AccentColor ?? p.Mid, surfaceFill: p.AccentColor),
				new AQPresCategoryOverride { Category = BuiltInCategory.OST_Floors, SurfaceFillColor = Hex(p.FloorTint) },
				// Cảnh quan + mái: fill nhạt; topo: fill cắt.
				new AQPresCategoryOverride { Category = BuiltInCategory.OST_Site, SurfaceFillColor = Hex(p.SiteFill) },
				new AQPresCategoryOverride { Category = BuiltInCategory.OST_Topography, SurfaceFillColor = Hex(p.SiteFill), CutFillColor = Hex(p.TopoCutFill) },
				new AQPresCategoryOverride { Category = BuiltInCategory.OST_Toposolid, SurfaceFillColor = Hex(p.SiteFill), CutFillColor = Hex(p.TopoCutFill) },
				new AQPresCategoryOverride { Category = BuiltInCategory.OST_Roofs, SurfaceFillColor = Hex(p.RoofFill) }
			};
		}
	}
}
