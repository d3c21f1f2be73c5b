/*
 * Plain data carriers and one view model for an advisor that rates millimetre measurements. A
 * request names the view, element ids or manual mm values, width and height parameter names,
 * option flags and the rows to apply. A result returns counters, warnings and one row per analysed
 * measurement. LoBanAdvisorRowVm.From copies a row into a bindable view model that turns the
 * Rating text into a status bucket, glyph and detail message and formats its mm values as
 * invariant-culture text.
 */
using System.Collections.Generic;
using System.Globalization;

namespace FenbeVel
{
    public class LoBanAdvisorRequest
    {
        /// <summary>
        /// Starts at -1 rather than 0 until a caller sets it; the same default is used on
        /// LoBanAdvisorRow.
        /// </summary>
        public long ViewIdValue { get; set; } = -1;
        public int ProfileKind { get; set; }
        public int SourceKind { get; set; }
        public int ScopeKind { get; set; }
        /// <summary>
        /// Element ids are stored as raw long values, not as element id objects.
        /// </summary>
        public List<long> ElementIdValues { get; set; } = new();
        public List<double> ManualMmValues { get; set; } = new();
        public List<string> ManualLabels { get; set; } = new();
        public string WidthParameterName { get; set; } = "";
        public string HeightParameterName { get; set; } = "";
        /// <summary>
        /// Both analyse flags start true, so a new request checks width and height unless a caller
        /// turns one off.
        /// </summary>
        public bool AnalyzeWidth { get; set; } = true;
        public bool AnalyzeHeight { get; set; } = true;
        public bool PreviewOnly { get; set; }
        public bool DuplicateType { get; set; } = true;
        /// <summary>
        /// Carries the rows to write back; each names an element, a parameter, a target in mm and
        /// whether it is a type parameter.
        /// </summary>
        public List<LoBanAdvisorApplyRow> ApplyRows { get; set; } = new();
    }

    public class LoBanAdvisorApplyRow
    {
        public long ElementIdValue { get; set; }
        public string ParameterName { get; set; } = "";
        public string Measurement { get; set; } = "";
        public double TargetMm { get; set; }
        public bool IsTypeParameter { get; set; }
        public double PreviewedCurrentMm { get; set; }
    }

    public class LoBanAdvisorRow
    {
        public long ElementIdValue { get; set; }
        public long TypeIdValue { get; set; }
        public long ViewIdValue { get; set; } = -1;
        public string ElementName { get; set; } = "";
        public string TypeName { get; set; } = "";
        public string Category { get; set; } = "";
        public string Measurement { get; set; } = "";
        /// <summary>
        /// Indexes a measurement within its element, so one element can yield several rows.
        /// </summary>
        public int SegmentIndex { get; set; }
        public double CurrentMm { get; set; }
        public string Palace { get; set; } = "";
        public string SmallPalace { get; set; } = "";
        public string Rating { get; set; } = "";
        public bool IsGood { get; set; }
        public bool IsBoundary { get; set; }
        /// <summary>
        /// LowerMm, UpperMm and NearestMm are shown as a dash in the view model when they are zero
        /// or negative.
        /// </summary>
        public double LowerMm { get; set; }
        public double UpperMm { get; set; }
        public double NearestMm { get; set; }
        public double DeltaMm { get; set; }
        public string Source { get; set; } = "";
        public bool IsTypeParameter { get; set; }
        public bool IsReadOnly { get; set; }
        public bool CanApply { get; set; }
        public string ParameterName { get; set; } = "";
        public int AffectedInstanceCount { get; set; }
        public string Error { get; set; } = "";
        public bool IsSelected { get; set; }
    }

