/*
 * Drives the Site Map window. On opening it reads the document's survey context and the XY extent
 * of its model elements, then lists zoom levels for the chosen tile source over that extent plus a
 * margin. Changes to source, margin and zoom all rebuild the list through RefreshZoomOptions.
 * Place downloads and stitches the tiles on a worker thread into a temporary PNG, then hands
 * placement to Revit through RaiseRevit, which calls SiteMapPlacer.Place on a plan view inside one
 * transaction. The busy state, status text and both commands follow IsLoading and CanPlace, and
 * source, margin and zoom are saved for the next opening.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Site Map: đọc lưới chiếu của file, đổi khu đất (cộng lề) ra khung lat/lon, chọn mức zoom,
    /// tải và ghép ảnh ngoài luồng Revit rồi đặt ảnh vào mặt bằng qua RaiseRevit.
    /// </summary>
    public class SiteMapViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>Mức zoom thấp nhất được liệt kê; thấp hơn thì ảnh quá thô cho một khu đất.</summary>
        internal const int MinZoom = 14;

        private readonly UIDocument _uidoc;
        private readonly Window _window;
        private readonly AQGeoContext _geo;
        /// <summary>
        /// Model-space XY extent in feet, read once in the constructor; all zero when the document
        /// has no model element with a bounding box.
        /// </summary>
        private readonly double _minXFeet, _minYFeet, _maxXFeet, _maxYFeet;
        /// <summary>
        /// Created anew by each Place; CancelCommand and Dispose cancel it.
        /// </summary>
        private CancellationTokenSource _cancel;
        private bool _isDisposed;

        public string Title { get; } = "FenbeVel - Site Map";
        public ObservableCollection<string> Findings { get; } = new ObservableCollection<string>();
        public IReadOnlyList<SiteMapTileSource> Sources => SiteMapTileSource.Builtin;
        public ObservableCollection<SiteMapZoomOption> ZoomOptions { get; } = new ObservableCollection<SiteMapZoomOption>();

        public ICommand PlaceCommand { get; }
        public ICommand CancelCommand { get; }

        public SiteMapViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            _window = window;
            // Findings from reading the geo context are shown in the window, together with any
            // added below.
            _geo = AQGeoContext.Read(uidoc.Document);
            foreach (string f in _geo.Findings) Findings.Add(f);

            // Khu đất = hộp bao các cấu kiện model; file trống thì lấy quanh Internal Origin.
            if (!TryReadSiteExtent(uidoc.Document, out _minXFeet, out _minYFeet, out _maxXFeet, out _maxYFeet))
                Findings.Add("Không tìm thấy cấu kiện nào có hộp bao — lấy khung quanh Internal Origin.");

            SiteMapSettings settings = AQSettingsManager.Load<SiteMapSettings>(SiteMapSettings.Key);
            // Margin and source are set before RefreshZoomOptions runs, because building the zoom
            // list reads both.
            _marginM = settings.MarginM;
            // A saved source name not in the built-in list falls back to Esri World Imagery.
            _selectedSource = SiteMapTileSource.Builtin.FirstOrDefault(s => s.Name == settings.SourceName) ?? SiteMapTileSource.EsriWorldImagery;

            // Place is enabled only while CanPlace holds, and Cancel only while a download is
            // running.
            PlaceCommand = new RelayCommand(Place, () => CanPlace);
            CancelCommand = new RelayCommand(() => _cancel?.Cancel(), () => IsLoading);

            // The saved zoom is preferred if it is listed and not too large.
            RefreshZoomOptions(settings.Zoom);
            StatusText = BlockerText ?? "Chọn mức zoom rồi bấm tải và đặt ảnh.";
        }

        /// <summary>Lưới chiếu đã biết (kinh tuyến trục) và đổi được model ↔ lưới.</summary>
        public bool GridReady => _geo.GridIsDefined && !double.IsNaN(_geo.TrueNorthDeg);

        /// <summary>
        /// Null when the grid is ready; otherwise its text replaces the usual hint.
        /// </summary>
        public string BlockerText => GridReady
            ? null
            : "Chưa đặt được ảnh: file chưa có đủ Location and Site và toạ độ chia sẻ để giải kinh tuyến trục. Khai Location và Survey Point theo VN-2000 rồi mở lại tool.";

        private SiteMapTileSource _selectedSource;
        public SiteMapTileSource SelectedSource
        {
            get => _selectedSource;
            // A new source can have a different maximum zoom, so the list is rebuilt, keeping the
            // current zoom when it is still allowed.
            set { if (SetProperty(ref _selectedSource, value)) RefreshZoomOptions(_selectedZoom?.Zoom ?? 0); }
        }

        private double _marginM;
        /// <summary>Lề (m) cộng mỗi phía quanh khu đất.</summary>
        public double MarginM
        {
            get => _marginM;
            // Negative margins are clamped to 0, and because the site box depends on the margin,
            // the zoom list is rebuilt.
            set { if (SetProperty(ref _marginM, Math.Max(0, value))) RefreshZoomOptions(_selectedZoom?.Zoom ?? 0); }
        }

        private SiteMapZoomOption _selectedZoom;
        /// <summary>A zoom past the pixel ceiling is listed but cannot be chosen.</summary>
        public SiteMapZoomOption SelectedZoom
        {
            get => _selectedZoom;
            set
            {
                // A too-large option is refused by returning before SetProperty, so the previous
                // selection stays.
                if (value != null && value.TooLarge) return;
                if (SetProperty(ref _selectedZoom, value)) OnPropertyChanged(nameof(CanPlace));
            }
        }

        public bool CanPlace => GridReady && _selectedZoom != null && !_selectedZoom.TooLarge && _selectedSource != null && !IsLoading;

        private void RefreshZoomOptions(int preferredZoom)
        {
            ZoomOptions.Clear();
            // The backing field is reset directly; the notifications at the end tell the view
            // about the new selection once.
            _selectedZoom = null;
            // Without a ready grid, a source or a site box, the list stays empty and nothing is
            // selected, so CanPlace is false.
            if (GridReady && _selectedSource != null
                && TryGetSiteBox(_geo, _minXFeet, _minYFeet, _maxXFeet, _maxYFeet, _marginM, out var nw, out var se))
            {
                foreach (SiteMapZoomOption option in BuildZoomOptions(_selectedSource, nw, se)) ZoomOptions.Add(option);
                // Options run from low to high zoom, so the fallback picks the highest zoom under
                // the ceiling.
                _selectedZoom = ZoomOptions.FirstOrDefault(o => o.Zoom == preferredZoom && !o.TooLarge)
                    ?? ZoomOptions.LastOrDefault(o => !o.TooLarge);
            }
            OnPropertyChanged(nameof(SelectedZoom));
            OnPropertyChanged(nameof(CanPlace));
        }

        /// <summary>
        /// Khung lat/lon (Tây Bắc, Đông Nam) phủ hộp model (feet) cộng lề marginM mỗi phía:
        /// bốn góc đổi sang lưới, nới lề trên lưới, rồi bốn góc lưới đổi sang WGS-84.
        /// </summary>
        internal static bool TryGetSiteBox(AQGeoContext ctx, double minXFeet, double minYFeet, double maxXFeet, double maxYFeet,
            double marginM, out AQGeoVN2000.LatLon northWest, out AQGeoVN2000.LatLon southEast)
        {
            northWest = default;
            southEast = default;
            // Without a defined grid nothing can be converted, so both corners stay default and
            // false is returned.
            if (!ctx.GridIsDefined) return false;
            double minE = double.MaxValue, maxE = double.MinValue, minN = double.MaxValue, maxN = double.MinValue;
            // ModelToSurvey need not keep the model axes aligned with the grid, so all four
            // corners are converted and their extremes taken.
            foreach (var (x, y) in new[] { (minXFeet, minYFeet), (maxXFeet, minYFeet), (maxXFeet, maxYFeet), (minXFeet, maxYFeet) })
            {
                AQGeoVN2000.Grid g = ctx.ModelToSurvey(x, y);
                minE = Math.Min(minE, g.Easting); maxE = Math.Max(maxE, g.Easting);
                minN = Math.Min(minN, g.Northing); maxN = Math.Max(maxN, g.Northing);
            }
            // The margin is added in grid units on every side: with eastings 1000 to 1200 and a 50
            // m margin the range becomes 950 to 1250.
            minE -= marginM; maxE += marginM; minN -= marginM; maxN += marginM;
            // Lưới lệch Bắc thật một chút (hội tụ kinh tuyến), nên lấy cả bốn góc cho chắc phủ đủ.
            var corners = new[] { new AQGeoVN2000.Grid(minE, minN), new AQGeoVN2000.Grid(maxE, minN), new AQGeoVN2000.Grid(maxE, maxN), new AQGeoVN2000.Grid(minE, maxN) }
                .Select(ctx.SurveyToWgs84).ToList();
            // North-west takes the largest latitude and smallest longitude of the four converted
            // corners, and south-east the opposite, so the lat/lon box covers the whole grid box.
            northWest = new AQGeoVN2000.LatLon(corners.Max(c => c.LatDeg), corners.Min(c => c.LonDeg));
            southEast = new AQGeoVN2000.LatLon(corners.Min(c => c.LatDeg), corners.Max(c => c.LonDeg));
            return true;
        }

        /// <summary>Một lựa chọn cho mỗi mức zoom từ MinZoom đến MaxZoom của nguồn, kèm số tile đã có trong cache.</summary>
        internal static List<SiteMapZoomOption> BuildZoomOptions(SiteMapTileSource source, AQGeoVN2000.LatLon northWest, AQGeoVN2000.LatLon southEast)
        {
            var options = new List<SiteMapZoomOption>();
            // If the source's MaxZoom is below MinZoom the list is empty; with MaxZoom 19 it holds
            // six options, 14 to 19.
            for (int z = MinZoom; z <= source.MaxZoom; z++)
            {
                SiteMapPlan plan = SiteMapPlan.Build(northWest, southEast, z);
                // A plan past the ceiling is never downloaded, so its cache is not counted.
                options.Add(new SiteMapZoomOption { Zoom = z, Plan = plan, CachedTiles = plan.ExceedsCeiling ? 0 : SiteMapDownloader.CountCached(source, plan) });
            }
            return options;
        }

        /// <summary>Hộp bao XY (feet) của các cấu kiện model; false khi không có cấu kiện nào.</summary>
        private static bool TryReadSiteExtent(Document doc, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            // Only element instances are scanned, and only those in model categories count, so
            // annotations and views do not widen the site.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                // Passing null asks for the model-space box; elements without one are skipped.
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                // The box's four XY corners go through its transform so a rotated box still bounds
                // the element in plan; Z is dropped.
                foreach (XYZ c in new[] { bb.Min, new XYZ(bb.Max.X, bb.Min.Y, 0), bb.Max, new XYZ(bb.Min.X, bb.Max.Y, 0) })
                {
                    XYZ p = bb.Transform.OfPoint(c);
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            }
            // If no corner was read, minX is still double.MaxValue and this test fails.
            if (minX <= maxX) return true;
            // The zeroed extent gives a site box of just the margin around the model origin.
            minX = minY = maxX = maxY = 0;
            return false;
        }

        /// <summary>
        /// async void because it runs as a command handler; download failures are caught here and
        /// turned into status text.
        /// </summary>
        private async void Place()
        {
            if (!CanPlace) return;
            // Source and zoom are copied before the await, so changes made in the window during
            // the download do not affect this run.
            SiteMapTileSource source = _selectedSource;
            SiteMapZoomOption option = _selectedZoom;
            // A GUID in the name keeps concurrent or leftover temp files from clashing.
            string pngPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FenbeVel-SiteMap-" + Guid.NewGuid().ToString("N") + ".png");
            _cancel = new CancellationTokenSource();
            SetBusy(true, "Đang tải ảnh...");
            // Settings are saved when placing starts, so the choice is kept even if the download
            // fails.
            SaveSettings();

            SiteMapDownloadResult download;
            try
            {
                // Tải và ghép ngoài luồng Revit; Progress<T> đưa dòng trạng thái về luồng giao diện.
                var progress = new Progress<string>(s => StatusText = s);
                CancellationToken token = _cancel.Token;
                // Task.Run keeps downloading off the UI thread; the await resumes on the UI
                // thread, so the catch blocks can set UI state directly.
                download = await Task.Run(() => SiteMapDownloader.RunAsync(source, option.Plan, pngPath, progress, token));
            }
            catch (OperationCanceledException)
            {
                SetBusy(false, "Đã huỷ tải ảnh.");
                return;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("SiteMap.Download", ex);
                SetBusy(false, "Không tải được ảnh: " + ex.Message);
                return;
            }

            // Invariant culture keeps the decimal separator and the date format the same on every
            // machine.
            string provenance = string.Format(CultureInfo.InvariantCulture,
                "{0} z{1}, {2:F2} m/px, tải {3:yyyy-MM-dd}; kinh tuyến trục {4}, k0 = {5}. © {6}",
                source.Name, option.Zoom, option.Plan.MetresPerPixel, DateTime.Now,
                AQGeoVN2000.FormatMeridian(_geo.Lon0Deg), _geo.K0, source.Attribution);
            StatusText = "Đang đặt ảnh vào mặt bằng...";
            // The first delegate gets a UIApplication and opens its own transaction; the second
            // handles an exception the call reports.
            RaiseRevit(app =>
            {
                string summary;
                try
                {
                    Document doc = app.ActiveUIDocument.Document;
                    // FindPlanView picks the plan to use, starting from the active view.
                    View plan = SiteMapPlacer.FindPlanView(doc, app.ActiveUIDocument.ActiveView);
                    if (plan == null)
                    {
                        summary = "Không có mặt bằng (Floor Plan) nào để đặt ảnh.";
                    }
                    else
                    {
                        // The image is placed at the plan's level elevation, or 0 when the view
                        // has no level.
                        double elevationFeet = plan.GenLevel?.Elevation ?? 0;
                        SiteMapPlacer.PlacementResult placed;
                        using (var t = new Transaction(doc, "FenbeVel - Site Map"))
                        {
                            t.Start();
                            placed = SiteMapPlacer.Place(doc, plan, _geo, option.Plan, pngPath, elevationFeet, provenance);
                            t.Commit();
                        }
                        // Tiles the download could not get are reported in the summary.
                        summary = placed.Summary + (download.TilesMissing > 0
                            ? string.Format(CultureInfo.InvariantCulture, " Thiếu {0} tile (để trống).", download.TilesMissing)
                            : string.Empty);
                    }
                }
                finally
                {
                    // Ảnh đã được nhập vào file, tệp tạm không cần nữa.
                    try { System.IO.File.Delete(pngPath); } catch (Exception) { }
                }
                // The result is marshalled back to the window's thread before bound properties
                // change.
                OnUi(() => SetBusy(false, summary));
            }, ex =>
            {
                AQLogger.ErrorSilent("SiteMap.Place", ex);
                SetBusy(false, "Không đặt được ảnh: " + ex.Message);
            });
        }

        private void SetBusy(bool busy, string status)
        {
            IsLoading = busy;
            StatusText = status;
            OnPropertyChanged(nameof(CanPlace));
            // InvalidateRequerySuggested makes WPF re-query the commands' CanExecute, so the
            // buttons follow the busy state.
            CommandManager.InvalidateRequerySuggested();
        }

        private void SaveSettings()
        {
            // Zoom falls back to 17 when nothing is selected, and the source to Esri World
            // Imagery.
            AQSettingsManager.Save(SiteMapSettings.Key, new SiteMapSettings
            {
                MarginM = _marginM,
                SourceName = _selectedSource?.Name ?? SiteMapTileSource.EsriWorldImagery.Name,
                Zoom = _selectedZoom?.Zoom ?? 17,
            });
        }

        private void OnUi(Action action)
        {
            var dispatcher = _window?.Dispatcher;
            // Off the window's thread the action runs synchronously through Invoke; on that
            // thread, or without a window, it runs inline.
            if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.Invoke(action); return; }
            action();
        }

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            // Cancelling stops a download still in progress when the window closes.
            _cancel?.Cancel();
            _cancel?.Dispose();
        }
    }
}
