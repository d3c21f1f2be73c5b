using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    /// <summary>
    /// PaintALL 数据源类
    /// </summary>
    public class ThresholdBandData
    {
        /// <summary>
        /// 宽度 (0.0 - 100.0)
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 不透明度 (0.0 - 1.0)
        /// </summary>
        public double Opacity { get; set; }
    }
}
