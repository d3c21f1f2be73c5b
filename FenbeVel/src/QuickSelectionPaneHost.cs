/*
 * Sets up the Quick Selection pane at startup. Register creates one model and one view for the
 * session, registers the pane with a provider that hands out that view, and sends the application
 * SelectionChanged event to the model. A licensed event updates the floor list. An unlicensed one
 * only refreshes the lock state. Shutdown removes the handler, disposes the model and clears both
 * references.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace FenbeVel
{
    // Host của dockable pane Quick Selection: đăng ký pane và theo dõi sự
    // kiện chọn của Revit.
    public static class QuickSelectionPaneHost
    {
        /// <summary>
        /// A fixed id, so QuickSelectionCmd can find the same pane that was registered.
        /// </summary>
        public static readonly DockablePaneId PaneId = new DockablePaneId(new System.Guid("3F8B26D1-5C47-4A90-9E13-8B6D2A0C7F45"));

        // ID tính năng dùng để kiểm tra giấy phép.
        internal const string ToolId = "QuickSelectionButton";

        internal static QuickSelectionView View { get; private set; }
        internal static QuickSelectionModel Model { get; private set; }

        /// <summary>
        /// Used for the selection event and the Revit-side recheck. RequireAccess is used when the
        /// button is clicked.
        /// </summary>
        internal static bool IsAccessAllowed()
        {
            return AObveTix.IsAllowed(ToolId);
        }

        internal static bool RequireAccess()
        {
            return AObveTix.Require(ToolId);
        }

        public static void Register(UIControlledApplication app)
        {
            Model = new QuickSelectionModel();
            // The View must exist before the pane is registered, because the provider reads it in
            // SetupDockablePane.
            View = new QuickSelectionView { DataContext = Model };

            app.RegisterDockablePane(PaneId, "Quick Selection", new QuickSelectionPaneProvider());

            app.SelectionChanged += OnSelectionChanged;
        }

        private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // When access is denied, the selection is not forwarded, so the stored floors and
                // their count stay as they were.
                if (IsAccessAllowed())
                {
                    Model?.HandleExternalSelectionChanged(sender, e);
                }
                else
                {
                    // Mất quyền: cập nhật trạng thái khoá của bảng.
                    Model?.HandleAccessRevoked();
                }
            }
            catch (System.Exception ex) { AQLogger.ErrorSilent("QuickSelectionPaneHost.SelectionChanged", ex); }
        }

        public static void Shutdown(UIControlledApplication app)
        {
            // Each step has its own try, so a failure while unhooking still lets the model be
            // disposed.
            try { if (app != null) app.SelectionChanged -= OnSelectionChanged; } catch { }
            try { Model?.Dispose(); } catch { }
            Model = null;
            View = null;
        }
    }

    public class QuickSelectionPaneProvider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // The pane shows the single View instance created in Register.
            data.FrameworkElement = QuickSelectionPaneHost.View;
            data.VisibleByDefault = false;
            // Opens hidden, as a tab behind the pane with AQPropertiesPaneHost.PaneId.
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Tabbed,
                TabBehind = AQPropertiesPaneHost.PaneId
            };
        }
    }
}
