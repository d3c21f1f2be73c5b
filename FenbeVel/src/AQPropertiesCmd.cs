/*
 * Toggles a dockable properties pane's visibility. If the pane lookup throws or returns null, it
 * falls back to a single-instance window built on the active document. The remaining types are
 * plain data holders. They describe a type-duplication request (targets, type and instance scalar
 * changes, layer and material changes, a preview flag) and its result (per-target rows, read-back
 * values, counters and outcome text).
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    /// <summary>
    /// AQ.Properties — dockable pane: Show/Hide KHÔNG modal.
    /// Fallback cửa sổ khi pane chưa đăng ký.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AQPropertiesCmd : FenbeVel.Lib.AQCommandBase
    {
        /// <summary>
        /// Both paths return Succeeded. An exception from the pane lookup, Show or Hide is logged
        /// through ErrorSilent instead of failing the command, and control then reaches the window
        /// fallback.
        /// </summary>
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            try
            {
                DockablePane pane = uiapp.GetDockablePane(AQPropertiesPaneHost.PaneId);
                // A null pane skips the toggle and also reaches the window fallback below.
                if (pane != null)
                {
                    // Each run flips the current state, so running the command twice in a row
                    // leaves the pane as it started.
                    if (pane.IsShown()) pane.Hide(); else pane.Show();
                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQPropertiesCmd: pane chưa đăng ký, fallback cửa sổ.", ex);
            }

            // The lambda is a factory handed to ShowSingle, so the model and window are built only
            // inside that call, from whatever ActiveUIDocument holds at that moment.
            FenbeVel.WPF.RevitWindowBase.ShowSingle(
                () => new AQPropertiesWindow(new AQPropertiesModel(uiapp.ActiveUIDocument)));
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Describes one element to retype. The Expected* values record the source type id and name the
    /// element should still have, alongside the desired new name, an optional type-mark prefix, a
    /// rule snapshot and instance-level changes.
    /// </summary>
    public sealed class AQPropertiesDuplicateTarget
    {
        public long ElementIdValue { get; set; }
        public long ExpectedSourceTypeIdValue { get; set; }
        public string ExpectedSourceName { get; set; }
        /// <summary>
        /// String members default to empty and lists to new instances, so a freshly constructed
        /// object never exposes null collections.
        /// </summary>
        public string DesiredName { get; set; } = "";
        public bool AutoTypeMark { get; set; }
        public string TypeMarkPrefix { get; set; } = "";
        public AQPropertiesRuleSnapshot Rule { get; set; }
        public System.Collections.Generic.List<AQPropertiesDuplicateScalarChange> InstanceChanges { get; set; } = new();
    }

    public sealed class AQPropertiesDuplicateScalarChange
    {
        public long ExpectedSourceTypeIdValue { get; set; }
        public string ParameterName { get; set; } = "";
        public string Value { get; set; } = "";
        public string ExpectedBeforeRaw { get; set; }
    }

    public sealed class AQPropertiesDuplicateRequest
    {
        public string ExpectedDocumentCreationGuid { get; set; } = "";
        public System.Collections.Generic.List<AQPropertiesDuplicateTarget> Targets { get; set; } = new();
        public System.Collections.Generic.List<AQPropertiesDuplicateScalarChange> TypeChanges { get; set; } = new();
        public System.Collections.Generic.List<AQPropertiesLayerChange> LayerChanges { get; set; } = new();
        public System.Collections.Generic.List<AQPropertiesFamilyMaterialChange> FamilyMaterialChanges { get; set; } = new();
        public System.Collections.Generic.List<AQPropertiesMaterialMarkChange> MaterialMarkChanges { get; set; } = new();
        /// <summary>
        /// Defaults to true, so a request marks itself as preview-only unless a caller explicitly
        /// sets it to false.
        /// </summary>
        public bool PreviewOnly { get; set; } = true;
    }

    public sealed class AQPropertiesDuplicateScalarReadBack
    {
        public long ElementIdValue { get; set; }
        public bool IsTypeParameter { get; set; }
        public string ParameterName { get; set; } = "";
        public string BeforeRaw { get; set; } = "";
        public string ReadBackRaw { get; set; } = "";
    }

    public sealed class AQPropertiesDuplicateRow
    {
        public long ElementIdValue { get; set; }
        public long SourceTypeIdValue { get; set; }
        public long NewTypeIdValue { get; set; }
        public long ReadBackTypeIdValue { get; set; }
        public string NewTypeName { get; set; } = "";
        public string SourceTypeMark { get; set; } = "";
        public string ReadBackTypeMark { get; set; } = "";
        /// <summary>
        /// Each row starts as "Skipped" with an empty reason until its status is set otherwise.
        /// </summary>
        public string Status { get; set; } = "Skipped";
        public string Reason { get; set; } = "";
    }

    public sealed class AQPropertiesDuplicateResult
    {
        public bool Success { get; set; }
        public int CreatedTypes { get; set; }
        public int AssignedInstances { get; set; }
        public int Skipped { get; set; }
        /// <summary>
        /// Starts as "None", with Success false and all counters zero.
        /// </summary>
        public string TransactionOutcome { get; set; } = "None";
        public string Error { get; set; } = "";
        public System.Collections.Generic.List<AQPropertiesDuplicateRow> Targets { get; set; } = new();
        public System.Collections.Generic.List<long> ClearedUnusedTypeIds { get; set; } = new();
        public System.Collections.Generic.List<AQPropertiesDuplicateScalarReadBack> Scalars { get; set; } = new();
        public System.Collections.Generic.List<AQPropertiesLayerRow> LayerReadBack { get; set; } = new();
        public System.Collections.Generic.List<AQPropertiesMaterialRow> Materials { get; set; } = new();
        public System.Collections.Generic.List<AQPropertiesFamilyMaterialRow> FamilyMaterials { get; set; } = new();
    }
}
