/*
 * Drives a Revit dialog that creates walls from picked edges, from picked walls or from the
 * current wall selection, and splits walls at a chosen elevation. The constructor fills the wall
 * type and level lists from the document, sets defaults and then restores the last saved settings.
 * Each command checks the inputs, saves the settings and copies the UI values into locals or a
 * request object. It then hands the Revit work to RaiseRevit and sets IsLoading, which disables
 * all four commands until the work ends. The pick loops hide the window and run one transaction
 * per pick until ESC, pushing counts and status back through the window's Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel;
using FenbeVel.WPF;

namespace FenbeVel
{
    // =====================================================================
    //  WallToolsVertical.cs
    //  ViewModel สำหรับเครื่องมือ "Wall Tools Vertical"
    // =====================================================================

    // ---------------------------------------------------------------------
    //  ViewModel (ใช้ "WallToolsVertical" เป็น key สำหรับจำค่าล่าสุด)
    // ---------------------------------------------------------------------
    public class WallToolsVerticalViewModel : RevitViewModelBase, System.IDisposable
    {
        /// <summary>
        /// Key under which the last-used values are stored by both LoadSettings and SaveSettings.
        /// </summary>
        private const string SettingsKey = "WallToolsVertical";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly Window _window;
        private bool _isDisposed;
        private double _lastPickZmm; // anchor ล่าสุด — แสดงใน status ให้ผู้ใช้เห็นการ snap ระดับ

        /// <summary>
        /// Holds only Basic wall types, sorted by name; LoadSettings matches a saved type against
        /// this list by its Name.
        /// </summary>
        public ObservableCollection<WallTypeItem> WallTypes { get; }
        public ObservableCollection<Level> Levels { get; }
        public ObservableCollection<string> LocationLineOptions { get; }

        // เลือกด้วยเส้น / ด้วยกำแพง
        public bool IsPickLine 
        {
            get { return _isPickLine; }
            set { _isPickLine = value; OnPropertyChanged("IsPickLine"); }
        }
        private bool _isPickLine = true;
        private bool _isSelectWall;

        public bool IsSelectWall
        {
            get { return _isSelectWall; }
            set { _isSelectWall = value; OnPropertyChanged("IsSelectWall"); }
        }

        // ตำแหน่ง — RadioButton ใช้ IsAbove (Above เป็นค่าเริ่มต้น; false = Below)
        private bool _isAbove = true;
        /// <summary>
        /// Setting this to false while up-to-level is on also switches the top to unconnected
        /// height, so a Below placement never keeps an up-to-level top; CanUpToLevel is re-raised
        /// because it is derived from this value.
        /// </summary>
        public bool IsAbove
        {
            get { return _isAbove; }
            set
            {
                _isAbove = value;
                OnPropertyChanged("IsAbove");
                OnPropertyChanged("CanUpToLevel");
                if (!value && _isUpToLevel)
                {
                    // Below ไม่ใช้ upto-level → กลับไปความสูงไม่ผูก
                    IsUpToLevel = false;
                    IsUnconnectedHeight = true;
                }
            }
        }

        /// <summary>
        /// Not linked to _isAbove: BuildRequest and SaveSettings read only IsAbove, and
        /// LoadSettings sets this field as its opposite.
        /// </summary>
        private bool _isBelow;

        public bool IsBelow
        {
            get { return _isBelow; }
            set { _isBelow = value; OnPropertyChanged("IsBelow"); }
        }

        public WallTypeItem SelectedWallType
        {
            get { return _selectedWallType; }
            set { _selectedWallType = value; OnPropertyChanged("SelectedWallType"); }
        }
        private WallTypeItem _selectedWallType;

        /// <summary>
        /// Index into the six LocationLineOptions entries; BuildRequest passes it on unchanged as
        /// the request's LocationLine, and LoadSettings clamps a stored value to 0..5.
        /// </summary>
        public int LocationLineIndex
        {
            get { return _locationLineIndex; }
            set { _locationLineIndex = value; OnPropertyChanged("LocationLineIndex"); }
        }
        private int _locationLineIndex;

        public double LocationOffsetMm
        {
            get { return _locationOffsetMm; }
            set { _locationOffsetMm = value; OnPropertyChanged("LocationOffsetMm"); }
        }
        private double _locationOffsetMm;

        public bool IsFlipped
        {
            get { return _isFlipped; }
            set { _isFlipped = value; OnPropertyChanged("IsFlipped"); }
        }
        private bool _isFlipped;

        // ฐาน — RadioButton ใช้ IsAutoBase (Auto เป็นค่าเริ่มต้น; false = Level)
        private bool _isAutoBase = true;
        /// <summary>
        /// Saved by SaveSettings as AutoBase, while BuildRequest and Validate read IsManualBase to
        /// choose the base mode.
        /// </summary>
        public bool IsAutoBase
        {
            get { return _isAutoBase; }
            set { _isAutoBase = value; OnPropertyChanged("IsAutoBase"); }
        }

        private bool _isManualBase;

        public bool IsManualBase
        {
            get { return _isManualBase; }
            set { _isManualBase = value; OnPropertyChanged("IsManualBase"); }
        }

        // กรณี Base = Level
        public Level ManualLevel
        {
            get { return _manualLevel; }
            set { _manualLevel = value; OnPropertyChanged("ManualLevel"); }
        }
        private Level _manualLevel;

        public double ManualBaseOffsetMm
        {
            get { return _manualBaseOffsetMm; }
            set { _manualBaseOffsetMm = value; OnPropertyChanged("ManualBaseOffsetMm"); }
        }
        private double _manualBaseOffsetMm;

        // กรณี Top — RadioButton ใช้ IsUnconnectedHeight (ค่าเริ่มต้น = true)
        private bool _isUnconnectedHeight = true;
        /// <summary>
        /// BuildRequest does not read this flag; the top mode is chosen from IsAbove and
        /// IsUpToLevel only.
        /// </summary>
        public bool IsUnconnectedHeight
        {
            get { return _isUnconnectedHeight; }
            set { _isUnconnectedHeight = value; OnPropertyChanged("IsUnconnectedHeight"); }
        }

        private bool _isUpToLevel;

        public bool IsUpToLevel
        {
            get { return _isUpToLevel; }
            set { _isUpToLevel = value; OnPropertyChanged("IsUpToLevel"); }
        }

        /// <summary>
        /// Used to enable the up-to-level choice, which applies only to walls placed above; it has
        /// no setter of its own and is refreshed from the IsAbove setter.
        /// </summary>
        public bool CanUpToLevel
        {
            get { return IsAbove; }
        }

        /// <summary>
        /// Default top height in mm; LoadSettings falls back to the same 3300 when the saved value
        /// is zero or negative.
        /// </summary>
        private double _unconnectedHeightMm = 3300.0;

        public double UnconnectedHeightMm
        {
            get { return _unconnectedHeightMm; }
            set { _unconnectedHeightMm = value; OnPropertyChanged("UnconnectedHeightMm"); }
        }

        public Level SelectedTopLevel
        {
            get { return _selectedTopLevel; }
            set { _selectedTopLevel = value; OnPropertyChanged("SelectedTopLevel"); }
        }
        private Level _selectedTopLevel;

        public double TopOffsetMm
        {
            get { return _topOffsetMm; }
            set { _topOffsetMm = value; OnPropertyChanged("TopOffsetMm"); }
        }
        private double _topOffsetMm;

        public double StartTrimMm
        {
            get { return _startTrimMm; }
            set { _startTrimMm = value; OnPropertyChanged("StartTrimMm"); }
        }
        private double _startTrimMm;

        public double EndTrimMm
        {
            get { return _endTrimMm; }
            set { _endTrimMm = value; OnPropertyChanged("EndTrimMm"); }
        }
        private double _endTrimMm;

        /// <summary>
        /// Both pick commands run StartPicking and differ only in the pickLine flag; like the other
        /// commands, they can run only while IsLoading is false.
        /// </summary>
        public ICommand PickLineCommand { get; }
        public ICommand SelectWallCommand { get; }
        /// <summary>
        /// Updated from the pick loop through the Dispatcher with the running count of walls
        /// created in the current run, and reset to 0 when a run starts.
        /// </summary>
        public int CreatedCount
        {
            get { return _createdCount; }
            set { _createdCount = value; OnPropertyChanged("CreatedCount"); }
        }
        private int _createdCount;

        // ----- Split Wall By Point (section ที่ 2) -----
        public bool IsCutByPoint
        {
            get { return _isCutByPoint; }
            set { _isCutByPoint = value; OnPropertyChanged("IsCutByPoint"); }
        }
        /// <summary>
        /// Cut by point is the default, so a split needs no level unless the parameter mode is
        /// chosen.
        /// </summary>
        private bool _isCutByPoint = true;

        public bool IsCutByParam
        {
            get { return _isCutByParam; }
            set { _isCutByParam = value; OnPropertyChanged("IsCutByParam"); }
        }
        private bool _isCutByParam;

        /// <summary>
        /// Starts as the lowest level (Levels is sorted by elevation) and is read only in
        /// split-by-parameter mode.
        /// </summary>
        public Level CutLevel
        {
            get { return _cutLevel; }
            set { _cutLevel = value; OnPropertyChanged("CutLevel"); }
        }
        private Level _cutLevel;

        public double CutOffsetMm
        {
            get { return _cutOffsetMm; }
            set { _cutOffsetMm = value; OnPropertyChanged("CutOffsetMm"); }
        }
        private double _cutOffsetMm;

        /// <summary>
        /// Number of successful splits in the current cutting run, reset to 0 when StartCutting
        /// begins.
        /// </summary>
        public int CutCount
        {
            get { return _cutCount; }
            set { _cutCount = value; OnPropertyChanged("CutCount"); }
        }
        private int _cutCount;
        public ICommand RunSelectedCommand { get; }
        public ICommand StartCuttingCommand { get; }

        /// <summary>
        /// The window reference is kept so the pick loops can hide it while Revit takes input and
        /// show it again afterward.
        /// </summary>
        public WallToolsVerticalViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _window = window;

            // ----- โหลด Wall Type ทั้งหมด (เฉพาะ Basic) -----
            WallTypes = new ObservableCollection<WallTypeItem>(
                new FilteredElementCollector(_doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .Where(w => w.Kind == WallKind.Basic)
                    .OrderBy(w => w.Name)
                    .Select(w => new WallTypeItem(w)));

            // ----- โหลด Level ทั้งหมด -----
            Levels = new ObservableCollection<Level>(
                new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation));

            // ----- ตำแหน่งตามเส้น (dropdown) -----
            LocationLineOptions = new ObservableCollection<string>
            {
                "Wall Centerline",
                "Core Centerline",
                "Finish Face: Exterior",
                "Finish Face: Interior",
                "Core Face: Exterior",
                "Core Face: Interior"
            };

            // ----- ค่าเริ่มต้น -----
            SelectedWallType = WallTypes.FirstOrDefault();
            SelectedTopLevel = null; // ไม่มีผู้ควบคุมความสูงตอนแรก
            CutLevel = Levels.FirstOrDefault();

            // The canExecute delegates all test IsLoading, so a new run cannot start while a pick
            // loop or batch is still in progress.
            PickLineCommand = new RelayCommand(() => StartPicking(pickLine: true), () => !IsLoading);
            SelectWallCommand = new RelayCommand(() => StartPicking(pickLine: false), () => !IsLoading);
            RunSelectedCommand = new RelayCommand(RunSelected, () => !IsLoading);
            StartCuttingCommand = new RelayCommand(StartCutting, () => !IsLoading);

            // Runs after the defaults above, so any saved value found overrides them, and any
            // saved name not found in the lists leaves the default in place.
            LoadSettings();
            StatusText = "Select parameters and start picking.";
        }

        /// <summary>
        /// Guarded by _isDisposed, so repeated calls save the settings only once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            SaveSettings();
        }

        // =====================================================================
        //  Validation + สร้าง Request
        // =====================================================================
        private bool Validate()
        {
            // Checks run in this order and stop at the first failure, whose message is left in
            // StatusText; the top-level check applies only when the wall is placed above with
            // up-to-level chosen.
            if (SelectedWallType == null) { StatusText = "Wall Type not selected."; return false; }
            if (IsManualBase && ManualLevel == null) { StatusText = "Base upto Level mode: Level not selected."; return false; }
            if (IsAbove && IsUpToLevel && SelectedTopLevel == null) { StatusText = "Up to Level: Level not selected."; return false; }
            return true;
        }

        /// <summary>
        /// Turns the UI state into a request whose values do not change when the UI is edited
        /// during a pick loop.
        /// </summary>
        private WallVerticalRequest BuildRequest()
        {
            // Missing levels are sent as the value of InvalidElementId rather than null; TopMode
            // is UpToLevel only when both IsAbove and IsUpToLevel are set, so a Below placement
            // always gets an unconnected height.
            return new WallVerticalRequest
            {
                Placement = IsAbove ? WallPlacement.Above : WallPlacement.Below,

                WallTypeIdValue = SelectedWallType.IdValue,

                LocationLine = LocationLineIndex,
                LocationOffsetMm = LocationOffsetMm,
                FlipOrientation = IsFlipped,

                BaseMode = IsManualBase ? WallBaseMode.Manual : WallBaseMode.Auto,
                ManualLevelIdValue = (ManualLevel?.Id ?? ElementId.InvalidElementId).Value,
                ManualBaseOffsetMm = ManualBaseOffsetMm,

                TopMode = (IsAbove && IsUpToLevel) ? WallTopMode.UpToLevel : WallTopMode.UnconnectedHeight,
                UnconnectedHeightMm = UnconnectedHeightMm,

                TopLevelIdValue = (SelectedTopLevel?.Id ?? ElementId.InvalidElementId).Value,
                TopOffsetMm = TopOffsetMm,

                StartTrimMm = StartTrimMm,
                EndTrimMm = EndTrimMm
            };
        }

        // =====================================================================
        //  เริ่มเลือกและสร้าง (Pick loop บน Revit Thread — Window ซ่อน, Revit รับ input)
        // Auto-batch: ลูป pick เอง → แต่ละ iteration = Transaction ย่อย (isolated) ข้ามเส้นดิ่ง/ข้ามไป
        //             กด ESC เพื่อจบ → Window กลับขึ้น; N = จำนวนกำแพงที่สร้างสำเร็จ
        // =====================================================================
        private void StartPicking(bool pickLine)
        {
            // Keeps the two radio flags in step with the button that was pressed, so SaveSettings
            // stores the chosen mode.
            IsPickLine = pickLine;
            IsSelectWall = !pickLine;

            // Nothing is started or saved when validation fails; the reason is already in
            // StatusText.
            if (!Validate()) return;
            SaveSettings();

            // Built once before the loop, so every wall created in this run uses the same
            // settings.
            WallVerticalRequest req = BuildRequest();
            CreatedCount = 0;
            // Disables all commands until the finally block below or the error callback clears it.
            IsLoading = true;
            StatusText = "Picking... (ESC to finish)";

            // The first delegate does the Revit work and marshals every UI change through
            // _window.Dispatcher; the second only resets IsLoading and reports the message.
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc.Document;

                // ซ่อน Window ตลอดระหว่างลูป
                _window.Dispatcher.Invoke(new Action(() => _window.Hide()));

                // Counts only iterations whose create call returned without an exception; skipped
                // picks and failed creates are not counted.
                int total = 0;
                try
                {
                    // Ends only when an OperationCanceledException returns from the loop, or when
                    // an exception escapes the catch blocks.
                    while (true)
                    {
                        try
                        {
                            if (pickLine)
                            {
                                // ใช้ ObjectType.Edge ตามรูปแบบ OM_AlignElem / OM_DimensionElementTools (เลือกขอบโดยไม่ quickmenu)
                                Reference r = uidoc.Selection.PickObject(ObjectType.Edge, "Pick an edge/line (ESC to finish)");
                                // Null when the reference does not resolve to an Edge; the
                                // iteration is then skipped without a message.
                                Curve curve = GetEdgeCurve(doc, r);
                                if (curve == null) continue;

                                // กรองเส้น "ดิ่ง" ออก (กำแพงจะใช้สร้างผนังไม่ได้)
                                XYZ p0 = curve.GetEndPoint(0);
                                // Only Line curves are tested; for example, a line whose ends
                                // differ by 0.3 mm in plan and several metres in Z falls under the
                                // 1 mm limit and is skipped, while an arc is never rejected here.
                                XYZ p1 = curve.GetEndPoint(1);
                                double horizLen = Math.Sqrt(Math.Pow(p1.X - p0.X, 2) + Math.Pow(p1.Y - p0.Y, 2));
                                if (curve is Line && horizLen < DCQUnitUtils.MmToFeet(1.0))
                                {
                                    _window.Dispatcher.Invoke(new Func<string>(() => StatusText = "Vertical edge picked - pick a horizontal edge."));
                                    continue;
                                }

                                // anchor Z = pick point at moment of pick
                                // (falls back to the curve start point when no pick point is available)
                                XYZ pick = r.GlobalPoint;
                                // The Z of the pick point is taken in preference to the curve's
                                // start point, so picking a sloped edge at different spots gives
                                // different anchors.
                                double anchorAbs = pick?.Z ?? curve.GetEndPoint(0).Z;
                                // Stored only for the status message built after the wall is
                                // created.
                                _lastPickZmm = DCQUnitUtils.FeetToMm(anchorAbs);
                                
                                // Each wall gets its own transaction, so a failure here reaches
                                // the catch below and affects only this pick.
                                AQTransactionUtils.RunWithFailures(doc, "WallToolsVertical - Create Wall", new DCQDeleteWarningSuppressor(),
                                    () => WallVerticalEngine.CreateFromCurve(doc, curve, anchorAbs, req), true);
                            }
                            else
                            {
                                // WallSelectionFilter allows only walls and rejects
                                // sub-references, so only whole wall elements can be picked.
                                Reference r = uidoc.Selection.PickObject(ObjectType.Element, new WallSelectionFilter(), "Pick wall (ESC to finish)");
                                var elem = doc.GetElement(r);
                                // Guards the cast; anything that is not a Wall is skipped without
                                // a message.
                                if (!(elem is Wall wall)) continue;

                                AQTransactionUtils.RunWithFailures(doc, "WallToolsVertical - Create Wall", new DCQDeleteWarningSuppressor(),
                                    () => WallVerticalEngine.CreateFromWall(doc, wall, req), true);
                            }

                            // Reached only after the create call returned without throwing.
                            total++;
                            // The Dispatcher lambda reads this copy instead of the loop variable
                            // that keeps changing.
                            int snapshot = total;
                            // Only edge picks have a pick elevation to report; wall picks leave
                            // the suffix empty.
                            string zInfo = pickLine
                                ? $" (picked elevation ≈ {_lastPickZmm:0} mm)"
                                : "";
                            // The Dispatcher moves the property changes onto the window's thread.
                            _window.Dispatcher.Invoke(new Action(() =>
                            {
                                CreatedCount = snapshot;
                                StatusText = $"Created {snapshot} walls{zInfo}. Continue picking or ESC.";
                            }));
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            return; // ESC → จบลูป ไม่นับเป็น error
                        }
                        catch (Exception ex)
                        {
                            // log, show in status, continue loop
                            AQLogger.ErrorSilent("WallToolsVertical.PickIteration", ex);
                            // The message is copied out of the exception before the Dispatcher
                            // lambda uses it, and the loop continues with the next pick.
                            string msg = ex.Message;
                            _window.Dispatcher.Invoke(new Func<string>(() => StatusText = "Skipped (error): " + msg));
                        }
                    }
                }
                finally
                {
                    // The finally block runs on ESC too, since the return inside the loop still
                    // passes through it, so the window always comes back and the commands are
                    // re-enabled.
                    int totalCreated = total;
                    _window.Dispatcher.Invoke(new Action(() =>
                    {
                        _window.Show();
                        IsLoading = false;
                        StatusText = $"Finished. Created {totalCreated} walls.";
                    }));
                }
            }, ex =>
            {
                // This callback shows no window and only clears the loading state and reports the
                // error.
                IsLoading = false;
                StatusText = "Error: " + ex.Message;
            });
        }

        // =====================================================================
        //  ใช้ wall ที่ user เลือกไว้ก่อน (ไม่ pick) — สร้างตามจำนวน selection
        // =====================================================================
        private void RunSelected()
        {
            // Uses the same validation and settings save as the pick loop, but needs no picking.
            if (!Validate()) return;
            SaveSettings();

            WallVerticalRequest req = BuildRequest();
            CreatedCount = 0;
            IsLoading = true;
            StatusText = "Processing selected walls...";

            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc.Document;

                // Reads the selection at the time of the run and keeps only Wall elements, so
                // other selected elements are ignored.
                List<ElementId> wallIds = uidoc.Selection.GetElementIds()
                    .Where(id => doc.GetElement(id) is Wall)
                    .ToList();

                // With no walls left, the loading state is cleared and no transaction is opened.
                if (wallIds.Count == 0)
                {
                    _window.Dispatcher.Invoke(new Action(() =>
                    {
                        IsLoading = false;
                        StatusText = "No walls currently selected in Revit.";
                    }));
                    return;
                }

                // Both counters are changed inside the transaction delegate and read after it
                // returns.
                int created = 0;
                int errors = 0;
                // Unlike the pick loop, the whole batch shares one transaction named
                // "WallToolsVertical - Batch".
                AQTransactionUtils.RunWithFailures(doc, "WallToolsVertical - Batch", 
                    new DCQDeleteWarningSuppressor(), () =>
                {
                    // Each wall has its own try/catch, so one failing wall is logged and counted
                    // as an error while the rest are still processed.
                    foreach (var id in wallIds)
                    {
                        try
                        {
                            // The element is looked up again inside the transaction, and an id
                            // that no longer gives a Wall is skipped without counting as an error.
                            if (!(doc.GetElement(id) is Wall wall)) continue;
                            WallVerticalEngine.CreateFromWall(doc, wall, req);
                            created++;
                        }
                        catch (Exception ex)
                        {
                            errors++;
                            AQLogger.ErrorSilent("WallToolsVertical.Batch", ex);
                        }
                    }
                }, true);

                // Copies of the counters are handed to the Dispatcher lambda.
                int snapCreated = created, snapErr = errors;
                _window.Dispatcher.Invoke(new Action(() =>
                {
                    CreatedCount = snapCreated;
                    IsLoading = false;
                    StatusText = $"Done. Created {snapCreated} walls (error {snapErr}).";
                }));
            }, ex =>
            {
                // Same recovery as in StartPicking: clear the loading state and show the exception
                // message.
                IsLoading = false;
                StatusText = "Error: " + ex.Message;
            });
        }

        // ใช้ Edge pick — คล้าย OM_AlignElem (ไม่ผ่าน quickmenu) แล้ว resolve curve จาก Reference
        private static Curve GetEdgeCurve(Document doc, Reference r)
        {
            // The element is resolved from the reference itself, so the curve comes from whatever
            // element owns the picked edge.
            var elem = doc.GetElement(r);
            // Non-instance elements get the identity transform, so their curve is used as
            // returned.
            Transform tr = (elem as Instance)?.GetTransform() ?? Transform.Identity;

            // Null unless the referenced geometry object is an Edge; the caller skips the pick in
            // that case.
            Curve curve = (elem.GetGeometryObjectFromReference(r) as Edge)?.AsCurve();
            if (curve == null) return null;
            // The transformed copy is made only for elements whose transform is not the identity.
            return tr.IsIdentity ? curve : curve.CreateTransformed(tr);
        }

        // =====================================================================
        //  ตัดผนังด้วยจุด/ระดับ (section ที่ 2)
        //   By Point     → ลูป: pick จุดบนกำแพง (ObjectType.PointOnElement) → Z ของจุดคือระดับตัด
        //   By Parameter → ลูป: pick กำแพง → ตัดที่ระดับ + offset จาก dropdown
        // =====================================================================
        private void StartCutting()
        {
            // Only the parameter mode needs a level; point mode takes its elevation from the pick
            // itself.
            if (IsCutByParam && CutLevel == null) { StatusText = "Split by Parameter: Level not selected."; return; }

            // Mode, level id and offset are copied before RaiseRevit, so editing the UI during the
            // loop does not change this run.
            bool byPoint = IsCutByPoint;
            long cutLevelId = (CutLevel?.Id ?? ElementId.InvalidElementId).Value;
            double cutOffsetMm = CutOffsetMm;

            CutCount = 0;
            IsLoading = true;
            StatusText = "Splitting... (ESC to finish)";

            // Same pattern as StartPicking: hide the window, loop until ESC, one transaction per
            // split, then restore the window in finally.
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc.Document;

                // The window stays hidden for the whole loop and is shown again only in the
                // finally block.
                _window.Dispatcher.Invoke(new Action(() => _window.Hide()));

                // Counts only splits whose transaction call returned without throwing.
                int total = 0;
                try
                {
                    while (true)
                    {
                        try
                        {
                            Wall wall;
                            double cutAbs;   // ระดับตัด (Z ฟุต)
                            long lvlArg;     // ระดับที่ระบุให้ engine (InvalidElementId = ไม่ใช้)
                            double offArg;   // ft

                            if (byPoint)
                            {
                                // WallPointFilter accepts walls and also accepts the point
                                // reference, which PointOnElement picking needs.
                                Reference r = uidoc.Selection.PickObject(ObjectType.PointOnElement, new WallPointFilter(), "Pick point on wall at split elevation (ESC to finish)");
                                if (!(doc.GetElement(r) is Wall w)) continue;
                                wall = w;
                                // The Z of the picked point becomes the cut elevation, so no level
                                // or offset is sent (invalid level id, zero offset).
                                cutAbs = r.GlobalPoint.Z;
                                lvlArg = ElementId.InvalidElementId.Value;
                                offArg = 0.0;
                            }
                            else
                            {
                                // Whole-wall pick; the cut height comes from the stored level and
                                // offset instead of the pick position.
                                Reference r = uidoc.Selection.PickObject(ObjectType.Element, new WallSelectionFilter(), "Pick wall to split (ESC to finish)");
                                if (!(doc.GetElement(r) is Wall w)) continue;
                                wall = w;
                                // If the stored level id no longer resolves to a Level, the wall
                                // is skipped without a message or count.
                                if (!(doc.GetElement(new ElementId(cutLevelId)) is Level lvl)) continue;
                                offArg = DCQUnitUtils.MmToFeet(cutOffsetMm);
                                // Cut elevation in feet is the level elevation plus the converted
                                // offset; for example, a level at 3000 mm with an offset of 500 mm
                                // cuts at the equivalent of 3500 mm.
                                cutAbs = lvl.Elevation + offArg;
                                lvlArg = cutLevelId;
                            }

                            // The level id and offset in feet are passed to SplitWall along with
                            // the absolute cut height.
                            long lvlArgCopy = lvlArg; double offArgCopy = offArg;
                            // Each split runs in its own transaction, so an exception here ends
                            // only this iteration in the catch below.
                            AQTransactionUtils.RunWithFailures(doc, "WallToolsVertical - Cut Wall", new DCQDeleteWarningSuppressor(),
                                () => WallVerticalEngine.SplitWall(doc, wall, cutAbs, lvlArgCopy, offArgCopy), true);

                            // Counted only after SplitWall returned without throwing.
                            total++;
                            int snapshot = total;
                            _window.Dispatcher.Invoke(new Action(() =>
                            {
                                CutCount = snapshot;
                                StatusText = $"Split {snapshot} walls. Continue picking or ESC.";
                            }));
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            return; // ESC → จบ
                        }
                        catch (Exception ex)
                        {
                            AQLogger.ErrorSilent("WallToolsVertical.CutIteration", ex);
                            string msg = ex.Message;
                            // The error text is shown and the loop keeps waiting for the next
                            // pick.
                            _window.Dispatcher.Invoke(new Func<string>(() => StatusText = "Skipped (error): " + msg));
                        }
                    }
                }
                finally
                {
                    // Runs on ESC as well, so the window is shown and the loading state cleared
                    // however the loop ends.
                    int totalCut = total;
                    _window.Dispatcher.Invoke(new Action(() =>
                    {
                        _window.Show();
                        IsLoading = false;
                        StatusText = $"Finished. Split {totalCut} walls.";
                    }));
                }
            }, ex =>
            {
                // Clears the loading state and shows the exception message; the window is not
                // shown here.
                IsLoading = false;
                StatusText = "Error: " + ex.Message;
            });
        }

        // =====================================================================
        //  จำค่าล่าสุด
        // =====================================================================
        private void LoadSettings()
        {
            try
            {
                // All of the restore runs inside one try, so an exception partway leaves the
                // values set before it and keeps the defaults for the rest.
                var s = AQSettingsManager.Load<WallVerticalSettings>(SettingsKey);

                // IsAbove is set before the top mode below, because its setter can switch
                // up-to-level off.
                IsAbove = s.PlacementAbove;
                IsBelow = !s.PlacementAbove;

                // The two pick-mode flags are set as opposites from the single saved value.
                IsPickLine = s.PickLine;
                IsSelectWall = !s.PickLine;

                // Keeps the index inside the six location-line options, for example a stored 9
                // becomes 5 and -1 becomes 0.
                LocationLineIndex = Math.Max(0, Math.Min(5, s.LocationLine));
                LocationOffsetMm = s.LocationOffsetMm;
                IsFlipped = s.FlipOrientation;

                // A zero or negative saved height falls back to 3300 mm, so an unconnected wall
                // never starts with a height below or equal to zero.
                UnconnectedHeightMm = s.UnconnectedHeightMm <= 0 ? 3300.0 : s.UnconnectedHeightMm;
                TopOffsetMm = s.TopOffsetMm;
                StartTrimMm = s.StartTrimMm;
                EndTrimMm = s.EndTrimMm;

                // Below ไม่ใช้ upto-level → บังคับกลับเป็น unconnected
                IsUpToLevel = s.UpToLevel && IsAbove;
                // Exactly one of the two top-mode flags ends up true, and up-to-level stays off
                // for a Below placement.
                IsUnconnectedHeight = !IsUpToLevel;

                // Wall Type (หาชื่อที่เคยบันทึกไว้ในรายการ)
                if (!string.IsNullOrEmpty(s.WallTypeName))
                {
                    // Matches by exact name and takes the first match; if the type no longer
                    // exists, the constructor's first type stays selected.
                    WallTypeItem wt = WallTypes.FirstOrDefault(x => x.Name == s.WallTypeName);
                    if (wt != null) SelectedWallType = wt;
                }

                // Top Level
                if (!string.IsNullOrEmpty(s.TopLevelName))
                {
                    // A missing saved name keeps SelectedTopLevel null, which Validate rejects
                    // only in up-to-level mode.
                    Level l = Levels.FirstOrDefault(x => x.Name == s.TopLevelName);
                    if (l != null) SelectedTopLevel = l;
                }

                // Base
                IsAutoBase = s.AutoBase;
                // The two base flags are restored as opposites from the single AutoBase value.
                IsManualBase = !s.AutoBase;
                ManualBaseOffsetMm = s.ManualBaseOffsetMm;
                if (!string.IsNullOrEmpty(s.ManualLevelName))
                {
                    // Unlike the top and cut levels, this assignment is made even when no level
                    // matches, so ManualLevel can become null and Validate then blocks the manual
                    // base mode.
                    ManualLevel = Levels.FirstOrDefault(x => x.Name == s.ManualLevelName);
                }

                // The cut mode flags are set as opposites, and the cut level is replaced only when
                // a level with the saved name is found.
                IsCutByPoint = s.CutByPoint;
                IsCutByParam = !s.CutByPoint;
                CutOffsetMm = s.CutOffsetMm;
                if (!string.IsNullOrEmpty(s.CutLevelName))
                {
                    Level l = Levels.FirstOrDefault(x => x.Name == s.CutLevelName);
                    if (l != null) CutLevel = l;
                }
            }
            catch (Exception ex) { AQLogger.ErrorSilent("WallToolsVertical.LoadSettings", ex); }
        }

        /// <summary>
        /// Called before each run and from Dispose; failures are logged and never stop the command.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                // Wall types and levels are stored by Name rather than by element id, and
                // LoadSettings matches them again by name against the current lists.
                AQSettingsManager.Save(SettingsKey, new WallVerticalSettings
                {
                    PlacementAbove = IsAbove,
                    PickLine = IsPickLine,

                    LocationLine = LocationLineIndex,
                    LocationOffsetMm = LocationOffsetMm,
                    FlipOrientation = IsFlipped,

                    UnconnectedHeightMm = UnconnectedHeightMm,
                    TopOffsetMm = TopOffsetMm,
                    StartTrimMm = StartTrimMm,
                    EndTrimMm = EndTrimMm,
                    UpToLevel = IsUpToLevel,

                    WallTypeName = SelectedWallType?.Name,
                    TopLevelName = SelectedTopLevel?.Name,

                    AutoBase = IsAutoBase,
                    ManualLevelName = ManualLevel?.Name,
                    ManualBaseOffsetMm = ManualBaseOffsetMm,

                    CutByPoint = IsCutByPoint,
                    CutLevelName = CutLevel?.Name,
                    CutOffsetMm = CutOffsetMm
                });
            }
            catch (Exception ex) { AQLogger.ErrorSilent("WallToolsVertical.SaveSettings", ex); }
        }

        // ----- ISelectionFilter — เลือกเฉพาะ "กำแพง" ตอนโหมด Select Wall -----
        private class WallSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Used for whole-wall picks: only walls are allowed, and sub-element references are
            /// refused.
            /// </summary>
            public bool AllowElement(Element elem) => elem is Wall;
            /// <summary>
            /// Returning false rejects every sub-element reference, so only whole walls can be
            /// picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Differs from WallSelectionFilter only in accepting the reference, which point picking on
        /// a wall face needs.
        /// </summary>
        private class WallPointFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Wall;
            public bool AllowReference(Reference reference, XYZ position) => true; // จุดบนผนังมาเป็น reference → ต้องยอมรับ
        }
    }

    // Wrapper สำหรับ show Wall Type ใน ComboBox
    public class WallTypeItem
    {
        /// <summary>
        /// Copies the name and id value when it is built, so the item keeps those values even if
        /// the wall type changes later.
        /// </summary>
        public string Name { get; }
        public long IdValue { get; }

        public WallTypeItem(WallType wt)
        {
            Name = wt.Name;
            IdValue = wt.Id.Value;
        }

        /// <summary>
        /// The ComboBox shows the type name because it displays ToString.
        /// </summary>
        public override string ToString() => Name;
    }
}
