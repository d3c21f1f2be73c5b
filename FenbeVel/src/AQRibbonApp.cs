/*
 * Starts and stops the add-in inside Revit. On startup it gives AObveTix a sign-in callback and a
 * warning callback, initializes it with the Revit version and starts a background refresh. It then
 * builds three ribbon tabs (2D, 3D, Structure) of panels and command buttons, adds an account
 * panel to each tab, installs AQRibbonLicenseGate over those tabs, and registers the AQ Properties
 * and Quick Selection pane hosts. Each startup step runs in its own try/catch that logs through
 * AQLogger.ErrorSilent, and only a ribbon failure makes startup return Failed. Shutdown stops the
 * periodic refresh, shuts down both pane hosts, uninstalls the gate and disposes the shared
 * AQRevitActionQueue, with the middle three steps guarded the same way.
 */
using System;
using System.IO;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Revit creates this class and calls OnStartup once when it loads the add-in and OnShutdown
    /// when Revit closes. The class keeps no fields, so all state lives in the static helpers it
    /// calls.
    /// </summary>
    public class AQRibbonApp : IExternalApplication
    {
        // ================================================================
        //  ShutDown
        // ================================================================
        public Result OnShutdown(UIControlledApplication application)
        {
            // The periodic refresh is stopped first, ahead of the pane, gate and queue teardown
            // below, and it is not wrapped in a try/catch like the next three steps.
            AObveTix.StopPeriodicRefresh();
            // Each teardown step has its own try/catch, so a failure in one pane host is logged
            // and the other host, the gate and the shared queue are still shut down.
            try
            {
                AQPropertiesPaneHost.Shutdown(application);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQRibbonApp.OnShutdown: AQPropertiesPaneHost.", ex);
            }
            try
            {
                QuickSelectionPaneHost.Shutdown(application);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQRibbonApp.OnShutdown: QuickSelectionPaneHost.", ex);
            }
            try
            {
                // Pairs with AQRibbonLicenseGate.Install, the last step of CreateRibbon; it is
                // called here even when the ribbon build threw before Install was reached.
                AQRibbonLicenseGate.Uninstall();
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQRibbonApp.OnShutdown: AQRibbonLicenseGate.", ex);
            }
            // The shared action queue is disposed last, after both pane hosts and the gate are
            // gone; Succeeded is then returned whatever the earlier steps logged.
            AQRevitActionQueue.DisposeShared();
            return Result.Succeeded;
        }

        // ================================================================
        //  Startup – ribbon with 3 tabs: 2D | 3D | Structure
        // ================================================================
        public Result OnStartup(UIControlledApplication application)
        {
            // License setup runs before any button exists; a failure here is only logged and
            // startup still goes on to build the ribbon.
            try
            {
                InitializeLicense(application);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQRibbonApp.OnStartup: khởi tạo license thất bại.", ex);
            }
            try
            {
                // The ribbon is the only step whose failure makes OnStartup return Failed; tabs
                // and panels created before the throw are not removed, and the two pane
                // registrations below never run.
                CreateRibbon(application);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQRibbonApp.OnStartup: lỗi khi dựng ribbon.", ex);
                return Result.Failed;
            }
            try
            {
                // Both panes are registered only after the ribbon was built; each registration is
                // isolated, so if the properties pane fails the Quick Selection pane is still
                // tried.
                AQPropertiesPaneHost.Register(application);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQRibbonApp.OnStartup: đăng ký AQ Properties pane thất bại — nút ribbon sẽ fallback cửa sổ.", ex);
            }
            try
            {
                QuickSelectionPaneHost.Register(application);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQRibbonApp.OnStartup: dang ky Quick Selection pane that bai.", ex);
            }
            // Succeeded is returned even when license setup or a pane registration failed, because
            // those failures were only logged.
            return Result.Succeeded;
        }

        /// <summary>
        /// Assigns the AObveTix delegates, initializes it with the running Revit version, then
        /// starts a background refresh, in that order.
        /// </summary>
        private void InitializeLicense(UIControlledApplication application)
        {
            // Both callbacks are assigned before Initialize and the background refresh run, so
            // they are already set when those calls execute.
            AObveTix.SignInPrompt = AQLoginWindow.PromptSignIn;
            // Warnings go through AQMessageBox.ShowWarning with the fixed caption "FenbeVel"; the
            // lambda captures nothing from this method.
            AObveTix.ShowMessage = message => AQMessageBox.ShowWarning(message, "FenbeVel");
            // VersionNumber is the version string of the Revit host that is loading the add-in,
            // read from ControlledApplication.
            AObveTix.Initialize(application.ControlledApplication.VersionNumber);
            // The returned task is not awaited, so OnStartup goes on to build the ribbon while the
            // refresh runs; the argument false is passed as it stands.
            AObveTix.RefreshInBackgroundAsync(false);
        }

        /// <summary>
        /// Adds the account panel to a single tab. CreateRibbon calls it once per tab after all of
        /// that tab's numbered panels, so it becomes the last panel. The same panel title is reused
        /// in each tab.
        /// </summary>
        private void AddAccountPanel(UIControlledApplication application, AQRibbonUtils utils, string tabName)
        {
            RibbonPanel panel = application.CreateRibbonPanel(tabName, "99. Tài khoản");
            // The button name "AQAccount" repeats in all three tabs; each copy lives in a
            // different panel and runs FenbeVel.AQAccountCmd.
            PushButtonData accountButton = utils.CreateButtonData(
                "AQAccount",
                "Tài\nkhoản",
                "FenbeVel.dll",
                "FenbeVel.AQAccountCmd",
                "AQAccount32x32.png",
                "Đăng nhập, xem gói đang dùng, quản lý máy đã đăng ký.");
            panel.AddItem(accountButton);
            // AQDevMode.IsEnabled is read only here, while the ribbon is built at startup, so
            // whether the self-test button appears is fixed for the rest of the session.
            if (AQDevMode.IsEnabled)
            {
                PushButtonData selfTestButton = utils.CreateButtonData(
                    "AQSelfTest",
                    "Tự\nkiểm tra",
                    "FenbeVel.dll",
                    "FenbeVel.AQSelfTestCmd",
                    "AQSelfTest32x32.png",
                    "Chạy test hồi quy lớp tương thích Revit API rồi in vân tay kết quả. So vân tay giữa các bản Revit để phát hiện phân kỳ hành vi.");
                panel.AddItem(selfTestButton);
            }
        }
        /// <summary>
        /// Builds all three tabs, their panels and every command button, then the account panels,
        /// and finally hands the tab names to the license gate. Any exception propagates to
        /// OnStartup, which logs it and returns Failed.
        /// </summary>
        private void CreateRibbon(UIControlledApplication application)
        {
            // ── 1. Setup ───────────────────────────────────────────
            DCQConstraint Paths = DCQConstraint.Init(application.ControlledApplication);
            // utils builds every PushButtonData and bitmap below. Paths supplies ImageFolder for
            // the two stacked pulldown icons and HelperPath for Purge View.
            AQRibbonUtils utils = new AQRibbonUtils(application.ControlledApplication);

            // ── 2. Names ───────────────────────────────────────────
            string tab2D = "AQTools-2D";        // My Plugin 2D
            // These strings are both the visible tab names and the keys that every
            // CreateRibbonPanel call and the license gate use to find the tabs.
            string tab3D = "AQTools-3D";        // My Plugin 3D
            string tabStructure = "AQTools-Structure"; // My Plugin Structure

            // ── 3. Create Tabs once ────────────────────────────────
            application.CreateRibbonTab(tab2D);
            // CreateRibbonTab throws when a tab with that name already exists, so each name must
            // be unique across loaded add-ins; a clash here would make the whole ribbon build
            // fail.
            application.CreateRibbonTab(tab3D);
            application.CreateRibbonTab(tabStructure);

            // ── 4. Create Panels in correct Tab ────────────────────

            // 2D Tools Tab
            RibbonPanel panel1 = application.CreateRibbonPanel(tab2D, "01. Views & Revisions");
            // All panels are created up front and filled further down. The 2D tab gets panel1 to
            // panel8, the 3D tab gets panel9 to panel12, and the Structure tab gets only panel13.
            RibbonPanel panel2 = application.CreateRibbonPanel(tab2D, "02. Legends");
            RibbonPanel panel3 = application.CreateRibbonPanel(tab2D, "03. 2D Tools");
            RibbonPanel panel4 = application.CreateRibbonPanel(tab2D, "04. Parameters");
            RibbonPanel panel5 = application.CreateRibbonPanel(tab2D, "05. Coordinates");
            RibbonPanel panel6 = application.CreateRibbonPanel(tab2D, "06. Family Tools");
            RibbonPanel panel7 = application.CreateRibbonPanel(tab2D, "07. Data Tools");
            RibbonPanel panel8 = application.CreateRibbonPanel(tab2D, "08. AQ Properties");

            // 3D Tools Tab
            RibbonPanel panel9 = application.CreateRibbonPanel(tab3D, "01. Modeling");
            RibbonPanel panel10 = application.CreateRibbonPanel(tab3D, "02. Material Tools");
            RibbonPanel panel11 = application.CreateRibbonPanel(tab3D, "03. Door & Window");
            RibbonPanel panel12 = application.CreateRibbonPanel(tab3D, "04. Surface Tools");

            // Structure Tools Tab
            RibbonPanel panel13 = application.CreateRibbonPanel(tabStructure, "01. Structure Tools");

            // ── 5. Buttons ─────────────────────────────────────────
            // === Tab 2D ===
            // ===== Tab 1: Views & Tools =====
            // Panel 1: View Manager (Stacked/Pulldown)
            var btnPurgeView = utils.CreateButtonData("PurgeView", "Purge View", "FenbeVel.dll", "FenbeVel.PureViewCmd", "PureView32x32.png", "Pure View Setting", Paths.HelperPath, "This is long Description");
            // Purge View is the only button in this method built with the longer CreateButtonData
            // call that also passes Paths.HelperPath and a long description.
            panel1.AddItem(btnPurgeView);

            // Chuẩn bị ảnh cho các nút phụ
            var btnViewCrop = utils.CreateButtonData("ViewCropOverride", "View Crop Override", "FenbeVel.dll", "FenbeVel.OverrideCropViewCmd", "ViewCropOverride32x32.png", "Override Crop View Region");
            // These seven buttons are only created here; they reach the ribbon as entries of the
            // View Manager pulldown below, not as separate panel items.
            var btnQuickCrop = utils.CreateButtonData("QuickCropView", "Quick Crop View", "FenbeVel.dll", "FenbeVel.QuickCropViewCmd", "QuickCropView32x32.png", "Quick Crop View Region");
            var btnToggleVis = utils.CreateButtonData("ToggleVisibilityImport", "Import Link Visibility", "FenbeVel.dll", "FenbeVel.ImportLinkVisibilityCmd", "ImportLinkVisibility32x32.png", "Import Link Visibility/Invisibility");
            var btnHideLink = utils.CreateButtonData("HiddenAllRevitLink", "Hidden All Revit Link", "FenbeVel.dll", "FenbeVel.HiddenAllRevitLinkCmd", "HiddenAllRevitLink32x32.png", "Hidden All Revit Link");
            var btnUnhideLink = utils.CreateButtonData("UnHiddenAllRevitLink", "UnHidden All Revit Link", "FenbeVel.dll", "FenbeVel.UnHiddenAllRevitLinkCmd", "UnHiddenAllRevitLink32x32.png", "UnHidden All Revit Link");
            var btnWallOpen = utils.CreateButtonData("VisibilityWallsOpening", "Wall Opening Visibility", "FenbeVel.dll", "FenbeVel.VisibilityWallsOpeningCmd", "VisibilityWallsOpening32x32.png", "Rectangular Straight Wall Opening Visibility");
            var btnCopyFilter = utils.CreateButtonData("CopyFilterView", "Copy Filter Views", "FenbeVel.dll", "FenbeVel.CopyViewFilterCmd", "CopyFilterView32x32.png", "Copy View Filter To Views");

            // The pulldown runs no command itself and loads no image file of its own; it borrows
            // LargeImage from btnViewCrop, which therefore has to be built first.
            PulldownButtonData pdBtn = new PulldownButtonData("ViewToolsPulldown", "View\nManager");
            pdBtn.LargeImage = btnViewCrop.LargeImage;
            pdBtn.ToolTip = "Manage View Crops, Links, and Filters";

            // AddItem returns a RibbonItem that is cast to PulldownButton; if the cast gave null,
            // the AddPushButton calls below would throw, and OnStartup would report that as a
            // ribbon failure.
            PulldownButton groupSubItemsView = panel1.AddItem(pdBtn) as PulldownButton;

            // Entries appear in the pulldown in the order they are added, from View Crop Override
            // down to Copy Filter Views.
            groupSubItemsView.AddPushButton(btnViewCrop);
            groupSubItemsView.AddPushButton(btnQuickCrop);
            groupSubItemsView.AddPushButton(btnToggleVis);
            groupSubItemsView.AddPushButton(btnHideLink);
            groupSubItemsView.AddPushButton(btnUnhideLink);
            groupSubItemsView.AddPushButton(btnWallOpen);
            groupSubItemsView.AddPushButton(btnCopyFilter);

            // Panel 2: Others View Tool
            var btnRevCloud = utils.CreateButtonData("RevisionCloudManager", "Revision Cloud\nManager", "FenbeVel.dll", "FenbeVel.RevisionCloudCmd", "RevisionCloud32x32.png", "Manage Revit Revision Clouds");
            // Revision Cloud Manager, Viewport Sync and Presentation Styler also go into panel1,
            // after the View Manager pulldown, in call order.
            panel1.AddItem(btnRevCloud);

            var btnViewportSync = utils.CreateButtonData("ViewportSync", "Viewport\nSync", "FenbeVel.dll", "FenbeVel.ViewportSyncCommand", "ViewportSync32x32.png", "Synchronize viewport position, rotation, crop sizes, scale, and templates across multiple sheets.");
            panel1.AddItem(btnViewportSync);

            var btnPresentationStyler = utils.CreateButtonData("PresentationStyler", "Presentation\nStyler", "FenbeVel.dll", "FenbeVel.PresentationStylerCmd", "PresentationStyler32x32.png", "Tạo View Template trình bày nghệ thuật (poche, nét phân cấp, palette) cho Plan / Elevation / Section");
            panel1.AddItem(btnPresentationStyler);

            // ===== Tab 2: Legends & Data =====
            // Panel 1: Legend Tools
            var btnAttchedHost = utils.CreateButtonData("AttachedHost", "Attached Host", "FenbeVel.dll", "FenbeVel.LegendAttachedHost", "LegendSyncAttachedHost32x32.png", "Attached Host Legend Component");
            // The three legend buttons are added to panel2 one after another as separate single
            // buttons.
            var btnLegSync = utils.CreateButtonData("LegendSync", "Sync Legend", "FenbeVel.dll", "FenbeVel.LegendSyncCmd", "LegendSync32x32.png", "Sync Legend tool");
            var btnHatchSync = utils.CreateButtonData("HatchSync", "Hatch\nSync", "FenbeVel.dll", "FenbeVel.HatchSyncCmd", "HatchSync32x32.png", "Sync Filter overrides (color/pattern) to Fill Region annotations via Shared Parameter link.");
            panel2.AddItem(btnAttchedHost);
            panel2.AddItem(btnLegSync);
            panel2.AddItem(btnHatchSync);


            // ===== Tab 3: Model Tools (3D) =====
            // Panel 1: Modeling
            var btnWallJoin = utils.CreateButtonData("DisAllow Wall Join", "Dis/Allow\nWall Join", "FenbeVel.dll", "FenbeVel.DisAllowWallJoinCmd", "DisAllowWallJoin32x32.png", "Dis/Allow Wall Join");
            // The modeling tools all go into panel9 on the 3D tab as single buttons, left to right
            // in the order of these calls.
            panel9.AddItem(btnWallJoin);

            // Smart Join Manager
            var btnSmartJoin = utils.CreateButtonData("SmartJoin", "Smart Join\nManager", "FenbeVel.dll", "FenbeVel.SmartJoinCommand", "SmartJoin32x32.png", "Auto Join / UnJoin / Switch Join Order");
            panel9.AddItem(btnSmartJoin);

            //Supper Smart Array
            var btnSSA = utils.CreateButtonData("SupperSmartArray", "Supper\nSmart Array", "FenbeVel.dll", "FenbeVel.SupperSmartArrayCmd", "SupperSmartArray32x32.png", "Distribute elements along a path using waveforms (Sine, Staircase, etc.)");
            panel9.AddItem(btnSSA);

            // Void Tools
            var btnVoidTools = utils.CreateButtonData("VoidTools", "Void\nTools", "FenbeVel.dll", "FenbeVel.VoidToolsCommand", "VoidModel32x32.png", "Place AQ void-cut families on a picked face using weighted random rules.");
            panel9.AddItem(btnVoidTools);

            // Cut Gementry
            var btnCutGementry = utils.CreateButtonData("CutGementry", "Cut\nGementry", "FenbeVel.dll", "FenbeVel.CutGementryCommand", "CutGementry32x32.png", "Cắt host bằng các family void đã gắn trên host; không tạo thêm family.");
            panel9.AddItem(btnCutGementry);

            // Wall Part Tools
            var btnWallPart = utils.CreateButtonData("WallPartTools", "Wall Part\nTools", "FenbeVel.dll", "FenbeVel.WallPartToolsCommand", "WallPartTools32x32.png", "Create and divide native Parts of Walls, Ceilings and Floors.");
            panel9.AddItem(btnWallPart);

            // Pipe Direction
            var btnPipeDirection = utils.CreateButtonData("PipeDirection", "Pipe\nDirection", "FenbeVel.dll", "FenbeVel.PipeDirectionCommand", "PipeDirection32x32.png", "Continue a native pipe using directions at its open end.");
            panel9.AddItem(btnPipeDirection);

                        // Sweep Tools
            var btnSweepTools = utils.CreateButtonData("SweepTools", "Sweep\nTools", "FenbeVel.dll", "FenbeVel.SweepToolsCommand", "SweepTools32x32.png", "Change Wall Sweep Level while keeping its absolute elevation (auto-adjust Offset From Level).");
            panel9.AddItem(btnSweepTools);
			
			// General Model Tools (Sweep path -> Generic Model)
            var btnGeneralModelTools = utils.CreateButtonData("GeneralModelTools", "General\nModel Tools", "FenbeVel.dll", "FenbeVel.GeneralModelToolsCommand", "GeneralModelTools32x32.png", "Create Generic Model solids by sweeping a profile along selected edges (Pick Path / Sketch Path).");
            panel9.AddItem(btnGeneralModelTools);

            var btnWallToolsV = utils.CreateButtonData("WallToolsVertical", "Wall Tools\nVertical", "FenbeVel.dll", "FenbeVel.WallToolsVerticalCommand", "WallToolsVertical32x32.png", "Place new walls stacked above the top / below the base of picked lines or selected walls (continuous pick).");
            panel9.AddItem(btnWallToolsV);

            // Wall Profile Cut
            var btnWallProfile = utils.CreateButtonData("WallProfileCut", "Wall Cut\nLink File", "FenbeVel.dll", "FenbeVel.WallProfileCutCommand", "WallCutLinkFile32x32.png", "Cắt tường tại vùng giao với dầm, cột, móng, sàn và tường kết cấu trong file link.");
            panel9.AddItem(btnWallProfile);

            // Grid Tools Pulldown
            PulldownButtonData gridToolsPD = new PulldownButtonData("GridToolsPulldown", "Grid Tools");
            // Pulldowns inside a stack show the small Image rather than LargeImage, so both use
            // 16x16 files; Grid Tools shares its file with the Auto Dim Grid entry added below.
            gridToolsPD.Image = utils.CreateBitmapImage(Paths.ImageFolder, "AutoDimGrid16x16.png");
            gridToolsPD.ToolTip = "Tự động tạo Dimension cho hệ lưới.";

            // Dim Tools Pulldown
            PulldownButtonData dimToolsPD = new PulldownButtonData("DimToolsPulldown", "Dim Tools");
            // Dim Tools uses DimensionReverse16x16.png, the same file that Reverse Dim and Quick
            // Dim Line use.
            dimToolsPD.Image = utils.CreateBitmapImage(Paths.ImageFolder, "DimensionReverse16x16.png");
            dimToolsPD.ToolTip = "Các công cụ hỗ trợ Dimension";

            // Grid Ends is a plain button that becomes the third row of the stack, so it is also
            // given a 16x16 image.
            var btnChangeBubble = utils.CreateButtonData("ChangeBubble", "Grid Ends", "FenbeVel.dll", "FenbeVel.ChangeBubbleGirdCmd", "ChangeBubble16x16.png", "Đổi bubble Grid/Level hoặc chuyển từng đầu Grid giữa 2D và 3D.");

            // Add both to Panel 3
            var pulldowns = panel3.AddStackedItems(gridToolsPD, dimToolsPD, btnChangeBubble);
            // AddStackedItems returns the created items in the order they were passed, so index 0
            // is Grid Tools and index 1 is Dim Tools. Index 2, the Grid Ends button, is not needed
            // afterwards. Reordering the arguments means changing these indexes.
            PulldownButton gridSubItems = pulldowns[0] as PulldownButton;
            PulldownButton dimSubItems = pulldowns[1] as PulldownButton;

            // Add command to Grid Tools Pulldown
            var btnAutoDimGrid = utils.CreateButtonData("AutoDimGrid", "Auto Dim Grid", "FenbeVel.dll", "FenbeVel.DimensionGridCmd", "AutoDimGrid16x16.png", "Tự động tạo Dimension cho hệ lưới (Grids)");
            // Grid Tools gets a single entry, Auto Dim Grid.
            gridSubItems.AddPushButton(btnAutoDimGrid);

            // Add command to Dim Tools Pulldown
            var btnReverseDim = utils.CreateButtonData("ReverseDim", "Reverse Dim", "FenbeVel.dll", "FenbeVel.ReverseDimCommand", "DimensionReverse16x16.png", "Đảo gióng Dimension (Witness Lines)");
            dimSubItems.AddPushButton(btnReverseDim);

            // Quick Dim Line
            var btnQuickDimLine = utils.CreateButtonData("QuickDimLine", "Quick Dim Line", "FenbeVel.dll", "FenbeVel.QuickDimLineCommand", "DimensionReverse16x16.png", "Chọn một đường rồi chọn điểm đặt để dim 2 đầu mút, lặp liên tục tới khi ESC");

            // Quick Dim Line is added after Reverse Dim in the Dim Tools list and uses the same
            // image file.
            dimSubItems.AddPushButton(btnQuickDimLine);

            // Spline To Arc
            var btnSplineToArc = utils.CreateButtonData("SplineToArc", "Spline\nTo Arc", "FenbeVel.dll", "FenbeVel.SplineToArcCommand", "SplineToArc32x32.png", "Convert Detail/Model spline lines into a continuous chain of arcs and lines so they can be selected with Pick Lines to build object profiles.");
            // Spline To Arc is added after the stack, so it sits to the stack's right in panel3 as
            // a single large button.
            panel3.AddItem(btnSplineToArc);


            // ===== Tab 4: Parameters & Formula =====
            // Panel 1: Parameters Tools
            var btnParamWave = utils.CreateButtonData("ParameterWaveform", "Parameter\nWaveform", "FenbeVel.dll", "FenbeVel.ParameterWaveformCmd", "ParameterWaveform32x32.png", "Apply Random, Sine, or Linear waveforms to parameters.");
            // The three parameter buttons are all built first and then added to panel4 in the
            // order Waveform, Shared Parameters, SP Copy File.
            var btnShareParamManager = utils.CreateButtonData("SharedParameterManager", "Shared\nParameters", "FenbeVel.dll", "FenbeVel.ShareParameterCmd", "SharedParameterManager32x32.png", "Manage shared parameter files, project bindings, and bind-to-project workflow.");
            var btnSPCopyFile = utils.CreateButtonData("SPCopyFile", "SP Copy\nFile", "FenbeVel.dll", "FenbeVel.SPCopyFileCmd", "SPCopyFile32x32.png", "Copy, add, and delete shared parameters between two SP text files.");

            panel4.AddItem(btnParamWave);
            panel4.AddItem(btnShareParamManager);
            panel4.AddItem(btnSPCopyFile);


            // ===== Tab 5: Coordinates Tools =====
            // Panel 1: All Tools
            var btnCoordMove = utils.CreateButtonData("CoordinateChanged", "Coord Change", "FenbeVel.dll", "FenbeVel.CoordinateMoveCmd", "CoordinateChange32x32.png", "Change Coordinate");
            // The coordinate tools are grouped the same way as View Manager: a pulldown that takes
            // its LargeImage from its first entry, Coord Change.
            var btnCoordReport = utils.CreateButtonData("CoordinateReport", "Coord Report", "FenbeVel.dll", "FenbeVel.CoordinateReportCmd", "CoordinateReport32x32.png", "Report Coordinate");
            var btnCoordAddParam = utils.CreateButtonData("CoordinateAddParamter", "Coord Param", "FenbeVel.dll", "FenbeVel.CoordSharedParamCmd", "AddCoordinateParamter32x32.png", "Add Shared Param For Coordinate");

            PulldownButtonData coordGroupData = new PulldownButtonData("CoordToolsPulldown", "Coordinate\nTools");
            coordGroupData.LargeImage = btnCoordMove.LargeImage;
            coordGroupData.ToolTip = "Manage Coordinates Points and Parameters";

            // This uses the same cast as View Manager; a null result would throw on the first
            // AddPushButton.
            PulldownButton coordSubItems = panel5.AddItem(coordGroupData) as PulldownButton;

            coordSubItems.AddPushButton(btnCoordMove);
            coordSubItems.AddPushButton(btnCoordReport);
            coordSubItems.AddPushButton(btnCoordAddParam);

            // ===== Tab 6: Family Manager =====
            // Family Formula Manager & Replace Parameter Manager
            var btnFamilyFormula = utils.CreateButtonData("FamilyFormulaManager", "Family Formula", "FenbeVel.dll", "FenbeVel.FamilyFomulaCmd", "FamilyFormula16x16.png", "Manage Family Parameters and Formulas");
            // The two buttons stacked in panel6 fill two rows of a stack, so both use 16x16
            // images.
            var btnReplaceParameter = utils.CreateButtonData("ReplaceParameter", "Replace Parameter", "FenbeVel.dll", "FenbeVel.ReplaceParameterCmd", "ReplaceParameter16x16.png", "Replace Parameters with Shared Parameters");
            panel6.AddStackedItems(btnFamilyFormula, btnReplaceParameter);

            // ===== Tab 7: Data Manager =====
            // Add command to panel [Data Tools]
            var btnDataTool = utils.CreateButtonData("QSTotalVolume", "Total Volume", "FenbeVel.dll", "FenbeVel.QSTotalVolumeCmd", "QSTotalVolume16x16.png", "Total Volume Element");
            // Total Volume, Import Manager and AQ ProSheet sit side by side in panel7 as single
            // buttons.
            panel7.AddItem(btnDataTool);
            var btnImportMgr = utils.CreateButtonData("ImportManager", "Import Manager", "FenbeVel.dll", "FenbeVel.ImportManagerCommand", "ImportManager32x32.png", "Manage DWG, DXF, and CAD imports/links in the active project.");
            panel7.AddItem(btnImportMgr);
            
            // Add command to panel [AQ Sheet Generator]
            var btnAQProSheet = utils.CreateButtonData("AQProSheet", "AQ\nProSheet", "FenbeVel.dll", "FenbeVel.AQProSheetCommand", "AQProSheet32x32.png", "Batch Export Sheets and Views to PDF, DWG, Image, etc.");
            panel7.AddItem(btnAQProSheet);

            // ===== Tab 8: AQ Properties (Chỉnh sửa thuộc tính nhanh) =====
            var btnAQProperties = utils.CreateButtonData(
                "AQPropertiesButton",
                "AQ Properties",
                "FenbeVel.dll",
                "FenbeVel.AQPropertiesCmd",
                "AQProperties32x32.png",
                "Quick Properties Editor");
            // AQ Properties and Quick Selection share panel8; OnStartup registers the panes for
            // these commands only after this method returns.
            panel8.AddItem(btnAQProperties);

            var btnQuickSelection = utils.CreateButtonData(
                "QuickSelectionButton",
                "Quick\nSelection",
                "FenbeVel.dll",
                "FenbeVel.QuickSelectionCmd",
                "QuickSelection32x32.png",
                "Chọn nhanh theo đối tượng đang chọn. Hiện có: chọn lỗ đục trên sàn.");
            panel8.AddItem(btnQuickSelection);

            // === Tab 3D ===
            // Panel 4: Material & Appearance
            var btnFaceName = utils.CreateButtonData("FaceName", "Pick Face", "FenbeVel.dll", "FenbeVel.MaterialFaceCmd", "FaceMaterialPick32x32.png", "Get Material From Face");
            // In call order, panel10 gets Pick Face, Material Change, a two-row stack of Match
            // Material and Paint ALL, then RGB Material.
            var btnMatChange = utils.CreateButtonData("MaterialChange", "Material Change", "FenbeVel.dll", "FenbeVel.MaterialChangeCommand", "MaterialChange32x32.png", "Universally replace a specific material everywhere");
            var btnMatchMat = utils.CreateButtonData("MatchMaterial", "Match Material", "FenbeVel.dll", "FenbeVel.MatchMaterialCommand", "MatchMaterial16x16.png", "Match material parameters between elements (manual or Quick Match).");
            var btnPaintALL = utils.CreateButtonData("PaintALL", "Paint ALL", "FenbeVel.dll", "FenbeVel.PaintALLCommand", "PaintALL16x16.png", "Universally paint target material to all faces of selected elements.");
            var btnRGBMat = utils.CreateButtonData("RGBMaterial", "RGB Material", "FenbeVel.dll", "FenbeVel.RGBMaterialCommand", "RGBMaterial32x32.png", "Change material RGB colors for Shading or Surface Pattern by selected categories.");

            panel10.AddItem(btnFaceName);
            panel10.AddItem(btnMatChange);
            panel10.AddStackedItems(btnMatchMat, btnPaintALL);
            panel10.AddItem(btnRGBMat);

            // Panel 5: Window Advance
            var btnKeepLevel = utils.CreateButtonData("KeepLevel", "Keep Level", "FenbeVel.dll", "FenbeVel.KeepLevelCommand", "KeepLevel16x16.png", "Change Level while keeping Sill Height");
            // panel11 holds a two-row stack of Keep Level and Wall Host Sync, followed by the
            // single Lỗ Ban Advisor button with its 32x32 image.
            var btnWallHostSync = utils.CreateButtonData("WallHostSync", "Wall Host Sync", "FenbeVel.dll", "FenbeVel.WallHostSyncCommand", "WallHostSync16x16.png", "Sync hosted door/window parameters by selected wall rule.");
            var btnLoBanAdvisor = utils.CreateButtonData("LoBanAdvisor", "Lỗ Ban\nAdvisor", "FenbeVel.dll", "FenbeVel.LoBanAdvisorCommand", "LoBanAdvisor32x32.png", "Kiểm tra kích thước theo thước Lỗ Ban 522/429/388 mm: calculator, Dimension, cửa và cửa sổ. Ưu tiên VNT_DW_ClearWidth / VNT_DW_ClearHeight nếu family có.");

            panel11.AddStackedItems(btnKeepLevel, btnWallHostSync);
            panel11.AddItem(btnLoBanAdvisor);

            // Panel 6: Faces Tools
            var btnToposolidPro = utils.CreateButtonData("ToposolidPro", "Toposolid Pro", "FenbeVel.dll", "FenbeVel.ToposolidProCommand", "ToposolidPro16x16.png", "Advanced Toposolid point generation from intersections (Footprint Engine).");
            // panel12 first gets two three-row stacks: Toposolid Pro, Slab Edge and Roof Fascia,
            // then Wave Louver, Wave Tile and Roof Tile.
            var btnSlabEdge = utils.CreateButtonData("SlabEdge", "Slab Edge", "FenbeVel.dll", "FenbeVel.SlabEdgeCommand", "SlabEdge16x16.png", "Create native slab-edge objects on the outer perimeter of a floor and prepare perimeter data for railing phase 2.");
            var btnRoofFascia = utils.CreateButtonData("RoofFascia", "Roof Fascia", "FenbeVel.dll", "FenbeVel.RoofFasciaCommand", "DoorCanopy16x16.png", "Create native fascia, gutter, and canopy tools in one unified window.");

            panel12.AddStackedItems(btnToposolidPro, btnSlabEdge, btnRoofFascia);

            var btnWaveLouver = utils.CreateButtonData("WaveLouver", "Wave Louver", "FenbeVel.dll", "FenbeVel.WaveLouverCommand", "WaveLouver16x16.png", "Create a 2D wave surface using timber louvers (DirectShape Loft)");
            var btnWaveTile = utils.CreateButtonData("WaveTile", "Wave Tile", "FenbeVel.dll", "FenbeVel.WaveTileCommand", "WaveTile16x16.png", "Generative tessellated surfaces with geometric tiles (BBox Clipping & Multi-Shape).");
            var btnRoofTile = utils.CreateButtonData("RoofTile", "Roof Tile", "FenbeVel.dll", "FenbeVel.RoofTileCommand", "RoofTile16x16.png", "Generate roof-tile layouts on planar faces, including Scale, Rectangle, Japanese, and Yin Yang profiles.");
            panel12.AddStackedItems(btnWaveLouver, btnWaveTile, btnRoofTile);

            // Terrain Form
            var btnTerrainForm = utils.CreateButtonData("TerrainForm", "Terrain\nForm", "FenbeVel.dll", "FenbeVel.TerrainFormCommand", "TerrainForm32x32.png", "Sinh địa hình Toposolid theo tham số: pick peak points (đỉnh đồi/hố) với cao độ, bán kính đỉnh, bán kính ảnh hưởng và profile sườn dốc.");
            // Terrain Form, Site Map, Earth KMZ, Project to Surface and Wave Curtain Panel follow
            // the two stacks in panel12 as single buttons, in that order.
            panel12.AddItem(btnTerrainForm);



            // Site Map
            var btnSiteMap = utils.CreateButtonData("SiteMap", "Site\nMap", "FenbeVel.dll", "FenbeVel.SiteMapCommand", "SiteMap32x32.png", "Tải ảnh vệ tinh và đặt đúng vị trí, tỉ lệ, góc xoay theo toạ độ VN-2000 của project. Kinh tuyến trục được giải ra từ chính file chứ không đoán theo tỉnh.");
            panel12.AddItem(btnSiteMap);

            // Earth KMZ
            var btnEarthKmz = utils.CreateButtonData("EarthKmz", "Earth\nKMZ", "FenbeVel.dll", "FenbeVel.EarthKmzCommand", "EarthKmz32x32.png", "Xuất khối 3D của view hiện hành thành tệp KMZ đã georeference theo toạ độ VN-2000: mở trong Google Earth Pro là khớp đúng vị trí, không phải đặt tay. Chỉ Google Earth Pro desktop hiển thị được khối 3D.");
            panel12.AddItem(btnEarthKmz);




            // Project to Surface
            var btnProjectToSurface = utils.CreateButtonData("ProjectToSurface", "Project to\nSurface", "FenbeVel.dll", "FenbeVel.ProjectToSurfaceCmd", "ProjectToSurface32x32.png", "Thả/chiếu đối tượng lên bề mặt (Topo, Floor, Roof, mặt cong) theo phương Z/X/Y.");
            panel12.AddItem(btnProjectToSurface);

            // Curtain Wall
            var btnWaveCurtainPanel = utils.CreateButtonData("WaveCurtainPanel", "Wave Curtain\nPanel", "FenbeVel.dll", "FenbeVel.WaveCurtainPanelCommand", "WaveCurtainPanel32x32.png", "Drive a rotation parameter on curtain wall panels, pattern-based panels, or general families using Wave/Spiral rules (like Wave Tile Tab 2).");
            panel12.AddItem(btnWaveCurtainPanel);
            // === Tab Structure ===
            // Panel 1: All-in-One Structure Tool
            var btnBCG = utils.CreateButtonData("BeamCeilingGap", "Beam\nCeiling Gap", "FenbeVel.dll", "FenbeVel.BeamCeilingGapCommand", "BeamCeilingGap32x32.png", "Measure gap between beam bottom and ceiling underside (or room top), write to shared parameter and create color filters on the view.");
            // The Structure tab has only one numbered panel; all five structure buttons go into
            // panel13 in call order.
            panel13.AddItem(btnBCG);

            var btnBeamElevation = utils.CreateButtonData("BeamElevation", "Beam\nElevation", "FenbeVel.dll", "FenbeVel.BeamElevationCommand", "BeamElevation32x32.png", "Write beam top/bottom elevations relative to levels to shared parameters and color code them via filters.");
            panel13.AddItem(btnBeamElevation);

            var btnRoofTruss = utils.CreateButtonData("RoofTruss", "Roof Truss\nGenerator", "FenbeVel.dll", "FenbeVel.RoofTrussCommand", "RoofTruss32x32.png", "Generate roof-truss layouts on planar faces, supporting 1-way and 2-way configurations.");
            panel13.AddItem(btnRoofTruss);

            // Wall Frame
            var btnWallFrame = utils.CreateButtonData("WallFrame", "Wall\nFrame", "FenbeVel.dll", "FenbeVel.WallFrameCommand", "WallFrame32x32.png", "Tạo hai hệ thanh trên mặt tường với góc xoay và offset riêng; cắt tránh lỗ.");
            panel13.AddItem(btnWallFrame);

            // Auto Structure (nhá lưới khung kết cấu)
            var btnAutoStructure = utils.CreateButtonData("AutoStructure", "Auto\nStructure", "FenbeVel.dll", "FenbeVel.AutoStructureCommand", "AutoStructure32x32.png", "Sinh hàng loạt khung kết cấu từ hệ lưới: cột tại giao điểm, dầm dọc đường lưới, sàn theo ô lưới, móng dưới chân cột — nhân lên cho các level đã chọn. Hỗ trợ lưới xiên và lưới cung tròn.");
            panel13.AddItem(btnAutoStructure);

            // The account panels are added after every numbered panel, one call per tab, and each
            // call builds its own button data.
            AddAccountPanel(application, utils, tab2D);
            AddAccountPanel(application, utils, tab3D);
            AddAccountPanel(application, utils, tabStructure);

            // The license gate receives the three tab names only after every panel and button
            // exists; if an earlier step threw, Install is never reached, although OnShutdown
            // still calls Uninstall.
            AQRibbonLicenseGate.Install(application, new string[] { tab2D, tab3D, tabStructure });
        }
    }
}
