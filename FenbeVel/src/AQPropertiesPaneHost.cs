/*
 * Hosts the dockable panel. Register creates one shared model and view, registers the pane, and
 * forwards Revit's SelectionChanged to the model behind an access check, retitling the pane from
 * the selection; Shutdown removes the subscription and disposes the model. The strict scalar
 * parameter engine checks each change against each element id for document, element, target and
 * parameter. It plans the writes that pass and sets them all in its own transaction, which is
 * committed or, for a preview, rolled back. Request and result contracts for this engine and for
 * type renaming sit alongside it.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace FenbeVel
{
    public static class AQPropertiesPaneHost
    {
        /// <summary>
        /// The same id registers the pane and finds it again in UpdatePaneTitle.
        /// </summary>
        public static readonly DockablePaneId PaneId = new DockablePaneId(new System.Guid("7A4C1F0E-9B3D-4E6A-8C2F-5D0A1B7E4F92"));
        /// <summary>
        /// Tool key passed to AObveTix for every access check of this panel.
        /// </summary>
        internal const string ToolId = "AQPropertiesButton";

        /// <summary>
        /// Set by Register and cleared by Shutdown. The pane provider hands View to Revit, and
        /// OnSelectionChanged forwards events to Model.
        /// </summary>
        internal static AQPropertiesView View { get; private set; }
        internal static AQPropertiesModel Model { get; private set; }

        internal static bool IsAccessAllowed()
        {
            // Plain access check, used on each selection change, before UpdateLicenseState and
            // when Revit executes a queued write.
            return AObveTix.IsAllowed(ToolId);
        }

        internal static bool RequireAccess()
        {
            // Used by Run at click time, before any work is queued.
            return AObveTix.Require(ToolId);
        }

        /// <summary>
        /// Model is created before View so it can be the DataContext. View is created before the
        /// pane is registered because AQPropertiesPaneProvider reads it. Shutdown removes the
        /// selection handler again.
        /// </summary>
        public static void Register(UIControlledApplication app)
        {
            Model = new AQPropertiesModel();
            View = new AQPropertiesView { DataContext = Model };
            app.RegisterDockablePane(PaneId, "AQ Properties", new AQPropertiesPaneProvider());
            app.SelectionChanged += OnSelectionChanged;
        }

        private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Access is checked on every selection change. With access the selection is analysed;
            // without it the model only refreshes its license state. Exceptions are logged, and
            // the title update below still runs.
            try { if (IsAccessAllowed()) Model?.HandleExternalSelectionChanged(sender, e); else Model?.HandleAccessRevoked(); }
            catch (Exception ex) { AQLogger.ErrorSilent("AQPropertiesPaneHost.SelectionChanged", ex); }
            // The sender is cast to UIApplication; a null result leaves the title unchanged.
            UpdatePaneTitle(sender as UIApplication, e);
        }

        /// <summary>
        /// Builds the title from the selection: an empty selection gives "AQ Properties", a single
        /// category gives its name and count, and anything else gives only the count.
        /// </summary>
        private static void UpdatePaneTitle(UIApplication uiapp, SelectionChangedEventArgs e)
        {
            try
            {
                if (uiapp == null) return;
                DockablePane pane = uiapp.GetDockablePane(PaneId);
                if (pane == null) return;
                ICollection<ElementId> sel = e.GetSelectedElements();
                string title = "AQ Properties";
                if (sel != null && sel.Count > 0 && sel.Count <= 200) // đếm Category > 200 gây đơ Revit
                {
                    Document doc = e.GetDocument();
                    HashSet<string> cats = new HashSet<string>();
                    foreach (ElementId id in sel)
                    {
                        // Elements that are missing or have no category add nothing, so a
                        // selection without any category name falls back to the count-only title.
                        string c = doc?.GetElement(id)?.Category?.Name;
                        if (!string.IsNullOrEmpty(c)) cats.Add(c);
                        if (cats.Count > 1) break; // >1 là mixed, không cần đếm hết
                    }
                    // For example, three walls give "AQ Properties — Walls (3)", while two walls
                    // and a door give "AQ Properties — 3 elements".
                    title = cats.Count == 1
                        ? "AQ Properties — " + System.Linq.Enumerable.First(cats) + " (" + sel.Count + ")"
                        : "AQ Properties — " + sel.Count + " elements";
                }
                else if (sel != null && sel.Count > 200)
                    title = "AQ Properties — " + sel.Count + " elements"; // không đếm Category khi quá nhiều
                // The catch below swallows any exception, so a title problem does not interrupt
                // selection handling.
                AQRevitCompat.TrySetPaneTitle(pane, title);
            }
            catch { }
        }

        /// <summary>
        /// Each step has its own try, so a failing unsubscribe still disposes the model; Model and
        /// View are cleared afterwards.
        /// </summary>
        public static void Shutdown(UIControlledApplication app)
        {
            try { if (app != null) app.SelectionChanged -= OnSelectionChanged; } catch { }
            try { Model?.Dispose(); } catch { }
            Model = null;
            View = null;
        }
    }

    /// <summary>
    /// SetupDockablePane reads AQPropertiesPaneHost.View as the pane's content, so Register must
    /// have set it before Revit calls this.
    /// </summary>
    public class AQPropertiesPaneProvider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = AQPropertiesPaneHost.View;
            // The pane starts hidden and docks as a tab behind the built-in Properties palette.
            data.VisibleByDefault = false;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Tabbed,
                TabBehind = DockablePanes.BuiltInDockablePanes.PropertiesPalette,
            };
        }
    }

    // =====================================================================
    // Strict contract: set scalar instance/type parameters directly.
    // =====================================================================
    public sealed class AQPropertiesParameterChange
    {
        /// <summary>
        /// Name used when ParameterIdValue is 0; ResolveParameter looks it up on the target.
        /// </summary>
        public string ParameterName { get; set; } = "";
        /// <summary>
        /// A non-zero id is matched only against the target's parameters. No match gives null, and
        /// the name is then ignored.
        /// </summary>
        public long ParameterIdValue { get; set; } // preferred when supplied
        public bool IsTypeParameter { get; set; }
        public string Value { get; set; } = "";
        public long ExpectedTypeIdValue { get; set; }
        /// <summary>
        /// Null skips the check. Otherwise it is compared ordinally with RawValueOf's text, so a
        /// double has to be given in internal units with round-trip formatting.
        /// </summary>
        public string ExpectedBefore { get; set; }
    }

    /// <summary>
    /// Each change is tried against every element id. PreviewOnly defaults to true, so a caller
    /// must set it to false to commit.
    /// </summary>
    public sealed class AQPropertiesParametersRequest
    {
        public string ExpectedDocumentCreationGuid { get; set; } = "";
        public List<long> ElementIds { get; set; } = new List<long>();
        public List<AQPropertiesParameterChange> Changes { get; set; } = new List<AQPropertiesParameterChange>();
        public bool PreviewOnly { get; set; } = true;
    }

    /// <summary>
    /// One row per change and element pair; ReadBack equals Before unless the write ran.
    /// </summary>
    public sealed class AQPropertiesParameterTargetResult
    {
        public long ElementIdValue { get; set; }
        public long TargetIdValue { get; set; }
        public string ParameterName { get; set; } = "";
        public bool IsTypeParameter { get; set; }
        /// <summary>
        /// The engine sets Skipped (the default), Unsupported, Conflict, Applied or Failed; Count
        /// treats anything but Applied and Failed as skipped.
        /// </summary>
        public string Status { get; set; } = "Skipped";
        public string Before { get; set; } = "";
        public string BeforeRaw { get; set; } = "";
        public string Requested { get; set; } = "";
        public string ReadBack { get; set; } = "";
        public string ReadBackRaw { get; set; } = "";
        public string Reason { get; set; } = "";
    }

    public sealed class AQPropertiesParametersResult
    {
        public bool Success { get; set; }
        public int Requested { get; set; }
        public int Succeeded { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Ends as None, ReadOnly, RolledBack, Committed or Failed.
        /// </summary>
        public string TransactionOutcome { get; set; } = "None";
        public List<AQPropertiesParameterTargetResult> Targets { get; set; } = new List<AQPropertiesParameterTargetResult>();
        public string Error { get; set; } = "";
    }

    /// <summary>Strict engine for UpdateScalarProperties v1.</summary>
    public static class AQPropertiesParametersEngine
    {
        /// <summary>
        /// Validates the input, checks every change against every element id and plans the rows
        /// that can be written. All planned writes then run in one transaction, which is committed,
        /// or rolled back for a preview.
        /// </summary>
        public static AQPropertiesParametersResult Execute(Document doc, AQPropertiesParametersRequest request)
        {
            var result = new AQPropertiesParametersResult();
            if (doc == null || request == null) { result.Error = "Document or request is null."; return result; }
            // An open transaction makes the document modifiable; this engine starts its own, so it
            // refuses to run inside another.
            if (doc.IsModifiable) { result.Error = "Document has an active transaction; engine owns its transaction."; return result; }
            // The guid must be present and equal to the document's creation guid, ignoring case.
            if (string.IsNullOrWhiteSpace(request.ExpectedDocumentCreationGuid)
                || !string.Equals(request.ExpectedDocumentCreationGuid, doc.CreationGUID.ToString(), StringComparison.OrdinalIgnoreCase))
            { result.Error = "Document GUID mismatch or missing."; return result; }
            if (request.ElementIds == null || request.Changes == null || request.ElementIds.Count == 0 || request.Changes.Count == 0)
            { result.Error = "No element ids or changes."; return result; }

            // Planned writes, each holding its parameter and the row to fill.
            var planned = new List<Pending>();
            // Shared by all changes. The key joins target id and parameter id, e.g. "451:1002", so
            // two changes that resolve to the same parameter on the same target write it once and
            // the later row is skipped.
            var targetPairs = new HashSet<string>(StringComparer.Ordinal);
            foreach (AQPropertiesParameterChange change in request.Changes)
            {
                // Reset per change. For a type parameter, two selected instances of one type both
                // resolve to that type, and the second row is skipped as a repeat.
                var targetsSeenForChange = new HashSet<long>();
                foreach (long elementValue in request.ElementIds)
                {
                    // Every change and element pair is counted, including rows skipped at once;
                    // for example, 2 changes over 3 ids give 6 rows.
                    result.Requested++;
                    var row = new AQPropertiesParameterTargetResult
                    {
                        ElementIdValue = elementValue,
                        ParameterName = change?.ParameterName ?? "",
                        IsTypeParameter = change?.IsTypeParameter ?? false,
                        Requested = change?.Value ?? ""
                    };
                    result.Targets.Add(row);
                    if (change == null || (string.IsNullOrWhiteSpace(change.ParameterName) && change.ParameterIdValue == 0)) { row.Reason = "Missing parameter identifier."; continue; }
                    // Ids ≤ 0 are treated as missing without asking the document.
                    Element element = elementValue > 0 ? doc.GetElement(new ElementId(elementValue)) : null;
                    if (element == null) { row.Reason = "Element missing."; continue; }
                    if (!change.IsTypeParameter && element is ElementType) { row.Reason = "Instance scope requires an instance element."; continue; }
                    Element target = element;
                    // A type parameter requested on an instance is written to the instance's type;
                    // an element without a type yields "Type missing".
                    if (change.IsTypeParameter && !(element is ElementType))
                    {
                        ElementId typeId = element.GetTypeId();
                        target = typeId == ElementId.InvalidElementId ? null : doc.GetElement(typeId);
                    }
                    if (target == null) { row.Reason = "Type missing."; continue; }
                    row.TargetIdValue = target.Id.Value;
                    if (!targetsSeenForChange.Add(target.Id.Value)) { row.Reason = "Repeated target; handled once."; continue; }
                    Parameter parameter = ResolveParameter(target, change);
                    if (parameter == null) { row.Reason = "Parameter missing."; continue; }
                    // ReadBack starts as the current value, so any row that is not written reports
                    // its value unchanged.
                    row.Before = ValueOf(parameter); row.BeforeRaw = RawValueOf(parameter); row.ReadBack = row.Before; row.ReadBackRaw = row.BeforeRaw;
                    string pairKey = target.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + parameter.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!targetPairs.Add(pairKey)) { row.Reason = "Repeated parameter for this target; handled once."; continue; }
                    // The checks run in this order, so a read-only ElementId parameter is reported
                    // as read-only rather than unsupported.
                    if (parameter.IsReadOnly) { row.Reason = "Parameter read-only."; continue; }
                    if (parameter.StorageType == StorageType.ElementId) { row.Status = "Unsupported"; row.Reason = "Free-text ElementId unsupported."; continue; }
                    if (parameter.StorageType != StorageType.String && parameter.StorageType != StorageType.Integer && parameter.StorageType != StorageType.Double) { row.Status = "Unsupported"; row.Reason = "Unsupported storage type."; continue; }
                    // A mismatch marks the row Conflict and skips only this row.
                    if (change.ExpectedBefore != null && !string.Equals(row.BeforeRaw, change.ExpectedBefore, StringComparison.Ordinal)) { row.Status = "Conflict"; row.Reason = "Expected-before mismatch."; continue; }
                    string parseError;
                    // Values are parsed before the transaction, so a bad value skips its own row
                    // without stopping the others.
                    if (!TryParseValue(parameter, change.Value, out parseError)) { row.Reason = parseError; continue; }
                    planned.Add(new Pending { Parameter = parameter, Row = row });
                }
            }

            // Nothing planned means no transaction. Succeeded is then 0, so Success is false and
            // the outcome is ReadOnly.
            if (planned.Count == 0) { Count(result); result.Success = result.Failed == 0 && result.Succeeded > 0; result.TransactionOutcome = "ReadOnly"; return result; }
            using (var transaction = new Transaction(doc, "FenbeVel Update Scalar Properties"))
            {
                try
                {
                    // A transaction that fails to start is handled like any other failure in the
                    // catch block.
                    if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction did not start.");
                    foreach (Pending pending in planned)
                    {
                        // A single Set returning false aborts the whole batch through the catch
                        // block.
                        if (!SetValue(pending.Parameter, pending.Row.Requested)) throw new InvalidOperationException("Parameter.Set returned false.");
                        // Read back inside the open transaction, so even a preview reports what
                        // Revit stored before the rollback.
                        pending.Row.ReadBack = ValueOf(pending.Parameter);
                        pending.Row.ReadBackRaw = RawValueOf(pending.Parameter);
                        pending.Row.Status = "Applied";
                    }
                    bool preview = request.PreviewOnly;
                    if (preview)
                    {
                        // Preview writes are undone, but the rows keep their Applied status and
                        // read-back values.
                        if (transaction.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Preview rollback failed.");
                        result.TransactionOutcome = "RolledBack";
                    }
                    else
                    {
                        if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Commit failed.");
                        result.TransactionOutcome = "Committed";
                    }
                }
                catch (Exception ex)
                {
                    // Rolls back only if the transaction is still open.
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    result.Error = ex.Message;
                    result.TransactionOutcome = "Failed";
                    // Every planned row is marked Failed and its read-back reset to the old value,
                    // including rows set before the failure.
                    foreach (Pending pending in planned) { pending.Row.Status = "Failed"; pending.Row.ReadBack = pending.Row.Before; pending.Row.ReadBackRaw = pending.Row.BeforeRaw; pending.Row.Reason = "Transaction failed: " + ex.Message; }
                }
            }
            Count(result);
            // Success needs no failed row, no error and at least one applied row.
            result.Success = result.Failed == 0 && result.Error.Length == 0 && result.Succeeded > 0;
            return result;
        }

        /// <summary>
        /// A parameter id takes precedence over the name. Comments, and Function on a type, try
        /// built-in parameters first; every other name is looked up directly.
        /// </summary>
        internal static Parameter ResolveParameter(Element target, AQPropertiesParameterChange change)
        {
            if (change.ParameterIdValue != 0)
            {
                foreach (Parameter candidate in target.Parameters)
                    if (candidate.Id.Value == change.ParameterIdValue) return candidate;
                return null;
            }
            // Revit 2027 exposes Comments/Mark primarily as instance parameters. If a type-parameter
            // request is accidentally sent by name, fall back to the instance value rather than failing.
            if (change.ParameterName.Equals("Comments", StringComparison.OrdinalIgnoreCase))
            {
                Parameter p = target.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                return p ?? target.LookupParameter(change.ParameterName);
            }
            // ALL_MODEL_TYPE_FUNCTION trên type của Wall/Floor/Ceiling/Roof của Revit. LookupParameter("Function") qua ElementType trả null — phải get_Parameter trực tiếp.
            // Fallback LookupParameter giữ cho instance & type custom khác.
            if (change.ParameterName.Equals("Function", StringComparison.OrdinalIgnoreCase) && target is ElementType)
            { Parameter p = target.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_FUNCTION); if (p != null) return p; return target.LookupParameter(change.ParameterName); }
            return target.LookupParameter(change.ParameterName);
        }

        /// <summary>
        /// Display form: doubles are converted from internal units to the parameter's unit and
        /// formatted with at most two decimals, so 0.656168 feet in millimetres gives "200". If the
        /// conversion throws, the internal value is formatted instead.
        /// </summary>
        internal static string ValueOf(Parameter p)
        {
            if (p.StorageType == StorageType.String) return p.AsString() ?? "";
            if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (p.StorageType == StorageType.Double) { double displayDouble; try { displayDouble = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), p.GetUnitTypeId()); return displayDouble.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); } catch { displayDouble = p.AsDouble(); return displayDouble.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); } }
            if (p.StorageType == StorageType.ElementId) return p.AsElementId().Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>
        /// Raw form for exact comparison: unlike ValueOf, doubles stay in internal units with "R"
        /// round-trip formatting.
        /// </summary>
        internal static string RawValueOf(Parameter p)
        {
            if (p.StorageType == StorageType.String) return p.AsString() ?? "";
            if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (p.StorageType == StorageType.Double) return p.AsDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (p.StorageType == StorageType.ElementId) return p.AsElementId().Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>
        /// Any text is accepted for strings. Numbers are tried with the invariant culture first,
        /// then the current one; for example, "2,5" fails invariantly because thousands separators
        /// are not allowed, but succeeds in a culture with a comma decimal separator. A parsed NaN
        /// or infinity is rejected.
        /// </summary>
        internal static bool TryParseValue(Parameter p, string text, out string error)
        {
            error = "";
            if (p.StorageType == StorageType.String) return true;
            if (p.StorageType == StorageType.Integer) { int parsed; if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed) || int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out parsed)) return true; error = "Invalid integer."; return false; }
            if (p.StorageType == StorageType.Double) { double parsed; if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed) || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed)) { if (!double.IsNaN(parsed) && !double.IsInfinity(parsed)) return true; error = "Invalid decimal."; return false; } error = "Invalid decimal."; return false; }
            error = "Unsupported storage."; return false;
        }

        /// <summary>
        /// Parses the same way as TryParseValue. A double is read in the parameter's display unit
        /// and converted to internal units, so "200" on a millimetre parameter becomes 200 / 304.8
        /// feet; if the conversion throws, the number is stored unchanged.
        /// </summary>
        internal static bool SetValue(Parameter p, string text)
        {
            if (p.StorageType == StorageType.String) return p.Set(text ?? "");
            if (p.StorageType == StorageType.Integer) { int parsed; if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed)) int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out parsed); return p.Set(parsed); }
            if (p.StorageType == StorageType.Double) { double requested; if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out requested)) double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out requested); double internalValue; try { internalValue = UnitUtils.ConvertToInternalUnits(requested, p.GetUnitTypeId()); } catch { internalValue = requested; } return p.Set(internalValue); }
            return false;
        }

        /// <summary>
        /// Adds to the counters rather than resetting them, so it runs once, after every row has
        /// its final status.
        /// </summary>
        private static void Count(AQPropertiesParametersResult result)
        {
            foreach (AQPropertiesParameterTargetResult row in result.Targets) { if (row.Status == "Applied") result.Succeeded++; else if (row.Status == "Failed") result.Failed++; else result.Skipped++; }
        }

        /// <summary>
        /// Links a planned parameter to its result row, so the transaction loop can fill in the
        /// status and read-back values.
        /// </summary>
        private sealed class Pending { public Parameter Parameter; public AQPropertiesParameterTargetResult Row; }
    }

    // =====================================================================
    // Bulk Renamer — request/result contracts for renaming ElementTypes.
    // =====================================================================
    public sealed class AQPropertiesRenameChange
    {
        public long ElementIdValue { get; set; }       // desired target ElementType to rename
        public string DesiredName { get; set; } = "";
        public string ExpectedBeforeName { get; set; }  // optional conflict audit
    }

    /// <summary>
    /// PreviewOnly defaults to true, so a commit has to set it to false, as BuildRenameRequest
    /// does.
    /// </summary>
    public sealed class AQPropertiesRenameRequest
    {
        public string ExpectedDocumentCreationGuid { get; set; } = "";
        public List<AQPropertiesRenameChange> Changes { get; set; } = new List<AQPropertiesRenameChange>();
        public bool PreviewOnly { get; set; } = true;
    }

    public sealed class AQPropertiesRenameRow
    {
        public long ElementIdValue { get; set; }        // supplied target
        public long TypeIdValue { get; set; }
        public long EvictedTypeIdValue { get; set; }
        public string BeforeName { get; set; } = "";
        public string DesiredName { get; set; } = "";
        public string ReadBackName { get; set; } = "";
        /// <summary>
        /// Stays "Skipped" until an engine sets another status.
        /// </summary>
        public string Status { get; set; } = "Skipped";
        public string Reason { get; set; } = "";
    }

    public sealed class AQPropertiesRenameResult
    {
        public bool Success { get; set; }
        public int Requested { get; set; }
        public int Succeeded { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public string TransactionOutcome { get; set; } = "None";
        public List<AQPropertiesRenameRow> Types { get; set; } = new List<AQPropertiesRenameRow>();
        public string Error { get; set; } = "";
    }
}
