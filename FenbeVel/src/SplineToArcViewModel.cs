/*
 * Holds the spline-to-arc settings and drives one conversion per Convert call. Saved tolerance and
 * keep-original values load at construction. Convert validates the tolerance, saves settings, and
 * hands a callback to RaiseRevit that takes pre-selected splines or an interactive pick, runs
 * SplineToArcEngine.Execute, then posts the outcome through the WPF dispatcher. IsLoading gates
 * ConvertCommand while a run is in progress, and Dispose saves settings once more.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
    /// <summary>
    /// Persisted form of the dialog options; the initialisers (5 mm, KeepOriginal false) apply when
    /// nothing was saved.
    /// </summary>
    public class SplineToArcSettings
    {
        public double ToleranceMm { get; set; } = 5.0;
        public bool   KeepOriginal { get; set; }

        public const string Key = "SplineToArc";
    }

    public class SplineToArcViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        private          Document   _doc => _uidoc.Document;
        private          bool       _isDisposed;
        private          double     _toleranceMm;
        private          bool       _keepOriginal;

        public ICommand ConvertCommand { get; }

        public string Title { get; }

        public SplineToArcViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            Title  = "FenbeVel - Spline To Arc";

            StatusText = "Quét chọn 1 hoặc nhiều spline trong Revit rồi bấm CONVERT (hoặc bấm trước để pick thủ công).";

            // A null from Load falls back to a fresh instance with default values.
            var saved = AQSettingsManager.Load<SplineToArcSettings>(SplineToArcSettings.Key)
                       ?? new SplineToArcSettings();
            _toleranceMm  = saved.ToleranceMm;
            _keepOriginal = saved.KeepOriginal;

            // CanExecute requires no run in progress and a positive tolerance; RaiseCommandStates
            // prompts WPF to re-check it.
            ConvertCommand = new RelayCommand(Convert,
                () => !IsLoading && ToleranceMm > 0);
        }

        // ─── Revit-bound properties ────────────────────────────────────────
        public double ToleranceMm
        {
            get => _toleranceMm;
            // Only a real change re-queries command states, since a zero or negative tolerance
            // disables ConvertCommand.
            set { if (SetProperty(ref _toleranceMm, value)) RaiseCommandStates(); }
        }

        public bool KeepOriginal
        {
            get => _keepOriginal;
            set => SetProperty(ref _keepOriginal, value);
        }

        private string _lastSummary = "Ready.";

        public string LastSummary
        {
            get => _lastSummary;
            set => SetProperty(ref _lastSummary, value);
        }

        // ─── convert action ────────────────────────────────────────────────
        private void Convert()
        {
            // Written as !(x > 0) so NaN is rejected along with zero and negatives.
            if (!(ToleranceMm > 0))
            {
                AQMessageBox.ShowWarning("Tolerance phải > 0.");
                return;
            }

            double tolFeet     = DCQUnitUtils.MmToFeet(ToleranceMm);
            // Values are copied into locals so the Revit callback uses the settings as they were
            // at click time.
            bool   keepOriginal = KeepOriginal;

            IsLoading = true;
            StatusText = "Đang đọc các đường đã quét chọn...";
            // Settings are stored before the Revit work, so they persist even if conversion fails
            // or is cancelled.
            SaveSettings();

            RaiseRevit(
                app =>
                {
                    var uidoc = app.ActiveUIDocument;
                    var doc   = uidoc.Document;
                    string endMsg = null;
                    SplineToArcEngine.Result result = null;

                    try
                    {
                        // prefer pre-selected spline elements
                        var preIds = uidoc.Selection.GetElementIds()
                            .Where(id => SplineToArcEngine.IsSpline(doc.GetElement(id)))
                            .ToList();

                        // Pre-selection is filtered to splines first; PickObjects runs only when
                        // none remain, e.g. a selection of walls only leads to the pick prompt.
                        if (preIds.Count == 0)
                        {
                            // otherwise, pick interactively
                            preIds = uidoc.Selection.PickObjects(
                                    ObjectType.Element,
                                    new SplineSelectionFilter(),
                                    "Chọn các spline cần chuyển thành arc rồi bấm Finish...")
                                .Select(r => r.ElementId)
                                .ToList();
                        }

                        result = SplineToArcEngine.Execute(doc, preIds, tolFeet, keepOriginal);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Pressing Esc during PickObjects lands here: result stays null, so only
                        // this message is shown.
                        endMsg = "Đã huỷ.";
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("SplineToArc.Convert", ex);
                        endMsg = "Lỗi: " + ex.Message;
                    }

                    // Property updates go through the WPF dispatcher; IsLoading is cleared whether
                    // or not a result came back.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        if (result != null)
                        {
                            LastSummary = result.Message;
                            StatusText  = result.Message;
                        }
                        else
                        {
                            StatusText = endMsg ?? "Không thực hiện.";
                        }
                        RaiseCommandStates();
                    });
                },
                ex =>
                {
                    // Failure callback of RaiseRevit: resets loading and shows the error so the
                    // command can run again.
                    IsLoading  = false;
                    StatusText = "Lỗi: " + ex.Message;
                    RaiseCommandStates();
                });
        }

        private void RaiseCommandStates()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private void SaveSettings()
        {
            // Save errors are logged and swallowed, so neither Convert nor Dispose is interrupted
            // by them.
            try
            {
                AQSettingsManager.Save(SplineToArcSettings.Key, new SplineToArcSettings
                {
                    ToleranceMm  = ToleranceMm,
                    KeepOriginal = KeepOriginal
                });
            }
            catch (Exception ex) { AQLogger.ErrorSilent("SplineToArcViewModel.SaveSettings", ex); }
        }

        // ─── selection filter ──────────────────────────────────────────────
        private class SplineSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)        => SplineToArcEngine.IsSpline(elem);
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls save settings only once.
            if (_isDisposed) return;
            _isDisposed = true;
            SaveSettings();
        }
    }
}
