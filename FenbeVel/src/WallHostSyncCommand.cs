/*
 * Opens the wall host sync window and defines the objects that carry a sync request. The command
 * builds the window and its view model inside a factory passed to RevitWindowBase.ShowSingle,
 * which decides when the factory runs. The command then returns Succeeded. The request bundles a
 * scan scope, the selected element ids and a rule. The rule holds the parameter options and
 * conditions, and its derived flags report which targets are set.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    // ==========================================
    // 4. 命令入口 (Command Entry)
    // ==========================================
    [Transaction(TransactionMode.Manual)]
    public class WallHostSyncCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // 使用单例窗口，确保多次调用命令时总是弹出同一个窗口
            RevitWindowBase.ShowSingle(() =>
            {
                var window = new WallHostSyncWindow();
                // The view model receives the active UIDocument, captured before the factory is
                // created, and the window it is attached to.
                var viewModel = new WallHostSyncViewModel(uidoc, window);
                window.DataContext = viewModel;
                return window;
            });
            return Result.Succeeded;
        }
    }

    // ==========================================
    // 5. 业务请求与规则 (Business Request & Rules)
    // ==========================================
    public sealed class WallHostSyncRequest
    {
        public ScanScope Scope { get; init; }
        /// <summary>
        /// This defaults to an empty array, so it stays non-null unless an initializer sets it to
        /// null.
        /// </summary>
        public IList<ElementId> SelectedElementIds { get; init; } = Array.Empty<ElementId>();
        public WallHostSyncRule Rule { get; init; }
    }

    /// <summary>
    /// 同步规则载体
    /// </summary>
    public sealed class WallHostSyncRule
    {
        public WallHostParameterOption WallParameter { get; init; }
        public WallHostParameterOption DoorParameter { get; init; }
        public WallHostParameterOption WindowParameter { get; init; }
        /// <summary>
        /// Conditions also defaults to an empty array, so Count is safe to read when no conditions
        /// are given.
        /// </summary>
        public IReadOnlyList<WallHostSyncCondition> Conditions { get; init; } = Array.Empty<WallHostSyncCondition>();

        public bool HasDoorRule => DoorParameter != null;
        public bool HasWindowRule => WindowParameter != null;
        /// <summary>
        /// This is true only with a door or window parameter and at least one condition. For
        /// example, a DoorParameter with an empty Conditions list gives false. WallParameter plays
        /// no part in the result.
        /// </summary>
        public bool HasAnyTargetRule => (HasDoorRule || HasWindowRule) && Conditions.Count > 0;
    }
}
