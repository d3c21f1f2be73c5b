/*
 * Applies batches of formula or value edits, and batches of shared-parameter additions, to the
 * open family document. Each batch runs inside one Revit transaction, and per-row outcomes are
 * reported in a FamilyFormulaApplyResult. Both public entry points check the document first, then
 * handle rows one by one, so a bad row is recorded in Failed without stopping the rest. A batch is
 * committed only when at least one row was applied and rolled back otherwise. AddSharedParameters
 * resolves its definitions before the transaction opens. The private helpers bind a current family
 * type, find parameters by exact name and parse text values by storage type.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public static class FamilyFormulaEngine
    {
        /// <summary>
        /// Sets each listed parameter's formula and, when ApplyValue is set and no formula will
        /// remain, writes the value from NewValueString. Requested counts every entry, null entries
        /// included, and Applied counts rows that finished without failure.
        /// </summary>
        public static FamilyFormulaApplyResult ApplyFormulas(Document doc, List<FamilyFormulaChange> changes)
        {
            var result = new FamilyFormulaApplyResult();
            // A null or empty list returns a result with Requested 0 and opens no transaction.
            if (changes == null || changes.Count == 0) return result;
            result.Requested = changes.Count;

            // This check runs after Requested is set, so the result shows the full count with a
            // single "(document)" failure.
            if (doc == null || !doc.IsFamilyDocument)
            {
                result.Failed.Add(new FamilyFormulaRowFailure { Name = "(document)", Reason = "Not a family document." });
                return result;
            }

            using (var t = new Transaction(doc, "Apply Family Formulas"))
            {
                t.Start();

                var fm = doc.FamilyManager;
                // FamilyManager.Set writes values for the current type, so a type is bound before
                // any row is processed.
                EnsureCurrentType(fm);

                foreach (var ch in changes)
                {
                    if (ch == null || string.IsNullOrWhiteSpace(ch.ParameterName))
                    {
                        result.Failed.Add(new FamilyFormulaRowFailure { Name = ch?.ParameterName ?? "(empty)", Reason = "Parameter name is empty." });
                        continue;
                    }

                    FamilyParameter fp = FindParameter(fm, ch.ParameterName);
                    if (fp == null)
                    {
                        result.Failed.Add(new FamilyFormulaRowFailure { Name = ch.ParameterName, Reason = "Missing in family." });
                        continue;
                    }
                    if (fp.IsReadOnly)
                    {
                        result.Failed.Add(new FamilyFormulaRowFailure { Name = ch.ParameterName, Reason = "Read-only in family." });
                        continue;
                    }

                    try
                    {
                        // A null formula is treated as empty on both sides. For example,
                        // NewFormula null on a parameter with no formula compares "" to "" and
                        // skips SetFormula.
                        string newFormula = ch.NewFormula ?? string.Empty;
                        string currentFormula = fp.Formula ?? string.Empty;
                        if (currentFormula != newFormula) fm.SetFormula(fp, newFormula);

                        // Example: NewFormula "Width * 2" sets the formula and skips the value
                        // write. NewFormula null on a parameter whose formula is "A+B" sets an
                        // empty formula, then TrySetValue parses NewValueString.
                        if (ch.ApplyValue)
                        {
                            bool willHaveFormula = !string.IsNullOrWhiteSpace(newFormula);
                            if (!willHaveFormula)
                            {
                                // A formula change made before a failed parse is not undone here.
                                // It stays in the transaction and is committed if any other row
                                // applied.
                                if (!TrySetValue(doc, fm, fp, ch.NewValueString))
                                {
                                    result.Failed.Add(new FamilyFormulaRowFailure { Name = ch.ParameterName, Reason = "Could not parse value." });
                                    continue;
                                }
                            }
                            // When a formula exists, Revit recomputes the value on solve — skip SetValue
                        }

                        result.Applied++;
                    }
                    catch (Exception ex)
                    {
                        // Any Revit API exception is recorded with its message, the row is not
                        // counted, and the loop moves to the next row.
                        result.Failed.Add(new FamilyFormulaRowFailure { Name = ch.ParameterName, Reason = ex.Message });
                    }
                }

                // Example: with 3 rows where 1 applies and 2 fail, the whole transaction commits.
                // With 0 applied, everything is rolled back.
                if (result.Applied > 0) t.Commit(); else t.RollBack();
            }

            return result;
        }

        /// <summary>
        /// Makes sure each item's shared-parameter definition exists in the active shared parameter
        /// file under its Guid, then adds it to the family. AddedToSpFile counts definitions that
        /// had to be created in the file.
        /// </summary>
        public static FamilyFormulaApplyResult AddSharedParameters(
            Autodesk.Revit.ApplicationServices.Application app,
            Document doc,
            List<FamilySharedAddItem> items)
        {
            var result = new FamilyFormulaApplyResult();
            if (items == null || items.Count == 0) return result;
            result.Requested = items.Count;

            if (doc == null || !doc.IsFamilyDocument)
            {
                result.Failed.Add(new FamilyFormulaRowFailure { Name = "(document)", Reason = "Not a family document." });
                return result;
            }
            // Definitions come from the shared parameter file Revit currently has set, so a
            // missing file name stops the whole batch before any item is handled.
            if (app == null || string.IsNullOrWhiteSpace(app.SharedParametersFilename))
            {
                result.Failed.Add(new FamilyFormulaRowFailure { Name = "(SP file)", Reason = "No active Shared Parameter file is set in Revit." });
                return result;
            }

            var prepared = new List<(FamilySharedAddItem Source, ExternalDefinition Def)>();
            foreach (FamilySharedAddItem it in items)
            {
                if (it == null)
                {
                    result.Failed.Add(new FamilyFormulaRowFailure { Name = "(empty)", Reason = "Item is empty." });
                    continue;
                }
                // Finds or creates the definition by Guid, name, data type and file group. A
                // failure message from the helper becomes the row's Reason.
                EnsureDefinitionResult ensured = AQSharedParameterUtils.EnsureDefinitionWithGuid(
                    app, it.Guid, it.ParameterName, it.DataTypeLabelOrTypeId, it.SpFileGroup);
                if (!ensured.Success)
                {
                    result.Failed.Add(new FamilyFormulaRowFailure { Name = it.ParameterName ?? "(unnamed)", Reason = ensured.Message });
                    continue;
                }
                if (ensured.Created) result.AddedToSpFile++;

                // The definition reloaded by Guid is preferred, and the one returned by the ensure
                // step is the fallback.
                ExternalDefinition finalDef = AQSharedParameterUtils.ReloadAndFindByGuid(app, it.Guid) ?? ensured.Definition;
                if (finalDef == null)
                {
                    result.Failed.Add(new FamilyFormulaRowFailure { Name = it.ParameterName, Reason = "Shared parameter definition is missing after ensure." });
                    continue;
                }

                prepared.Add((it, finalDef));
            }

            // When every item failed preparation, no transaction is opened.
            if (prepared.Count == 0) return result;

            using (var t = new Transaction(doc, "Add Shared Parameters"))
            {
                t.Start();

                var fm = doc.FamilyManager;
                EnsureCurrentType(fm);

                foreach (var pair in prepared)
                {
                    try
                    {
                        // The parameter group comes from the item's FamilyGroupName, and
                        // IsInstance chooses an instance or a type parameter.
                        ForgeTypeId groupId = AQSharedParameterUtils.GroupNameToGroupTypeId(pair.Source.FamilyGroupName);
                        fm.AddParameter(pair.Def, groupId, pair.Source.IsInstance);
                        result.Applied++;
                    }
                    catch (Exception ex)
                    {
                        result.Failed.Add(new FamilyFormulaRowFailure { Name = pair.Source.ParameterName, Reason = ex.Message });
                    }
                }

                if (result.Applied > 0) t.Commit(); else t.RollBack();
            }

            return result;
        }

        /// <summary>
        /// Leaves an existing CurrentType alone. Otherwise it assigns the first family type that
        /// binds, and creates one named "Type 1" only when none binds. It must run inside an open
        /// transaction.
        /// </summary>
        private static void EnsureCurrentType(FamilyManager fm)
        {
            if (fm.CurrentType != null) return;
            foreach (FamilyType ft in fm.Types)
            {
                fm.CurrentType = ft;
                if (fm.CurrentType != null) return;
            }
            fm.NewType("Type 1");
        }

        private static FamilyParameter FindParameter(FamilyManager fm, string name)
        {
            // Matching is ordinal and case-sensitive, and the first parameter with that exact name
            // is returned.
            foreach (FamilyParameter fp in fm.Parameters)
                if (string.Equals(fp.Definition.Name, name, StringComparison.Ordinal)) return fp;
            return null;
        }

        /// <summary>
        /// Parses valueString according to the parameter's storage type and writes it for the
        /// current type. It returns false when the text cannot be parsed or the storage type has no
        /// case.
        /// </summary>
        private static bool TrySetValue(Document doc, FamilyManager fm, FamilyParameter fp, string valueString)
        {
            switch (fp.StorageType)
            {
                case StorageType.Double:
                {
                    ForgeTypeId specId = fp.Definition.GetDataType();
                    if (specId != null && UnitUtils.IsMeasurableSpec(specId))
                    {
                        // Measurable specs are parsed with the document's unit settings into Revit
                        // internal units. For example, "1200" on a length spec with millimetre
                        // display units is stored as about 3.937 feet.
                        if (!UnitFormatUtils.TryParse(doc.GetUnits(), specId, valueString, out double v)) return false;
                        fm.Set(fp, v);
                        return true;
                    }
                    // A non-measurable double spec is parsed as a plain number using the current
                    // culture.
                    if (!double.TryParse(valueString, out double d)) return false;
                    fm.Set(fp, d);
                    return true;
                }
                case StorageType.Integer:
                {
                    // Integer-stored parameters, Yes/No among them, need whole-number text such as
                    // "1" or "0".
                    if (!int.TryParse(valueString, out int n)) return false;
                    fm.Set(fp, n);
                    return true;
                }
                case StorageType.String:
                {
                    // String parameters always succeed, and a null value is stored as an empty
                    // string.
                    fm.Set(fp, valueString ?? string.Empty);
                    return true;
                }
                // ElementId and None storage cannot be set from text, so the row is reported as
                // unparsable.
                default:
                    return false;
            }
        }
    }
}