    public class LoBanAdvisorResult
    {
        public bool Success { get; set; }
        public int ElementsRead { get; set; }
        public int MeasurementsAnalyzed { get; set; }
        public int GoodCount { get; set; }
        public int BadCount { get; set; }
        public int BoundaryCount { get; set; }
        public int UnsupportedCount { get; set; }
        public int ChangedCount { get; set; }
        public int TypesDuplicated { get; set; }
        public int FailedCount { get; set; }
        public int SkippedNoOp { get; set; }
        public string Message { get; set; } = "";
        public List<LoBanAdvisorRow> Rows { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// Status shown in the UI comes from the Rating string alone, not from the IsGood or IsBoundary
    /// flags.
    /// </summary>
    public class LoBanAdvisorRowVm : FenbeVel.WPF.ViewModelBase, IStatusBucket
    {
        private bool _isSelected;

        public long ElementIdValue { get; set; }
        public long TypeIdValue { get; set; }
        public long ViewIdValue { get; set; }
        public int SegmentIndex { get; set; }
        public string ElementName { get; set; }
        public string TypeName { get; set; }
        public string Category { get; set; }
        public string Measurement { get; set; }
        public double CurrentMm { get; set; }
        /// <summary>
        /// Invariant culture keeps "." as the decimal separator on any locale; "0.#" keeps at most
        /// one decimal, so 1234.56 shows as "1234.6" and 1234.0 as "1234".
        /// </summary>
        public string CurrentText => CurrentMm.ToString("0.#", CultureInfo.InvariantCulture);
        public string Palace { get; set; }
        public string SmallPalace { get; set; }
        public string Rating { get; set; }

        public string StatusText => Rating;

        /// <summary>
        /// Comparisons are ordinal and case-sensitive, so "good" or any other rating maps to an
        /// empty bucket.
        /// </summary>
        public string StatusBucket
        {
            get
            {
                if (string.Equals(Rating, "Good", System.StringComparison.Ordinal)) return "Ready";
                if (string.Equals(Rating, "Bad", System.StringComparison.Ordinal)) return "Error";
                if (string.Equals(Rating, "Boundary", System.StringComparison.Ordinal)) return "Warning";
                return "";
            }
        }

        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);

        /// <summary>
        /// Good, Bad and Boundary are checked before Error, so an error text only appears for other
        /// ratings. For Invalid or Unsupported, a non-empty Error replaces the fixed message.
        /// </summary>
        public string StatusDetail
        {
            get
            {
                if (string.Equals(Rating, "Good", System.StringComparison.Ordinal)) return "Cung tốt.";
                if (string.Equals(Rating, "Bad", System.StringComparison.Ordinal)) return "Cung xấu.";
                if (string.Equals(Rating, "Boundary", System.StringComparison.Ordinal))
                    return "Sát ranh đổi cung tốt/xấu — sai số thi công có thể lật kết quả.";
                if (!string.IsNullOrEmpty(Error)) return Error;
                if (string.Equals(Rating, "Invalid", System.StringComparison.Ordinal)) return "Kích thước không hợp lệ.";
                if (string.Equals(Rating, "Unsupported", System.StringComparison.Ordinal)) return "Không đọc được tham số.";
                return "";
            }
        }
        public bool IsGood { get; set; }
        public double LowerMm { get; set; }
        public double UpperMm { get; set; }
        public double NearestMm { get; set; }
        public double DeltaMm { get; set; }
        /// <summary>
        /// Format "0" rounds to whole millimetres, so 1234.6 shows as "1235".
        /// </summary>
        public string LowerText => LowerMm > 0 ? LowerMm.ToString("0", CultureInfo.InvariantCulture) : "—";
        public string UpperText => UpperMm > 0 ? UpperMm.ToString("0", CultureInfo.InvariantCulture) : "—";
        public string NearestText => NearestMm > 0 ? NearestMm.ToString("0", CultureInfo.InvariantCulture) : "—";
        /// <summary>
        /// The three sections force a sign: 12.4 gives "+12", -3.7 gives "-4", and 0.3, which
        /// rounds to zero, takes the third section and gives "0".
        /// </summary>
        public string DeltaText => DeltaMm.ToString("+0;-0;0", CultureInfo.InvariantCulture);
        public string Source { get; set; }
        public bool IsTypeParameter { get; set; }
        public bool IsReadOnly { get; set; }
        public bool CanApply { get; set; }
        public string ParameterName { get; set; }
        public int AffectedInstanceCount { get; set; }
        public string Error { get; set; }
        public string ScopeLabel => IsTypeParameter ? "Type" : "Instance";

        /// <summary>
        /// A single callback rather than an event; the owner assigns it after building the view
        /// model.
        /// </summary>
        public System.Action SelectedChanged { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The callback runs only when SetProperty returns true, and the null check allows
                // rows with no callback.
                if (SetProperty(ref _isSelected, value, nameof(IsSelected)))
                    SelectedChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns null for a null row, so callers that project lists must drop nulls themselves.
        /// </summary>
        public static LoBanAdvisorRowVm From(LoBanAdvisorRow row)
        {
            if (row == null) return null;
            // SelectedChanged is never set in this initializer, so assigning IsSelected here
            // cannot fire the callback.
            return new LoBanAdvisorRowVm
            {
                ElementIdValue = row.ElementIdValue,
                TypeIdValue = row.TypeIdValue,
                ViewIdValue = row.ViewIdValue,
                SegmentIndex = row.SegmentIndex,
                ElementName = row.ElementName,
                TypeName = row.TypeName,
                Category = row.Category,
                Measurement = row.Measurement,
                CurrentMm = row.CurrentMm,
                Palace = row.Palace,
                SmallPalace = row.SmallPalace,
                Rating = row.Rating,
                IsGood = row.IsGood,
                LowerMm = row.LowerMm,
                UpperMm = row.UpperMm,
                NearestMm = row.NearestMm,
                DeltaMm = row.DeltaMm,
                Source = row.Source,
                IsTypeParameter = row.IsTypeParameter,
                IsReadOnly = row.IsReadOnly,
                CanApply = row.CanApply,
                ParameterName = row.ParameterName,
                AffectedInstanceCount = row.AffectedInstanceCount,
                Error = row.Error,
                IsSelected = row.IsSelected && row.CanApply
            };
        }
    }
}
