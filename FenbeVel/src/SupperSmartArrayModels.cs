/*
 * Holds the saved settings of Super Smart Array, the bindable view model for one waveform tab, a
 * level choice for the Elevation tab, and a path that chains Revit curves into one line.
 * WaveformTabVM.Apply loads a WaveformTabData record into the bound properties, and Capture copies
 * them back into a new record, so settings round-trip between the dialog and their stored form.
 * CompositePath can only be built through TryChain, which orders and orients the curves. Evaluate,
 * TangentAt and TryProject then share one chain parameter u, which Locate maps to a curve and a
 * local parameter using the cumulative start lengths.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Saved state of Super Smart Array. The defaults equal the view model's fields, because a
    /// first run loads a new instance.
    /// </summary>
    public class SupperSmartArraySettings
    {
        public bool EditIsFixedMode { get; set; } = true;
        public double EditSpacingValue { get; set; } = 1000.0; // mm
        public int EditTargetCount { get; set; } = 10;
        public bool EditIsCopyFill { get; set; }
        public int SelectedTabIndex { get; set; }
        public string SelectedElevParam { get; set; } = "Elevation from Level";
        public bool ElevByIndex { get; set; } = true;
        public string SelectedLevelUniqueId { get; set; } = "";
        /// <summary>
        /// Both tab records stay null until tab data is stored; WaveformTabVM.Apply ignores null,
        /// so a tab then keeps its own defaults.
        /// </summary>
        public WaveformTabData Edit { get; set; }
        public WaveformTabData Elev { get; set; }

        /// <summary>The waveform fields of one tab (offsets in mm, rotation in degrees).</summary>
        public class WaveformTabData
        {
            public double MinOffset { get; set; }
            public double MaxOffset { get; set; } = 1000.0;
            public double BaseOffset { get; set; }
            public double FactorValue { get; set; } = 1.0;
            public string SelectedWaveform { get; set; } = AQWaveformCalculator.SineWave;
            public double RotationOffset { get; set; }
            public bool IsFlipped { get; set; }
            public bool IsRotationEnabled { get; set; }
            public string SelectedRotationMode { get; set; } = "";
        }
    }

    /// <summary>The waveform settings of one tab of Super Smart Array.</summary>
    public class WaveformTabVM : ViewModelBase
    {
        /// <summary>
        /// These defaults match WaveformTabData's, so a fresh view model and a fresh record hold
        /// the same values.
        /// </summary>
        private double _minOffset;
        private double _maxOffset = 1000.0;
        private double _baseOffset;
        private double _factorValue = 1.0;
        private string _selectedWaveform = AQWaveformCalculator.SineWave;
        private double _rotationOffset;
        private bool _isFlipped;
        private bool _isRotationEnabled;
        private string _selectedRotationMode = "";

        public double MinOffset { get => _minOffset; set => SetProperty(ref _minOffset, value); }
        public double MaxOffset { get => _maxOffset; set => SetProperty(ref _maxOffset, value); }
        public double BaseOffset { get => _baseOffset; set => SetProperty(ref _baseOffset, value); }
        public double FactorValue { get => _factorValue; set => SetProperty(ref _factorValue, value); }

        public string SelectedWaveform
        {
            get => _selectedWaveform;
            set
            {
                // FactorLabel and HasFactor have no fields of their own and are computed from
                // SelectedWaveform, so they are re-announced only when this setter reports a
                // change.
                if (SetProperty(ref _selectedWaveform, value))
                {
                    OnPropertyChanged(nameof(FactorLabel));
                    OnPropertyChanged(nameof(HasFactor));
                }
            }
        }

        public string FactorLabel => AQWaveformCalculator.GetFactorLabel(SelectedWaveform);
        public bool HasFactor => AQWaveformCalculator.HasFactor(SelectedWaveform);
        public double RotationOffset { get => _rotationOffset; set => SetProperty(ref _rotationOffset, value); }
        public bool IsFlipped { get => _isFlipped; set => SetProperty(ref _isFlipped, value); }
        public bool IsRotationEnabled { get => _isRotationEnabled; set => SetProperty(ref _isRotationEnabled, value); }
        public string SelectedRotationMode { get => _selectedRotationMode; set => SetProperty(ref _selectedRotationMode, value); }

        /// <summary>
        /// Each value goes through its property setter, so bound controls update. A null record
        /// keeps the current values. An empty waveform name falls back to SineWave, and a null
        /// rotation mode becomes an empty string.
        /// </summary>
        public void Apply(SupperSmartArraySettings.WaveformTabData d)
        {
            if (d == null) return;
            MinOffset = d.MinOffset;
            MaxOffset = d.MaxOffset;
            BaseOffset = d.BaseOffset;
            FactorValue = d.FactorValue;
            SelectedWaveform = string.IsNullOrEmpty(d.SelectedWaveform) ? AQWaveformCalculator.SineWave : d.SelectedWaveform;
            RotationOffset = d.RotationOffset;
            IsFlipped = d.IsFlipped;
            IsRotationEnabled = d.IsRotationEnabled;
            SelectedRotationMode = d.SelectedRotationMode ?? "";
        }

        /// <summary>
        /// Returns a new record on each call, so later edits in the view model do not alter a
        /// record that was already captured.
        /// </summary>
        public SupperSmartArraySettings.WaveformTabData Capture() => new SupperSmartArraySettings.WaveformTabData
        {
            MinOffset = MinOffset,
            MaxOffset = MaxOffset,
            BaseOffset = BaseOffset,
            FactorValue = FactorValue,
            SelectedWaveform = SelectedWaveform,
            RotationOffset = RotationOffset,
            IsFlipped = IsFlipped,
            IsRotationEnabled = IsRotationEnabled,
            SelectedRotationMode = SelectedRotationMode
        };
    }

    /// <summary>A level offered as datum on the Elevation tab.</summary>
    public class LevelOption
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        public double ElevationFt { get; set; }
        public string UniqueId { get; set; }
        /// <summary>
        /// WPF shows ToString for an item that has no template, so a level is displayed by its
        /// name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Curves chained end to end into one path. The parameter u runs over 0..1 along the whole
    /// chain, each curve taking a share equal to its share of the length.
    /// </summary>
    public class CompositePath
    {
        /// <summary>
        /// Ends closer than this (1e-4 ft, about 0.03 mm) count as joined.
        /// </summary>
        private const double JoinTolerance = 1e-4; // ft
        private readonly List<Curve> _curves;
        /// <summary>
        /// This array holds the chain length at which each curve starts; e.g. lengths 3, 5 and 2 ft
        /// give starts 0, 3 and 8 and Length 10.
        /// </summary>
        private readonly double[] _starts;

        private CompositePath(List<Curve> curves)
        {
            _curves = curves;
            _starts = new double[curves.Count];
            double acc = 0;
            for (int i = 0; i < curves.Count; i++)
            {
                _starts[i] = acc;
                acc += curves[i].Length;
            }
            Length = acc;
        }

        /// <summary>Total length in feet.</summary>
        public double Length { get; }

        /// <summary>
        /// Chains the curves end to end, reversing those that run the other way. Returns null when
        /// they do not form one connected chain.
        /// </summary>
        public static CompositePath TryChain(List<Curve> curves)
        {
            // A null or empty list, or any null or unbound curve, ends the attempt.
            if (curves == null || curves.Count == 0 || curves.Exists(c => c == null || !c.IsBound)) return null;
            // Works on a copy, so the caller's list is not modified; the first curve seeds the
            // chain in its own direction.
            var left = new List<Curve>(curves);
            var chain = new List<Curve> { left[0] };
            left.RemoveAt(0);
            while (left.Count > 0)
            {
                // Each pass takes the first remaining curve, in list order, that touches the
                // chain's tail or head. At the tail it is appended, reversed if its end is the
                // touching point. At the head it is prepended, reversed if its start touches.
                // Every curve therefore ends up running the chain's way.
                XYZ head = chain[0].GetEndPoint(0), tail = chain[chain.Count - 1].GetEndPoint(1);
                int found = -1;
                for (int i = 0; i < left.Count && found < 0; i++)
                {
                    Curve c = left[i];
                    if (c.GetEndPoint(0).IsAlmostEqualTo(tail, JoinTolerance)) { chain.Add(c); found = i; }
                    else if (c.GetEndPoint(1).IsAlmostEqualTo(tail, JoinTolerance)) { chain.Add(c.CreateReversed()); found = i; }
                    else if (c.GetEndPoint(1).IsAlmostEqualTo(head, JoinTolerance)) { chain.Insert(0, c); found = i; }
                    else if (c.GetEndPoint(0).IsAlmostEqualTo(head, JoinTolerance)) { chain.Insert(0, c.CreateReversed()); found = i; }
                }
                // A pass with no match means the remaining curves are not connected to the chain,
                // so the whole attempt fails; a curve that meets the chain anywhere other than its
                // two ends is never matched.
                if (found < 0) return null;
                left.RemoveAt(found);
            }
            var path = new CompositePath(chain);
            // A chain with zero total length is refused as well.
            return path.Length > 0 ? path : null;
        }

        /// <summary>Point at u ∈ [0,1] along the whole chain (u is clamped).</summary>
        public XYZ Evaluate(double u)
        {
            int i = Locate(u, out double local);
            // The second argument makes the local parameter normalised, running from 0 at the
            // curve's start to 1 at its end.
            return _curves[i].Evaluate(local, true);
        }

        /// <summary>Unit tangent at u, in the chain's direction.</summary>
        public XYZ TangentAt(double u)
        {
            int i = Locate(u, out double local);
            // BasisX of the derivatives is the first derivative; because TryChain reversed the
            // curves that ran the other way, it follows the chain's direction.
            return _curves[i].ComputeDerivatives(local, true).BasisX.Normalize();
        }

        /// <summary>Projects a point onto the nearest curve; u is the normalised chain parameter.</summary>
        public bool TryProject(XYZ point, out double u)
        {
            u = 0;
            if (point == null) return false;
            double best = double.MaxValue;
            bool found = false;
            for (int i = 0; i < _curves.Count; i++)
            {
                IntersectionResult r = _curves[i].Project(point);
                // Curves whose projection fails, or is no nearer than the best so far, are
                // skipped; on a tie the earlier curve wins.
                if (r == null || r.Distance >= best) continue;
                best = r.Distance;
                double local = _curves[i].ComputeNormalizedParameter(r.Parameter);
                // Example with starts 0, 3 and 8 and Length 10: a point that projects to the
                // middle of the second curve gives (3 + 0.5 × 5) / 10 = 0.55.
                u = Length > 0 ? (_starts[i] + Math.Max(0, Math.Min(1, local)) * _curves[i].Length) / Length : 0;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Walks back from the last curve to the first one whose start is at or below s. E.g. u =
        /// 0.55 in a 10 ft chain gives s = 5.5, curve 1 (start 3) and local (5.5 - 3) / 5 = 0.5. u
        /// = 1 lands on the last curve at local 1, and s exactly 3 picks curve 1 at local 0.
        /// </summary>
        private int Locate(double u, out double local)
        {
            double s = Math.Max(0, Math.Min(1, u)) * Length;
            int i = _curves.Count - 1;
            while (i > 0 && s < _starts[i]) i--;
            double len = _curves[i].Length;
            // A zero-length curve maps to local 0 instead of dividing by zero.
            local = len > 0 ? Math.Max(0, Math.Min(1, (s - _starts[i]) / len)) : 0;
            return i;
        }
    }
}
