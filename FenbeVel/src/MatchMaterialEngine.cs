/*
 * Lists the material-typed parameters of an element and its type, and copies material ids from one
 * source element onto target elements inside a single transaction. GetMaterialParameters supplies
 * the choices. ApplyMatch pairs source and target names by position and resolves each name through
 * GetParameterByName, which checks the instance before the type. The returned count is the number
 * of targets that had at least one parameter written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel;

public static class MatchMaterialEngine
{
    /// <summary>
    /// Instance parameters are collected first and type parameters second, each tagged by the
    /// isType flag. The final sort by name mixes the two, so an instance parameter and a type
    /// parameter with the same name show up as two neighbouring entries.
    /// </summary>
    public static List<MaterialParamItem> GetMaterialParameters(Element element)
    {
        List<MaterialParamItem> result = new List<MaterialParamItem>();
        if (element == null) return result;

        // Instance parameters
        foreach (Parameter p in element.Parameters)
        {
            if (IsMaterialParameter(p))
            {
                result.Add(new MaterialParamItem(p, false));
            }
        }

        // Type parameters
        ElementId typeId = element.GetTypeId();
        if (typeId != ElementId.InvalidElementId)
        {
            Element elementType = element.Document.GetElement(typeId);
            if (elementType != null)
            {
                foreach (Parameter p in elementType.Parameters)
                {
                    if (IsMaterialParameter(p))
                    {
                        result.Add(new MaterialParamItem(p, true));
                    }
                }
            }
        }

        return result.OrderBy(x => x.Name).ToList();
    }

    private static bool IsMaterialParameter(Parameter p)
    {
        if (p == null)
            return false;

        try
        {
            // A parameter whose definition cannot report a data type is treated as non-material,
            // so one odd parameter does not stop the listing.
            return p.Definition.GetDataType() == SpecTypeId.Reference.Material;
        }
        catch
        {
            return false;
        }
    }

    public static int ApplyMatch(
       Element sourceElement,
       List<string> selectedSourceParamNames,
       List<Element> targetElements,
       List<string> selectedTargetParamNames)
    {
        if (sourceElement == null || targetElements == null || !targetElements.Any())
            return 0;

        if (selectedSourceParamNames == null || selectedTargetParamNames == null)
            return 0;

        if (!selectedSourceParamNames.Any() || !selectedTargetParamNames.Any())
            return 0;

        // Names are paired by index, so both lists must have the same length; mismatched lengths
        // write nothing and return 0.
        if (selectedSourceParamNames.Count != selectedTargetParamNames.Count)
            return 0;

        // The counting lambda runs through AQTransactionUtils.Run under the given transaction
        // name, and Run's result is what ApplyMatch returns.
        return AQTransactionUtils.Run(sourceElement.Document, "FenbeVel - Match Material", () =>
        {
            int count = 0;

            var mappings = selectedSourceParamNames
                .Zip(selectedTargetParamNames, (sourceName, targetName) => new
                {
                    sourceName,
                    targetName
                })
                .ToList();

            foreach (Element target in targetElements)
            {
                bool changed = false;

                foreach (var mapping in mappings)
                {
                    // The source parameter is looked up again for each target. A name missing on
                    // the source, or a source holding no material, skips only that pair.
                    Parameter sourceParam =
                        GetParameterByName(sourceElement, mapping.sourceName);

                    if (sourceParam == null)
                        continue;

                    ElementId materialId = sourceParam.AsElementId();

                    if (materialId == null || materialId == ElementId.InvalidElementId)
                        continue;

                    Parameter targetParam =
                        GetParameterByName(target, mapping.targetName);

                    // Read-only target parameters are skipped without notice. For example, with
                    // three targets where only the second has a writable matching parameter, the
                    // result is 1.
                    if (targetParam == null || targetParam.IsReadOnly)
                        continue;

                    // When the name resolved to a type parameter, the new material applies to
                    // every element of that type.
                    targetParam.Set(materialId);
                    changed = true;
                }

                // A target is counted once, however many of its parameters were set.
                if (changed)
                    count++;
            }

            return count;
        });
    }

    /// <summary>
    /// A null element or an empty name returns null. A type parameter is returned only when the
    /// instance has no parameter of that name.
    /// </summary>
    public static Parameter GetParameterByName(Element el, string name)
    {
        if (el == null || string.IsNullOrEmpty(name)) return null;

        Parameter p = el.LookupParameter(name);
        if (p != null) return p;

        ElementId typeId = el.GetTypeId();
        if (typeId != ElementId.InvalidElementId)
        {
            Element typeElement = el.Document.GetElement(typeId);
            if (typeElement != null)
            {
                return typeElement.LookupParameter(name);
            }
        }
        return null;
    }
}
