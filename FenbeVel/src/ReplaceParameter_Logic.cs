using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public class ReplaceMapping
    {
        public string OriginalParameterName { get; set; }
        public System.Guid TargetGuid { get; set; }
        public string TargetName { get; set; }
        public string TargetDataTypeLabel { get; set; }    // display label of the target data type
        public string TargetGroupName { get; set; }
    }

    public class ReplaceRowFailure
    {
        public string Name { get; set; }
        public string Reason { get; set; }
    }

    public class ReplaceApplyResult
    {
        public int Requested { get; set; }
        public int Applied { get; set; }
        public int AddedToSpFile { get; set; }
        public int Skipped { get; set; }   // already shared with same guid
        public List<ReplaceRowFailure> Failed { get; } = new List<ReplaceRowFailure>();
    }

    public static class ReplaceParameterEngine
    {
        /// <summary>
        /// Replaces family parameters with shared ones. Each mapping is prepared first, then all
        /// prepared mappings are applied in one transaction that commits only if at least one
        /// succeeds.
        /// </summary>
        public static ReplaceApplyResult Replace(
            Application app,
            Document doc,
            List<ReplaceMapping> mappings)
        {
            var result = new ReplaceApplyResult();
            if (mappings == null || mappings.Count == 0) return result;
            result.Requested = mappings.Count;

            if (doc == null || !doc.IsFamilyDocument)
            {
                result.Failed.Add(new ReplaceRowFailure { Name = "(document)", Reason = "Not a family document." });
                return result;
            }
            if (app == null || string.IsNullOrWhiteSpace(app.SharedParametersFilename))
            {
                result.Failed.Add(new ReplaceRowFailure { Name = "(SP file)", Reason = "No active Shared Parameter file is set in Revit." });
                return result;
            }

            var fm = doc.FamilyManager;

            // Pre-resolve definitions BEFORE opening a transaction. Definition API work
            // (creating ExternalDefinitionCreationOptions, EnsureDefinition -> CreateDefinition)
            // does not need to happen inside a Revit transaction, and keeping it outside makes
            // it easier to attribute errors when something fails further along.
            var prepared = new List<(ReplaceMapping Source, FamilyParameter OriginalParam, ExternalDefinition Def)>();
            foreach (var m in mappings)
            {
                if (m == null || string.IsNullOrWhiteSpace(m.OriginalParameterName))
                {
                    result.Failed.Add(new ReplaceRowFailure { Name = m?.OriginalParameterName ?? "(empty)", Reason = "Original parameter name is empty." });
                    continue;
                }

                FamilyParameter fp = FindParameter(fm, m.OriginalParameterName);
                if (fp == null)
                {
                    result.Failed.Add(new ReplaceRowFailure { Name = m.OriginalParameterName, Reason = "Not found in family." });
                    continue;
                }

                // Reject any built-in family parameter (Non-Shared). Built-in parameters
                // cannot be replaced with a shared parameter via ReplaceParameter().
                if (fp.Id.Value < 0 && !fp.IsShared)
                {
                    result.Failed.Add(new ReplaceRowFailure { Name = m.OriginalParameterName, Reason = "Built-in parameter." });
                    continue;
                }

                // A parameter that is already shared with the target GUID is counted as skipped,
                // not as a failure.
                if (fp.IsShared && fp.GUID == m.TargetGuid)
                {
                    result.Skipped++;
                    continue;
                }

                EnsureDefinitionResult ensured = AQSharedParameterUtils.EnsureDefinitionWithGuid(
                    app, m.TargetGuid, m.TargetName, m.TargetDataTypeLabel, m.TargetGroupName);
                if (!ensured.Success)
                {
                    result.Failed.Add(new ReplaceRowFailure { Name = m.OriginalParameterName, Reason = ensured.Message });
                    continue;
                }
                // Entries written to the shared parameter file stay there even if the replace
                // transaction is later rolled back.
                if (ensured.Created) result.AddedToSpFile++;

                ExternalDefinition finalDef = AQSharedParameterUtils.ReloadAndFindByGuid(app, m.TargetGuid) ?? ensured.Definition;
                if (finalDef == null)
                {
                    result.Failed.Add(new ReplaceRowFailure { Name = m.OriginalParameterName, Reason = "Shared parameter definition is missing after ensure." });
                    continue;
                }

                prepared.Add((m, fp, finalDef));
            }

            if (prepared.Count == 0) return result;

            using (var t = new Transaction(doc, "Replace Family Parameters"))
            {
                t.Start();

                // FamilyManager.ReplaceParameter needs a bound CurrentType; families may open
                // with CurrentType == null ("The family contains no types.").
                EnsureCurrentType(fm);

                foreach (var m in prepared)
                {
                    try
                    {
                        // The parameter group and the instance/type flag are copied from the
                        // original, so the replacement keeps both.
                        ForgeTypeId groupId = m.OriginalParam.Definition.GetGroupTypeId();
                        bool isInstance = m.OriginalParam.IsInstance;

                        fm.ReplaceParameter(m.OriginalParam, m.Def, groupId, isInstance);
                        result.Applied++;
                    }
                    catch (System.Exception ex)
                    {
                        result.Failed.Add(new ReplaceRowFailure { Name = m.Source.OriginalParameterName, Reason = ex.Message });
                    }
                }

                if (result.Applied > 0) t.Commit(); else t.RollBack();
            }

            return result;
        }

        /// <summary>
        /// Binds `FamilyManager` to a concrete `CurrentType`. Families can open with
        /// `CurrentType == null` until a type is activated. We iterate `fm.Types` and
        /// assign the first hit; if the family has no types we create a placeholder via `NewType`.
        /// </summary>
        private static void EnsureCurrentType(FamilyManager fm)
        {
            if (fm.CurrentType != null) return;

            foreach (FamilyType ft in fm.Types)
            {
                fm.CurrentType = ft;
                if (fm.CurrentType != null) return;
            }

            // Only reached when the family has no types. The new type becomes the one the replace
            // works against.
            fm.NewType("Type 1");
        }

        private static FamilyParameter FindParameter(FamilyManager fm, string name)
        {
            foreach (FamilyParameter fp in fm.Parameters)
                if (string.Equals(fp.Definition.Name, name, System.StringComparison.Ordinal)) return fp;
            return null;
        }
    }
}
