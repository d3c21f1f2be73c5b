/*
 * Exports the active Revit 3D view as a KMZ placed by geographic position. It can also write a
 * lat/lon into the file's site location, or a converted VN-2000 grid position into the Survey
 * Point. The constructor reads an AQGeoContext snapshot, builds the anchor list, restores the
 * per-document choice saved through AQSettingsManager, and wires the commands. Most setters then
 * re-run UpdateBlocker, raise CanExport and save the choice again. Revit work goes through
 * RaiseRevit and reports back through OnUi; after a committed write, ReloadGeo rereads the
 * snapshot.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;
using Microsoft.Win32;

namespace FenbeVel
{
    /// <summary>
    /// Xuất 3D View ra KMZ đặt đúng vị trí địa lý trên Google Earth.
    ///
    /// Báo tệp đã ghi xong là đúng việc, nhưng nó không chứng minh cấu kiện nằm
    /// đúng chỗ. Chỉ tool suy ra vị trí (lat/lon↔VN-2000 + kinh tuyến trục) mới
    /// giúp phần đó tin: xuất rồi tự mở Google Earth kiểm lại, vì mọi thứ khác
    /// chỉ nhìn file chạy tốt.
    ///
    /// Chủ động: ghi lat/lon vào Location của file; chọn/chỉ định điểm toạ độ thật
    /// làm Survey Point rồi đi ngược lại lat/lon để xuất.
    /// </summary>
    public class EarthKmzViewModel : RevitViewModelBase
    {
        /// <summary>
        /// Exact foot-to-metre factor. Base-point and picked positions are read in Revit internal
        /// feet and shown in metres, e.g. 100 ft → 30.48 m.
        /// </summary>
        private const double FeetToM = 0.3048;

        private readonly UIDocument _uidoc;
        private readonly View3D _view;
        private readonly Window _owner;
        /// <summary>
        /// Loaded once in the constructor and shared by every RememberGridChoice call. _docKey
        /// selects this document's entry inside it.
        /// </summary>
        private readonly EarthKmzSettings _settings;
        private readonly string _docKey;

        /// <summary>
        /// Snapshot of the document's site location, shared coordinates, grid and true north. It is
        /// not readonly because ReloadGeo replaces it after a write, and the derived texts read it
        /// again on their next notification.
        /// </summary>
        private AQGeoContext _geo;

        /// <summary>
        /// Holds _geo.Findings plus the notes the constructor adds. ResultLines receives export
        /// output. CalcLines receives conversion and write reports and is cleared by DropCalcResult
        /// whenever a converted result is discarded.
        /// </summary>
        public ObservableCollection<string> Findings { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ResultLines { get; } = new ObservableCollection<string>();
        public ObservableCollection<EarthKmzMeridian> StandardMeridians { get; } = new ObservableCollection<EarthKmzMeridian>();
        public ObservableCollection<string> CalcLines { get; } = new ObservableCollection<string>();
        public ObservableCollection<EarthKmzAnchorChoice> AnchorChoices { get; } = new ObservableCollection<EarthKmzAnchorChoice>();

        /// <summary>
        /// Passed unchanged into EarthKmzRequest.LevelOfDetail at export; nothing in this class
        /// checks its range.
        /// </summary>
        public int LevelOfDetail { get; set; } = 6;

        public string Title { get; }
        /// <summary>
        /// True only when the grid was solved from the site location alone and the solved meridian
        /// is a standard one; a grid sourced from SiteLocationProjectBase does not qualify.
        /// ReloadGeo recomputes it after writes.
        /// </summary>
        public bool CanSolveFromRevit { get; private set; }
        public string GridFromRevitWhy { get; private set; }

        public EarthKmzViewModel(UIDocument uidoc, Window owner)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            _owner = owner;
            Title = "FenbeVel - Earth KMZ";
            // Any active view that is not a View3D gives null. The window still opens, but
            // CanExport and UpdateBlocker both stop on _view == null.
            _view = uidoc.ActiveView as View3D;
            _geo = AQGeoContext.Read(uidoc.Document);

            foreach (string f in _geo.Findings) Findings.Add(f);
            if (_view == null)
                Findings.Add("View hiện hành không phải 3D View. Hãy mở một 3D View rồi mở lại tool.");
            // The meridian list is filled before any saved or file meridian is matched, because
            // the restore loops below select an instance from this collection.
            foreach (double lon0 in AQGeoVN2000.StandardCentralMeridians)
                StandardMeridians.Add(new EarthKmzMeridian { Lon0Deg = lon0 });

            // Computed before BuildAnchorChoices and ExplainWhyRevitCannotSolve, and before the
            // saved mode is resolved, which needs it to reject FromRevit.
            CanSolveFromRevit = _geo.GridSource == AQGeoSource.SiteLocation
                && _geo.MeridianIsStandard;
            BuildAnchorChoices();
            GridFromRevitWhy = ExplainWhyRevitCannotSolve();

            _settings = AQSettingsManager.Load<EarthKmzSettings>("EarthKmz");
            _docKey = EarthKmzSettings.KeyFor(uidoc.Document);
            EarthKmzGridChoice saved = _settings.For(_docKey);
            // A saved choice wins. With none, the mode is FromRevit when solvable, else
            // LatLonAnchor. The constructor assigns backing fields directly so the setters' side
            // effects (saving settings, UpdateBlocker, command requery) do not run on a half-built
            // object.
            _gridMode = saved != null
                ? saved.Mode
                : (CanSolveFromRevit ? EarthKmzGridMode.FromRevit : EarthKmzGridMode.LatLonAnchor);
            // A saved FromRevit is downgraded when the file no longer lets the meridian be solved,
            // e.g. after its Location was cleared.
            if (_gridMode == EarthKmzGridMode.FromRevit && !CanSolveFromRevit)
                _gridMode = EarthKmzGridMode.LatLonAnchor;

            // Typed values are restored only for ByHand with a real saved longitude. The combo
            // match uses a 1e-6° tolerance rather than exact equality; an unmatched longitude
            // still survives in _manualLon0Deg with no combo selection.
            if (saved != null && saved.Mode == EarthKmzGridMode.ByHand && !double.IsNaN(saved.Lon0Deg))
            {
                foreach (EarthKmzMeridian m in StandardMeridians)
                {
                    if (Math.Abs(m.Lon0Deg - saved.Lon0Deg) < 1e-6) { _selectedMeridian = m; break; }
                }
                _manualLon0Deg = saved.Lon0Deg;
                _zone3 = saved.Zone3;
                // k0 follows the zone flag exactly as the ManualZone3 setter does: 3° zone →
                // 0.9999, otherwise 0.9996.
                ManualK0 = saved.Zone3 ? 0.9999 : 0.9996;
                Findings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Lần trước bạn đã khai tay kinh tuyến trục {0} cho chính file này, tool nhớ lại. Đổi được ở khung dưới.",
                    AQGeoVN2000.FormatMeridian(saved.Lon0Deg)));
                // Both saved origin values must be present. Otherwise E/N stay empty and the
                // true-north text keeps its default "0". The invariant F3/F4 formats parse back
                // through ParseOrNaN unchanged.
                if (!double.IsNaN(saved.OriginEastingM) && !double.IsNaN(saved.OriginNorthingM))
                {
                    _manualEastingText = saved.OriginEastingM.ToString("F3", CultureInfo.InvariantCulture);
                    _manualNorthingText = saved.OriginNorthingM.ToString("F3", CultureInfo.InvariantCulture);
                    _manualTrueNorthText = saved.TrueNorthDeg.ToString("F4", CultureInfo.InvariantCulture);
                    Findings.Add(string.Format(CultureInfo.InvariantCulture,
                        "Cùng với vị trí bạn khai: Internal Origin ở E {0:N3} m, N {1:N3} m, góc {2:F3}°.",
                        saved.OriginEastingM, saved.OriginNorthingM, saved.TrueNorthDeg));
                }
            }
            // Must follow BuildAnchorChoices so the saved anchor label can be found among the
            // choices.
            RestoreAnchor(saved);
            // Outside ByHand, the true-north box is prefilled with the saved angle, else the
            // file's angle, else 0. In ByHand it is set only from a saved origin above.
            if (_gridMode != EarthKmzGridMode.ByHand)
            {
                double trueNorth = saved != null
                    ? saved.TrueNorthDeg
                    : (double.IsNaN(_geo.TrueNorthDeg) ? 0d : _geo.TrueNorthDeg);
                _manualTrueNorthText = trueNorth.ToString("F4", CultureInfo.InvariantCulture);
            }

            // Default output is the Documents folder plus the document title with invalid filename
            // characters replaced, e.g. title "Tower A" → "Tower A.kmz".
            _outputPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                SafeFileName(uidoc.Document.Title) + ".kmz");

            // Preselects the Write Location meridian and zone from the file's own grid. Zone3 is
            // chosen only when K0 equals 0.9999 within 1e-12, so any other K0 selects the 0.9996
            // setting.
            if (_geo.GridIsDefined)
            {
                foreach (EarthKmzMeridian m in StandardMeridians)
                {
                    if (Math.Abs(m.Lon0Deg - _geo.Lon0Deg) < 1e-6) { _writeMeridian = m; break; }
                }
                _writeZone3 = Math.Abs(_geo.K0 - 0.9999) < 1e-12;
            }

            // Every command's CanExecute includes !IsLoading, so no new Revit request can be
            // started from the UI while one is pending. Setters call
            // CommandManager.InvalidateRequerySuggested to make WPF re-evaluate these lambdas.
            ExportCommand = new RelayCommand(Export, () => CanExport && !IsLoading);
            BrowseCommand = new RelayCommand(Browse, () => !IsLoading);
            CalcCommand = new RelayCommand(ConvertLatLon, () => !IsLoading);
            ApplyToSurveyPointCommand = new RelayCommand(ApplyToSurveyPoint, () => HasCalcResult && !IsLoading);
            PickModelPointCommand = new RelayCommand(PickModelPoint, () => !IsLoading);
            WriteLocationCommand = new RelayCommand(WriteLocation, () => WriteLatLonParsed && !IsLoading);
            FillFromDocumentCommand = new RelayCommand(FillPlacementFromDocument, () => CanFillFromDocument && !IsLoading);

            // Runs last because it reads the view, the mode, the anchor and the typed boxes, all
            // set above. StatusText then depends on whether a blocker was found.
            UpdateBlocker();
            StatusText = HasBlocker
                ? "Chưa xuất được — đọc dòng cảnh báo màu vàng."
                : "Kiểm tra chẩn đoán toạ độ trước khi xuất.";
        }

        /// <summary>
        /// Có cần hiển thị dòng giải thích hay không.
        /// </summary>
        public bool HasGridFromRevitWhy => !string.IsNullOrEmpty(GridFromRevitWhy);

        /// <summary>
        /// Giải thích CỤ THỂ vì sao Revit không giải được kinh tuyến trục, theo đúng
        /// trạng thái hiện tại.
        /// </summary>
        private string ExplainWhyRevitCannotSolve()
        {
            // Returns null when solvable. Otherwise it reports the first matching cause in this
            // order: unusable site location, missing shared coordinates, non-standard solved
            // meridian, then a too-large residual between the two sources.
            if (CanSolveFromRevit) return null;

            if (!_geo.SiteLocationUsable)
            {
                return "Mờ vì Location của file không dùng được: nó trống, hoặc trỏ ra ngoài lãnh thổ Việt Nam. Sửa ở Manage → Location, hoặc khai tay bên dưới.";
            }
            if (!_geo.HasSharedCoordinates)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "Mờ vì file chưa có toạ độ chia sẻ: gốc model ở E {0:N2} m, N {1:N2} m — gần bằng 0, tức là chưa ai gán toạ độ thật cho file. " +
                    "Location của file thì đúng, nhưng một chân không đủ: muốn giải kinh tuyến trục phải có cả Location (công trình ở đâu trên địa cầu) và toạ độ chia sẻ (model ở đâu trên lưới). " +
                    "Với file này khai tay là đường duy nhất.",
                    _geo.OriginEastingM, _geo.OriginNorthingM);
            }
            if (_geo.GridSource == AQGeoSource.SiteLocation && !_geo.MeridianIsStandard)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "Mờ vì giải ra {0:F4}°, không trùng kinh tuyến trục nào trong Thông tư 24/2025 và cũng không đủ gần một giá trị chuẩn để chốt. " +
                    "Đó là sai số của Location lộ ra, không phải một lưới chiếu thật. Khai tay bên dưới.",
                    _geo.Lon0Deg);
            }
            // Fall-through case: the residual is printed with no decimals and invariant grouping,
            // e.g. 1234.6 → "1,235".
            return string.Format(CultureInfo.InvariantCulture,
                "Mờ vì hai nguồn lệch nhau {0:N0} m — quá lớn để chốt một kinh tuyến trục mà không đoán. Thường là Location trỏ sai tỉnh, hoặc toạ độ chia sẻ thuộc một lưới chiếu khác. Khai tay bên dưới.",
                _geo.GridResidualM);
        }

        // ═══ Định vị ═══
        // Đủ hai yếu tố: kinh tuyến trục (lưới chiếu) và vị trí Internal Origin trên
        // lưới đó (E, N). Nguồn có thể tự động (từ file) hoặc khai tay từng ô.

        private EarthKmzGridMode _gridMode;

        /// <summary>
        /// Cách định vị đang chọn. Không chọn được "từ Revit" khi Revit không giải
        /// được kinh tuyến trục — khi đó rơi về neo theo lat/lon.
        /// </summary>
        public EarthKmzGridMode GridMode
        {
            get { return _gridMode; }
            set
            {
                // A request for FromRevit is coerced to LatLonAnchor when the file cannot solve a
                // meridian. If the coerced value equals the current mode, SetProperty returns
                // false and nothing below runs.
                EarthKmzGridMode requested = value;
                if (requested == EarthKmzGridMode.FromRevit && !CanSolveFromRevit)
                    requested = EarthKmzGridMode.LatLonAnchor;
                if (!SetProperty(ref _gridMode, requested)) return;
                // The radio flags, texts, problem flags and CanExport have no backing fields of
                // their own and all read _gridMode, so each one is raised here.
                OnPropertyChanged(nameof(AnchorFromLatLon));
                OnPropertyChanged(nameof(GridFromRevit));
                OnPropertyChanged(nameof(ManualGrid));
                OnPropertyChanged(nameof(TypedPlacement));
                OnPropertyChanged(nameof(ManualPlacementProblem));
                OnPropertyChanged(nameof(HasManualPlacementProblem));
                OnPropertyChanged(nameof(GridSourceText));
                OnPropertyChanged(nameof(DatumNote));
                OnPropertyChanged(nameof(DocTrueNorthText));
                OnPropertyChanged(nameof(CanExport));
                UpdateBlocker();
                // The new mode is saved for this document immediately, before commands are
                // requeried.
                RememberGridChoice();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // Ba lựa chọn loại trừ nhau, cùng ghi vào GridMode.
        public bool AnchorFromLatLon
        {
            get { return _gridMode == EarthKmzGridMode.LatLonAnchor; }
            // Only true is acted on. An unchecked radio button sending false leaves GridMode as
            // the checked button set it.
            set { if (value) GridMode = EarthKmzGridMode.LatLonAnchor; }
        }

        public bool GridFromRevit
        {
            get { return _gridMode == EarthKmzGridMode.FromRevit; }
            set { if (value) GridMode = EarthKmzGridMode.FromRevit; }
        }

        public bool ManualGrid
        {
            get { return _gridMode == EarthKmzGridMode.ByHand; }
            set { if (value) GridMode = EarthKmzGridMode.ByHand; }
        }

        /// <summary>Đường khai tay và đường neo đều khai E/N của Internal Origin.</summary>
        public bool TypedPlacement
        {
            get { return _gridMode == EarthKmzGridMode.LatLonAnchor || _gridMode == EarthKmzGridMode.ByHand; }
        }

        public string GridSourceText
        {
            get
            {
                // In anchor mode the text depends on whether CalcLatLonText parses, and it prints
                // the anchor longitude with six decimals as the meridian, e.g. 105.804817°.
                if (_gridMode == EarthKmzGridMode.LatLonAnchor)
                {
                    AQGeoVN2000.LatLon anchor;
                    if (!AQGeoVN2000.TryParseLatLon(CalcLatLonText, out anchor))
                        return "Đang neo theo lat/lon, nhưng chưa dán được cặp toạ độ nào.";
                    return string.Format(CultureInfo.InvariantCulture,
                        "Đang neo theo lat/lon bạn dán. Lưới chiếu lấy kinh tuyến trục {0:F6}° với k0 = 1, đi qua giữa công trình nên không có sai số xoay hay co giãn. " +
                        "Không cần Location, không cần Survey Point, không ghi gì vào file Revit.",
                        anchor.LonDeg);
                }
                if (_gridMode == EarthKmzGridMode.FromRevit)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                        "Đang dùng {0}, giải ra từ Location của Revit cộng toạ độ chia sẻ.",
                        AQGeoVN2000.FormatMeridian(_geo.Lon0Deg));
                }
                // ByHand with no meridian selected leaves ManualLon0Deg as NaN, which gets its own
                // message.
                if (double.IsNaN(ManualLon0Deg))
                    return "Đang khai tay, nhưng chưa chọn kinh tuyến trục nào.";
                return string.Format(CultureInfo.InvariantCulture,
                    "Đang dùng {0} do bạn khai. Tool nhớ riêng cho file này, không ghi gì vào file Revit.",
                    AQGeoVN2000.FormatMeridian(ManualLon0Deg));
            }
        }

        /// <summary>
        /// Ghi chú về phép dịch datum WGS-84 ↔ VN-2000 theo cách định vị đang chọn.
        /// </summary>
        public string DatumNote
        {
            get
            {
                // The direction label comes from _geo regardless of mode; only the two non-anchor
                // messages use it.
                string direction = _geo.DatumDirection == AQGeoVN2000.DatumDirection.Forward
                    ? "chiều thuận"
                    : "chiều nghịch";
                if (AnchorFromLatLon)
                {
                    return "Dịch datum WGS-84 ↔ VN-2000 không ảnh hưởng cách này: tool dịch một lần lúc vào và dịch ngược lại lúc ra, nên nó tự triệt tiêu. Đo được sai lệch còn 0,0003 mm.";
                }
                // Only grids solved from the site location, with or without the project base,
                // carry a datum direction that matches the file. Every other source gets the
                // generic EPSG note.
                bool fromRevitKnowsDatum = _geo.GridSource == AQGeoSource.SiteLocation
                    || _geo.GridSource == AQGeoSource.SiteLocationProjectBase;
                if (GridFromRevit && fromRevitKnowsDatum)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                        "Dịch datum WGS-84 ↔ VN-2000 ({0}): tool giải ra cùng lúc với kinh tuyến trục, khớp số của file nên đúng chiều.",
                        direction);
                }
                return string.Format(CultureInfo.InvariantCulture,
                    "Dịch datum WGS-84 ↔ VN-2000: tool dùng {0}, đúng theo EPSG — đối chiếu với PROJ thì lệch 1,3 m. Cách này chỉ dịch một lần nên chiều có ảnh hưởng: nếu hồ sơ của bạn làm theo quy ước ngược lại thì model lệch khoảng 447 m.",
                    direction);
            }
        }

        /// <summary>
        /// Cách neo: lat/lon + kinh tuyến trục tự suy ra + một điểm đã biết vị trí trong model.
        /// Không đụng Location, Survey Point hay bất kỳ thứ gì trong file Revit.
        ///
        /// Dịch datum WGS-84 ↔ VN-2000 ở đây triệt tiêu: tool dịch vào rồi dịch ra.
        /// </summary>
        private bool TryBuildLatLonAnchor(out double lon0, out double originE, out double originN)
        {
            // Outputs start as NaN so a false return never hands back stale numbers.
            lon0 = double.NaN;
            originE = double.NaN;
            originN = double.NaN;

            AQGeoVN2000.LatLon anchor;
            if (!AQGeoVN2000.TryParseLatLon(CalcLatLonText, out anchor)) return false;
            // The pick slot is not known until a point has been picked or restored, and without
            // model coordinates the lat/lon cannot be tied to the model.
            if (_selectedAnchor == null || !_selectedAnchor.IsKnown) return false;

            // Passes the anchor's model X/Y in feet, the anchor true-north angle and the file's
            // datum direction; SolveOriginFromAnchor fills the meridian and origin and decides the
            // result. CanExport calls this method each time it is read, so anything added here
            // runs on every requery.
            return AQGeoVN2000.SolveOriginFromAnchor(
                anchor,
                _selectedAnchor.XFeet, _selectedAnchor.YFeet,
                AnchorTrueNorthDeg,
                _geo.DatumDirection,
                out lon0, out originE, out originN);
        }

        /// <summary>
        /// Góc True North dùng cho điểm neo: số trong ô nhập nếu đọc được, không thì
        /// góc file đang khai, không có nữa thì 0°.
        /// </summary>
        private double AnchorTrueNorthDeg
        {
            get
            {
                // A blank box makes ManualTrueNorthDeg return 0, so this whitespace test is what
                // lets a blank box fall through to the file's angle. Example: blank box with the
                // file at 12.5° gives 12.5° here, while a ByHand export would use 0°.
                double typed = ManualTrueNorthDeg;
                if (!string.IsNullOrWhiteSpace(_manualTrueNorthText) && !double.IsNaN(typed))
                    return typed;
                if (!double.IsNaN(_geo.TrueNorthDeg))
                    return _geo.TrueNorthDeg;
                return 0d;
            }
        }

        /// <summary>
        /// Nhớ cách định vị cho riêng file này.
        /// </summary>
        private void RememberGridChoice()
        {
            // Returns without saving while no settings object is loaded.
            if (_settings == null) return;
            // The picked point is saved even when another anchor is selected, so a later session
            // can still restore the pick slot's coordinates.
            EarthKmzAnchorChoice picked = PickedSlotOrNull();
            EarthKmzGridChoice previous = _settings.For(_docKey);
            // Ô lat/lon đang trống thì giữ cặp đã nhớ lần trước.
            string latlon = string.IsNullOrWhiteSpace(CalcLatLonText) && previous != null
                ? previous.LatLonText
                : CalcLatLonText;
            // Rewrites the whole entry for this document from current state, then saves all
            // settings under "EarthKmz". An unreadable true-north box is stored as 0, and a
            // missing pick stores NaN coordinates, which RestoreAnchor treats as "no pick".
            _settings.Remember(_docKey, new EarthKmzGridChoice
            {
                Mode = GridMode,
                Lon0Deg = ManualLon0Deg,
                Zone3 = ManualZone3,
                OriginEastingM = ManualEastingM,
                OriginNorthingM = ManualNorthingM,
                TrueNorthDeg = double.IsNaN(ManualTrueNorthDeg) ? 0d : ManualTrueNorthDeg,
                LatLonText = latlon,
                AnchorLabel = _selectedAnchor != null ? _selectedAnchor.Label : null,
                PickedXFeet = picked != null ? picked.XFeet : double.NaN,
                PickedYFeet = picked != null ? picked.YFeet : double.NaN,
            });
            AQSettingsManager.Save("EarthKmz", _settings);
        }

        private EarthKmzMeridian _selectedMeridian;
        public EarthKmzMeridian SelectedMeridian
        {
            get { return _selectedMeridian; }
            set
            {
                // Clearing the selection sets ManualLon0Deg to NaN, which UpdateBlocker reports in
                // ByHand as no meridian chosen.
                if (!SetProperty(ref _selectedMeridian, value)) return;
                ManualLon0Deg = value == null ? double.NaN : value.Lon0Deg;
            }
        }

        private double _manualLon0Deg = double.NaN;
        public double ManualLon0Deg
        {
            get { return _manualLon0Deg; }
            set
            {
                // No equality check: every assignment notifies, re-runs UpdateBlocker and saves,
                // even when the value is unchanged.
                _manualLon0Deg = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanExport));
                OnPropertyChanged(nameof(GridSourceText));
                UpdateBlocker();
                RememberGridChoice();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool _zone3 = true;
        public bool ManualZone3
        {
            get { return _zone3; }
            set
            {
                if (!SetProperty(ref _zone3, value)) return;
                // Keeps k0 tied to the zone flag; the choice is saved but no export flags are
                // raised because k0 never blocks export.
                ManualK0 = value ? 0.9999 : 0.9996;
                RememberGridChoice();
            }
        }

        /// <summary>
        /// Export sends this as k0 in ByHand and FromRevit requests; the lat/lon anchor path
        /// replaces it with 1.
        /// </summary>
        public double ManualK0 { get; set; } = 0.9999;

        /// <summary>
        /// Only the raw text is stored. ManualEastingM and ManualNorthingM parse it on every read,
        /// so no separate numeric state can drift from what the box shows.
        /// </summary>
        private string _manualEastingText = string.Empty;
        public string ManualEastingText
        {
            get { return _manualEastingText; }
            set
            {
                if (!SetProperty(ref _manualEastingText, value)) return;
                OnPlacementTextChanged();
            }
        }

        private string _manualNorthingText = string.Empty;
        public string ManualNorthingText
        {
            get { return _manualNorthingText; }
            set
            {
                if (!SetProperty(ref _manualNorthingText, value)) return;
                OnPlacementTextChanged();
            }
        }

        /// <summary>
        /// Starts as "0"; the constructor overwrites it with a saved or file angle in F4 format.
        /// </summary>
        private string _manualTrueNorthText = "0";
        public string ManualTrueNorthText
        {
            get { return _manualTrueNorthText; }
            set
            {
                if (!SetProperty(ref _manualTrueNorthText, value)) return;
                OnPlacementTextChanged();
            }
        }

        /// <summary>True North mà file Revit đang khai, chỉ để đặt cạnh ô khai tay cho đối chiếu.</summary>
        public string DocTrueNorthText
        {
            get
            {
                if (double.IsNaN(_geo.TrueNorthDeg))
                    return "File Revit không khai True North. Ô trên để trống nghĩa là 0°.";
                // In anchor mode the constructor prefills the box from the saved or file angle; in
                // other modes the box is left to the user.
                string status = AnchorFromLatLon ? "ô trên điền sẵn theo đó" : "ô trên là của bạn, tool không điền";
                return string.Format(CultureInfo.InvariantCulture,
                    "File Revit đang khai True North {0:F3}°, {1}.", _geo.TrueNorthDeg, status);
            }
        }

        /// <summary>
        /// NaN both for a blank box and for unreadable text. ManualPlacementProblem tells the two
        /// apart by checking whether the text is blank.
        /// </summary>
        public double ManualEastingM { get { return ParseOrNaN(_manualEastingText); } }
        public double ManualNorthingM { get { return ParseOrNaN(_manualNorthingText); } }
        /// <summary>
        /// Blank means 0°, but unreadable text gives NaN, which blocks export in every mode through
        /// CanExport and UpdateBlocker.
        /// </summary>
        public double ManualTrueNorthDeg
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_manualTrueNorthText))
                    return ParseOrNaN(_manualTrueNorthText);
                return 0d;
            }
        }

        /// <summary>
        /// All three numbers must parse. A blank true-north box counts as 0 and passes, while blank
        /// E or N fails.
        /// </summary>
        public bool ManualPlacementReady
        {
            get
            {
                return !double.IsNaN(ManualEastingM)
                    && !double.IsNaN(ManualNorthingM)
                    && !double.IsNaN(ManualTrueNorthDeg);
            }
        }

        /// <summary>
        /// Ô chứa thứ không đọc được là lỗi (khác ô để trống).
        /// </summary>
        public string ManualPlacementProblem
        {
            get
            {
                // True north is checked first and in every mode, since every export path uses an
                // angle.
                if (double.IsNaN(ManualTrueNorthDeg))
                    return "Ô góc True North không đọc được thành số. Để trống nghĩa là 0°.";
                // Ô E/N chỉ được dùng khi khai tay.
                if (!ManualGrid) return string.Empty;
                // Blank E/N is not a problem here; UpdateBlocker reports it separately as
                // incomplete placement.
                if (!string.IsNullOrWhiteSpace(_manualEastingText) && double.IsNaN(ManualEastingM))
                    return "Ô East không đọc được thành số. Dùng dấu chấm thập phân, không dùng dấu phẩy.";
                if (!string.IsNullOrWhiteSpace(_manualNorthingText) && double.IsNaN(ManualNorthingM))
                    return "Ô North không đọc được thành số. Dùng dấu chấm thập phân, không dùng dấu phẩy.";
                return string.Empty;
            }
        }
        public bool HasManualPlacementProblem => !string.IsNullOrEmpty(ManualPlacementProblem);

        /// <summary>
        /// Shared by the three placement boxes. Every derived number and flag is recomputed from
        /// text, so they are raised together; the blocker is then refreshed and the choice saved.
        /// </summary>
        private void OnPlacementTextChanged()
        {
            OnPropertyChanged(nameof(ManualEastingM));
            OnPropertyChanged(nameof(ManualNorthingM));
            OnPropertyChanged(nameof(ManualTrueNorthDeg));
            OnPropertyChanged(nameof(ManualPlacementReady));
            OnPropertyChanged(nameof(ManualPlacementProblem));
            OnPropertyChanged(nameof(HasManualPlacementProblem));
            OnPropertyChanged(nameof(CanExport));
            UpdateBlocker();
            RememberGridChoice();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Điền E/N và True North đang có trong file Revit vào ô khai tay để tự sửa.
        /// </summary>
        public ICommand FillFromDocumentCommand { get; }

        public bool CanFillFromDocument => _geo.HasSharedCoordinates;

        /// <summary>
        /// Uses the property setters, so each assignment runs OnPlacementTextChanged and saves. E/N
        /// use three decimals and the angle four, the same formats the constructor restores.
        /// </summary>
        private void FillPlacementFromDocument()
        {
            if (!_geo.HasSharedCoordinates) return;
            ManualEastingText = _geo.OriginEastingM.ToString("F3", CultureInfo.InvariantCulture);
            ManualNorthingText = _geo.OriginNorthingM.ToString("F3", CultureInfo.InvariantCulture);
            if (!double.IsNaN(_geo.TrueNorthDeg))
                ManualTrueNorthText = _geo.TrueNorthDeg.ToString("F4", CultureInfo.InvariantCulture);
            // Meridian and zone are copied only when the file defines a grid; otherwise the
            // current typed meridian stays.
            if (_geo.GridIsDefined)
            {
                foreach (EarthKmzMeridian m in StandardMeridians)
                {
                    if (Math.Abs(m.Lon0Deg - _geo.Lon0Deg) < 1e-6) { SelectedMeridian = m; break; }
                }
                ManualZone3 = Math.Abs(_geo.K0 - 0.9999) < 1e-12;
            }
            // DropCalcResult clears CalcLines only when a converted result existed, so this
            // explicit Clear ensures the two notes below stand alone.
            DropCalcResult();
            CalcLines.Clear();
            CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                "Đã điền theo file Revit: Internal Origin ở E {0:N3} m, N {1:N3} m, góc {2:F4}°, kinh tuyến trục {3}.",
                _geo.OriginEastingM, _geo.OriginNorthingM,
                double.IsNaN(_geo.TrueNorthDeg) ? 0d : _geo.TrueNorthDeg,
                _geo.GridIsDefined ? AQGeoVN2000.FormatMeridian(_geo.Lon0Deg) : "(file không nói)"));
            CalcLines.Add("Mấy số này là của file, không phải số bạn khai. Đối lại với hồ sơ khảo sát trước khi xuất.");
        }

        private static double ParseOrNaN(string text)
        {
            // Blank text maps to NaN here; callers decide whether blank means 0 or missing.
            if (string.IsNullOrWhiteSpace(text)) return double.NaN;
            double value;
            // Invariant culture with NumberStyles.Float, which allows no thousands separator. A
            // dot is the decimal mark and a comma makes parsing fail, e.g. "1234.5" → 1234.5,
            // "1234,5" → NaN; surrounding spaces are trimmed first.
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return double.NaN;
            return value;
        }

        // ═══ Tính ngược lat/lon → VN-2000 về phía khai tay ═══

        private string _calcLatLonText = string.Empty;
        public string CalcLatLonText
        {
            get { return _calcLatLonText; }
            set
            {
                // The raw text is kept even when it does not parse, so the user can finish typing.
                if (!SetProperty(ref _calcLatLonText, value)) return;
                AQGeoVN2000.LatLon ll;
                // Cặp số đọc được thì nhớ lại cho lần sau.
                if (AQGeoVN2000.TryParseLatLon(_calcLatLonText, out ll))
                    RememberGridChoice();
                // Outside anchor mode the pair does not affect export, so only the saved value
                // changes and no export flags are raised.
                if (_gridMode != EarthKmzGridMode.LatLonAnchor) return;
                OnPropertyChanged(nameof(GridSourceText));
                OnPropertyChanged(nameof(CanExport));
                UpdateBlocker();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string _writeOutcome;
        /// <summary>Câu chốt của lần ghi vào file gần nhất — xuất hiện cùng ngay ở khung chọn cách ghi, không chôn trong khung kết quả dài.</summary>
        public string WriteOutcome
        {
            get { return _writeOutcome; }
            private set
            {
                if (!SetProperty(ref _writeOutcome, value)) return;
                OnPropertyChanged(nameof(HasWriteOutcome));
            }
        }

        private bool _writeOutcomeGood;
        public bool WriteOutcomeGood
        {
            get { return _writeOutcomeGood; }
            // Read together with WriteOutcome; SetOutcome assigns it first.
            private set { SetProperty(ref _writeOutcomeGood, value); }
        }

        /// <summary>
        /// Reads the field directly, so it follows WriteOutcome, whose setter raises this property.
        /// </summary>
        public bool HasWriteOutcome => !string.IsNullOrEmpty(_writeOutcome);

        private void SetOutcome(bool good, string text)
        {
            WriteOutcomeGood = good;
            WriteOutcome = text;
        }

        /// <summary>
        /// Only the text is cleared. WriteOutcomeGood keeps its last value, but HasWriteOutcome
        /// turns false.
        /// </summary>
        private void ClearOutcome()
        {
            WriteOutcome = null;
        }

        /// <summary>
        /// Last converted VN-2000 position; null means no result, which disables
        /// ApplyToSurveyPointCommand through HasCalcResult. A change to the write lat/lon text,
        /// meridian or zone, or any completed write, clears it.
        /// </summary>
        private AQGeoVN2000.Grid? _calcGrid;

        public bool HasCalcResult => _calcGrid.HasValue;

        public ICommand CalcCommand { get; }
        public ICommand ApplyToSurveyPointCommand { get; }

        private EarthKmzAnchorChoice _selectedAnchor;
        /// <summary>
        /// Điểm toạ độ thật gắn lat/lon vào model.
        /// </summary>
        public EarthKmzAnchorChoice SelectedAnchor
        {
            get { return _selectedAnchor; }
            set
            {
                // Selecting an anchor saves it and re-evaluates the offset text, CanExport and the
                // blocker, since anchor mode needs a known anchor.
                if (!SetProperty(ref _selectedAnchor, value)) return;
                RememberGridChoice();
                OnPropertyChanged(nameof(NeedsPick));
                OnPropertyChanged(nameof(AnchorOffsetText));
                OnPropertyChanged(nameof(CanExport));
                UpdateBlocker();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// True for the pick slot whether or not it has been picked yet.
        /// </summary>
        public bool NeedsPick => _selectedAnchor != null && _selectedAnchor.IsPick;

        /// <summary>
        /// Khoảng cách từ Internal Origin của model đến điểm neo.
        /// </summary>
        public string AnchorOffsetText
        {
            get
            {
                // Null with no selection hides the line; an unknown anchor can only be the pick
                // slot.
                if (_selectedAnchor == null) return null;
                if (!_selectedAnchor.IsKnown) return "Chưa chỉ điểm nào — bấm PICK.";
                // Example: X 100 ft, Y 0 → 30.48 m from Internal Origin. Any distance under 1 mm
                // is treated as coinciding with it.
                double xM = _selectedAnchor.XFeet * FeetToM;
                double yM = _selectedAnchor.YFeet * FeetToM;
                double dist = Math.Sqrt(xM * xM + yM * yM);
                if (dist < 1e-3)
                    return "Điểm này trùng Internal Origin, nên số quy đổi vào thẳng ô toạ độ, không trừ gì.";
                // For a picked point, the note (e.g. the element category it was picked on) is
                // appended in parentheses.
                string provenance = _selectedAnchor.IsPick
                    ? _selectedAnchor.Label + " (" + _selectedAnchor.Note + ")"
                    : _selectedAnchor.Label;
                return string.Format(CultureInfo.InvariantCulture,
                    "{0} cách Internal Origin {1:N1} m — X {2:N1} m, Y {3:N1} m. Tool sẽ trừ đúng khoảng đó.",
                    provenance, dist, xM, yM);
            }
        }

        /// <summary>
        /// Nạp các điểm neo: Internal Origin, Project Base Point và Survey Point nếu
        /// file có, và một ô để tự chỉ điểm trên model.
        /// </summary>
        private void BuildAnchorChoices()
        {
            // Positions are read in internal feet. If several base points of the same kind exist,
            // the last one enumerated wins.
            double surveyX = 0d, surveyY = 0d, baseX = 0d, baseY = 0d;
            bool foundShared = false, foundProjectBase = false;
            foreach (Element element in new FilteredElementCollector(_uidoc.Document).OfClass(typeof(BasePoint)))
            {
                BasePoint point = element as BasePoint;
                if (point == null) continue;
                if (point.IsShared) { surveyX = point.Position.X; surveyY = point.Position.Y; foundShared = true; }
                else { baseX = point.Position.X; baseY = point.Position.Y; foundProjectBase = true; }
            }
            // Internal Origin is always first at 0,0 and known. The pick slot is always last and
            // starts unknown.
            AnchorChoices.Add(new EarthKmzAnchorChoice
            {
                Label = "Internal Origin",
                Note = "gốc toạ độ nội bộ của file",
                XFeet = 0d, YFeet = 0d, IsKnown = true,
            });
            if (foundProjectBase)
            {
                AnchorChoices.Add(new EarthKmzAnchorChoice
                {
                    Label = "Project Base Point",
                    Note = "điểm gốc dự án",
                    XFeet = baseX, YFeet = baseY, IsKnown = true,
                });
            }
            if (foundShared)
            {
                AnchorChoices.Add(new EarthKmzAnchorChoice
                {
                    Label = "Survey Point",
                    Note = "mốc khảo sát",
                    XFeet = surveyX, YFeet = surveyY, IsKnown = true,
                });
            }
            AnchorChoices.Add(new EarthKmzAnchorChoice
            {
                Label = "Điểm tôi tự chỉ",
                Note = "góc nhà, giao trục — thứ nhận ra được trên bản đồ",
                IsPick = true,
                IsKnown = false,
            });
            // Default anchor is the Survey Point when present, else Internal Origin. Count - 2 is
            // the Survey Point because it is added just before the pick slot: [Internal Origin,
            // Project Base Point, Survey Point, pick] → index 2; without a project base point,
            // [Internal Origin, Survey Point, pick] → index 1.
            _selectedAnchor = foundShared
                ? AnchorChoices[AnchorChoices.Count - 2]
                : AnchorChoices[0];
        }

        /// <summary>
        /// Khôi phục cặp lat/lon và điểm neo đã nhớ cho file này.
        /// </summary>
        private void RestoreAnchor(EarthKmzGridChoice saved)
        {
            // Writes fields directly, not through setters, so nothing is saved back or notified
            // during construction.
            if (saved == null) return;
            if (!string.IsNullOrWhiteSpace(saved.LatLonText))
                _calcLatLonText = saved.LatLonText;
            // Matching is by label with ordinal comparison. A label missing from this file's
            // choices, e.g. a Survey Point that no longer exists, leaves the default anchor
            // selected.
            if (saved.AnchorLabel == null) return;
            foreach (EarthKmzAnchorChoice choice in AnchorChoices)
            {
                if (!string.Equals(choice.Label, saved.AnchorLabel, StringComparison.Ordinal)) continue;
                if (choice.IsPick)
                {
                    // Without both saved coordinates the method returns before selecting the pick
                    // slot, keeping the default anchor.
                    if (double.IsNaN(saved.PickedXFeet) || double.IsNaN(saved.PickedYFeet)) return;
                    choice.XFeet = saved.PickedXFeet;
                    choice.YFeet = saved.PickedYFeet;
                    choice.IsKnown = true;
                    choice.Note = "điểm bạn đã chỉ lần trước, chỉ lại nếu model đã đổi";
                }
                _selectedAnchor = choice;
                return;
            }
        }

        public ICommand PickModelPointCommand { get; }

        /// <summary>
        /// Ẩn cửa sổ trong lúc chỉ điểm trên Revit, hiện lại khi xong.
        /// </summary>
        private void PickModelPoint()
        {
            // The window is hidden so the user can pick in the Revit view. The finally block shows
            // it again after success, Esc or error.
            if (_owner != null) _owner.Hide();
            // PickObject runs inside the RaiseRevit callback. All UI updates from it go through
            // OnUi, which marshals to the dispatcher when needed.
            RaiseRevit(app =>
            {
                try
                {
                    Reference pickedRef = _uidoc.Selection.PickObject(
                        Autodesk.Revit.UI.Selection.ObjectType.PointOnElement,
                        "Chỉ một điểm bạn cũng nhận ra được trên bản đồ — góc nhà, giao trục.");
                    // A reference without a global point gives null and is reported instead of
                    // being stored.
                    XYZ point = pickedRef == null ? null : pickedRef.GlobalPoint;
                    if (point == null)
                    {
                        OnUi(() => CalcLines.Add("Revit không trả về vị trí của điểm vừa chỉ. Hãy chỉ vào bề mặt của một cấu kiện thay vì vào khoảng trống."));
                        return;
                    }
                    // The label is the element's category name, else its name, else a generic
                    // word, and becomes the pick slot's note.
                    Element element = _uidoc.Document.GetElement(pickedRef);
                    string what = element == null
                        ? "điểm"
                        : (element.Category != null ? element.Category.Name : element.Name);

                    // Only X and Y in internal feet are passed on; the picked elevation is not
                    // part of the anchor.
                    double x = point.X, y = point.Y;
                    OnUi(() => SetPickedPoint(x, y, what));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Người dùng tự bấm Esc — im lặng.
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("EarthKmz.PickModelPoint", ex);
                    OnUi(() => CalcLines.Add("Không chỉ được điểm: " + ex.Message));
                }
                finally
                {
                    OnUi(() => { if (_owner != null) _owner.Show(); });
                }
            }, ex =>
            {
                if (_owner != null) _owner.Show();
                AQLogger.ErrorSilent("EarthKmz.PickModelPoint", ex);
                CalcLines.Add("Không chỉ được điểm: " + ex.Message);
            });
        }

        /// <summary>
        /// Returns the pick slot only when it holds coordinates; RememberGridChoice uses this to
        /// save them.
        /// </summary>
        private EarthKmzAnchorChoice PickedSlotOrNull()
        {
            foreach (EarthKmzAnchorChoice choice in AnchorChoices)
            {
                if (choice.IsPick && choice.IsKnown) return choice;
            }
            return null;
        }

        /// <summary>
        /// Writes the pick into the one IsPick slot, marks it known and labels its note with what
        /// was picked on.
        /// </summary>
        private void SetPickedPoint(double xFeet, double yFeet, string what)
        {
            EarthKmzAnchorChoice slot = null;
            foreach (EarthKmzAnchorChoice choice in AnchorChoices)
            {
                if (choice.IsPick) { slot = choice; break; }
            }
            if (slot == null) return;
            slot.XFeet = xFeet;
            slot.YFeet = yFeet;
            slot.IsKnown = true;
            slot.Note = "trên " + what;
            // SelectedAnchor tự nhớ lại và tự tính lại chẩn đoán.
            SelectedAnchor = slot;
            // If the slot was already selected, SetProperty returns false and the setter does
            // nothing. The save and the offset-text refresh are therefore repeated here.
            RememberGridChoice();
            OnPropertyChanged(nameof(AnchorOffsetText));
            CommandManager.InvalidateRequerySuggested();
        }

        // ═══ Ghi Location vào file ═══

        private string _writeLatLonText = string.Empty;
        public string WriteLatLonText
        {
            get { return _writeLatLonText; }
            set
            {
                if (!SetProperty(ref _writeLatLonText, value)) return;
                // Kết quả quy đổi không còn khớp ô nhập nữa, nên bỏ đi và khoá nút Ghi.
                // Giữ số cũ trên màn hình mà vẫn ghi được là ghi một thứ bạn không thấy.
                DropCalcResult();
                OnPropertyChanged(nameof(WriteLatLonParsed));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Parsed on every read and used to gate WriteLocationCommand. Unlike ConvertLatLon,
        /// writing a location needs no meridian.
        /// </summary>
        public bool WriteLatLonParsed
        {
            get
            {
                AQGeoVN2000.LatLon ll;
                return AQGeoVN2000.TryParseLatLon(_writeLatLonText, out ll);
            }
        }

        private EarthKmzMeridian _writeMeridian;
        public EarthKmzMeridian WriteMeridian
        {
            get { return _writeMeridian; }
            set
            {
                // The converted grid depends on the meridian, so changing it discards the result.
                if (!SetProperty(ref _writeMeridian, value)) return;
                DropCalcResult();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool _writeZone3 = true;
        public bool WriteZone3
        {
            get { return _writeZone3; }
            set
            {
                // The zone sets k0 for the conversion, so changing it discards the result as well.
                if (!SetProperty(ref _writeZone3, value)) return;
                DropCalcResult();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>Bỏ kết quả quy đổi cũ — nó chỉ đúng cho cặp số và kinh tuyến đã quy đổi.</summary>
        private void DropCalcResult()
        {
            // The outcome line is cleared on every call, even when there is no converted result to
            // drop.
            ClearOutcome();
            if (!_calcGrid.HasValue) return;
            _calcGrid = null;
            CalcLines.Clear();
            OnPropertyChanged(nameof(HasCalcResult));
        }

        private void ConvertLatLon()
        {
            // The old result is cleared before parsing. A failed conversion therefore leaves Set
            // Survey Point disabled instead of offering numbers for the previous input.
            CalcLines.Clear();
            _calcGrid = null;
            OnPropertyChanged(nameof(HasCalcResult));
            CommandManager.InvalidateRequerySuggested();

            AQGeoVN2000.LatLon ll;
            if (!AQGeoVN2000.TryParseLatLon(WriteLatLonText, out ll))
            {
                CalcLines.Add("Không đọc được cặp số, hoặc nó nằm ngoài Việt Nam. Nhận cả hai dạng mà Google Maps cho ra: \"21.028511, 105.804817\" và 21°05'48.0\"N 105°42'35.4\"E. Dấu thập phân phải là dấu chấm — \"21,028511\" bị đọc thành 21028511.");
                CalcLines.Add("Nếu không có chữ N/E thì vĩ độ phải viết trước. Đảo hai số cho ra một toạ độ trông vẫn hợp lệ, nên tool không đoán thứ tự.");
                return;
            }
            // The conversion needs a meridian; the message's 26 km is the user-facing cost of
            // choosing the wrong one.
            if (_writeMeridian == null)
            {
                CalcLines.Add("Chọn kinh tuyến trục của dự án ở ô trên, theo hồ sơ khảo sát. Sai một bậc là lệch khoảng 26 km.");
                return;
            }

            // Same zone-to-k0 rule as the typed grid: 3° zone → 0.9999, otherwise 0.9996.
            double k0 = _writeZone3 ? 0.9999 : 0.9996;
            // When the file defines no grid there is no convention to copy, so the forward
            // direction Forward is assumed.
            AQGeoVN2000.DatumDirection direction = _geo.GridIsDefined
                ? _geo.DatumDirection
                : AQGeoVN2000.DatumDirection.Forward;
            // The pair is shifted from WGS-84 to VN-2000 in the chosen direction, then projected
            // on the selected meridian with k0. The resulting easting and northing in metres are
            // kept in _calcGrid for ApplyToSurveyPoint.
            AQGeoVN2000.LatLon shifted = AQGeoVN2000.Wgs84ToVn2000(ll, direction);
            AQGeoVN2000.Grid grid = AQGeoVN2000.Project(shifted, _writeMeridian.Lon0Deg, k0, AQGeoVN2000.Wgs84);
            _calcGrid = grid;
            OnPropertyChanged(nameof(HasCalcResult));
            CommandManager.InvalidateRequerySuggested();

            CalcLines.Add(string.Format(CultureInfo.InvariantCulture, "East/West  =  {0:F3} m", grid.Easting));
            CalcLines.Add(string.Format(CultureInfo.InvariantCulture, "North/South  =  {0:F3} m", grid.Northing));
            CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                "Kinh tuyến trục {0}, k0 = {1}, phép chuyển datum: {2}.",
                AQGeoVN2000.FormatMeridian(_writeMeridian.Lon0Deg), k0, direction));
            CalcLines.Add("Bấm SET SURVEY POINT để ghi hai số này vào file, hoặc tự nhập ở Manage → Coordinates → Specify Coordinates at Point nếu muốn tự tay.");
            CalcLines.Add("Sai số bằng đúng sai số của cặp lat/lon bạn đưa vào: ngắm trên ảnh vệ tinh được 1–5 m, gõ địa chỉ thì 5–50 m. Chưa đạt mức dưới 1 m, nên dùng để xem quy hoạch được, còn cần chính xác thì phải lấy số từ hồ sơ khảo sát.");
            CalcLines.Add("Chỉ định vị, không định hướng — True North vẫn phải khai riêng.");
        }

        public ICommand WriteLocationCommand { get; }

        /// <summary>
        /// Ghi lat/lon vào Manage → Location của file, sau khi người dùng xác nhận.
        /// </summary>
        private void WriteLocation()
        {
            AQGeoVN2000.LatLon ll;
            // Parsed again from the current text; an unparsable pair simply returns without a
            // dialog.
            if (!AQGeoVN2000.TryParseLatLon(WriteLatLonText, out ll)) return;

            Document doc = _uidoc.Document;
            string info = string.Format(CultureInfo.InvariantCulture,
                "Ghi vào Manage → Location của file:\n\n" +
                "    Latitude   = {0:F6}°\n" +
                "    Longitude  = {1:F6}°\n\n" +
                "Không có gì trong model bị dịch: Location không chứa lưới toạ độ và không chứa toạ độ của cấu kiện nào. Survey Point, Project Base Point, cao độ và file link đều không đổi.\n\n" +
                "Thứ đổi theo là hướng mặt trời và bóng đổ — tool ghi luôn múi giờ GMT+7 để bóng đổ đúng giờ — và tool sẽ tự giải được kinh tuyến trục ở những lần xuất sau. Tên địa điểm giữ nguyên, tool không sửa chữ bạn đặt.\n\n",
                ll.LatDeg, ll.LonDeg);
            // Warns about replacement only when the file already has a usable location.
            if (_geo.SiteLocationUsable)
            {
                info += string.Format(CultureInfo.InvariantCulture,
                    "File này ĐÃ CÓ Location ({0:F6}, {1:F6}). Ghi lên là thay số cũ.\n\n",
                    _geo.SiteLatDeg, _geo.SiteLonDeg);
            }
            info += "Ctrl+Z hoàn tác được, nhưng chỉ trong phiên này — lưu rồi đóng file là hết. Tiếp tục?";

            // Truyền cửa sổ sở hữu để hộp thoại nằm trên cửa sổ của tool.
            if (MessageBox.Show(_owner, info, "FenbeVel - Ghi Location vào file",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // Only latitude and longitude are handed to EarthKmzLocationWriter.
            EarthKmzLocationRequest request = new EarthKmzLocationRequest
            {
                LatDeg = ll.LatDeg,
                LonDeg = ll.LonDeg,
            };
            // IsLoading disables all commands until ReportLocationWrite or an error path sets it
            // back to false. Every path here resets it.
            IsLoading = true;
            StatusText = "Đang ghi Location vào file...";
            CommandManager.InvalidateRequerySuggested();
            RaiseRevit(app =>
            {
                EarthKmzLocationResult result;
                try
                {
                    // Runs inside the RaiseRevit callback on the document captured above. An
                    // exception is logged and reported through OnUi, and _geo is not reread on
                    // this path.
                    result = new EarthKmzLocationWriter().Execute(doc, request);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("EarthKmz.WriteLocation", ex);
                    OnUi(() =>
                    {
                        IsLoading = false;
                        SetOutcome(false, "Ghi không thành công vào Location.");
                        CalcLines.Add("Lỗi khi ghi Location: " + ex.Message);
                        StatusText = "Không ghi được — xem dòng cuối.";
                        CommandManager.InvalidateRequerySuggested();
                    });
                    return;
                }
                OnUi(() => ReportLocationWrite(result));
            }, ex =>
            {
                AQLogger.ErrorSilent("EarthKmz.WriteLocation", ex);
                IsLoading = false;
                SetOutcome(false, "Ghi không thành công vào Location.");
                CalcLines.Add("Lỗi khi ghi Location: " + ex.Message);
                StatusText = "Không ghi được — xem dòng cuối.";
                CommandManager.InvalidateRequerySuggested();
            });
        }

        private void ReportLocationWrite(EarthKmzLocationResult result)
        {
            // Reached on the UI thread through OnUi. The writer's own messages replace the
            // conversion lines.
            IsLoading = false;
            DropCalcResult();
            CalcLines.Clear();
            foreach (string m in result.Messages) CalcLines.Add(m);

            if (!result.Success)
            {
                // A failure after commit means the document changed, so the snapshot is reread. A
                // failure before commit leaves _geo as it was.
                SetOutcome(false, result.Committed
                    ? "File đã bị đổi nhưng đọc lại không khớp — Ctrl+Z ngay."
                    : "Ghi không thành công vào Location. File chưa bị đổi.");
                StatusText = result.Committed
                    ? "File ĐÃ bị đổi nhưng đọc lại không khớp — xem khung quy đổi."
                    : "Không ghi được Location, file chưa bị đổi — xem khung quy đổi.";
                if (result.Committed) ReloadGeo();
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            SetOutcome(true, "Thành công, đã ghi Location vào file.");
            CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                "Đã ghi Location: {0:F6}°, {1:F6}° (trước đó {2:F6}, {3:F6}).",
                result.NewLatDeg, result.NewLonDeg, result.OldLatDeg, result.OldLonDeg));
            // Movement that is NaN or at most 1 m is not reported.
            if (!double.IsNaN(result.MovedM) && result.MovedM > 1d)
            {
                CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                    "Location dịch {0:N0} m so với số cũ. Model không dịch theo.", result.MovedM));
            }
            // The sign format "+#;-#;+0" prints 7 as "+7", -5 as "-5" and 0 as "+0".
            if (!double.IsNaN(result.NewTimeZone) && result.NewTimeZone != result.OldTimeZone)
            {
                CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                    "Múi giờ đổi từ GMT{0:+#;-#;+0} sang GMT+7, nếu không thì hướng nắng và bóng đổ lệch vài giờ dù toạ độ đã đúng.",
                    result.OldTimeZone));
            }
            if (!string.IsNullOrWhiteSpace(result.OldPlaceName))
            {
                CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                    "Tên địa điểm vẫn là \"{0}\" — tool không tự sửa chữ bạn đặt. Nếu tên đó không còn đúng với toạ độ mới thì sửa tay ở Manage → Location.",
                    result.OldPlaceName));
            }
            // Must run before the last line, which reads the refreshed CanSolveFromRevit.
            ReloadGeo();
            CalcLines.Add(CanSolveFromRevit
                ? "Tool đã giải được kinh tuyến trục từ file. Chọn \"Toạ độ chia sẻ (Revit)\" ở khung trên."
                : "Vẫn chưa giải được kinh tuyến trục — đọc dòng giải thích dưới lựa chọn đó ở khung trên.");
        }

        /// <summary>
        /// Ghi toạ độ vừa quy đổi được vào Survey Point, sau khi người dùng xác nhận.
        /// </summary>
        private void ApplyToSurveyPoint()
        {
            // The command is gated on HasCalcResult, but the value is rechecked before it is used.
            if (!_calcGrid.HasValue) return;
            AQGeoVN2000.Grid g = _calcGrid.Value;
            Document doc = _uidoc.Document;
            // Linked Revit models and linked CAD imports are counted for the warning;
            // ImportInstance entries that are not linked are skipped.
            int linkedRevitCount = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount();
            int linkedCadCount = 0;
            foreach (Element se in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
            {
                ImportInstance ii = se as ImportInstance;
                if (ii != null && ii.IsLinked) linkedCadCount++;
            }
            ProjectLocation ploc = doc.ActiveProjectLocation;
            string siteName = ploc == null ? "(không đọc được)" : ploc.Name;

            // Format indices are out of order: {2} is the active site name, {3} the trimmed
            // lat/lon text and {4} the meridian label.
            string info = string.Format(CultureInfo.InvariantCulture,
                "Ghi vào Shared Coordinates của file, tại site đang hoạt động \"{2}\":\n\n" +
                "    East/West   = {0:F3} m\n" +
                "    North/South = {1:F3} m\n\n" +
                "Quy đổi từ lat/lon \"{3}\", kinh tuyến trục {4}.\n\n" +
                "Ghi tại đúng chỗ Survey Point đang đứng. Cao độ và góc True North không bị đổi — cặp lat/lon không mang hai thứ đó.\n\n",
                g.Easting, g.Northing, siteName, (WriteLatLonText ?? string.Empty).Trim(),
                _writeMeridian == null ? "(chưa chọn)" : _writeMeridian.Label);
            if (_geo.HasSharedCoordinates)
            {
                info += string.Format(CultureInfo.InvariantCulture,
                    "File NÀY ĐÃ CÓ Shared Coordinates ({0:F3}, {1:F3}). Ghi lên là thay thiết lập cũ.\n\n",
                    _geo.OriginEastingM, _geo.OriginNorthingM);
            }
            if (linkedRevitCount > 0 || linkedCadCount > 0)
            {
                info += string.Format(CultureInfo.InvariantCulture,
                    "File có {0} link Revit và {1} link CAD đang dựa vào hệ toạ độ này. Đổi hệ là đổi vị trí tương đối của chúng.\n\n",
                    linkedRevitCount, linkedCadCount);
            }
            info += "Nếu file này đã publish toạ độ sang file khác, hoặc bên nào đã acquire từ nó, thì bản vẽ tổng mặt bằng của họ vẫn giữ số cũ và sẽ lệch. Tool không đếm được những file đó.\n\n";
            info += "Survey Point phải đang MỞ KẸP. Đang kẹp thì Revit kéo cái mốc đi thay vì đổi hệ toạ độ; tool phát hiện và huỷ lệnh ghi, file không bị sửa, nhưng bạn vẫn phải tự mở kẹp rồi bấm lại.\n\n";
            info += "Ctrl+Z hoàn tác được, nhưng chỉ trong phiên này — lưu rồi đóng file là hết, và cái kéo do kẹp thì API không hoàn tác được. Tiếp tục?";

            // Default result No, as for the location write.
            if (MessageBox.Show(_owner, info, "FenbeVel - Đặt toạ độ cho Survey Point",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            EarthKmzSurveyPointRequest request = new EarthKmzSurveyPointRequest
            {
                EastingM = g.Easting,
                NorthingM = g.Northing,
            };
            // Same loading and reporting pattern as WriteLocation, using EarthKmzSurveyPointWriter
            // with only easting and northing.
            IsLoading = true;
            StatusText = "Đang ghi toạ độ vào file...";
            CommandManager.InvalidateRequerySuggested();
            RaiseRevit(app =>
            {
                EarthKmzSurveyPointResult result;
                try
                {
                    result = new EarthKmzSurveyPointWriter().Execute(doc, request);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("EarthKmz.ApplyToSurveyPoint", ex);
                    OnUi(() =>
                    {
                        IsLoading = false;
                        SetOutcome(false, "Ghi không thành công vào Survey Point.");
                        CalcLines.Add("Lỗi khi ghi toạ độ: " + ex.Message);
                        StatusText = "Không ghi được — xem dòng cuối.";
                        CommandManager.InvalidateRequerySuggested();
                    });
                    return;
                }
                OnUi(() => ReportSurveyPointWrite(result));
            }, ex =>
            {
                AQLogger.ErrorSilent("EarthKmz.ApplyToSurveyPoint", ex);
                IsLoading = false;
                SetOutcome(false, "Ghi không thành công vào Survey Point.");
                CalcLines.Add("Lỗi khi ghi toạ độ: " + ex.Message);
                StatusText = "Không ghi được — xem dòng cuối.";
                CommandManager.InvalidateRequerySuggested();
            });
        }

        private void ReportSurveyPointWrite(EarthKmzSurveyPointResult result)
        {
            // Reached through OnUi. The writer's messages replace the conversion lines, and the
            // converted result is dropped in every outcome.
            IsLoading = false;
            DropCalcResult();
            CalcLines.Clear();
            foreach (string m in result.Messages) CalcLines.Add(m);

            // Survey Point bị kéo đi nghĩa là nó đang kẹp; trạng thái phải nêu đúng
            // thứ người dùng cần làm.
            if (result.SurveyPointStrayedM > 1e-3)
            {
                // Drift over 1 mm counts as the point being dragged and is reported before Success
                // is checked, so a moved point is never reported as a plain success.
                SetOutcome(false, "Ghi không thành công — tháo kẹp Survey Point rồi bấm lại.");
                StatusText = "Đã huỷ lệnh ghi — mở kẹp Survey Point rồi bấm lại.";
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            if (!result.Success)
            {
                // As for the location write, a committed failure rereads the snapshot because the
                // file changed.
                SetOutcome(false, result.Committed
                    ? "File đã bị đổi nhưng đọc lại không khớp — Ctrl+Z ngay."
                    : "Ghi không thành công vào Survey Point. File chưa bị đổi.");
                StatusText = result.Committed
                    ? "File ĐÃ bị đổi nhưng đọc lại không khớp — Ctrl+Z, xem khung quy đổi."
                    : "Không ghi được toạ độ, file chưa bị đổi — xem khung quy đổi.";
                if (result.Committed) ReloadGeo();
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            SetOutcome(true, "Thành công, đã ghi vào Survey Point.");
            CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                "Đã ghi: East/West {0:F3} m, North/South {1:F3} m (trước đó {2:F3}, {3:F3}).",
                result.NewEastingM, result.NewNorthingM, result.OldEastingM, result.OldNorthingM));
            CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                "Không đổi: cao độ {0:F3} m, góc True North {1:F4}°.",
                result.ElevationM, result.AngleToTrueNorthDeg));
            // The writer reports whether it had to unpin the point and repin it.
            if (result.WasPinned)
                CalcLines.Add("Survey Point đang bị ghim; đã mở ghim để ghi rồi ghim lại như cũ.");
            if (result.LinkedModelCount > 0)
            {
                CalcLines.Add(string.Format(CultureInfo.InvariantCulture,
                    "File có {0} linked model — mở ra xem lại vị trí của chúng.", result.LinkedModelCount));
            }
            CalcLines.Add("Kiểm lại bằng Manage → Coordinates trước khi tin. Sai thì Ctrl+Z.");
            // Rereads the file so findings, modes and the blocker reflect the new shared
            // coordinates.
            ReloadGeo();
        }

        /// <summary>Đọc lại file sau khi người dùng tự đổi vị trí, để các thông báo và chỉ dẫn không nói theo số cũ.</summary>
        private void ReloadGeo()
        {
            // Replaces the snapshot, rebuilds Findings, and recomputes CanSolveFromRevit and its
            // explanation in the same order as the constructor.
            _geo = AQGeoContext.Read(_uidoc.Document);
            Findings.Clear();
            foreach (string f in _geo.Findings) Findings.Add(f);
            CanSolveFromRevit = _geo.GridSource == AQGeoSource.SiteLocation
                && _geo.MeridianIsStandard;
            GridFromRevitWhy = ExplainWhyRevitCannotSolve();
            OnPropertyChanged(nameof(CanSolveFromRevit));
            OnPropertyChanged(nameof(GridFromRevitWhy));
            OnPropertyChanged(nameof(HasGridFromRevitWhy));
            // Set through the property so coercion, notification and saving run. The explicit
            // raises below cover the case where the mode did not change but _geo-based texts did.
            if (_gridMode == EarthKmzGridMode.FromRevit && !CanSolveFromRevit)
                GridMode = EarthKmzGridMode.LatLonAnchor;
            OnPropertyChanged(nameof(AnchorFromLatLon));
            OnPropertyChanged(nameof(GridFromRevit));
            OnPropertyChanged(nameof(ManualGrid));
            OnPropertyChanged(nameof(GridSourceText));
            OnPropertyChanged(nameof(DatumNote));
            OnPropertyChanged(nameof(DocTrueNorthText));
            OnPropertyChanged(nameof(OriginElevationText));
            OnPropertyChanged(nameof(CanExport));
            UpdateBlocker();
            // Every caller of ReloadGeo is a write report, so the status always speaks of a write.
            StatusText = HasBlocker
                ? "Đã ghi vào file, nhưng vẫn chưa xuất được — đọc dòng cảnh báo màu vàng."
                : "Đã ghi vào file. Đọc lại chẩn đoán toạ độ trước khi xuất.";
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Default is ground-relative altitude; AbsoluteAltitude is its inverse for the second
        /// radio button.
        /// </summary>
        private bool _relativeToGround = true;
        public bool RelativeToGround
        {
            get { return _relativeToGround; }
            set
            {
                if (!SetProperty(ref _relativeToGround, value)) return;
                OnPropertyChanged(nameof(AbsoluteAltitude));
                OnPropertyChanged(nameof(AltitudeModeText));
                OnPropertyChanged(nameof(OriginElevationText));
            }
        }

        /// <summary>
        /// Độ cao của Internal Origin, đặt cạnh ô chọn cao độ để đối chiếu. Chuỗi
        /// rỗng ở chế độ bám địa hình.
        /// </summary>
        public string OriginElevationText
        {
            get
            {
                // In ground-relative mode the elevation is not used, so the text is hidden by
                // being empty.
                if (RelativeToGround) return string.Empty;
                if (double.IsNaN(_geo.OriginElevationM))
                    return "File Revit không cho biết cao độ của Internal Origin, nên tool coi là 0 m — tức mực nước biển. Bù bằng ô trên nếu biết cao độ thật.";
                // Anything under 0.5 mm would print as 0.000 m, so it gets the zero-elevation
                // message.
                if (Math.Abs(_geo.OriginElevationM) < 0.0005)
                    return "Cao độ Internal Origin trong file là 0 m, tức tool đặt model ngay mực nước biển. Phần lớn file chưa khai cao độ Survey Point thì đúng bằng 0 — bù bằng ô trên nếu biết cao độ thật.";
                return string.Format(CultureInfo.InvariantCulture,
                    "Tính từ cao độ Internal Origin mà file Revit khai: {0:N3} m trên mực nước biển. Số này luôn lấy của file, cả khi bạn tự khai E/N ở khung trên.",
                    _geo.OriginElevationM);
            }
        }
        public bool AbsoluteAltitude
        {
            get { return !_relativeToGround; }
            // Only true is acted on, as with the grid radio flags.
            set { if (value) RelativeToGround = false; }
        }

        public string AltitudeModeText
        {
            get
            {
                if (!RelativeToGround)
                    return "Đang dùng: cao độ tính từ mực nước biển.";
                return "Đang dùng: đáy model đặt trên mặt địa hình của Google Earth.";
            }
        }

        private double _altitudeOffsetM = 0d;
        public double AltitudeOffsetM
        {
            get { return _altitudeOffsetM; }
            // Set only by the AltitudeOffsetText setter; export reads this value.
            set { SetProperty(ref _altitudeOffsetM, value); }
        }

        private string _altitudeOffsetText = "0";
        /// <summary>
        /// Ô chữ của độ bù cao độ. Để trống nghĩa là 0; chữ không đọc được thì chặn xuất.
        /// </summary>
        public string AltitudeOffsetText
        {
            get { return _altitudeOffsetText; }
            set
            {
                if (!SetProperty(ref _altitudeOffsetText, value)) return;
                string trimmed = (value ?? string.Empty).Trim();
                // Blank means 0 and clears any rejection.
                if (trimmed.Length == 0) { AltitudeOffsetM = 0d; AltitudeOffsetRejected = false; return; }
                double metric;
                // double.TryParse accepts "NaN" and "Infinity", so they are rejected here
                // explicitly.
                if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out metric)
                    && !double.IsNaN(metric) && !double.IsInfinity(metric))
                {
                    AltitudeOffsetM = metric;
                    AltitudeOffsetRejected = false;
                    return;
                }
                // Unparsable text keeps the previous AltitudeOffsetM and sets the flag, which
                // blocks export instead of silently using the old number.
                AltitudeOffsetRejected = true;
            }
        }

        private bool _altitudeOffsetRejected;
        /// <summary>Đúng khi ô chữ đang chứa thứ không đọc được thành số — xuất sẽ bị chặn thay vì dùng số cũ.</summary>
        public bool AltitudeOffsetRejected
        {
            get { return _altitudeOffsetRejected; }
            private set
            {
                if (!SetProperty(ref _altitudeOffsetRejected, value)) return;
                OnPropertyChanged(nameof(CanExport));
                UpdateBlocker();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool _massingOnly;
        public bool MassingOnly
        {
            get { return _massingOnly; }
            // Passed straight into EarthKmzRequest.MassingOnly.
            set { SetProperty(ref _massingOnly, value); }
        }

        private string _outputPath;
        public string OutputPath
        {
            get { return _outputPath; }
            set
            {
                // No equality check, so every assignment re-evaluates export and the blocker.
                _outputPath = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanExport));
                UpdateBlocker();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool CanExport
        {
            get
            {
                // Checks shared by all modes come first. Then: anchor mode needs a solvable
                // anchor, ByHand needs a meridian and complete placement, FromRevit needs a
                // defined grid and shared coordinates.
                if (_view == null || string.IsNullOrWhiteSpace(OutputPath)) return false;
                if (AltitudeOffsetRejected) return false;
                if (double.IsNaN(ManualTrueNorthDeg)) return false;
                if (_gridMode == EarthKmzGridMode.LatLonAnchor)
                {
                    double a0, a1, a2;
                    // Solves the anchor on every read and discards the numbers; Export solves it
                    // again.
                    return TryBuildLatLonAnchor(out a0, out a1, out a2);
                }
                if (_gridMode == EarthKmzGridMode.ByHand)
                    return !double.IsNaN(ManualLon0Deg) && ManualPlacementReady;
                return _geo.GridIsDefined && _geo.HasSharedCoordinates;
            }
        }

        private string _blockerText;
        public string BlockerText
        {
            get { return _blockerText; }
            private set
            {
                if (!SetProperty(ref _blockerText, value)) return;
                OnPropertyChanged(nameof(HasBlocker));
            }
        }
        public bool HasBlocker => !string.IsNullOrEmpty(BlockerText);

        private void UpdateBlocker()
        {
            // Checks run in priority order and only the first matching message is shown.
            if (_view == null)
            {
                BlockerText = "View hiện hành không phải 3D View. Bộ xuất chỉ đi qua được 3D View — mở một 3D View rồi mở lại tool.";
                return;
            }
            if (double.IsNaN(ManualTrueNorthDeg))
            {
                BlockerText = "Ô góc True North đang chứa thứ không đọc được thành số. Sửa lại, hoặc xoá trắng ô đó để lấy 0°.";
                return;
            }
            if (AltitudeOffsetRejected)
            {
                BlockerText = "Ô Altitude offset đang chứa thứ không đọc được thành số, nên số đang có hiệu lực là số cũ và nó không hiện ở đâu trên màn hình. Sửa lại bằng dấu chấm thập phân, ví dụ 1.5, hoặc xoá trắng ô đó để lấy 0.";
                return;
            }

            // Anchor mode needs only a parsable pair and a known anchor, then the method returns;
            // the file-grid and typed-grid checks below do not apply to it.
            if (_gridMode == EarthKmzGridMode.LatLonAnchor)
            {
                AQGeoVN2000.LatLon ll;
                if (!AQGeoVN2000.TryParseLatLon(CalcLatLonText, out ll))
                {
                    BlockerText = "Đang neo theo lat/lon nhưng chưa dán được cặp toạ độ. Mở Google Maps, bấm phải vào điểm bạn nhận ra trong model, copy dòng đầu của menu rồi dán vào ô Lat, Lon ở khung dưới.";
                    return;
                }
                if (_selectedAnchor == null || !_selectedAnchor.IsKnown)
                {
                    BlockerText = "Chưa biết cặp lat/lon đó là vị trí của điểm nào trong model. Chọn một điểm trong danh sách, hoặc bấm PICK.";
                    return;
                }
                BlockerText = null;
                return;
            }

            // FromRevit without shared coordinates is blocked even when the meridian itself was
            // solved.
            if (GridFromRevit && !_geo.HasSharedCoordinates)
            {
                BlockerText = "Chưa thiết lập Shared Coordinates nên không xuất được. Kinh tuyến trục chỉ nói lưới chiếu là lưới nào, không nói được model nằm ở đâu trên lưới đó. Hãy Acquire Coordinates từ file khảo sát, đặt Survey Point theo toạ độ VN-2000 của công trình, rồi mở lại tool — hoặc chuyển sang tự khai và gõ E/N của Internal Origin nếu bạn không được phép sửa file.";
                return;
            }
            if (ManualGrid && HasManualPlacementProblem)
            {
                BlockerText = ManualPlacementProblem;
                return;
            }
            // Placement is checked before the meridian, so a ByHand user missing both sees the E/N
            // message first.
            if (ManualGrid && !ManualPlacementReady)
            {
                BlockerText = "Bạn đang tự khai nhưng chưa điền E/N của Internal Origin. Đó là chỗ nói model nằm ở đâu trên lưới — thiếu nó thì model rơi về giao điểm xích đạo với kinh tuyến trục, cách Việt Nam hơn 2.300 km.";
                return;
            }
            if (ManualGrid && double.IsNaN(ManualLon0Deg))
            {
                BlockerText = "Bạn đang chọn tự khai kinh tuyến trục nhưng chưa chọn giá trị nào. Chọn theo hồ sơ khảo sát ở phần trên — sai một bậc là model lệch khoảng 26 km trên bản đồ. Hoặc chuyển về lấy từ Location của Revit.";
                return;
            }
            // Reached in FromRevit mode when the file defines no grid.
            if (!ManualGrid && !_geo.GridIsDefined)
            {
                BlockerText = "Chưa xác định được kinh tuyến trục từ file. Chuyển sang tự khai và chọn một giá trị theo hồ sơ khảo sát ở phần trên.";
                return;
            }
            if (string.IsNullOrWhiteSpace(OutputPath))
            {
                BlockerText = "Chưa có đường dẫn xuất. Bấm BROWSE để chọn nơi ghi tệp .kmz.";
                return;
            }
            BlockerText = null;
        }

        public ICommand ExportCommand { get; }
        public ICommand BrowseCommand { get; }

        private void Browse()
        {
            // The suggested name comes from the current path. When the path is null, GetFileName
            // returns null and SafeFileName falls back to "model".
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Export Google Earth KMZ",
                Filter = "Google Earth KMZ|*.kmz|All Files|*.*",
                DefaultExt = ".kmz",
                AddExtension = true,
                FileName = SafeFileName(Path.GetFileName(OutputPath))
            };
            // The initial folder is set only when the current path's folder exists.
            string dir = SafeDirectory(OutputPath);
            if (dir != null) dialog.InitialDirectory = dir;

            // Huỷ (false hoặc null) thì giữ nguyên đường dẫn cũ.
            bool? chosen = _owner != null ? dialog.ShowDialog(_owner) : dialog.ShowDialog();
            if (chosen == true) OutputPath = dialog.FileName;
        }

        private void Export()
        {
            // Rechecks CanExport at run time instead of relying only on the command's CanExecute.
            if (!CanExport) return;

            // In FromRevit mode neither branch below runs, so lon0, easting, northing and true
            // north stay NaN and only k0 carries ManualK0.
            double lon0 = double.NaN;
            double k0 = ManualK0;
            double easting = double.NaN;
            double northing = double.NaN;
            double tn = double.NaN;

            if (_gridMode == EarthKmzGridMode.LatLonAnchor)
            {
                if (!TryBuildLatLonAnchor(out lon0, out easting, out northing))
                {
                    StatusText = "Chưa dán được lat/lon, hoặc chưa chọn điểm neo.";
                    return;
                }
                // The anchor-derived grid uses k0 = 1 and the same true-north angle that
                // TryBuildLatLonAnchor solved with.
                k0 = 1d;
                tn = AnchorTrueNorthDeg;
            }
            else if (_gridMode == EarthKmzGridMode.ByHand)
            {
                lon0 = ManualLon0Deg;
                easting = ManualEastingM;
                northing = ManualNorthingM;
                tn = ManualTrueNorthDeg;
            }

            EarthKmzRequest request = new EarthKmzRequest
            {
                OutputPath = OutputPath,
                RelativeToGround = RelativeToGround,
                AltitudeOffsetM = AltitudeOffsetM,
                LevelOfDetail = LevelOfDetail,
                OverrideLon0Deg = lon0,
                OverrideK0 = k0,
                OverrideOriginEastingM = easting,
                OverrideOriginNorthingM = northing,
                OverrideTrueNorthDeg = tn,
                MassingOnly = MassingOnly,
            };

            // Document and view are captured in locals for the RaiseRevit callback.
            Document doc = _uidoc.Document;
            View3D view = _view;

            // Earlier export output is cleared before a new run; CalcLines is left untouched.
            ResultLines.Clear();
            IsLoading = true;
            StatusText = "Đang đi qua view và ghi tệp...";
            CommandManager.InvalidateRequerySuggested();

            RaiseRevit(app =>
            {
                EarthKmzResult result;
                try
                {
                    // EarthKmzEngine walks the view and writes the file inside the RaiseRevit
                    // callback. Exceptions are logged and reported through OnUi.
                    result = new EarthKmzEngine().Execute(doc, view, request);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("EarthKmz.Export", ex);
                    OnUi(() =>
                    {
                        IsLoading = false;
                        ResultLines.Add("Lỗi khi xuất: " + ex.Message);
                        StatusText = "Không xuất được — xem khung Kết quả.";
                        CommandManager.InvalidateRequerySuggested();
                    });
                    return;
                }
                OnUi(() => Report(result, request));
            }, ex =>
            {
                AQLogger.ErrorSilent("EarthKmz.Export", ex);
                IsLoading = false;
                ResultLines.Add("Lỗi khi xuất: " + ex.Message);
                StatusText = "Không xuất được — xem khung Kết quả.";
                CommandManager.InvalidateRequerySuggested();
            });
        }

        private void Report(EarthKmzResult result, EarthKmzRequest request)
        {
            IsLoading = false;
            // The engine's messages are listed first, on success and on failure alike.
            foreach (string line in result.Messages) ResultLines.Add(line);

            if (!result.Success)
            {
                StatusText = "Không xuất được — xem khung Kết quả.";
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // Size is shown in KB by dividing bytes by 1024, e.g. 2,560,000 bytes → "2,500 KB".
            ResultLines.Add(string.Format(CultureInfo.InvariantCulture,
                "{0:N0} tam giác · {1} nhóm màu · {2:N0} KB · {3:N1} s",
                result.TriangleCount, result.MaterialGroupCount,
                result.FileSizeBytes / 1024d, result.Elapsed.TotalSeconds));
            ResultLines.Add(string.Format(CultureInfo.InvariantCulture,
                "Neo tại {0:F6}, {1:F6} — dán cặp số này vào Google Earth để tự kiểm trước khi tin.",
                result.AnchorLatDeg, result.AnchorLonDeg));
            string mode = request.RelativeToGround ? "so với địa hình Google Earth" : "so với mực nước biển";
            ResultLines.Add(string.Format(CultureInfo.InvariantCulture,
                "Model cao {0:N1} m trên đáy · cao độ ghi vào KML {1:N1} m ({2})",
                result.MaxZM, result.AltitudeM, mode));
            // A NaN residual is left out of the line; otherwise it is appended with one decimal.
            ResultLines.Add(string.Format(CultureInfo.InvariantCulture,
                "Kinh tuyến trục: {0}{1}",
                result.GridSource,
                double.IsNaN(result.GridResidualM)
                    ? ""
                    : string.Format(CultureInfo.InvariantCulture, ", sai lệch {0:F1} m", result.GridResidualM)));
            StatusText = "Đã ghi " + request.OutputPath;
            CommandManager.InvalidateRequerySuggested();
        }

        private static void OnUi(Action action)
        {
            // With no application dispatcher, or when already on its thread, the action runs
            // inline. Otherwise it is invoked synchronously on the dispatcher, so the calling
            // Revit callback waits for it.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.Invoke(action); return; }
            action();
        }

        private static string SafeFileName(string name)
        {
            // Blank names become "model"; every invalid filename character becomes "_", e.g.
            // "A/B:C" → "A_B_C".
            if (string.IsNullOrWhiteSpace(name)) return "model";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        private static string SafeDirectory(string path)
        {
            // Returns null for a blank path, a folder that does not exist, or a path that makes
            // GetDirectoryName throw; the exception is logged rather than shown.
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return null;
                string dir = Path.GetDirectoryName(path);
                return Directory.Exists(dir) ? dir : null;
            }
            catch (Exception ex) { AQLogger.ErrorSilent("EarthKmz.SafeDirectory", ex); return null; }
        }
    }
}
