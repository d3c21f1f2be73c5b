/*
 * Scans a Revit document for the materials its model elements use and recolours chosen materials'
 * shading and surface-pattern colours. CollectUsedMaterials reads each element's material ids,
 * falling back to face materials from geometry for a fixed set of categories, and groups elements
 * per material into buckets that become RGBMaterialInfo rows sorted by name. The Apply methods
 * drop null, invalid and duplicate ids, resolve the rest to Material elements and write the
 * colours inside one AQTransactionUtils.RunSuppressWarnings call each. The unique-colour variants
 * share one set of packed RGB keys per call, so no two materials in a call get the same colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{

    public static class RGBMaterialEngine
    {
        /// <summary>
        /// Matches ElementIds by their numeric Value rather than by reference, so two ElementId
        /// objects for the same element land in the same set slot or dictionary key; a null hashes
        /// to 0 and equals only another null.
        /// </summary>
        private sealed class ElementIdComparer : IEqualityComparer<ElementId>
        {
            public bool Equals(ElementId x, ElementId y)
            {
                if (ReferenceEquals(x, y))
                    return true;
                if (x == null || y == null)
                    return false;

                return x.Value == y.Value;
            }

            public int GetHashCode(ElementId obj)
            {
                return obj == null ? 0 : obj.Value.GetHashCode();
            }
        }

        /// <summary>
        /// Per-material accumulator filled by CollectUsedMaterials: one bucket per material id,
        /// holding every element that uses the material and a per-category breakdown.
        /// </summary>
        private sealed class MaterialUsageBucket
        {
            public MaterialUsageBucket(Material material)
            {
                Material = material;
            }

            public Material Material { get; }

            /// <summary>
            /// A set, so an element that lists the material twice is counted once in ElementCount.
            /// </summary>
            public HashSet<ElementId> ElementIds { get; } = new HashSet<ElementId>(new ElementIdComparer());

            /// <summary>
            /// Case-insensitive set that feeds the comma-joined CategoryNames text; two names
            /// differing only in case appear once.
            /// </summary>
            public HashSet<string> CategoryNames { get; } =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Keyed by category id value; the name is overwritten on each hit, so the last element
            /// seen supplies it.
            /// </summary>
            public Dictionary<long, string> CategoryNameById { get; } = new Dictionary<long, string>();

            /// <summary>
            /// Distinct elements per category id; its set sizes become ElementCountByCategoryId.
            /// </summary>
            public Dictionary<long, HashSet<ElementId>> ElementIdsByCategoryId { get; } =
                new Dictionary<long, HashSet<ElementId>>();
        }

        /// <summary>
        /// A null categoryIds means every category, while an empty set returns no rows. The three
        /// apply flags only pick which colours go into CurrentRgb, and progress receives
        /// (processed, total) element counts.
        /// </summary>
        public static IList<RGBMaterialInfo> CollectUsedMaterials(
            Document doc,
            ISet<ElementId> categoryIds,
            bool applyToShading,
            bool applyToSurfaceForeground,
            bool applyToSurfaceBackground,
            Action<int, int> progress = null)
        {
            if (doc == null)
                return Array.Empty<RGBMaterialInfo>();

            // An empty filter returns nothing here; without this check it would reach the
            // collector, since the filter below is only added for a non-empty set.
            if (categoryIds != null && categoryIds.Count == 0)
                return Array.Empty<RGBMaterialInfo>();

            Dictionary<ElementId, MaterialUsageBucket> bucketsByMaterialId =
                new Dictionary<ElementId, MaterialUsageBucket>(new ElementIdComparer());

            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            if (categoryIds != null && categoryIds.Count > 0)
            {
                collector.WherePasses(new ElementMulticategoryFilter(categoryIds.ToList()));
            }

            // All matching elements are loaded up front so the total is known for progress
            // reporting.
            IList<Element> allElements = collector.ToElements();
            int totalElements = allElements.Count;
            int processedElements = 0;

            foreach (Element element in allElements)
            {
                processedElements++;
                // Reports every 100th element and the last one; with 250 elements the callback
                // fires at 100, 200 and 250, and with none it never fires. Counting happens before
                // the category check, so skipped elements still advance progress.
                if (processedElements % 100 == 0 || processedElements == totalElements)
                {
                    progress?.Invoke(processedElements, totalElements);
                }

                if (element?.Category == null)
                    continue;

                // Collects this element's material ids without duplicates; the false and true
                // calls below return the non-paint and the painted materials, and their union is
                // kept.
                HashSet<ElementId> usedMaterialIds = new HashSet<ElementId>(new ElementIdComparer());

                try
                {
                    foreach (ElementId id in element.GetMaterialIds(false))
                    {
                        usedMaterialIds.Add(id);
                    }

                    foreach (ElementId id in element.GetMaterialIds(true))
                    {
                        usedMaterialIds.Add(id);
                    }

                    // For a fixed set of categories, fall back to reading materials from the geometry faces.

                    if (usedMaterialIds.Count == 0 && element.Category != null)
                    {
                        long catValue = element.Category.Id.Value;
                        // Face materials are read only when both GetMaterialIds calls found
                        // nothing and the category is one of these ids.
                        if (catValue == -2000126L ||
                            catValue == -2000946L ||
                            catValue == -2000947L ||
                            catValue == -2001390L ||
                            catValue == -2001391L ||
                            catValue == -2000181L ||
                            catValue == -2000120L)
                        {
                            ExtractMaterialsFromGeometry(element, usedMaterialIds);
                        }
                    }
                }
                catch
                {
                    // An exception anywhere in the read, including the geometry fallback, drops
                    // the whole element, even ids gathered before the failure.
                    continue;
                }

                if (usedMaterialIds == null || usedMaterialIds.Count == 0)
                    continue;

                foreach (ElementId materialId in usedMaterialIds)
                {
                    if (materialId == null || materialId == ElementId.InvalidElementId)
                        continue;

                    // The first time a material id is seen it must resolve to a Material element;
                    // ids that resolve to anything else are skipped and never get a bucket.
                    if (!bucketsByMaterialId.TryGetValue(materialId, out MaterialUsageBucket bucket))
                    {
                        Material material = doc.GetElement(materialId) as Material;
                        if (material == null)
                            continue;

                        bucket = new MaterialUsageBucket(material);
                        bucketsByMaterialId.Add(materialId, bucket);
                    }

                    bucket.ElementIds.Add(element.Id);
                    bucket.CategoryNames.Add(element.Category.Name);

                    // The same element is added under every material it uses, so an element with
                    // three materials adds to three buckets.
                    long categoryIdValue = element.Category.Id.Value;
                    bucket.CategoryNameById[categoryIdValue] = element.Category.Name;
                    if (!bucket.ElementIdsByCategoryId.TryGetValue(categoryIdValue, out HashSet<ElementId> idsForCategory))
                    {
                        idsForCategory = new HashSet<ElementId>(new ElementIdComparer());
                        bucket.ElementIdsByCategoryId[categoryIdValue] = idsForCategory;
                    }
                    idsForCategory.Add(element.Id);
                }
            }

            // Rows are ordered by material name with the default string comparer; counts come from
            // set sizes, and the dictionaries are copied so callers do not share bucket state.
            return bucketsByMaterialId.Values
                .OrderBy(x => x.Material.Name)
                .Select(x => new RGBMaterialInfo
                {
                    MaterialId = x.Material.Id,
                    Name = x.Material.Name,
                    CategoryNames = string.Join(", ", x.CategoryNames.OrderBy(n => n)),
                    ElementCount = x.ElementIds.Count,
                    CurrentRgb = GetCurrentRgbText(
                        x.Material,
                        applyToShading,
                        applyToSurfaceForeground,
                        applyToSurfaceBackground),
                    CategoryNameById = new Dictionary<long, string>(x.CategoryNameById),
                    ElementCountByCategoryId = x.ElementIdsByCategoryId.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Count),
                    ShadingRgb = FormatColor(x.Material.Color),
                    SurfaceForegroundRgb = FormatColor(x.Material.SurfaceForegroundPatternColor),
                    SurfaceBackgroundRgb = FormatColor(x.Material.SurfaceBackgroundPatternColor)
                })
                .ToList();
        }

        /// <summary>
        /// Adds the material of every face on top-level solids, and on solids one level inside
        /// geometry instances, to materialIds. Faces with an invalid material id, non-solid objects
        /// and deeper nesting are ignored.
        /// </summary>
        private static void ExtractMaterialsFromGeometry(Element element, HashSet<ElementId> materialIds)
        {
            // References are not computed and medium detail is requested, since only face material
            // ids are needed.
            Options geometryOptions = new Options()
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Medium
            };

            using (Options opts = geometryOptions)
            using (GeometryElement geomElement = element.get_Geometry(opts))
            {
                if (geomElement == null)
                    return;

                foreach (GeometryObject geomObj in geomElement)
                {
                    // Solids with no faces are skipped; they add no material.
                    if (geomObj is Solid solid && solid.Faces.Size > 0)
                    {
                        foreach (Face face in solid.Faces)
                        {
                            if (face.MaterialElementId != ElementId.InvalidElementId)
                            {
                                materialIds.Add(face.MaterialElementId);
                            }
                        }
                    }
                    else if (geomObj is GeometryInstance instance)
                    {
                        // GetInstanceGeometry returns the instance's geometry already placed by
                        // its transform; only its solids are read here, not further instances.
                        using (GeometryElement instanceGeom = instance.GetInstanceGeometry())
                        {
                            if (instanceGeom != null)
                            {
                                foreach (GeometryObject instGeomObj in instanceGeom)
                                {
                                    if (instGeomObj is Solid instSolid && instSolid.Faces.Size > 0)
                                    {
                                        foreach (Face face in instSolid.Faces)
                                        {
                                            if (face.MaterialElementId != ElementId.InvalidElementId)
                                            {
                                                materialIds.Add(face.MaterialElementId);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets one flat shading colour on every given material. Non-material ids count as Skipped
        /// and exceptions as Failed, so Updated + Skipped + Failed equals the distinct valid id
        /// count.
        /// </summary>
        public static RGBMaterialResult ApplyShadingColor(
            Document doc,
            IEnumerable<ElementId> materialIds,
            byte r,
            byte g,
            byte b)
        {
            RGBMaterialResult result = new RGBMaterialResult();

            if (doc == null || materialIds == null)
                return result;

            // Filters null and invalid ids and removes duplicates by numeric value, so each
            // material is written once.
            List<ElementId> distinctIds = materialIds
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct(new ElementIdComparer())
                .ToList();

            AQTransactionUtils.RunSuppressWarnings(doc, "FenbeVel - RGB Material Shading", () =>
            {
                foreach (ElementId id in distinctIds)
                {
                    // Each material is wrapped separately so one failure does not stop the rest of
                    // the loop.
                    try
                    {
                        Material material = doc.GetElement(id) as Material;
                        if (material == null)
                        {
                            result.Skipped++;
                            continue;
                        }

                        // Render-appearance shading is switched off so the Color set next is what
                        // shading shows.
                        material.UseRenderAppearanceForShading = false;
                        material.Color = new Color(r, g, b);
                        result.Updated++;
                    }
                    catch
                    {
                        result.Failed++;
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Sets one colour on the surface foreground and/or background pattern. If neither flag is
        /// set, it returns an empty result without opening a transaction.
        /// </summary>
        public static RGBMaterialResult ApplySurfacePatternColor(
            Document doc,
            IEnumerable<ElementId> materialIds,
            byte r,
            byte g,
            byte b,
            bool applyToForeground,
            bool applyToBackground)
        {
            RGBMaterialResult result = new RGBMaterialResult();

            if (doc == null || materialIds == null)
                return result;

            if (!applyToForeground && !applyToBackground)
                return result;

            List<ElementId> distinctIds = materialIds
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct(new ElementIdComparer())
                .ToList();

            AQTransactionUtils.RunSuppressWarnings(doc, "FenbeVel - RGB Material Surface Pattern", () =>
            {
                foreach (ElementId id in distinctIds)
                {
                    try
                    {
                        Material material = doc.GetElement(id) as Material;
                        if (material == null)
                        {
                            result.Skipped++;
                            continue;
                        }

                        // A new Color is built per material rather than shared across materials.
                        Color color = new Color(r, g, b);

                        ApplySurfacePatternGraphics(material, color, applyToForeground, applyToBackground);

                        result.Updated++;
                    }
                    catch
                    {
                        result.Failed++;
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Gives each material its own shading colour. Materials are sorted by name,
        /// case-insensitively, then by id, so the same set of materials gets the same index order,
        /// and so the same colours, on each call. Ids that do not resolve to a material are dropped
        /// silently and not counted as Skipped.
        /// </summary>
        public static RGBMaterialResult ApplyUniqueShadingColors(
            Document doc,
            IEnumerable<ElementId> materialIds,
            RGBMaterialUniqueColorMode uniqueColorMode,
            byte baseR,
            byte baseG,
            byte baseB)
        {
            RGBMaterialResult result = new RGBMaterialResult();

            if (doc == null || materialIds == null)
                return result;

            List<Material> materials = materialIds
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct(new ElementIdComparer())
                .Select(id => doc.GetElement(id) as Material)
                .Where(material => material != null)
                .OrderBy(material => material.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(material => material.Id.Value)
                .ToList();

            AQTransactionUtils.RunSuppressWarnings(doc, "FenbeVel - RGB Material Unique Shading", () =>
            {
                // Uniqueness holds only within this call, because the set of used colours starts
                // empty each time.
                HashSet<int> usedColors = new HashSet<int>();

                for (int i = 0; i < materials.Count; i++)
                {
                    Material material = materials[i];

                    try
                    {
                        Color color = GenerateUniqueColor(i, usedColors, uniqueColorMode, baseR, baseG, baseB);

                        material.UseRenderAppearanceForShading = false;
                        material.Color = color;

                        result.Updated++;
                    }
                    catch
                    {
                        result.Failed++;
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Same ordering and colour generation as ApplyUniqueShadingColors, written to the surface
        /// pattern colours instead of shading.
        /// </summary>
        public static RGBMaterialResult ApplyUniqueSurfacePatternColors(
            Document doc,
            IEnumerable<ElementId> materialIds,
            RGBMaterialUniqueColorMode uniqueColorMode,
            byte baseR,
            byte baseG,
            byte baseB,
            bool applyToForeground,
            bool applyToBackground)
        {
            RGBMaterialResult result = new RGBMaterialResult();

            if (doc == null || materialIds == null)
                return result;

            if (!applyToForeground && !applyToBackground)
                return result;

            List<Material> materials = materialIds
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct(new ElementIdComparer())
                .Select(id => doc.GetElement(id) as Material)
                .Where(material => material != null)
                .OrderBy(material => material.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(material => material.Id.Value)
                .ToList();

            AQTransactionUtils.RunSuppressWarnings(doc, "FenbeVel - RGB Material Unique Surface Pattern", () =>
            {
                // Fresh per call; it is filled as each colour is generated, so later materials
                // avoid earlier ones.
                HashSet<int> usedColors = new HashSet<int>();

                for (int i = 0; i < materials.Count; i++)
                {
                    Material material = materials[i];

                    try
                    {
                        Color color = GenerateUniqueColor(i, usedColors, uniqueColorMode, baseR, baseG, baseB);

                        ApplySurfacePatternGraphics(material, color, applyToForeground, applyToBackground);

                        result.Updated++;
                    }
                    catch
                    {
                        result.Failed++;
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Applies one fixed colour to any mix of shading, foreground and background through the
        /// shared core, with a factory that returns the same Color for every index.
        /// </summary>
        public static RGBMaterialResult ApplyMaterialColors(
            Document doc,
            IEnumerable<ElementId> materialIds,
            bool applyToShading,
            bool applyToForeground,
            bool applyToBackground,
            byte r,
            byte g,
            byte b,
            Action<int, int> progress = null)
        {
            Color fixedColor = new Color(r, g, b);

            return ApplyMaterialColorsCore(
                doc,
                materialIds,
                applyToShading,
                applyToForeground,
                applyToBackground,
                (int index, Material material, ISet<int> usedColors) => fixedColor,
                progress,
                "FenbeVel - RGB Material");
        }

        /// <summary>
        /// Applies a generated colour per material to the chosen targets; the factory forwards the
        /// loop index and shared used-colour set to GenerateUniqueColor and ignores the material
        /// argument.
        /// </summary>
        public static RGBMaterialResult ApplyUniqueMaterialColors(
            Document doc,
            IEnumerable<ElementId> materialIds,
            RGBMaterialUniqueColorMode uniqueColorMode,
            bool applyToShading,
            bool applyToForeground,
            bool applyToBackground,
            byte baseR,
            byte baseG,
            byte baseB,
            Action<int, int> progress = null)
        {
            return ApplyMaterialColorsCore(
                doc,
                materialIds,
                applyToShading,
                applyToForeground,
                applyToBackground,
                (int index, Material material, ISet<int> usedColors) =>
                    GenerateUniqueColor(index, usedColors, uniqueColorMode, baseR, baseG, baseB),
                progress,
                "FenbeVel - RGB Material Unique");
        }

        /// <summary>
        /// Common loop for ApplyMaterialColors and ApplyUniqueMaterialColors: filters, dedupes and
        /// sorts the materials, then asks colorFactory for one colour per index and writes it to
        /// each selected target. With a null factory or no target selected, it returns an empty
        /// result.
        /// </summary>
        private static RGBMaterialResult ApplyMaterialColorsCore(
            Document doc,
            IEnumerable<ElementId> materialIds,
            bool applyToShading,
            bool applyToForeground,
            bool applyToBackground,
            Func<int, Material, ISet<int>, Color> colorFactory,
            Action<int, int> progress,
            string transactionName)
        {
            RGBMaterialResult result = new RGBMaterialResult();

            if (doc == null || materialIds == null || colorFactory == null)
                return result;

            if (!applyToShading && !applyToForeground && !applyToBackground)
                return result;

            // The sort gives a stable index for each material, which is what makes generated
            // colours repeatable for the same selection.
            List<Material> materials = materialIds
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct(new ElementIdComparer())
                .Select(id => doc.GetElement(id) as Material)
                .Where(material => material != null)
                .OrderBy(material => material.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(material => material.Id.Value)
                .ToList();

            AQTransactionUtils.RunSuppressWarnings(doc, transactionName, () =>
            {
                HashSet<int> usedColors = new HashSet<int>();
                int total = materials.Count;

                for (int i = 0; i < materials.Count; i++)
                {
                    Material material = materials[i];

                    try
                    {
                        // One colour is produced per material and reused for shading and both
                        // pattern colours, so all selected targets of a material match.
                        Color color = colorFactory(i, material, usedColors);

                        if (applyToShading)
                        {
                            material.UseRenderAppearanceForShading = false;
                            material.Color = color;
                        }

                        if (applyToForeground || applyToBackground)
                        {
                            ApplySurfacePatternGraphics(material, color, applyToForeground, applyToBackground);
                        }

                        // Only successful materials are recorded, keyed by id value; a failed
                        // material leaves no entry.
                        result.AppliedColors[material.Id.Value] = color;
                        result.Updated++;
                    }
                    catch
                    {
                        result.Failed++;
                    }

                    // Progress is reported after every material, failed or not, so the last call
                    // is (total, total) whenever there is at least one material.
                    progress?.Invoke(i + 1, total);
                }
            });

            return result;
        }

        /// <summary>
        /// Writes the colour to the foreground and/or background surface pattern as the flags
        /// select; with both false it changes nothing.
        /// </summary>
        private static void ApplySurfacePatternGraphics(
            Material material,
            Color color,
            bool applyToForeground,
            bool applyToBackground)
        {
            if (applyToForeground)
            {
                material.SurfaceForegroundPatternColor = color;
            }

            if (applyToBackground)
            {
                material.SurfaceBackgroundPatternColor = color;
            }
        }

        /// <summary>
        /// Builds a display string of the material's current colours for the selected targets, such
        /// as "Sh: RGB(10, 20, 30) | SP_FG: RGB(0, 0, 0)". With no flag set it is empty.
        /// </summary>
        private static string GetCurrentRgbText(
            Material material,
            bool applyToShading,
            bool applyToSurfaceForeground,
            bool applyToSurfaceBackground)
        {
            if (material == null)
                return string.Empty;

            List<string> parts = new List<string>();

            if (applyToShading)
            {
                parts.Add("Sh: " + FormatColor(material.Color));
            }

            if (applyToSurfaceForeground)
            {
                Color c = material.SurfaceForegroundPatternColor;
                parts.Add("SP_FG: " + FormatColor(c));
            }

            if (applyToSurfaceBackground)
            {
                Color c = material.SurfaceBackgroundPatternColor;
                parts.Add("SP_BG: " + FormatColor(c));
            }

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// A null colour prints as RGB(0, 0, 0), the same text as true black.
        /// </summary>
        private static string FormatColor(Color color)
        {
            if (color == null)
                return "RGB(0, 0, 0)";

            return $"RGB({color.Red}, {color.Green}, {color.Blue})";
        }

        /// <summary>
        /// Chooses the generator: BaseTone varies colours around the given base colour, and every
        /// other mode uses the hue-spread generator.
        /// </summary>
        private static Color GenerateUniqueColor(
            int index,
            ISet<int> usedColors,
            RGBMaterialUniqueColorMode uniqueColorMode,
            byte baseR,
            byte baseG,
            byte baseB)
        {
            if (uniqueColorMode == RGBMaterialUniqueColorMode.BaseTone)
            {
                return GenerateBaseToneUniqueColor(index, usedColors, baseR, baseG, baseB);
            }

            return GenerateRandomUniqueColor(index, usedColors);
        }

        /// <summary>
        /// Walks the hue in fixed fractional steps from index+attempt, cycling saturation through
        /// three levels (0.62, 0.74, 0.86) and value through four (0.72 to 0.92). For example,
        /// index 0 on an empty set gives hue 0, saturation 0.62 and value 0.72, which is RGB(184,
        /// 70, 70).
        /// </summary>
        private static Color GenerateRandomUniqueColor(int index, ISet<int> usedColors)
        {
            for (int attempt = 0; attempt < 4096; attempt++)
            {
                double hue = ((index + attempt) * 0.618033988749895) % 1.0;
                double saturation = 0.62 + (0.24 * (((index + attempt) % 3) / 2.0));
                double value = 0.72 + (0.20 * (((index + attempt) % 4) / 3.0));
                HsvToRgb(hue, saturation, value, out byte r, out byte g, out byte b);

                // Packs the bytes into a 24-bit key; HashSet.Add returns false for a colour
                // already taken, so the loop tries the next step.
                int key = (r << 16) | (g << 8) | b;
                if (usedColors.Add(key))
                    return new Color(r, g, b);
            }

            // After 4096 collisions, it steps through byte triples from linear formulas in
            // fallback, starting at index, until it finds an unused key.
            for (int fallback = index; ; fallback++)
            {
                byte r = (byte)((37 * fallback + 67) % 256);
                byte g = (byte)((83 * fallback + 113) % 256);
                byte b = (byte)((151 * fallback + 191) % 256);

                int key = (r << 16) | (g << 8) | b;
                if (usedColors.Add(key))
                    return new Color(r, g, b);
            }
        }

        /// <summary>
        /// Produces colours close to the base colour. Hue moves in nine steps of 0.018 around the
        /// base with an extra 0.006 every nine values, saturation in five steps of 0.055, and value
        /// in seven steps of 0.075. For base (255, 0, 0) and index 0, that gives hue 0.928,
        /// saturation 0.89 and value 0.775.
        /// </summary>
        private static Color GenerateBaseToneUniqueColor(
            int index,
            ISet<int> usedColors,
            byte baseR,
            byte baseG,
            byte baseB)
        {
            // The base is converted to hue, saturation and value so the variations can be made in
            // that space.
            RgbToHsv(baseR, baseG, baseB, out double baseHue, out double baseSat, out double baseVal);

            if (baseSat < 0.08)
            {
                // Base colour is near-neutral (e.g. white/grey) — use a moderate saturation range.
                baseSat = 0.35;
            }

            for (int attempt = 0; attempt < 4096; attempt++)
            {
                int v = index + attempt;

                // Orbit around the picked hue in steps of 0.018 with a small drift every nine steps.
                double hue = Wrap01(baseHue + ((v % 9 - 4) * 0.018) + ((v / 9) * 0.006));

                // Saturation: modulate around base saturation in a range of 0.20 to 1.0.
                double sat = Clamp01(baseSat + (((v % 5) - 2) * 0.055));

                // Value: modulate around base brightness — keep it in 0.24 to 1.0
                // so colours stay visible and never collapse to near-dark on dark backgrounds.
                double val = Clamp01(baseVal + (((v % 7) - 3) * 0.075));
                // Floors keep dark bases from giving near-black colours and keep a trace of hue in
                // every colour.
                val = Math.Max(0.24, val);
                sat = Math.Max(0.20, sat);

                HsvToRgb(hue, sat, val, out byte r, out byte g, out byte b);

                int key = (r << 16) | (g << 8) | b;
                if (usedColors.Add(key))
                    return new Color(r, g, b);
            }

            // Fallback to the hue-spread generator.
            return GenerateRandomUniqueColor(index, usedColors);
        }

        /// <summary>
        /// Converts 0–255 bytes to hue, saturation and value in 0..1. The hue formula is chosen by
        /// which channel is the maximum, then divided by six. For example, (0, 255, 0) gives a raw
        /// hue of 2, so h = 1/3, s = 1 and v = 1.
        /// </summary>
        private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
        {
            double rr = r / 255.0;
            double gg = g / 255.0;
            double bb = b / 255.0;

            double max = Math.Max(rr, Math.Max(gg, bb));
            double min = Math.Min(rr, Math.Min(gg, bb));
            double delta = max - min;

            // Grey input has no defined hue, so hue is 0, and saturation comes out 0 below.
            if (delta < 1e-6)
            {
                h = 0.0;
            }
            else if (Math.Abs(max - rr) < 1e-6)
            {
                h = ((gg - bb) / delta) % 6.0;
            }
            else if (Math.Abs(max - gg) < 1e-6)
            {
                h = ((bb - rr) / delta) + 2.0;
            }
            else
            {
                h = ((rr - gg) / delta) + 4.0;
            }

            h /= 6.0;
            // In the red branch the remainder can be negative (for example when blue exceeds
            // green), so one turn is added to bring hue back into 0..1.
            if (h < 0.0)
                h += 1.0;

            s = max <= 0.0 ? 0.0 : delta / max;
            v = max;
        }

        /// <summary>
        /// Limits a value to 0..1, so saturation and value stay valid after the offsets added by
        /// the base-tone generator.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (value < 0.0) return 0.0;
            if (value > 1.0) return 1.0;
            return value;
        }

        /// <summary>
        /// Keeps a hue in 0..1 after an offset; for example, -0.072 becomes 0.928.
        /// </summary>
        private static double Wrap01(double value)
        {
            value %= 1.0;
            if (value < 0.0) value += 1.0;
            return value;
        }

        /// <summary>
        /// Converts hue, saturation and value in 0..1 to bytes. c is the chroma, x the
        /// second-largest channel, and m the amount added to all channels; the hue's sixth picks
        /// which channel gets c and which gets x. For example, h=0, s=0.62, v=0.72 gives c=0.4464,
        /// x=0 and m=0.2736, which is RGB(184, 70, 70).
        /// </summary>
        private static void HsvToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
        {
            double c = v * s;
            double x = c * (1.0 - Math.Abs(((h * 6.0) % 2.0) - 1.0));
            double m = v - c;

            double rr;
            double gg;
            double bb;

            if (h < (1.0 / 6.0))
            {
                rr = c;
                gg = x;
                bb = 0.0;
            }
            else if (h < (2.0 / 6.0))
            {
                rr = x;
                gg = c;
                bb = 0.0;
            }
            else if (h < (3.0 / 6.0))
            {
                rr = 0.0;
                gg = c;
                bb = x;
            }
            else if (h < (4.0 / 6.0))
            {
                rr = 0.0;
                gg = x;
                bb = c;
            }
            else if (h < (5.0 / 6.0))
            {
                rr = x;
                gg = 0.0;
                bb = c;
            }
            else
            {
                rr = c;
                gg = 0.0;
                bb = x;
            }

            // Each channel is rounded to the nearest byte after adding m back, so channels scale
            // with v.
            r = (byte)Math.Round((rr + m) * 255.0);
            g = (byte)Math.Round((gg + m) * 255.0);
            b = (byte)Math.Round((bb + m) * 255.0);
        }
    }
}
