/*
 * Defines the PaintALL data: a settings object with defaults and a palette of material-name and
 * weight pairs for storage, plus two bindable classes for the window. PaintMaterialEntry wraps a
 * Revit Material with a weight, an assigned count and a percentage, raising change events when
 * they change. MaterialVariantPreview tracks one generated variant's name, shade color, element id
 * and creation status, from which it derives an icon and a success flag. The stored palette refers
 * to materials by name only, not by element id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Autodesk.Revit.DB;
using FenbeVel.WPF;
using Color = System.Windows.Media.Color;

namespace FenbeVel
{
    /// <summary>
    /// PaintALL 用户设置（持久化）
    /// </summary>
    public sealed class PaintALLSettings
    {
        public string SelectedModeName { get; set; }
        public string SelectedAxisName { get; set; }
        public double WavelengthMm { get; set; } = 3000.0;
        public double Phase { get; set; } = 0.0;
        /// <summary>
        /// The integer literal 0 converts to 0.0, so noise is off by default.
        /// </summary>
        public double NoiseAmount { get; set; } = 0;
        public int RandomSeed { get; set; } = 42;
        public bool UseFalloff { get; set; } = true;
        public double FalloffWaves { get; set; } = 3.0;
        public bool SkipAlreadyPainted { get; set; } = false;
        public int StripeWidth { get; set; } = 1;
        public bool SortAscending { get; set; } = true;

        /// <summary>
        /// Starts as an empty list, so a fresh settings object has a non-null palette, though the
        /// setter can still replace it.
        /// </summary>
        public List<PaintPaletteItemSetting> Palette { get; set; } = new List<PaintPaletteItemSetting>();
    }

    public sealed class PaintPaletteItemSetting
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string MaterialName { get; set; } = string.Empty;
        public double Weight { get; set; } = 1.0;
    }
    /// <summary>
    /// 材质条目
    /// </summary>
    public class PaintMaterialEntry : INotifyPropertyChanged
    {
        private double _weight = 1.0;
        private int _assignedCount = 0;
        private double _weightPercentage = 0;

        public Material Material { get; set; }
        /// <summary>
        /// Falls back to "(none)" when no Material is set, so bound views still show text.
        /// </summary>
        public string Name => Material?.Name ?? "(none)";

        public double Weight
        {
            get => _weight;
            set
            {
                // Changes of 0.001 or less are ignored: setting 1.0005 over 1.0 keeps 1.0 and
                // raises no event.
                if (Math.Abs(_weight - value) > 0.001)
                {
                    _weight = value;
                    OnPropertyChanged(nameof(Weight));
                }
            }
        }

        public int AssignedCount
        {
            get => _assignedCount;
            // Raises PropertyChanged only when the count actually changes.
            set { if (_assignedCount != value) { _assignedCount = value; OnPropertyChanged(nameof(AssignedCount)); } }
        }

        public double WeightPercentage
        {
            get => _weightPercentage;
            // Uses the same 0.001 tolerance as Weight, so tiny recalculated differences do not
            // raise events.
            set { if (Math.Abs(_weightPercentage - value) > 0.001) { _weightPercentage = value; OnPropertyChanged(nameof(WeightPercentage)); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// 材质变体预览
    /// </summary>
    public class MaterialVariantPreview : INotifyPropertyChanged
    {
        public string MaterialName { get; set; } = string.Empty;
        public Color ShadeColor { get; set; }
        /// <summary>
        /// Builds a new brush on each read from ShadeColor, which itself raises no change event.
        /// </summary>
        public SolidColorBrush ColorBrush => new SolidColorBrush(ShadeColor);

        private MaterialCreationStatus _status = MaterialCreationStatus.Pending;
        /// <summary>
        /// Stays InvalidElementId until a material id is assigned.
        /// </summary>
        private ElementId _materialId = ElementId.InvalidElementId;

        public ElementId MaterialId
        {
            get => _materialId;
            // Raises PropertyChanged on every set, even when the id is unchanged.
            set { _materialId = value; OnPropertyChanged(nameof(MaterialId)); }
        }

        public MaterialCreationStatus Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                    // StatusIcon is computed from the status, so its change is raised here too.
                    OnPropertyChanged(nameof(StatusIcon));
                }
            }
        }

        public string StatusIcon
        {
            get
            {
                // Pending, and any status not listed below, falls to the default circle.
                switch (_status)
                {
                    case MaterialCreationStatus.Created: return "✓";
                    case MaterialCreationStatus.Updated: return "↻";
                    case MaterialCreationStatus.AlreadyExists: return "=";
                    case MaterialCreationStatus.Error: return "✗";
                    default: return "○";
                }
            }
        }

        /// <summary>
        /// Counts created, updated and already existing variants as success; Pending and Error do not
        /// count.
        /// </summary>
        public bool IsSuccess => _status == MaterialCreationStatus.Created || _status == MaterialCreationStatus.Updated || _status == MaterialCreationStatus.AlreadyExists;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
