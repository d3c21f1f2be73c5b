/*
 * Builds the fixed catalog of presentation styles. BuiltIn lists fourteen palettes of hex color
 * strings and flags, and passes each one through Build, which turns it into four view variants
 * keyed by view kind: floor plan, elevation, section and 3D. Each variant holds per-category line,
 * fill and halftone overrides made through the small Cut, Proj and Sub helpers, along with
 * categories to hide, annotation categories to keep, and keyword filters for glazing, planting,
 * floor finishes, water, roads and similar elements. Build then appends the overrides returned by
 * PaletteOverrides and the subcategory and dimension overrides defined at the end. Colors stay as
 * strings until Hex converts them, so a null palette entry becomes a null color on the override.
 */
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace FenbeVel
{
	/// <summary>
	/// Bộ style presentation dựng sẵn từ các palette báo cáo kiến trúc. Mỗi style gồm
	/// 4 variant (Mặt bằng / Mặt đứng / Mặt cắt / 3D) với poche cắt đậm, nội thất ghost theo màu
	/// đồ án, cảnh quan + mái fill nhạt.
	/// </summary>
	public static partial class AQPresStyleCatalog
	{
		/// <summary>
		/// Mechanical, plumbing and electrical categories hidden in every variant. Build copies
		/// this array into a fresh list for each variant rather than adding to the array itself.
		/// </summary>
		private static readonly BuiltInCategory[] MepCategories =
		{
			BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
			BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PlumbingFixtures,
			BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctTerminal,
			BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_MechanicalEquipment,
			BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_ElectricalFixtures,
			BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_Conduit,
			BuiltInCategory.OST_CableTray, BuiltInCategory.OST_DataDevices, BuiltInCategory.OST_FireAlarmDevices
		};

		/// <summary>
		/// Structural, generic-model and topography categories added to the hidden lists of the
		/// floor plan, elevation and section variants but not of the 3D variant.
		/// </summary>
		private static readonly BuiltInCategory[] StructuralHiddenCategories =
		{
			BuiltInCategory.OST_StructuralColumns,
			BuiltInCategory.OST_StructuralFraming,
			BuiltInCategory.OST_StructuralStiffener,
			BuiltInCategory.OST_GenericModel,
			BuiltInCategory.OST_Topography
		};

		/// <summary>
		/// Returns a new list of fourteen styles on each call. Each style is built from newly
		/// created objects by Build, so changing one returned style does not affect the result of
		/// another call.
		/// </summary>
		public static List<AQPresStyle> BuiltIn()
		{
			// Palettes leave out fields they don't need. Build falls back for some null colors,
			// such as ColumnFill to PocheFill and PlantFill or GlazingFill to fixed colors in
			// certain filters, and leaves the override color null for the rest. Only RD Dramatic
			// Black, RD Blueprint, Ink Minimal and Carmine Editorial set any of PocheWeight,
			// KeepDimensions or SectionBeyondHalftone; the others use the AQPresPalette defaults
			// for these.
			return new List<AQPresStyle>
			{
				// Xanh — navy/xanh dương
				Build(new AQPresPalette
				{
					Name = "RD Hydro", Description = "Xanh navy-slate: nội thất fill xanh, người navy đậm, nét xanh toàn bộ",
					Ink = "3D5580", Mid = "7288B4", Thin = "A3B2CE",
					PocheLine = "3D5580", PocheFill = "DFE6F0", ColumnFill = "3D5580",
					FurnFill = "92A6C9", FurnLine = "5D74A3", AccentColor = "3D5580",
					RoomFill = "F5F8FC", FloorTint = "EEF2F8",
					GlazingLine = "7288B4", GlazingFill = "C3D3E8", PlantLine = "7288B4",
					SiteFill = "C9D3D0", TopoCutFill = "3D5580", FacadeFill = "F2F5FA", RoofFill = "DCE4EF"
				}),
				// Đỏ — terracotta/rust; nội thất trắng viền rust
				Build(new AQPresPalette
				{
					Name = "RD Picante", Description = "Đất nung rust: nội thất trắng viền rust, cột đậm, sàn hồng đất",
					Ink = "A34E31", Mid = "C0714F", Thin = "DBA98F",
					PocheLine = "A34E31", PocheFill = "F0D9CE", ColumnFill = "8E3B20",
					FurnFill = "FFFFFF", FurnLine = "B95F3D", AccentColor = "A34E31",
					RoomFill = "F8ECE5", FloorTint = "F4E3DA",
					GlazingLine = "D9A78E", GlazingFill = "F5E1D8", PlantLine = "C0714F",
					SiteFill = "EFDFD7", TopoCutFill = "A34E31", FacadeFill = "F6E7DF", RoofFill = "E8C9BA"
				}),
				// Lục — sage; nội thất sage, cây xanh
				Build(new AQPresPalette
				{
					Name = "RD El Bosque", Description = "Sage rừng: nội thất fill sage, tường trắng nét xám-lục, cây xanh nhấn",
					Ink = "4E5D50", Mid = "7FA083", Thin = "A9C3AC",
					PocheLine = "4E5D50", PocheFill = "FFFFFF", ColumnFill = "3F4A42",
					FurnFill = "AFC8B0", FurnLine = "7FA083", AccentColor = "5F7D63",
					RoomFill = "F6F8F5", FloorTint = "F0F2EE",
					GlazingLine = "A9C3AC", GlazingFill = "DDE7DE", PlantLine = "7FA083",
					SiteFill = "E3EAE2", TopoCutFill = "3F4A42", FacadeFill = "F7F9F6", RoofFill = "D8E3D8"
				}),
				// Tím — pastel tím lila + đào
				Build(new AQPresPalette
				{
					Name = "RD Pastel", Description = "Lilac + đào pastel: dịu, thân thiện, nội thất đào nhạt",
					Ink = "8B8FA8", Mid = "A5A8CC", Thin = "C9CBE3",
					PocheLine = "8B8FA8", PocheFill = "DCDDF0", ColumnFill = "8B8FA8",
					FurnFill = "FAD6C4", FurnLine = "D89E80", AccentColor = "9884E4",
					RoomFill = "F4F4FB", FloorTint = "EDEDF9",
					GlazingLine = "A5A8CC", GlazingFill = "D9DAF0", PlantLine = "A8C8A9", PlantFill = "C9DEC9",
					SiteFill = "E8EDE8", TopoCutFill = "8B8FA8", FacadeFill = "F1F1FA", RoofFill = "E3E4F4"
				}),
				// Vàng — concrete + thép tương phản vàng/đen
				Build(new AQPresPalette
				{
					Name = "RD Industrial", Description = "Bê tông + thép, tương phản vàng đen — thô mộc công nghiệp",
					Ink = "222222", Mid = "5A5A5A", Thin = "8E8E8E",
					PocheLine = "222222", PocheFill = "D8D8D8", ColumnFill = "F2C94C",
					FurnFill = "C9C9C9", FurnLine = "5A5A5A", AccentColor = "F2C94C",
					RoomFill = "F5F5F5", FloorTint = "EAEAEA",
					GlazingLine = "5A7B9A", GlazingFill = "C8D5E3", PlantLine = "7A8C7D",
					SiteFill = "DEDEDE", TopoCutFill = "222222", FacadeFill = "E6E6E6", RoofFill = "8E8E8E"
				}),
				// Giáng sinh — đỏ + lục sẫm
				Build(new AQPresPalette
				{
					Name = "RD Christmas", Description = "Đỏ + lục Giáng sinh: tường hồng đỏ nhạt, nội thất lục nhạt",
					Ink = "9B1B30", Mid = "2F6B4F", Thin = "C48A93",
					PocheLine = "9B1B30", PocheFill = "F3D9DD", ColumnFill = "9B1B30",
					FurnFill = "D9E8DF", FurnLine = "2F6B4F", AccentColor = "9B1B30",
					RoomFill = "FBF3F4", FloorTint = "F6E9EB",
					GlazingLine = "7FA8B5", GlazingFill = "D5E4E8", PlantLine = "2F6B4F", PlantFill = "B9D4C4",
					SiteFill = "E6EFE9", TopoCutFill = "2F6B4F", FacadeFill = "FDF7F7", RoofFill = "E4B6BE"
				}),
				// Hồng xanh — hồng rose + lục vườn hoa
				Build(new AQPresPalette
				{
					Name = "RD Floral", Description = "Hồng + lục vườn hoa: nữ tính, cây fill lục nhạt",
					Ink = "B36A8C", Mid = "CB9DB2", Thin = "E0C4D1",
					PocheLine = "B36A8C", PocheFill = "F5DEE8", ColumnFill = "9C4F73",
					FurnFill = "F9EDF2", FurnLine = "CB9DB2", AccentColor = "B36A8C",
					RoomFill = "FBF4F7", FloorTint = "F7EAF0",
					GlazingLine = "A9C3AC", GlazingFill = "DDE7DE", PlantLine = "7FA083", PlantFill = "BCD6BE",
					SiteFill = "EAF0EA", TopoCutFill = "7FA083", FacadeFill = "FBF2F6", RoofFill = "ECCBDA"
				}),
				// Hồng — monochrome pink
				Build(new AQPresPalette
				{
					Name = "RD Pink", Description = "Hồng đơn sắc: toàn bộ nét và fill trong dải hồng",
					Ink = "C2597E", Mid = "D98BA6", Thin = "ECC0CF",
					PocheLine = "C2597E", PocheFill = "F7DCE5", ColumnFill = "A83E63",
					FurnFill = "FCEFF3", FurnLine = "D98BA6", AccentColor = "C2597E",
					RoomFill = "FDF5F8", FloorTint = "F9E8EE",
					GlazingLine = "ECC0CF", GlazingFill = "F8E4EA", PlantLine = "D98BA6",
					SiteFill = "F4E3E9", TopoCutFill = "C2597E", FacadeFill = "FCF1F5", RoofFill = "F2CFDC"
				}),
				// Thang xám — monochrome; poche đậm, nội thất xám nhạt
				Build(new AQPresPalette
				{
					Name = "RD Grayscale", Description = "Thang xám chuyên nghiệp: poche đậm, nội thất xám nhạt",
					Ink = "2E2E2E", Mid = "6B6B6B", Thin = "A6A6A6",
					PocheLine = "2E2E2E", PocheFill = "3F3F3F", ColumnFill = "1F1F1F",
					FurnFill = "DCDCDC", FurnLine = "6B6B6B", AccentColor = "2E2E2E",
					RoomFill = "F4F4F4", FloorTint = "EDEDED",
					GlazingLine = "A6A6A6", GlazingFill = "E2E2E2", PlantLine = "A6A6A6",
					PlantHalftone = true, SiteFill = "E7E7E7", TopoCutFill = "2E2E2E",
					FacadeFill = "FFFFFF", RoofFill = "D4D4D4"
				}),
				// Đen — kịch tính; cắt đen đặc, nền trắng
				Build(new AQPresPalette
				{
					Name = "RD Dramatic Black", Description = "Kịch tính: mái + topo cắt đen đặc, còn lại trắng nét mảnh",
					Ink = "000000", Mid = "2E2E2E", Thin = "8C8C8C",
					PocheLine = "000000", PocheFill = "000000", PocheWeight = 6,
					ColumnFill = "000000", FurnFill = "FFFFFF", FurnLine = "2E2E2E", AccentColor = "000000",
					GlazingLine = "8C8C8C", PlantLine = "5A5A5A", TopoCutFill = "000000",
					FacadeFill = "FFFFFF", RoofFill = "1A1A1A", SectionBeyondHalftone = true
				}),
				// Boho — hồng đất + lục rêu đậm
				Build(new AQPresPalette
				{
					Name = "RD Boho", Description = "Hồng đất + lục rêu đậm ở topo — chữ ký Boho",
					Ink = "5E4B43", Mid = "C69C8F", Thin = "DEC5BC",
					PocheLine = "5E4B43", PocheFill = "E8CFC7", ColumnFill = "1E5C40",
					FurnFill = "F3E4DE", FurnLine = "C69C8F", AccentColor = "1E5C40",
					RoomFill = "FAF3F0", FloorTint = "F5EAE5",
					GlazingLine = "9DBBAE", GlazingFill = "D8E6DF", PlantLine = "3E7258",
					SiteFill = "E9DED8", TopoCutFill = "1E5C40", FacadeFill = "F1DFD8", RoofFill = "D9BCB2"
				}),
				// Cyanotype — xanh blueprint toàn phần
				Build(new AQPresPalette
				{
					Name = "RD Blueprint", Description = "Cyanotype: toàn bộ nét xanh đậm, poche xanh navy",
					Ink = "1F4E79", Mid = "35688F", Thin = "5B84A8",
					PocheLine = "1F4E79", PocheFill = "1F4E79", ColumnFill = "143A5C",
					FurnFill = "DFEAF4", FurnLine = "35688F", AccentColor = "1F4E79",
					RoomFill = "E9F1F8", FloorTint = "F0F5FA",
					GlazingLine = "5B84A8", GlazingFill = "C7DAEA", PlantLine = "5B84A8",
					SiteFill = "E1EBF3", TopoCutFill = "1F4E79", FacadeFill = "F4F8FC", RoofFill = "BFD4E6",
					SectionBeyondHalftone = true
				}),
				// Ink — đen trắng editorial, poche đen đặc (không màu)
				Build(new AQPresPalette
				{
					Name = "Ink Minimal", Description = "Trắng đen El Croquis: poche đen đặc, nét mảnh, không màu",
					Ink = "000000", Mid = "3C3C3C", Thin = "9A9A9A",
					PocheLine = "000000", PocheFill = "000000", PocheWeight = 5,
					GlazingLine = "9A9A9A", PlantLine = "B4B4B4", PlantHalftone = true,
					KeepDimensions = false, SectionBeyondHalftone = true
				}),
				// Carmine — poche đỏ đặc, rooms hồng nhạt
				Build(new AQPresPalette
				{
					Name = "Carmine Editorial", Description = "Poche đỏ Cornell + rooms hồng nhạt — red-section editorial",
					Ink = "1A1A1A", Mid = "3C3C3C", Thin = "9A9A9A",
					PocheLine = "8E0F12", PocheFill = "B61316", PocheWeight = 5,
					ColumnFill = "8E0F12", AccentColor = "B61316", RoomFill = "F5D8D4",
					GlazingLine = "9A9A9A", PlantLine = "C08A86", PlantFill = "EFD9D6",
					TopoCutFill = "8E0F12", KeepDimensions = false, SectionBeyondHalftone = true
				})
			};
		}

		// ------- builder: 1 palette → 4 variant -------

		private static Color Hex(string hex)
		{
			// A null or empty string means no color, and that null is carried into the override
			// fields unchanged. This is what lets Build write Hex(a) ?? Hex(b) to pick a fallback
			// color.
			if (string.IsNullOrEmpty(hex)) return null;
			// Reads the first six characters as three two-digit hex pairs for red, green and blue,
			// so "FF0080" gives 255, 0 and 128. A string shorter than six characters makes
			// Substring throw, a non-hex pair makes byte.Parse throw, and any characters after the
			// sixth are ignored.
			return new Color(
				byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber),
				byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber),
				byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber));
		}

		/// <summary>
		/// Builds a cut-style override with cut line weight, color and fill for one category, plus
		/// a projection line. The projection line defaults to weight 1 with no color when
		/// projWeight and projLine are omitted.
		/// </summary>
		private static AQPresCategoryOverride Cut(BuiltInCategory cat, int weight,
			string line, string fill, int? projWeight = 1, string projLine = null)
		{
			// Surface fill, halftone and transparency are left at their AQPresCategoryOverride
			// defaults. Build patches the surface fill of the 3D walls entry afterwards.
			return new AQPresCategoryOverride {
				Category = cat, CutLineWeight = weight, CutLineColor = Hex(line),
				CutFillColor = Hex(fill), ProjLineWeight = projWeight, ProjLineColor = Hex(projLine)
			};
		}

		/// <summary>
		/// Builds a projection-only override with optional halftone, surface fill and detail level,
		/// leaving every cut field unset. No call in this file passes surfaceFill or detail, so
		/// only weight, color and halftone vary here.
		/// </summary>
		private static AQPresCategoryOverride Proj(BuiltInCategory cat, int weight,
			string line, bool halftone = false, string surfaceFill = null,
			ViewDetailLevel? detail = null)
		{
			return new AQPresCategoryOverride {
				Category = cat, ProjLineWeight = weight, ProjLineColor = Hex(line),
				Halftone = halftone, SurfaceFillColor = Hex(surfaceFill),
				DetailLevel = detail
			};
		}

		/// <summary>
		/// Builds an override for one subcategory, identified by its name string alongside the
		/// BuiltInCategory. It carries only projection line weight, color, an optional line pattern
		/// name and halftone.
		/// </summary>
		private static AQPresCategoryOverride Sub(BuiltInCategory cat, string subName,
			int weight, string line, string pattern = null, bool halftone = false)
		{
			return new AQPresCategoryOverride {
				Category = cat, SubCategoryName = subName,
				ProjLineWeight = weight, ProjLineColor = Hex(line),
				ProjLinePattern = pattern, Halftone = halftone
			};
		}

		/// <summary>
		/// Turns one palette into a style with four variants. The filter definitions and the
		/// keepAnnotations list are created once, and the same instances are placed into several
		/// variants, so changing one of them after Build returns changes every variant that holds
		/// it. Palette strings go through Hex at each use, so each override gets its own Color.
		/// </summary>
		private static AQPresStyle Build(AQPresPalette p)
		{
		// Used in all four variants, so this is one of the filter instances they share.
		var glazing = new AQPresFilterDef {
			Name = "Glazing",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Windows, BuiltInCategory.OST_CurtainWallPanels },
			ContainsKeywords = new List<string> { "Glass", "Kính", "Glaz", "Storefront", "Vách kính", "Mái kính", "Skylight", "Kính cường lực" },
			Override = new AQPresCategoryOverride {
				ProjLineWeight = 1, ProjLineColor = Hex(p.GlazingLine), SurfaceFillColor = Hex(p.GlazingFill),
				// Fill kính mờ nhẹ (bỏ qua nếu palette không định nghĩa màu fill)
				SurfaceTransparency = p.GlazingFill != null ? 30 : null
			}
		};
		// Planting and site categories. A null PlantFill gives no surface fill here, unlike
		// landscapeFloor, which falls back to a fixed color. Among the built-in palettes, only RD
		// Grayscale and Ink Minimal set PlantHalftone.
		var planting = new AQPresFilterDef {
			Name = "Planting",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Planting, BuiltInCategory.OST_Site, BuiltInCategory.OST_Topography, BuiltInCategory.OST_Toposolid },
			ContainsKeywords = new List<string> { "Plant", "Green", "Grass", "Vườn", "Cỏ", "Trồng cây", "Flora", "Vegetation", "Cây", "Bụi cỏ", "Thảm cỏ", "Shrub", "Tree", "Lục" },
			Override = new AQPresCategoryOverride {
				ProjLineWeight = 1, ProjLineColor = Hex(p.PlantLine), SurfaceFillColor = Hex(p.PlantFill), Halftone = p.PlantHalftone
			}
		};
		// First of the floor-finish filters, which are limited to OST_Floors and use fills that no
		// palette changes. Its keywords Water, Pool, Nước, Bể bơi and Hồ bơi also appear in the
		// water filter, which covers floors too, so one floor can match both.
		var wetFloor = new AQPresFilterDef {
			Name = "WetFloor",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Floors },
			// khu ướt + bể bơi + ban công/lô gia
			ContainsKeywords = new List<string> {
				"Toilet", "Bath", "WC", "Tắm", "Vệ sinh", "Pool", "Bể bơi", "Hồ bơi", "Water", "Nước",
				"Balcony", "Ban công", "Lô gia", "Logia", "Wet", "Tự hoại", "Sân ướt", "Phòng tắm", "Restroom", "Shower"
			},
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex("DCEEF5") }
		};
		// Wood floor filter with a fixed fill. It is limited to floors, so wood-named walls or
		// roofs are not picked up by it.
		var woodFloor = new AQPresFilterDef {
			Name = "WoodFloor",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Floors },
			// sàn gỗ/tre/laminate — tách khỏi nhóm sàn thường
			ContainsKeywords = new List<string> { "Wood", "Timber", "Gỗ", "Parquet", "Laminate", "Ván sàn", "Tre", "Bamboo", "Sàn gỗ", "Teak", "Oak" },
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex("FAF0E6") }
		};
		// Tile and stone floor filter with a fixed fill. Its keywords mix English and Vietnamese
		// terms, like the other filters.
		var tileFloor = new AQPresFilterDef {
			Name = "TileFloor",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Floors },
			// gạch men/đá lát nền — tách khỏi nhóm sàn thường
			ContainsKeywords = new List<string> { "Tile", "Brick", "Stone", "Gạch", "Đá", "Marble", "Granite", "Terrazzo", "Ceramic", "Lát nền", "Lát gạch", "Ốp lát", "Mosaic", "Porcelain", "Gạch men", "Đá tự nhiên" },
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex("ECE7E1") }
		};
		// Concrete floor filter with a fixed fill. The floor-finish filters appear in the floor
		// plan, section and 3D variants but not in the elevation.
		var concreteFloor = new AQPresFilterDef {
			Name = "ConcreteFloor",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Floors },
			// sàn bê tông/xi măng/screed — tách khỏi nhóm sàn thường
			ContainsKeywords = new List<string> { "Concrete", "Screed", "Bê tông", "BTCT", "Xi măng", "Cement", "Sàn thô", "Xoa nền", "Mài", "Sàn BT", "Sàn bê tông", "Screeding", "Cán nền" },
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex("EAEAEA") }
		};
		// Carpet floor filter. Like the other floor-finish filters, its override sets only
		// SurfaceFillColor and no line settings.
		var carpetFloor = new AQPresFilterDef {
			Name = "CarpetFloor",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Floors },
			// thảm/rug — tách khỏi nhóm sàn thường
			ContainsKeywords = new List<string> { "Carpet", "Rug", "Thảm", "Nỉ", "Thảm văn phòng", "Sàn thảm" },
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex("EBE6DD") }
		};
		// Grass and Cỏ also appear in the planting filter, but planting does not list OST_Floors,
		// so on floors only this filter carries those words.
		var landscapeFloor = new AQPresFilterDef {
			Name = "LandscapeFloor",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Floors },
			ContainsKeywords = new List<string> { "Grass", "Soil", "Cỏ", "Đất", "Garden", "Sân vườn", "Sỏi", "Gravel", "Landscape", "Paving", "Lát đá dạo", "Cát", "Sand", "Đất trồng" },
			// Fallback nếu palette không có PlantFill — vẫn giữ phân biệt với sàn nhà.
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex(p.PlantFill) ?? Hex("E2ECE0") }
		};
		// Railings named as glass. The line color tries GlazingLine and then Mid, and the fill
		// tries GlazingFill and then the same fixed color wetFloor uses. Transparency is 60 for
		// every palette.
		var glassRailing = new AQPresFilterDef {
			Name = "GlassRailing",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_StairsRailing },
			ContainsKeywords = new List<string> { "Glass", "Kính", "Mica", "Acrylic", "Trong suốt", "Transparent", "Kính cường lực", "Lan can kính" },
			// Fallback Mid cho palette thiếu GlazingLine.
			Override = new AQPresCategoryOverride { ProjLineWeight = 1, ProjLineColor = Hex(p.GlazingLine) ?? Hex(p.Mid), SurfaceFillColor = Hex(p.GlazingFill) ?? Hex("DCEEF5"), SurfaceTransparency = 60 }
		};
		// Water bodies across floors, generic models and site categories, with a fixed fill at
		// transparency 20 that is the same for every palette.
		var water = new AQPresFilterDef {
			Name = "Water",
			// Floor + GenericModel + site-category (Site/Topography/Toposolid)
			Categories = new List<BuiltInCategory> {
				BuiltInCategory.OST_Floors, BuiltInCategory.OST_GenericModel,
				BuiltInCategory.OST_Site, BuiltInCategory.OST_Topography,
				BuiltInCategory.OST_Toposolid
			},
			ContainsKeywords = new List<string> { "Water", "Pool", "Nước", "Bể bơi", "Hồ bơi", "Hồ nước", "Bể cảnh", "Ao", "Suối", "Stream", "Pond", "Aquarium", "Cảnh quan nước", "Bể chứa nước" },
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex("C2E2EE"), SurfaceTransparency = 20 }
		};
		// Roads and paths on road, floor and site categories, with a fixed fill.
		var roadPath = new AQPresFilterDef {
			Name = "RoadPath",
			Categories = new List<BuiltInCategory> {
				BuiltInCategory.OST_Roads, BuiltInCategory.OST_Floors,
				BuiltInCategory.OST_Site
			},
			ContainsKeywords = new List<string> { "Road", "Path", "Walkway", "Sidewalk", "Pavement", "Vỉa hè", "Lối đi", "Đường dạo", "Đường xe", "Nhựa đường", "Asphalt", "Lối đi dạo", "Đường nội bộ", "Driveway" },
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex("EBEBEB") }
		};
		// Glass doors. Unlike glassRailing, there is no fallback here, so a null GlazingLine gives
		// a null line color. No surface fill is set, only transparency 50. This filter is not used
		// in the elevation variant.
		var glassDoor = new AQPresFilterDef {
			Name = "GlassDoor",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Doors },
			ContainsKeywords = new List<string> { "Glass", "Kính", "Glaz", "Vách kính", "Cửa kính" },
			Override = new AQPresCategoryOverride { ProjLineWeight = 1, ProjLineColor = Hex(p.GlazingLine), SurfaceTransparency = 50 }
		};
		// Green roofs on the Roofs category with a fixed fill. It is used in the elevation,
		// section and 3D variants but not in the floor plan.
		var greenRoof = new AQPresFilterDef {
			Name = "GreenRoof",
			Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Roofs },
			ContainsKeywords = new List<string> { "Green", "Grass", "Cỏ", "Vườn", "Plant", "Mái cỏ", "Mái xanh", "Vườn mái" },
			Override = new AQPresCategoryOverride { SurfaceFillColor = Hex("EAF2EA") }
		};

		// Floor plan hidden list: a fresh copy of the MEP array plus ceilings and structural
		// framing, followed by the structural hidden set.
		var mepHiddenFloor = new List<BuiltInCategory>(MepCategories) {
			BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_StructuralFraming
		};
		mepHiddenFloor.AddRange(StructuralHiddenCategories);
		// Built the same way as the floor plan list but as its own instance, so editing one
		// variant's hidden list does not reach the other.
		var mepHiddenElev = new List<BuiltInCategory>(MepCategories) {
			BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_StructuralFraming
		};
		mepHiddenElev.AddRange(StructuralHiddenCategories);
		// The section hides the MEP and structural sets but does not add ceilings.
		var mepHiddenSect = new List<BuiltInCategory>(MepCategories);
		mepHiddenSect.AddRange(StructuralHiddenCategories);
		// The 3D variant hides only the MEP categories, so structural, generic-model, topography
		// and ceiling elements stay visible there.
		var mepHidden3D = new List<BuiltInCategory>(MepCategories);

		// Columns use ColumnFill when it is non-null and otherwise take PocheFill, matching the
		// wall poche.
		var columnFill = p.ColumnFill ?? p.PocheFill;

		// One list instance shared by all four variants. The Dimensions entry is added before any
		// variant is created, so every variant's list contains it when KeepDimensions is true.
		var keepAnnotations = new List<BuiltInCategory> {
			BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels,
			BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_Sections,
			BuiltInCategory.OST_ElevationMarks, BuiltInCategory.OST_TextNotes
		};
		// The same KeepDimensions flag gates the Dimensions override in the plan, elevation and
		// section variants, so kept dimensions are also styled there. The 3D variant keeps the
		// annotation but adds no Dimensions override.
		if (p.KeepDimensions) keepAnnotations.Add(BuiltInCategory.OST_Dimensions);

		// ===== Variant 1: Mặt bằng (cắt) =====
		var floorPlan = new AQPresViewVariant {
			KeepAnnotations = keepAnnotations,
			CategoryOverrides = new List<AQPresCategoryOverride> {
				Cut(BuiltInCategory.OST_Walls, p.PocheWeight, p.PocheLine, p.PocheFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_Columns, p.PocheWeight, p.PocheLine, columnFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_StructuralColumns, p.PocheWeight, p.PocheLine, columnFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_Stairs, 3, p.Mid, null, 1, p.Thin),
				Proj(BuiltInCategory.OST_Doors, 1, p.Mid),
				Proj(BuiltInCategory.OST_Windows, 1, p.Mid),
				Proj(BuiltInCategory.OST_Floors, 1, p.Thin),
				Proj(BuiltInCategory.OST_StairsRailing, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingTopRail, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingHandRail, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingSupport, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingTermination, 1, p.Thin),
				Proj(BuiltInCategory.OST_Ramps, 1, p.Thin),
				Proj(BuiltInCategory.OST_GenericModel, 1, p.Thin),
				// cảnh quan ngoài trời: nét mảnh
				Proj(BuiltInCategory.OST_Site, 1, p.Thin),
				Proj(BuiltInCategory.OST_Topography, 1, p.Thin),
				Proj(BuiltInCategory.OST_Toposolid, 1, p.Thin),
				Proj(BuiltInCategory.OST_Parking, 1, p.Thin),
				Proj(BuiltInCategory.OST_Roads, 1, p.Thin)
			},
			HideCategories = mepHiddenFloor,
			Filters = new List<AQPresFilterDef> {
				glazing, planting, wetFloor, woodFloor, tileFloor, concreteFloor, carpetFloor, landscapeFloor, glassRailing, water, roadPath, glassDoor
			}
		};
		// Palette-wide overrides are appended after the per-category entries, so the list order is
		// base overrides, then PaletteOverrides, then subcategory, dimension and room entries.
		floorPlan.CategoryOverrides.AddRange(PaletteOverrides(p));
		// The plan uses its own subcategory set, with plan swing, riser and nosing lines, rather
		// than the set shared by elevation, section and 3D.
		floorPlan.CategoryOverrides.AddRange(PlanSubCatOverrides(p));
		if (p.KeepDimensions) floorPlan.CategoryOverrides.Add(Dimensions(p));
		// Rooms get a surface fill only when RoomFill is non-null, and no line settings are given
		// for them.
		if (p.RoomFill != null)
			floorPlan.CategoryOverrides.Add(new AQPresCategoryOverride {
				Category = BuiltInCategory.OST_Rooms, SurfaceFillColor = Hex(p.RoomFill)
			});

		// ===== Variant 2: Mặt đứng =====
		var elevation = new AQPresViewVariant {
			KeepAnnotations = keepAnnotations,
			CategoryOverrides = new List<AQPresCategoryOverride> {
				new AQPresCategoryOverride {
					// Walls here combine Ink projection lines, a facade surface fill and cut
					// poche, which no single helper sets together. The cut weight is one step
					// above PocheWeight, so Ink Minimal's PocheWeight of 5 gives 6.
					Category = BuiltInCategory.OST_Walls, ProjLineWeight = 2, ProjLineColor = Hex(p.Ink),
					SurfaceFillColor = Hex(p.FacadeFill), CutLineWeight = p.PocheWeight + 1,
					CutLineColor = Hex(p.PocheLine), CutFillColor = Hex(p.PocheFill)
				},
				new AQPresCategoryOverride {
					Category = BuiltInCategory.OST_Roofs, ProjLineWeight = 2, ProjLineColor = Hex(p.Ink),
					CutLineWeight = p.PocheWeight + 1, CutLineColor = Hex(p.PocheLine), CutFillColor = Hex(p.PocheFill)
				},
				new AQPresCategoryOverride {
					Category = BuiltInCategory.OST_Floors, ProjLineWeight = 1, ProjLineColor = Hex(p.Mid),
					CutLineWeight = p.PocheWeight + 1, CutLineColor = Hex(p.PocheLine), CutFillColor = Hex(p.PocheFill)
				},
				Proj(BuiltInCategory.OST_Doors, 1, p.Mid),
				Proj(BuiltInCategory.OST_StairsRailing, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingTopRail, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingHandRail, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingSupport, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingTermination, 1, p.Thin),
				Proj(BuiltInCategory.OST_Stairs, 1, p.Mid),
				Proj(BuiltInCategory.OST_Ramps, 1, p.Mid),
				Proj(BuiltInCategory.OST_CurtainWallMullions, 1, p.Mid),
				Proj(BuiltInCategory.OST_GenericModel, 1, p.Thin),
				Proj(BuiltInCategory.OST_Site, 1, p.Thin),
				Proj(BuiltInCategory.OST_Topography, 1, p.Thin),
				Proj(BuiltInCategory.OST_Toposolid, 1, p.Thin),
				Proj(BuiltInCategory.OST_Columns, 1, p.Mid),
				Proj(BuiltInCategory.OST_StructuralColumns, 1, p.Mid)
			},
			HideCategories = mepHiddenElev,
			Filters = new List<AQPresFilterDef> { glazing, planting, glassRailing, water, roadPath, greenRoof }
		};
		// Same append order as the plan: palette overrides, then the elevation and 3D subcategory
		// set, then dimensions when kept. The elevation adds no room fill.
		elevation.CategoryOverrides.AddRange(PaletteOverrides(p));
		elevation.CategoryOverrides.AddRange(Elevation3DSubCatOverrides(p));
		if (p.KeepDimensions) elevation.CategoryOverrides.Add(Dimensions(p));

		// ===== Variant 3: Mặt cắt =====
		// Per-style beyond halftone
		var sectBeyondHalftone = p.SectionBeyondHalftone;
		// Walls, floors and roofs are cut one weight heavier than columns, framing, ramps and
		// topography, so RD Dramatic Black (PocheWeight 6) gets 7 against 6. Stairs are cut at a
		// fixed 4 for every palette, against 3 in the plan. Projected doors, windows, railings and
		// generic models take halftone from SectionBeyondHalftone, while site stays at full tone.
		var sectionCut = new AQPresViewVariant {
			KeepAnnotations = keepAnnotations,
			CategoryOverrides = new List<AQPresCategoryOverride> {
				Cut(BuiltInCategory.OST_Walls, p.PocheWeight + 1, p.PocheLine, p.PocheFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_Floors, p.PocheWeight + 1, p.PocheLine, p.PocheFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_Roofs, p.PocheWeight + 1, p.PocheLine, p.PocheFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_Columns, p.PocheWeight, p.PocheLine, columnFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_StructuralColumns, p.PocheWeight, p.PocheLine, columnFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_StructuralFraming, p.PocheWeight, p.PocheLine, p.PocheFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_Stairs, 4, p.Mid, null, 1, p.Thin),
				Cut(BuiltInCategory.OST_Ramps, p.PocheWeight, p.PocheLine, p.PocheFill, 1, p.Thin),
				Cut(BuiltInCategory.OST_Topography, p.PocheWeight, p.PocheLine, null, 1, p.Thin),
				Cut(BuiltInCategory.OST_Toposolid, p.PocheWeight, p.PocheLine, null, 1, p.Thin),
				Proj(BuiltInCategory.OST_Doors, 1, p.Mid, halftone: sectBeyondHalftone),
				Proj(BuiltInCategory.OST_Windows, 1, p.Mid, halftone: sectBeyondHalftone),
				Proj(BuiltInCategory.OST_StairsRailing, 1, p.Thin, halftone: sectBeyondHalftone),
				Proj(BuiltInCategory.OST_RailingTopRail, 1, p.Thin, halftone: sectBeyondHalftone),
				Proj(BuiltInCategory.OST_RailingHandRail, 1, p.Thin, halftone: sectBeyondHalftone),
				Proj(BuiltInCategory.OST_RailingSupport, 1, p.Thin, halftone: sectBeyondHalftone),
				Proj(BuiltInCategory.OST_RailingTermination, 1, p.Thin, halftone: sectBeyondHalftone),
				Proj(BuiltInCategory.OST_GenericModel, 1, p.Thin, halftone: sectBeyondHalftone),
				Proj(BuiltInCategory.OST_Site, 1, p.Thin)
			},
			HideCategories = mepHiddenSect,
			Filters = new List<AQPresFilterDef> { glazing, planting, wetFloor, woodFloor, tileFloor, concreteFloor, carpetFloor, landscapeFloor, glassRailing, water, roadPath, glassDoor, greenRoof }
		};
		// Palette overrides are appended in the same position as in the plan and elevation.
		sectionCut.CategoryOverrides.AddRange(PaletteOverrides(p));
		// The section shares the elevation and 3D subcategory set, so door swings use the
		// Elevation Swing subcategory here.
		sectionCut.CategoryOverrides.AddRange(Elevation3DSubCatOverrides(p));
		if (p.KeepDimensions) sectionCut.CategoryOverrides.Add(Dimensions(p));

		// ===== Variant 4: 3D =====
		var view3D = new AQPresViewVariant {
			KeepAnnotations = keepAnnotations,
			CategoryOverrides = new List<AQPresCategoryOverride> {
				Cut(BuiltInCategory.OST_Walls, p.PocheWeight, p.PocheLine, p.PocheFill, 2, p.Ink),
				Cut(BuiltInCategory.OST_Floors, p.PocheWeight, p.PocheLine, null, 1, p.Mid),
				Cut(BuiltInCategory.OST_Columns, p.PocheWeight, p.PocheLine, columnFill, 1, p.Mid),
				Cut(BuiltInCategory.OST_StructuralColumns, p.PocheWeight, p.PocheLine, columnFill, 1, p.Mid),
				Cut(BuiltInCategory.OST_Topography, p.PocheWeight, p.PocheLine, null, 1, p.Thin),
				Cut(BuiltInCategory.OST_Toposolid, p.PocheWeight, p.PocheLine, null, 1, p.Thin),
				Proj(BuiltInCategory.OST_Roofs, 2, p.Ink),
				Proj(BuiltInCategory.OST_Doors, 1, p.Mid),
				Proj(BuiltInCategory.OST_StairsRailing, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingTopRail, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingHandRail, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingSupport, 1, p.Thin),
				Proj(BuiltInCategory.OST_RailingTermination, 1, p.Thin),
				Proj(BuiltInCategory.OST_Stairs, 1, p.Mid),
				Proj(BuiltInCategory.OST_Ramps, 1, p.Thin),
				Proj(BuiltInCategory.OST_CurtainWallMullions, 1, p.Mid),
				Proj(BuiltInCategory.OST_GenericModel, 1, p.Thin),
				Proj(BuiltInCategory.OST_Site, 1, p.Thin),
				Proj(BuiltInCategory.OST_Parking, 1, p.Thin),
				Proj(BuiltInCategory.OST_Roads, 1, p.Thin)
			},
			HideCategories = mepHidden3D,
			Filters = new List<AQPresFilterDef> { glazing, planting, wetFloor, woodFloor, tileFloor, concreteFloor, carpetFloor, landscapeFloor, glassRailing, water, roadPath, glassDoor, greenRoof }
		};
		// Index 0 is the Walls entry from the first Cut call above, so reordering that list would
		// move the facade fill onto another category. The fill is set only when FacadeFill is
		// non-null; otherwise the entry keeps Cut's unset surface fill.
		if (p.FacadeFill != null) view3D.CategoryOverrides[0].SurfaceFillColor = Hex(p.FacadeFill);
		view3D.CategoryOverrides.AddRange(PaletteOverrides(p));
		view3D.CategoryOverrides.AddRange(Elevation3DSubCatOverrides(p));

		// Each of the four variants is stored under its own AQPresViewKind key, and Name and
		// Description pass through from the palette unchanged.
		return new AQPresStyle
		{
			Name = p.Name, Description = p.Description,
			Variants = new Dictionary<AQPresViewKind, AQPresViewVariant>
			{
				{ AQPresViewKind.FloorPlan, floorPlan },
				{ AQPresViewKind.Elevation, elevation },
				{ AQPresViewKind.Section, sectionCut },
				{ AQPresViewKind.ThreeD, view3D }
			}
		};
		}

		/// <summary>
		/// Subcategory overrides for plan views. Door plan swings are dashed and thin, stair
		/// nosing, cut marks and outlines are drawn at weight 2, and the rest at 1. The window
		/// glass line falls back to Thin when GlazingLine is null.
		/// </summary>
		private static List<AQPresCategoryOverride> PlanSubCatOverrides(AQPresPalette p)
		{
			return new List<AQPresCategoryOverride>
			{
				Sub(BuiltInCategory.OST_Doors, "Plan Swing", 1, p.Thin, "Dash"),
				Sub(BuiltInCategory.OST_Doors, "Panel", 1, p.Mid),
				Sub(BuiltInCategory.OST_Doors, "Frame/Mullion", 1, p.Mid),
				Sub(BuiltInCategory.OST_Windows, "Glass", 1, p.GlazingLine ?? p.Thin),
				Sub(BuiltInCategory.OST_Windows, "Sill/Head", 1, p.Thin),
				Sub(BuiltInCategory.OST_Stairs, "Riser Lines", 1, p.Thin),
				Sub(BuiltInCategory.OST_Stairs, "Nosing Lines", 2, p.Mid),
				Sub(BuiltInCategory.OST_Stairs, "Cut Marks", 2, p.Ink),
				Sub(BuiltInCategory.OST_Stairs, "Outlines", 2, p.Mid),
				Sub(BuiltInCategory.OST_StairsRailing, "Balusters", 1, p.Thin),
				Sub(BuiltInCategory.OST_StairsRailing, "Handrails", 1, p.Mid),
				Sub(BuiltInCategory.OST_StairsRailing, "Top Rails", 1, p.Mid)
			};
		}

	/// <summary>
	/// Subcategory overrides shared by the elevation, section and 3D variants. The door swing uses
	/// the elevation subcategory name, windows get a Frame/Mullion entry instead of Sill/Head, and
	/// no stair subcategories are styled.
	/// </summary>
	private static List<AQPresCategoryOverride> Elevation3DSubCatOverrides(AQPresPalette p)
	{
		return new List<AQPresCategoryOverride>
		{
			Sub(BuiltInCategory.OST_Doors, "Elevation Swing", 1, p.Thin, "Dash"),
			Sub(BuiltInCategory.OST_Doors, "Panel", 1, p.Mid),
			Sub(BuiltInCategory.OST_Doors, "Frame/Mullion", 1, p.Mid),
			Sub(BuiltInCategory.OST_Windows, "Glass", 1, p.GlazingLine ?? p.Thin),
			Sub(BuiltInCategory.OST_Windows, "Frame/Mullion", 1, p.Mid),
			Sub(BuiltInCategory.OST_StairsRailing, "Balusters", 1, p.Thin),
			Sub(BuiltInCategory.OST_StairsRailing, "Handrails", 1, p.Mid),
			Sub(BuiltInCategory.OST_StairsRailing, "Top Rails", 1, p.Mid)
		};
	}
		/// <summary>
		/// Dimension styling at projection weight 1 in the palette's Mid color. Build adds it only
		/// when KeepDimensions is true, and never to the 3D variant.
		/// </summary>
		private static AQPresCategoryOverride Dimensions(AQPresPalette p)
		{
			return Proj(BuiltInCategory.OST_Dimensions, 1, p.Mid);
		}
	}
}
