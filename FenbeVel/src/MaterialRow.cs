/*
 * Row type for one material: its element id, name, shading colour text and display brush, held as
 * plain auto-properties.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using FenbeVel.WPF;
using System.Windows.Media;

namespace FenbeVel
{
	public class MaterialRow : ViewModelBase
	{
		public ElementId MaterialId { get; set; }
		public string Name { get; set; }
		public string ShadingRgb { get; set; }
		public Brush ColorBrush { get; set; }
	}
}
