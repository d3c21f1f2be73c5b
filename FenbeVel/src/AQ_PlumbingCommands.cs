/*
 * Holds the data objects behind the elevation tools: a level entry for combo boxes, two bindable
 * rule rows and plain settings classes. Both rule rows keep a colour as hex text and derive a
 * preview brush from it. Each raises change notifications for its derived properties whenever the
 * source text changes. ElevationRangeRuleRow turns its free-text bounds into a readable name and,
 * through ToDef, into an ElevationRangeRuleDef, returning null whenever any input cannot be
 * parsed. ElevationRangeRuleSetting and BeamElevationSettings only hold values: string bounds and
 * integer mode fields.
 */
using FenbeVel.WPF;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Application = Autodesk.Revit.UI.UIApplication;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
    /// <summary>
    /// Entry for a level picker; Elevation is read as feet, since DisplayName passes it through
    /// FeetToMm.
    /// </summary>
    public class LevelComboItem
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        public double Elevation { get; set; }
        /// <summary>
        /// The converted value is rounded to a whole number, so a conversion result of 3048.4 shows
        /// as "Level 2 (3048 mm)". Math.Round's default midpoint rule turns 2.5 into 2.
        /// </summary>
        public string DisplayName => $"{Name} ({Math.Round(DCQUnitUtils.FeetToMm(Elevation))} mm)";
    }
    // ================================================================ VIEW MODELS

    public class ElevationFilterRuleRow : FenbeVel.WPF.ViewModelBase
    {
        /// <summary>
        /// Rows start out selected.
        /// </summary>
        private bool _isSelected = true;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

        private string _value = "";
        public string Value { get => _value; set { _value = value; OnPropertyChanged(nameof(Value)); } }
        public string LevelName { get; set; }
        public double OffsetMm { get; set; }

        private int _count;
        public int Count
        {
            get => _count;
            set { _count = value; OnPropertyChanged(nameof(Count)); }
        }

        /// <summary>
        /// Defaults to opaque red, here and in ElevationRangeRuleRow.
        /// </summary>
        private string _colorHex = "#FF0000";
        public string ColorHex
        {
            get => _colorHex;
            set
            {
                _colorHex = value;
                OnPropertyChanged(nameof(ColorHex));
                // PreviewBrush is computed from ColorHex, so bound previews refresh only because
                // of this extra notification.
                OnPropertyChanged(nameof(PreviewBrush));
            }
        }

        public System.Windows.Media.Brush PreviewBrush
        {
            get
            {
                // Any text that ColorConverter rejects gives a transparent brush instead of an
                // exception during binding.
                try { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorHex)); }
                catch { return System.Windows.Media.Brushes.Transparent; }
            }
        }

        public System.Windows.Media.Color? GetColor()
        {
            // Returns null rather than throwing when ColorHex is not a colour string that
            // ColorConverter accepts.
            try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorHex); }
            catch { return null; }
        }
    }

    public class ElevationRangeRuleRow : FenbeVel.WPF.ViewModelBase
    {
        /// <summary>
        /// Builds a label from whichever bounds parse with the invariant culture. Min "1.5" and Max
        /// "-200" give "From1_5toNeg200", a Max of "3000" alone gives "Under3000", and no parseable
        /// bound gives "All".
        /// </summary>
        public string DisplayName
        {
            get
            {
                bool hasMin = double.TryParse(MinText, System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture, out double mnVal);
                bool hasMax = double.TryParse(MaxText, System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture, out double mxVal);
                if (hasMin && hasMax) return $"From{Fmt(mnVal)}to{Fmt(mxVal)}";
                if (hasMin) return $"Over{Fmt(mnVal)}";
                if (hasMax) return $"Under{Fmt(mxVal)}";
                return "All";
            }
        }

        /// <summary>
        /// Keeps at most two decimals and rewrites the minus sign and the decimal point as text.
        /// For example, 2.5 gives "2_5" and -0.75 gives "Neg0_75".
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture)
            .Replace("-", "Neg").Replace(".", "_");
        private string _minText = "";
        /// <summary>
        /// DisplayName depends on both bound texts, so each setter also notifies it.
        /// </summary>
        public string MinText { get => _minText; set { _minText = value; OnPropertyChanged(nameof(MinText)); OnPropertyChanged(nameof(DisplayName)); } }

        private string _maxText = "";
        public string MaxText { get => _maxText; set { _maxText = value; OnPropertyChanged(nameof(MaxText)); OnPropertyChanged(nameof(DisplayName)); } }

        private string _colorHex = "#FF0000";
        public string ColorHex
        {
            get => _colorHex;
            set { _colorHex = value; OnPropertyChanged(nameof(ColorHex)); OnPropertyChanged(nameof(PreviewBrush)); }
        }

        public System.Windows.Media.Brush PreviewBrush
        {
            get
            {
                try { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorHex)); }
                catch { return System.Windows.Media.Brushes.Transparent; }
            }
        }

        /// <summary>
        /// Blank text means an open bound (null). Text that is present but can't be parsed, or an
        /// invalid colour, makes the whole result null, so callers must check for null. Name reuses
        /// DisplayName, and only the R, G and B channels are copied, so alpha is dropped.
        /// </summary>
        public ElevationRangeRuleDef ToDef()
        {
            double? mn = null, mx = null;
            if (!string.IsNullOrWhiteSpace(MinText))
            {
                if (!double.TryParse(MinText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v)) return null;
                mn = v;
            }
            if (!string.IsNullOrWhiteSpace(MaxText))
            {
                if (!double.TryParse(MaxText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v)) return null;
                mx = v;
            }
            try
            {
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorHex);
                return new ElevationRangeRuleDef
                {
                    Name = DisplayName,
                    MinMm = mn,
                    MaxMm = mx,
                    R = c.R,
                    G = c.G,
                    B = c.B
                };
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Keeps a range rule as raw text, with the bounds left unparsed.
    /// </summary>
    public class ElevationRangeRuleSetting
    {
        public string Min { get; set; }
        public string Max { get; set; }
        public string ColorHex { get; set; }
    }

    public class BeamElevationSettings
    {
        public int Scope { get; set; }
        public int LevelMode { get; set; }
        public string SelectedLevelName { get; set; }
        public int FilterParamType { get; set; }
        public int FilterMode { get; set; }
        public string LegendName { get; set; }
        public List<ElevationRangeRuleSetting> RangeRules { get; set; }
        /// <summary>
        /// These defaults apply only when a property is never assigned; RangeRules has no
        /// initializer and stays null until set.
        /// </summary>
        public int RoundStepMm { get; set; } = 10;
        public bool NoValueFilter { get; set; } = true;
    }
}
