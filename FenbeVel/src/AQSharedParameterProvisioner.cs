/*
 * Provisions a Revit shared parameter in two steps: it makes sure a definition exists in the
 * active shared parameter file, creating the group and definition there if needed, and then binds
 * that definition to project categories as an instance or type parameter. An existing binding that
 * already covers the requested categories in the same mode is left alone; otherwise its categories
 * are merged with the new ones and the binding is re-inserted. Expected failures, such as missing
 * inputs, a missing or unwritable file or a rejected insert, come back as result objects with a
 * success flag and message instead of exceptions. Changing parameter bindings edits the document,
 * which Revit allows only inside an open transaction started by the caller.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenbeVel
{
    public static class AQSharedParameterProvisioner
    {
        /// <summary>
        /// Group name in the shared parameter file for callers that have no group of their own; the
        /// methods here take the group as a parameter and do not read it.
        /// </summary>
        public const string DefaultGroupName = "00.AQ_TOOLS_PARA";

        /// <summary>
        /// Ensures a Shared Parameter definition exists in the active Shared Parameter file.
        /// The definition is created in the given group if it does not exist.
        /// </summary>
        /// <param name="app">Active Revit application.</param>
        /// <param name="groupName">Shared Parameter group name.</param>
        /// <param name="parameterName">Shared Parameter name.</param>
        /// <param name="dataTypeId">Parameter data type. Example: SpecTypeId.String.Text.</param>
        /// <param name="description">Optional description.</param>
        /// <param name="visible">Whether the parameter should be visible when bound.</param>
        /// <param name="userModifiable">Whether users can modify bound values.</param>
        public static AQSharedParameterEnsureResult EnsureDefinitionInCurrentFile(
            Autodesk.Revit.ApplicationServices.Application app,
            string groupName,
            string parameterName,
            ForgeTypeId dataTypeId = null,
            string description = null,
            bool visible = true,
            bool userModifiable = true)
        {
            // Each check returns a failure result that carries the names passed in, so callers can
            // report which parameter failed.
            if (app == null)
                return AQSharedParameterEnsureResult.Fail("Revit application is null.", groupName, parameterName);

            if (string.IsNullOrWhiteSpace(groupName))
                return AQSharedParameterEnsureResult.Fail("Shared parameter group name is empty.", groupName, parameterName);

            if (string.IsNullOrWhiteSpace(parameterName))
                return AQSharedParameterEnsureResult.Fail("Shared parameter name is empty.", groupName, parameterName);

            // This is the file path configured in the Revit session; an empty value means no
            // shared parameter file is set.
            var sharedParameterFile = app.SharedParametersFilename;

            if (string.IsNullOrWhiteSpace(sharedParameterFile))
                return AQSharedParameterEnsureResult.Fail(
                    "No active Shared Parameter file is set in Revit.",
                    groupName,
                    parameterName);

            if (!File.Exists(sharedParameterFile))
                return AQSharedParameterEnsureResult.Fail(
                    $"Active Shared Parameter file does not exist: {sharedParameterFile}",
                    groupName,
                    parameterName,
                    sharedParameterFile);

            // Pre-flight writeability probe
            try
            {
                // File.OpenWrite opens without truncating and the handle is closed at once, so the
                // file content is not changed by this check.
                using (File.OpenWrite(sharedParameterFile)) { }
            }
            catch (System.UnauthorizedAccessException)
            {
                // Only access denial stops the run here; other probe errors fall through and any
                // real problem surfaces when the file is opened or a group or definition is
                // created.
                return AQSharedParameterEnsureResult.Fail(
                    $"Cannot write to Shared Parameter file (access denied): {sharedParameterFile}\n" +
                    $"Run Revit as Administrator, or choose a writable Shared Parameter file.",
                    groupName,
                    parameterName,
                    sharedParameterFile);
            }
            catch
            {
                // Other probe errors, ignore and continue.
            }

            DefinitionFile definitionFile;
            try
            {
                definitionFile = app.OpenSharedParameterFile();
            }
            catch (System.Exception ex)
            {
                return AQSharedParameterEnsureResult.Fail(
                    $"Could not open Shared Parameter file: {ex.Message}",
                    groupName,
                    parameterName,
                    sharedParameterFile);
            }

            if (definitionFile == null)
                return AQSharedParameterEnsureResult.Fail(
                    $"Could not open Shared Parameter file: {sharedParameterFile}",
                    groupName,
                    parameterName,
                    sharedParameterFile);

            var createdGroup = false;
            var createdDefinition = false;

            // get_Item returns null for a missing group, which is the cue to create it; creating
            // it writes the new group into the shared parameter file.
            var group = definitionFile.Groups.get_Item(groupName);
            if (group == null)
            {
                try
                {
                    group = definitionFile.Groups.Create(groupName);
                    createdGroup = true;
                }
                catch (System.Exception ex)
                {
                    return AQSharedParameterEnsureResult.Fail(
                        $"Could not create Shared Parameter group '{groupName}': {ex.Message}",
                        groupName,
                        parameterName,
                        sharedParameterFile);
                }
            }

            var definition = group.Definitions.get_Item(parameterName);
            // An existing external definition is returned as is, with CreatedDefinition still
            // false; its data type, description, visibility and editability are not compared with
            // the arguments.
            if (definition is ExternalDefinition existingExternalDefinition)
            {
                return AQSharedParameterEnsureResult.Ok(
                    sharedParameterFile,
                    groupName,
                    parameterName,
                    existingExternalDefinition,
                    createdGroup,
                    createdDefinition,
                    $"Shared Parameter '{parameterName}' already exists in group '{groupName}'.");
            }

            // A definition by this name that is not external cannot be bound from the file, so it
            // is reported as a failure instead of creating a duplicate.
            if (definition != null)
            {
                return AQSharedParameterEnsureResult.Fail(
                    $"Definition '{parameterName}' exists but is not an ExternalDefinition.",
                    groupName,
                    parameterName,
                    sharedParameterFile);
            }

            try
            {
                // With no data type given the definition is created as text; a null description
                // becomes an empty string.
                var options = new ExternalDefinitionCreationOptions(
                    parameterName,
                    dataTypeId ?? SpecTypeId.String.Text)
                {
                    Description = description ?? string.Empty,
                    Visible = visible,
                    UserModifiable = userModifiable
                };

                var created = group.Definitions.Create(options) as ExternalDefinition;

                // A group created earlier in this call stays in the file even when the definition
                // step fails.
                if (created == null)
                    return AQSharedParameterEnsureResult.Fail(
                        $"Could not create Shared Parameter '{parameterName}'.",
                        groupName,
                        parameterName,
                        sharedParameterFile);

                createdDefinition = true;

                return AQSharedParameterEnsureResult.Ok(
                    sharedParameterFile,
                    groupName,
                    parameterName,
                    created,
                    createdGroup,
                    createdDefinition,
                    $"Created Shared Parameter '{parameterName}' in group '{groupName}'.");
            }
            catch (System.Exception ex)
            {
                return AQSharedParameterEnsureResult.Fail(
                    $"Could not create Shared Parameter '{parameterName}': {ex.Message}",
                    groupName,
                    parameterName,
                    sharedParameterFile);
            }
        }

        /// <summary>
        /// Ensures an existing Shared Parameter definition is bound to the current project.
        /// If the parameter is already bound, the categories are merged.
        /// </summary>
        /// <param name="doc">Active Revit document.</param>
        /// <param name="definition">Shared Parameter definition from the active Shared Parameter file.</param>
        /// <param name="categories">Built-in categories to bind.</param>
        /// <param name="isInstance">True for instance binding, false for type binding.</param>
        /// <param name="parameterGroupId">Parameter group. Default GroupTypeId.Data.</param>
        public static AQSharedParameterBindingResult EnsureProjectBinding(
            Document doc,
            ExternalDefinition definition,
            IEnumerable<BuiltInCategory> categories,
            bool isInstance,
            ForgeTypeId parameterGroupId = null)
        {
            if (doc == null)
                return AQSharedParameterBindingResult.Fail("Document is null.");

            if (definition == null)
                return AQSharedParameterBindingResult.Fail("Shared parameter definition is null.");

            // Null, empty or wholly unbindable category lists all give an empty set and fail
            // before the document is touched.
            var newCategories = BuildCategorySet(doc, categories);
            if (newCategories.IsEmpty)
                return AQSharedParameterBindingResult.Fail("No bindable categories were provided.");

            // With no parameter group given the binding is placed under Data.
            parameterGroupId ??= GroupTypeId.Data;

            var existing = FindExistingBinding(doc, definition);
            var existingDefinition = existing.definition;
            var existingBinding = existing.binding;

            // Both parts must be found; FindExistingBinding returns them together or neither.
            if (existingDefinition != null && existingBinding != null)
            {
                // This is a subset check, not equality: existing {Walls, Doors} with requested
                // {Doors} counts as the same, so the binding is not changed and Walls stays bound.
                var sameCategories = ContainsAllCategories(
                    existingBinding.Categories,
                    newCategories);

                var sameBindingMode =
                    (isInstance && existingBinding is InstanceBinding) ||
                    (!isInstance && existingBinding is TypeBinding);

                // Nothing to change when every requested category is already bound in the same
                // instance or type mode, so the document is left untouched.
                if (sameCategories && sameBindingMode)
                {
                    return AQSharedParameterBindingResult.Ok(
                        createdBinding: false,
                        updatedBinding: false,
                        $"Shared Parameter '{definition.Name}' is already bound.");
                }

                // The new binding is the union of old and new categories, so a call never unbinds
                // a category already bound.
                var mergedCategories = MergeCategories(doc, existingBinding.Categories, newCategories);

                // The mode follows the request, so an existing instance binding on {Walls} asked
                // for as type on {Doors} becomes a type binding on {Walls, Doors}.
                ElementBinding updatedBinding = !isInstance
                    ? doc.Application.Create.NewTypeBinding(mergedCategories)
                    : doc.Application.Create.NewInstanceBinding(mergedCategories);

                // ReInsert is given the definition found in the document's bindings, not the one
                // passed in, so the existing parameter is updated in place.
                var reinserted = doc.ParameterBindings.ReInsert(
                    existingDefinition,
                    updatedBinding,
                    parameterGroupId);

                if (!reinserted)
                    return AQSharedParameterBindingResult.Fail(
                        $"Could not update binding for Shared Parameter '{definition.Name}'.");

                return AQSharedParameterBindingResult.Ok(
                    createdBinding: false,
                    updatedBinding: true,
                    $"Updated binding for Shared Parameter '{definition.Name}'.");
            }

            // No binding exists yet, so a new one is built from the requested categories only.
            ElementBinding binding = !isInstance
                ? doc.Application.Create.NewTypeBinding(newCategories)
                : doc.Application.Create.NewInstanceBinding(newCategories);

            // Insert uses the external definition from the shared parameter file and adds the
            // parameter to the project.
            var inserted = doc.ParameterBindings.Insert(
                definition,
                binding,
                parameterGroupId);

            if (!inserted)
                return AQSharedParameterBindingResult.Fail(
                    $"Could not bind Shared Parameter '{definition.Name}' to project.");

            return AQSharedParameterBindingResult.Ok(
                createdBinding: true,
                updatedBinding: false,
                $"Bound Shared Parameter '{definition.Name}' to project.");
        }

        /// <summary>
        /// Convenience method:
        /// 1. Ensures definition in group.
        /// 2. Ensures project binding.
        /// </summary>
        public static AQSharedParameterProvisionResult EnsureDefinitionAndBinding(
            Document doc,
            string groupName,
            string parameterName,
            IEnumerable<BuiltInCategory> categories,
            ForgeTypeId dataTypeId = null,
            bool isInstance = true,
            ForgeTypeId parameterGroupId = null,
            string description = null,
            bool visible = true,
            bool userModifiable = true)
        {
            // A null document passes a null application, so it fails in the first check with the
            // application message.
            var definitionResult = EnsureDefinitionInCurrentFile(
                doc?.Application,
                groupName,
                parameterName,
                dataTypeId,
                description,
                visible,
                userModifiable);

            // The binding step is skipped when the definition could not be obtained, and the
            // result then has no binding part.
            if (!definitionResult.Success)
                return AQSharedParameterProvisionResult.FromFailure(definitionResult);

            var bindingResult = EnsureProjectBinding(
                doc,
                definitionResult.Definition,
                categories,
                isInstance,
                parameterGroupId);

            // On success the message joins both steps' messages; on a binding failure only the
            // binding message is kept, though DefinitionResult still shows whether a group or
            // definition was created.
            return new AQSharedParameterProvisionResult
            {
                Success = bindingResult.Success,
                DefinitionResult = definitionResult,
                BindingResult = bindingResult,
                Message = bindingResult.Success
                    ? $"{definitionResult.Message} {bindingResult.Message}"
                    : bindingResult.Message
            };
        }

        /// <summary>
        /// Builds the set of categories to bind, dropping duplicates, categories not present in the
        /// document and categories that do not accept bound parameters, all without reporting them.
        /// </summary>
        private static CategorySet BuildCategorySet(
            Document doc,
            IEnumerable<BuiltInCategory> categories)
        {
            var result = doc.Application.Create.NewCategorySet();

            if (categories == null)
                return result;

            foreach (var builtInCategory in categories.Distinct())
            {
                var category = Category.GetCategory(doc, builtInCategory);

                if (category != null
                    && category.AllowsBoundParameters)
                {
                    result.Insert(category);
                }
            }

            return result;
        }

        private static (Definition definition, ElementBinding binding) FindExistingBinding(
            Document doc,
            ExternalDefinition externalDefinition)
        {
            // Stays invalid when the document has no shared parameter element for this GUID, which
            // switches the search below to matching by name.
            var targetDefinitionId = ElementId.InvalidElementId;

            // Looking up by GUID finds the project's copy of the shared parameter even if its name
            // differs from the file definition.
            var parameterElement = SharedParameterElement.Lookup(doc, externalDefinition.GUID);

            var internalDefinition = parameterElement?.GetDefinition();
            if (internalDefinition != null)
                targetDefinitionId = internalDefinition.Id;

            var iterator = doc.ParameterBindings.ForwardIterator();
            // Resetting places the iterator before the first entry, so the first MoveNext moves to
            // it.
            iterator.Reset();

            while (iterator.MoveNext())
            {
                if (iterator.Key is not Definition bindingDefinition)
                    continue;

                bool match;

                // When the GUID lookup succeeded, only internal definitions with that element id
                // match; other keys are skipped even if their names match.
                if (targetDefinitionId != ElementId.InvalidElementId)
                {
                    match = bindingDefinition is InternalDefinition internalBindingDefinition
                        && internalBindingDefinition.Id == targetDefinitionId;
                }
                else
                {
                    // Without a GUID match, a case-insensitive name comparison is used, so a
                    // binding for "Mark" matches a definition named "MARK".
                    match = string.Equals(
                        bindingDefinition.Name,
                        externalDefinition.Name,
                        System.StringComparison.OrdinalIgnoreCase);
                }

                // The first match ends the search; its binding is cast to ElementBinding and is
                // null if the value is of another kind.
                if (match)
                    return (bindingDefinition, iterator.Current as ElementBinding);
            }

            // No match is returned as a pair of nulls.
            return (null, null);
        }

        private static bool ContainsAllCategories(
            CategorySet existing,
            CategorySet requested)
        {
            // Categories are compared by the numeric value of their ids, since the two sets may
            // hold different Category objects for the same category.
            var lookup = new HashSet<long>();

            foreach (Category category in existing)
                lookup.Add(category.Id.Value);

            foreach (Category category in requested)
            {
                // Returns false on the first requested category not already bound; an empty
                // request returns true.
                if (!lookup.Contains(category.Id.Value))
                    return false;
            }

            return true;
        }

        private static CategorySet MergeCategories(
            Document doc,
            CategorySet existing,
            CategorySet requested)
        {
            // A fresh set is built because the existing binding's set belongs to the binding in
            // the document.
            var merged = doc.Application.Create.NewCategorySet();

            foreach (Category category in existing)
            {
                // Existing categories that no longer allow bound parameters are dropped here, so
                // re-inserting may remove them from the binding.
                if (category != null && category.AllowsBoundParameters)
                    merged.Insert(category);
            }

            foreach (Category category in requested)
            {
                // A category already in the set from the existing binding is kept once, because a
                // CategorySet holds each category only once.
                if (category != null && category.AllowsBoundParameters)
                    merged.Insert(category);
            }

            return merged;
        }
    }

    /// <summary>
    /// Result of the definition step; Definition is set only on success and is the object the
    /// binding step needs.
    /// </summary>
    public class AQSharedParameterEnsureResult
    {
        public bool Success { get; set; }
        public bool CreatedGroup { get; set; }
        public bool CreatedDefinition { get; set; }

        public string FilePath { get; set; }
        public string GroupName { get; set; }
        public string ParameterName { get; set; }

        public ExternalDefinition Definition { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Used both when the definition already existed and when it was created; the two Created
        /// flags tell which.
        /// </summary>
        public static AQSharedParameterEnsureResult Ok(
            string filePath,
            string groupName,
            string parameterName,
            ExternalDefinition definition,
            bool createdGroup,
            bool createdDefinition,
            string message)
        {
            return new AQSharedParameterEnsureResult
            {
                Success = true,
                FilePath = filePath,
                GroupName = groupName,
                ParameterName = parameterName,
                Definition = definition,
                CreatedGroup = createdGroup,
                CreatedDefinition = createdDefinition,
                Message = message
            };
        }

        /// <summary>
        /// Failure results leave Definition null and both Created flags false, even when a group
        /// was created before the failure.
        /// </summary>
        public static AQSharedParameterEnsureResult Fail(
            string message,
            string groupName = null,
            string parameterName = null,
            string filePath = null)
        {
            return new AQSharedParameterEnsureResult
            {
                Success = false,
                FilePath = filePath,
                GroupName = groupName,
                ParameterName = parameterName,
                Message = message
            };
        }
    }

    /// <summary>
    /// Result of the binding step; at most one of CreatedBinding and UpdatedBinding is true, and
    /// both are false when the binding was already sufficient or the step failed.
    /// </summary>
    public class AQSharedParameterBindingResult
    {
        public bool Success { get; set; }
        public bool CreatedBinding { get; set; }
        public bool UpdatedBinding { get; set; }

        public string Message { get; set; }

        public static AQSharedParameterBindingResult Ok(
            bool createdBinding,
            bool updatedBinding,
            string message)
        {
            return new AQSharedParameterBindingResult
            {
                Success = true,
                CreatedBinding = createdBinding,
                UpdatedBinding = updatedBinding,
                Message = message
            };
        }

        public static AQSharedParameterBindingResult Fail(string message)
        {
            return new AQSharedParameterBindingResult
            {
                Success = false,
                Message = message
            };
        }
    }

    /// <summary>
    /// Combined result of EnsureDefinitionAndBinding; Success reflects the binding step once the
    /// definition step has succeeded.
    /// </summary>
    public class AQSharedParameterProvisionResult
    {
        public bool Success { get; set; }

        public AQSharedParameterEnsureResult DefinitionResult { get; set; }
        public AQSharedParameterBindingResult BindingResult { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Used when the definition step fails, so BindingResult is null and the message comes from
        /// the definition result.
        /// </summary>
        public static AQSharedParameterProvisionResult FromFailure(
            AQSharedParameterEnsureResult definitionResult)
        {
            return new AQSharedParameterProvisionResult
            {
                Success = false,
                DefinitionResult = definitionResult,
                BindingResult = null,
                Message = definitionResult?.Message
            };
        }
    }
}
