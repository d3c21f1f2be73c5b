/*
 * Builds and refreshes presentation view templates in a Revit document and copies views onto them.
 * CreateTemplates walks the requested view kinds. For each one, EnsureTemplate finds or creates a
 * template named from Prefix, the style name and the kind, ApplyVariant receives it, and its Id is
 * recorded per kind. Helpers resolve the solid fill, line patterns, category targets and parameter
 * filters, and BuildOverride turns an AQPresCategoryOverride into OverrideGraphicSettings.
 * DuplicateWithTemplate copies a view and applies template parameters to the copy. Around that
 * step it calls SaveUserFilters and RestoreUserFilters, so filters whose names do not begin with
 * Prefix carry over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using FenbeVel;

namespace FenbeVel
{
    /// <summary>Kết quả tạo/cập nhật template.</summary>
    public class AQPresApplyResult
    {
        /// <summary>
        /// CreateTemplates counts a kind as created when EnsureTemplate made a new template, and as
        /// updated when a template with the same name already existed.
        /// </summary>
        public int TemplatesCreated;
        public int TemplatesUpdated;
        public int ViewsApplied;
        /// <summary>
        /// Human-readable messages for kinds or views that were passed over or failed, each
        /// prefixed with the kind or view name.
        /// </summary>
        public List<string> Skipped = new List<string>();
    }

    // ============================================================
    /// <summary>
    /// Tạo và cập nhật bộ View Template trình bày theo phong cách, rồi áp dụng
    /// cho các view hợp lệ trong project.
    /// </summary>
    // ============================================================
    public static partial class AQPresentationEngine
    {
        // ---- Phân loại view ---------------------------------------------
        // Mỗi phong cách phủ bốn thể loại view.
        public const string Prefix = "AQ_PRES";

        /// <summary>
        /// A null view or a template yields null, and so does any view type outside the four kinds;
        /// EnsureTemplate relies on this to pick only ordinary views of the wanted kind as sources.
        /// </summary>
        public static AQPresViewKind? KindOf(View v)
        {
            if (v == null || v.IsTemplate) return null;
            switch (v.ViewType)
            {
                case ViewType.FloorPlan:     return AQPresViewKind.FloorPlan;
                case ViewType.Elevation:     return AQPresViewKind.Elevation;
                case ViewType.Section:       return AQPresViewKind.Section;
                case ViewType.ThreeD:        return AQPresViewKind.ThreeD;
                default:                     return null;   // ceiling/legend/drafting/walkthrough: bỏ qua
            }
        }

        /// <summary>
        /// For example, style Name "Mono" and kind FloorPlan give "AQ_PRES_Mono_FloorPlan".
        /// EnsureTemplate matches templates by this exact string, so changing the format makes
        /// existing templates unfindable and new ones get created.
        /// </summary>
        public static string TemplateName(AQPresStyle style, AQPresViewKind kind)
            => Prefix + "_" + style.Name + "_" + kind;

        // ---- Safe resolution --------------------------------------------

        /// <summary>Fill pattern đặc (solid) của project — safe, không assume tên.</summary>
        public static ElementId GetSolidFillId(Document doc)
        {
            // The list is materialised once so that both search passes below scan the same
            // elements.
            var all = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().ToList();
            // A solid fill whose target is drafting is preferred, and any solid fill is the
            // fallback. The result is null when the project has none, and BuildOverride then skips
            // every fill setting.
            var fpe = all.FirstOrDefault(f => { var fp = f.GetFillPattern();
                                                return fp.IsSolidFill && fp.Target == FillPatternTarget.Drafting; })
                   ?? all.FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
            return fpe == null ? null : fpe.Id;
        }

        /// <summary>Tên kiểu nét → Id, snapshot một lần (rẻ hơn Lookup theo từng override).</summary>
        public static Dictionary<string, ElementId> LoadLinePatterns(Document doc)
        {
            // Keys ignore case; when two patterns differ only by case, the first one collected
            // wins and later ones are ignored.
            var map = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            foreach (LinePatternElement lp in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)))
                if (!map.ContainsKey(lp.Name)) map[lp.Name] = lp.Id;
            return map;
        }

        /// <summary>Tên kiểu nét → Id. Thử khớp đúng, rồi khớp chứa, rồi null (skip).</summary>
        public static ElementId ResolveLinePattern(Dictionary<string, ElementId> patterns, string name)
        {
            if (string.IsNullOrEmpty(name) || patterns == null) return null;
            if (patterns.TryGetValue(name, out var id)) return id;
            // Fallback to the first key containing name, so "Dash" can match "Long Dash"; with
            // several candidates, dictionary order decides. On a miss, FirstOrDefault gives a
            // default pair whose Value is null.
            return patterns.FirstOrDefault(kv => kv.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).Value;
        }

        /// <summary>Lớp/lớp con → Id, null nếu thiếu.</summary>
        public static ElementId ResolveOverrideTarget(Document doc, AQPresCategoryOverride o)
        {
            // A category absent from the document yields null, and so does a missing subcategory,
            // so callers can skip that override.
            Category cat = Category.GetCategory(doc, o.Category);
            if (cat == null) return null;
            if (string.IsNullOrEmpty(o.SubCategoryName)) return cat.Id;
            // Subcategory names are compared case-insensitively; the first match is returned.
            foreach (Category sub in cat.SubCategories)
                if (sub != null && string.Equals(sub.Name, o.SubCategoryName, StringComparison.OrdinalIgnoreCase))
                    return sub.Id;
            return null;
        }

        /// <summary>Chuyển định toán override phong cách → OverrideGraphicSettings.</summary>
        public static OverrideGraphicSettings BuildOverride(AQPresCategoryOverride o, ElementId solidFillId,
                                                            Dictionary<string, ElementId> linePatterns = null)
        {
            // Starts from empty settings and sets only the fields the override specifies, so
            // unspecified fields stay unset.
            var s = new OverrideGraphicSettings();
            if (o.ProjLineWeight.HasValue) s.SetProjectionLineWeight(o.ProjLineWeight.Value);
            if (o.ProjLineColor != null)   s.SetProjectionLineColor(o.ProjLineColor);
            if (o.CutLineWeight.HasValue)  s.SetCutLineWeight(o.CutLineWeight.Value);
            if (o.CutLineColor != null)    s.SetCutLineColor(o.CutLineColor);
            // Kiểu nét chiếu/cắt — tra theo tên kiểu nét.
            ElementId lp = ResolveLinePattern(linePatterns, o.ProjLinePattern);
            if (lp != null) s.SetProjectionLinePatternId(lp);
            ElementId lpc = ResolveLinePattern(linePatterns, o.CutLinePattern);
            if (lpc != null) s.SetCutLinePatternId(lpc);
            if (o.DetailLevel.HasValue)    s.SetDetailLevel(o.DetailLevel.Value);

            // A fill colour takes effect only when a solid fill Id exists; otherwise the colour is
            // dropped entirely.
            if (o.CutFillColor != null && solidFillId != null)
            {
                s.SetCutForegroundPatternVisible(true);
                s.SetCutForegroundPatternId(solidFillId);
                s.SetCutForegroundPatternColor(o.CutFillColor);
            }
            if (o.SurfaceFillColor != null && solidFillId != null)
            {
                s.SetSurfaceForegroundPatternVisible(true);
                s.SetSurfaceForegroundPatternId(solidFillId);
                s.SetSurfaceForegroundPatternColor(o.SurfaceFillColor);
            }
            // Halftone is only ever switched on here; a false value simply leaves the setting
            // untouched.
            if (o.Halftone) s.SetHalftone(true);
            if (o.SurfaceTransparency.HasValue) s.SetSurfaceTransparency(o.SurfaceTransparency.Value);
            return s;
        }

        // ---- Bộ lọc tham số ---------------------------------------------

        /// <summary>
        /// Tạo hoặc cập nhật bộ lọc tham số theo tên: phần tử thuộc các lớp lọc được,
        /// giá trị tham số CHỨA một trong các từ khóa (nối bằng OR).
        /// </summary>
        public static ElementId EnsureFilter(Document doc, string name,
                                             List<BuiltInCategory> categories,
                                             List<string> keywords,
                                             BuiltInParameter ruleParam)
        {
            // Only categories Revit allows in parameter filters are kept; if none of the requested
            // categories qualifies, the method returns null and creates or updates nothing.
            ICollection<ElementId> filterable = ParameterFilterUtilities.GetAllFilterableCategories();
            List<ElementId> catIds = categories
                .Select(c => new ElementId(c))
                .Where(id => filterable.Contains(id))
                .ToList();
            if (catIds.Count == 0) return null;

            ElementFilter elementFilter = null;
            // Each non-blank keyword becomes a "contains" rule on ruleParam. A single rule is used
            // directly, and two or more are ORed, so an element matches when the parameter
            // contains any keyword. No usable keywords leave elementFilter null, giving a
            // category-only filter.
            if (keywords != null && keywords.Count > 0)
            {
                var rules = new List<ElementFilter>();
                var pidDbl = new ElementId(ruleParam);
                foreach (string k in keywords.Where(k => !string.IsNullOrWhiteSpace(k)))
                {
                    var fr = ParameterFilterRuleFactory.CreateContainsRule(pidDbl, k);
                    rules.Add(new ElementParameterFilter(fr));
                }
                if (rules.Count > 0)
                    elementFilter = rules.Count == 1
                        ? rules[0]
                        : new LogicalOrFilter(rules);
            }

            // Existing filters are matched by exact, case-sensitive name; the first hit is used.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>().FirstOrDefault(f => f.Name == name);
            if (existing != null)
            {
                // Updating in place keeps the same Id for views already using the filter. When
                // elementFilter is null, existing rules are left as they were. Exceptions from
                // either setter are discarded and the existing Id is still returned.
                try
                {
                    existing.SetCategories(catIds);
                    if (elementFilter != null) existing.SetElementFilter(elementFilter);
                }
                catch { }
                return existing.Id;
            }
            // The new filter carries rules only when at least one keyword produced one.
            return elementFilter == null
                ? ParameterFilterElement.Create(doc, name, catIds).Id
                : ParameterFilterElement.Create(doc, name, catIds, elementFilter).Id;
        }

        // ======================================================
        //  TEMPLATE
        // ======================================================

        /// <summary>Trả template đã có theo tên, hoặc tạo mới từ một view cùng loại;
        /// null nếu project không có view loại này.</summary>
        public static View EnsureTemplate(Document doc, AQPresStyle style, AQPresViewKind kind, out bool created)
        {
            created = false;
            string name = TemplateName(style, kind);
            // All views are collected once; a template found by exact name returns with created
            // false, which CreateTemplates counts as an update.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            View existing = views.FirstOrDefault(v => v.IsTemplate && v.Name == name);
            if (existing != null) return existing;

            // Chưa có template này: tạo từ một view bất kỳ cùng loại; ưu tiên view
            // không phối cảnh.
            View source = views.FirstOrDefault(v => KindOf(v) == kind && !(v is View3D v3 && v3.IsPerspective))
                       ?? views.FirstOrDefault(v => KindOf(v) == kind);
            if (source == null) return null;   // project không có view loại này: bỏ qua
            // The template is built from the source view's current settings, then renamed; created
            // tells CreateTemplates to count a creation.
            View t = source.CreateViewTemplate();
            if (t == null) return null;
            t.Name = name;
            created = true;
            return t;
        }

        /// <summary>Bật hiển thị lớp và các lớp con nếu có.</summary>
        public static void EnsureCategoryAndSubcategoriesVisible(Document doc, View template, BuiltInCategory bic)
        {
            // Each Revit call is wrapped so that a missing category, or one this template cannot
            // show, is passed over and the method never throws.
            try
            {
                Category cat = null;
                try { cat = Category.GetCategory(doc, bic); }
                catch { }
                if (cat == null) return;
                try { template.SetCategoryHidden(cat.Id, false); } catch { }

                // Lớp Room: không đụng tới các lớp con.
                if ((long)bic == -2000160L) return;
                // Every subcategory is unhidden too, one at a time, so a single failure does not
                // stop the rest.
                if (cat.SubCategories != null)
                    foreach (Category sub in cat.SubCategories)
                        if (sub != null) { try { template.SetCategoryHidden(sub.Id, false); } catch { } }
            }
            catch { }
        }

        /// <summary>Chỉ giữ một nhóm tham số được template khống chế; các tham số
        /// còn lại bỏ khống chế.</summary>
        private static void RestrictControlledParameters(View template, List<string> skipped)
        {
            try
            {
                // Every template parameter outside these six is marked non-controlled, so applying
                // the template governs only these six and leaves each view's own values for the
                // rest.
                var wanted = new HashSet<ElementId>
                {
                    new ElementId(-1006961L),
                    new ElementId(-1006962L),
                    new ElementId(-1006963L),
                    new ElementId(-1006964L),
                    new ElementId(-1011002L),
                    new ElementId(-1005165L),
                };
                var nonCtl = template.GetTemplateParameterIds()
                    .Where(id => !wanted.Contains(id)).ToList();
                template.SetNonControlledTemplateParameterIds(nonCtl);
            }
            catch (Exception ex)
            {
                // A failure is recorded but does not stop the caller; the template then keeps
                // whatever parameters it controlled before.
                skipped.Add(template.Name + ": giới hạn template params — " + ex.Message);
            }
        }

        // ---- Áp dụng ----------------------------------------------------

        /// <summary>Tạo/cập nhật template cho từng loại view mà phong cách có biến thể.</summary>
        public static AQPresApplyResult CreateTemplates(Document doc, AQPresStyle style,
                                                        IEnumerable<AQPresViewKind> kinds,
                                                        out Dictionary<AQPresViewKind, ElementId> templateIds)
        {
            var result = new AQPresApplyResult();
            templateIds = new Dictionary<AQPresViewKind, ElementId>();
            // Distinct ensures a kind listed twice is processed once.
            foreach (AQPresViewKind kind in kinds.Distinct())
            {
                // Kinds without a variant in the style are skipped without a message.
                if (!style.Variants.TryGetValue(kind, out AQPresViewVariant variant)) continue;
                // Each kind has its own try, so one failure adds a Skipped message and the loop
                // continues with the next kind.
                try
                {
                    View template = EnsureTemplate(doc, style, kind, out bool created);
                    if (template == null)
                    {
                        result.Skipped.Add($"{kind}: project không có view loại này để tạo template.");
                        continue;
                    }
                    ApplyVariant(doc, template, variant, style, result.Skipped);
                    // Only kinds that succeeded get an entry, so callers must check for a missing
                    // key.
                    templateIds[kind] = template.Id;
                    if (created) result.TemplatesCreated++;
                    else result.TemplatesUpdated++;
                }
                catch (Exception ex)
                {
                    result.Skipped.Add($"{kind}: lỗi khi tạo/cập nhật template — {ex.Message}");
                }
            }
            return result;
        }

        /// <summary>Nhân bản view, gán tham số template cho bản sao và giữ lại các
        /// bộ lọc người dùng của view gốc.</summary>
        public static View DuplicateWithTemplate(Document doc, View source, ElementId templateId, List<string> skipped)
        {
            try
            {
                // A templateId that does not resolve to a View returns null without adding a
                // message.
                var template = doc.GetElement(templateId) as View;
                if (template == null) return null;
                // The source's user filters are captured before duplication so they can be put
                // back after the template parameters are applied.
                List<AQPresUserFilterState> userFilters = SaveUserFilters(source);
                var copy = doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as View;
                if (copy == null) return null;
                // Names are tried in order: "PRES_X", then "PRES_X(2)" up to "PRES_X(20)". A clash
                // throws ArgumentException, which moves on to the next suffix. If all are taken,
                // the copy keeps the name Revit gave it.
                string baseName = "PRES_" + source.Name;
                for (int i = 0; i < 20; i++)
                {
                    try
                    {
                        copy.Name = i == 0 ? baseName : $"{baseName}({i + 1})";
                        break;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                }
                // Template first, filters second: restoring afterwards keeps the saved user
                // filters on the copy.
                copy.ApplyViewTemplateParameters(template);
                RestoreUserFilters(copy, userFilters);
                return copy;
            }
            catch (Exception ex)
            {
                skipped.Add(source.Name + ": duplicate — " + ex.Message);
                return null;
            }
        }

        /// <summary>Ghi lại trạng thái các bộ lọc không do bộ công cụ này tạo.</summary>
        public static List<AQPresUserFilterState> SaveUserFilters(View view)
        {
            // Always returns a list: empty for a null view, and possibly partial if reading the
            // filters throws midway.
            var saved = new List<AQPresUserFilterState>();
            if (view == null) return saved;
            try
            {
                foreach (ElementId fid in view.GetFilters())
                {
                    var pfe = view.Document.GetElement(fid) as ParameterFilterElement;
                    // Filters named with Prefix count as belonging to this tool and are not saved.
                    if (pfe != null && !pfe.Name.StartsWith(Prefix))
                        saved.Add(new AQPresUserFilterState
                        {
                            FilterId = fid,
                            Overrides = view.GetFilterOverrides(fid),
                            IsVisible = view.GetFilterVisibility(fid),
                            IsEnabled = view.GetIsFilterEnabled(fid),
                        });
                }
            }
            catch { }
            return saved;
        }

        /// <summary>Gắn lại các bộ lọc người dùng đã lưu cùng override/hiển thị/bật-tắt.</summary>
        public static void RestoreUserFilters(View view, List<AQPresUserFilterState> saved)
        {
            // A null or empty list is a no-op.
            if (view == null || saved == null || saved.Count == 0) return;
            try
            {
                // Filters already on the view are not added again. Overrides, visibility and
                // enabled state are written for every saved entry.
                var present = new HashSet<ElementId>(view.GetFilters());
                foreach (AQPresUserFilterState st in saved)
                {
                    // Per-filter try: a deleted or invalid filter is skipped and the rest are
                    // still restored.
                    try
                    {
                        if (!present.Contains(st.FilterId)) view.AddFilter(st.FilterId);
                        view.SetFilterOverrides(st.FilterId, st.Overrides);
                        view.SetFilterVisibility(st.FilterId, st.IsVisible);
                        view.SetIsFilterEnabled(st.FilterId, st.IsEnabled);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>Trạng thái một bộ lọc người dùng trên view.</summary>
    public class AQPresUserFilterState
    {
        public ElementId FilterId;
        public OverrideGraphicSettings Overrides;
        public bool IsVisible;
        public bool IsEnabled;
    }

    /// <summary>Override đồ họa cho một lớp hoặc lớp con.</summary>
    public class AQPresCategoryOverride
    {
        /// <summary>
        /// With SubCategoryName empty, the override targets the whole category. Otherwise
        /// ResolveOverrideTarget looks the subcategory up case-insensitively by name.
        /// </summary>
        public BuiltInCategory Category;
        public string SubCategoryName;
        /// <summary>
        /// Nullable and null fields mean "leave unset" in BuildOverride.
        /// </summary>
        public int? ProjLineWeight;
        public Color ProjLineColor;
        /// <summary>
        /// Resolved through ResolveLinePattern: exact name first, then the first name containing
        /// this text.
        /// </summary>
        public string ProjLinePattern;
        public int? CutLineWeight;
        public Color CutLineColor;
        public string CutLinePattern;
        public ViewDetailLevel? DetailLevel;
        /// <summary>
        /// These colours apply only if the project has a solid fill pattern.
        /// </summary>
        public Color CutFillColor;
        public Color SurfaceFillColor;
        public bool Halftone;
        public int? SurfaceTransparency;
    }

    /// <summary>Định nghĩa bộ lọc tham số theo từ khóa.</summary>
    public class AQPresFilterDef
    {
        /// <summary>
        /// EnsureFilter finds or creates the filter by this exact name.
        /// </summary>
        public string Name;
        public List<BuiltInCategory> Categories = new List<BuiltInCategory>();
        public AQPresCategoryOverride Override = new AQPresCategoryOverride();
        /// <summary>
        /// Blank entries are ignored; the remaining keywords are ORed as "contains" rules on
        /// RuleParameter.
        /// </summary>
        public List<string> ContainsKeywords = new List<string>();
        public BuiltInParameter RuleParameter = (BuiltInParameter)(-1002001);
    }

    /// <summary>Thiết lập của phong cách cho một loại view.</summary>
    public class AQPresViewVariant
    {
        public ViewDetailLevel DetailLevel = ViewDetailLevel.Medium;
        public bool HideAnnotations = true;
        public List<BuiltInCategory> KeepAnnotations = new List<BuiltInCategory>();
        public List<AQPresCategoryOverride> CategoryOverrides = new List<AQPresCategoryOverride>();
        public List<BuiltInCategory> HideCategories = new List<BuiltInCategory>();
        public List<AQPresFilterDef> Filters = new List<AQPresFilterDef>();
    }

    /// <summary>Phong cách trình bày: tên, mô tả và biến thể theo loại view.</summary>
    public class AQPresStyle
    {
        /// <summary>
        /// Embedded in template names through TemplateName, so renaming a style leads
        /// EnsureTemplate to create a new template set.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// CreateTemplates processes only the kinds that have an entry here.
        /// </summary>
        public Dictionary<AQPresViewKind, AQPresViewVariant> Variants { get; set; }
            = new Dictionary<AQPresViewKind, AQPresViewVariant>();
    }

    /// <summary>Bảng màu và nét của một phong cách.</summary>
    internal class AQPresPalette
    {
        public string Name;
        public string Description;
        public string Ink;
        public string Mid;
        public string Thin;
        public string PocheLine;
        public string PocheFill;
        public string ColumnFill;
        public string FurnFill;
        public string FurnLine;
        public string AccentColor;
        public string RoomFill;
        public string FloorTint;
        public string GlazingLine;
        public string GlazingFill;
        public string PlantLine;
        public string PlantFill;
        public bool PlantHalftone;
        public string SiteFill;
        public string TopoCutFill;
        public string FacadeFill;
        public string RoofFill;
        public bool SectionBeyondHalftone;
        public int PocheWeight = 4;
        public bool KeepDimensions = true;
    }
}
