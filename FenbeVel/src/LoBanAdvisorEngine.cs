using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Lỗ Ban Advisor: đọc kích thước (nhập tay, Dimension, hoặc thông thủy cửa), xếp loại theo
    /// thước đã chọn bằng AQLoBanCalculator, và ghi kích thước tốt gần nhất vào tham số cửa.
    /// </summary>
    public static class LoBanAdvisorEngine
    {
        public const string Good = "Good";
        public const string Bad = "Bad";
        public const string Boundary = "Boundary";
        public const string Invalid = "Invalid";
        public const string Unsupported = "Unsupported";

        /// <summary>Tên tham số thông thủy được ưu tiên khi người dùng không nhập tên.</summary>
        private static readonly string[] DefaultWidthNames = { "VNT_DW_ClearWidth", "Width" };
        private static readonly string[] DefaultHeightNames = { "VNT_DW_ClearHeight", "Height" };

        /// <summary>
        /// SourceKind 0: the typed sizes (doc may be null); 1: dimensions; 2: door and window
        /// openings. ScopeKind 0 reads the given element ids, 1 the view.
        /// </summary>
        public static LoBanAdvisorResult Analyze(Document doc, LoBanAdvisorRequest request)
        {
            var result = new LoBanAdvisorResult();
            var kind = (AQLoBanProfileKind)request.ProfileKind;

            if (request.SourceKind == 0)
            {
                for (int i = 0; i < request.ManualMmValues.Count; i++)
                {
                    string label = i < request.ManualLabels.Count ? request.ManualLabels[i] : "";
                    var row = RowFrom(AQLoBanCalculator.Analyze(request.ManualMmValues[i], kind), label);
                    row.Source = "Manual";
                    result.Rows.Add(row);
                }
            }
            else if (doc == null)
            {
                result.Message = "Không có document đang mở.";
                return result;
            }
            else if (request.SourceKind == 1)
            {
                AnalyzeDimensions(doc, request, kind, result);
            }
            else
            {
                AnalyzeOpenings(doc, request, kind, result);
            }

            foreach (var row in result.Rows)
            {
                if (row.Rating == Good) result.GoodCount++;
                else if (row.Rating == Bad) result.BadCount++;
                else if (row.Rating == Boundary) result.BoundaryCount++;
                else result.UnsupportedCount++;
            }
            result.MeasurementsAnalyzed = result.Rows.Count;
            result.Success = true;
            result.Message = result.Rows.Count == 0
                ? (request.SourceKind == 0 ? "Chưa nhập kích thước nào." : request.SourceKind == 1 ? "Không có Dimension nào để phân tích." : "Không có cửa đi / cửa sổ nào để phân tích.")
                : $"Đã phân tích {result.Rows.Count} kích thước: {result.GoodCount} tốt, {result.BadCount} xấu, {result.BoundaryCount} sát ranh"
                  + (result.UnsupportedCount > 0 ? $", {result.UnsupportedCount} không đọc được." : ".");
            return result;
        }

        private static void AnalyzeDimensions(Document doc, LoBanAdvisorRequest request, AQLoBanProfileKind kind, LoBanAdvisorResult result)
        {
            IEnumerable<Dimension> dims = request.ScopeKind == 0
                ? request.ElementIdValues.Select(id => doc.GetElement(new ElementId(id))).OfType<Dimension>()
                : new FilteredElementCollector(doc, ViewId(doc, request)).OfClass(typeof(Dimension)).Cast<Dimension>();

            foreach (Dimension dim in dims)
            {
                result.ElementsRead++;
                long viewId = dim.OwnerViewId != ElementId.InvalidElementId ? dim.OwnerViewId.Value : request.ViewIdValue;
                var values = new List<(double? feet, string label)>();
                if (dim.NumberOfSegments > 0)
                {
                    int n = 0;
                    foreach (DimensionSegment segment in dim.Segments)
                        values.Add((segment.Value, "Segment " + (++n)));
                }
                else
                {
                    values.Add((dim.Value, "Dimension"));
                }

                for (int i = 0; i < values.Count; i++)
                {
                    LoBanAdvisorRow row = values[i].feet.HasValue
                        ? RowFrom(AQLoBanCalculator.AnalyzeFeet(values[i].feet.Value, kind), values[i].label)
                        : new LoBanAdvisorRow { Measurement = values[i].label, Rating = Unsupported, Error = "Dimension không đo chiều dài." };
                    row.ElementIdValue = dim.Id.Value;
                    row.TypeIdValue = dim.GetTypeId().Value;
                    row.ViewIdValue = viewId;
                    row.SegmentIndex = i;
                    row.ElementName = dim.Name ?? "";
                    row.TypeName = doc.GetElement(dim.GetTypeId())?.Name ?? "";
                    row.Category = dim.Category?.Name ?? "Dimensions";
                    row.Source = "Dimension";
                    result.Rows.Add(row);
                }
            }
        }

        private static void AnalyzeOpenings(Document doc, LoBanAdvisorRequest request, AQLoBanProfileKind kind, LoBanAdvisorResult result)
        {
            IEnumerable<Element> candidates = request.ScopeKind == 0
                ? request.ElementIdValues.Select(id => doc.GetElement(new ElementId(id))).Where(e => e != null)
                : new FilteredElementCollector(doc, ViewId(doc, request)).OfClass(typeof(FamilyInstance)).ToElements();
            var openings = candidates.OfType<FamilyInstance>().Where(IsOpening).ToList();

            foreach (FamilyInstance opening in openings)
            {
                result.ElementsRead++;
                if (request.AnalyzeWidth)
                    result.Rows.Add(OpeningRow(doc, opening, "Width", request.WidthParameterName, DefaultWidthNames, kind));
                if (request.AnalyzeHeight)
                    result.Rows.Add(OpeningRow(doc, opening, "Height", request.HeightParameterName, DefaultHeightNames, kind));
            }
        }

        private static LoBanAdvisorRow OpeningRow(Document doc, FamilyInstance opening, string measurement, string customName, string[] defaultNames, AQLoBanProfileKind kind)
        {
            string[] names = string.IsNullOrWhiteSpace(customName) ? defaultNames : new[] { customName.Trim() };
            Parameter p = null;
            bool isType = false;
            foreach (string name in names)
            {
                p = FindLength(opening, name, false) ?? FindLength(opening, name, true);
                if (p != null) { isType = p.Element != opening; break; }
            }

            LoBanAdvisorRow row = p == null
                ? new LoBanAdvisorRow { Measurement = measurement, Rating = Unsupported, Error = "Không tìm thấy tham số " + string.Join(" / ", names) + "." }
                : RowFrom(AQLoBanCalculator.AnalyzeFeet(p.AsDouble(), kind), measurement);

            ElementId typeId = opening.GetTypeId();
            row.ElementIdValue = opening.Id.Value;
            row.TypeIdValue = typeId.Value;
            row.ElementName = opening.Name ?? "";
            row.TypeName = doc.GetElement(typeId)?.Name ?? "";
            row.Category = opening.Category?.Name ?? "";
            row.Source = "Opening";
            if (p != null)
            {
                row.ParameterName = p.Definition.Name;
                row.IsTypeParameter = isType;
                row.IsReadOnly = p.IsReadOnly;
                row.CanApply = !p.IsReadOnly && row.Rating != Invalid;
                row.AffectedInstanceCount = isType
                    ? new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Count(e => e.GetTypeId() == typeId)
                    : 1;
                // Các cửa xấu được chọn sẵn để Preview.
                row.IsSelected = row.CanApply && !row.IsGood;
            }
            return row;
        }

        /// <summary>A length parameter (stored in feet) of the instance or of its type.</summary>
        private static Parameter FindLength(Element element, string name, bool onType)
        {
            Element owner = onType ? element.Document.GetElement(element.GetTypeId()) : element;
            Parameter p = owner?.LookupParameter(name);
            return p != null && p.StorageType == StorageType.Double ? p : null;
        }

        private static ElementId ViewId(Document doc, LoBanAdvisorRequest request) =>
            request.ViewIdValue > 0 ? new ElementId(request.ViewIdValue) : doc.ActiveView?.Id ?? ElementId.InvalidElementId;

        private static bool IsOpening(Element e) =>
            e.Category?.Id.Value == (long)BuiltInCategory.OST_Doors || e.Category?.Id.Value == (long)BuiltInCategory.OST_Windows;

        /// <summary>Rating: Invalid for a size that is not positive, Boundary near a good/bad edge, else Good or Bad.</summary>
        internal static LoBanAdvisorRow RowFrom(AQLoBanAnalysis a, string measurement)
        {
            return new LoBanAdvisorRow
            {
                Measurement = measurement ?? "",
                CurrentMm = a.MeasurementMm,
                Palace = a.PalaceName ?? "",
                SmallPalace = a.SmallPalaceName ?? "",
                Rating = !a.Success ? Invalid : a.IsBoundary ? Boundary : a.IsGood ? Good : Bad,
                IsGood = a.Success && a.IsGood,
                IsBoundary = a.IsBoundary,
                LowerMm = a.NextGoodBelowMm,
                UpperMm = a.NextGoodAboveMm,
                NearestMm = a.NearestGoodMm,
                DeltaMm = a.DeltaToNearestGoodMm,
                Error = a.Error ?? ""
            };
        }

        /// <summary>
        /// Writes each row's target size (mm) to its opening parameter, grouped by
        /// AQLoBanApplyPlanner: a type parameter is written once per type, on a duplicated type when
        /// DuplicateType is set. With PreviewOnly nothing is written: only the counts are filled.
        /// </summary>
        public static LoBanAdvisorResult Apply(Document doc, LoBanAdvisorRequest request)
        {
            var result = new LoBanAdvisorResult();
            var items = new List<AQLoBanApplyItem>();
            foreach (var row in request.ApplyRows)
            {
                Element element = doc.GetElement(new ElementId(row.ElementIdValue));
                Parameter p = element == null ? null : FindLength(element, row.ParameterName, row.IsTypeParameter);
                if (p == null || p.IsReadOnly)
                {
                    result.FailedCount++;
                    result.Warnings.Add($"Phần tử {row.ElementIdValue}: không ghi được tham số '{row.ParameterName}'.");
                    continue;
                }
                items.Add(new AQLoBanApplyItem
                {
                    ElementIdValue = row.ElementIdValue,
                    TypeIdValue = element.GetTypeId().Value,
                    IsTypeParameter = row.IsTypeParameter,
                    CurrentMm = p.AsDouble() * AQLoBanCalculator.MmPerFoot,
                    TargetMm = row.TargetMm,
                    ParameterName = p.Definition.Name
                });
            }

            List<AQLoBanApplyGroup> groups = AQLoBanApplyPlanner.Group(items, request.DuplicateType);
            result.SkippedNoOp = items.Count(i => Math.Abs(i.TargetMm - i.CurrentMm) < AQLoBanApplyPlanner.NoOpMm);
            foreach (var group in groups.Where(g => g.HasConflict))
                result.Warnings.Add($"Type {doc.GetElement(new ElementId(group.TypeIdValue))?.Name}: các cửa cần kích thước khác nhau, chỉ ghi {string.Join(", ", group.Values.Select(v => v.ParameterName + " = " + Mm(v.TargetMm)))}.");

            if (request.PreviewOnly)
            {
                result.ChangedCount = groups.SelectMany(g => g.ElementIdValues).Distinct().Count();
                result.TypesDuplicated = groups.Count(g => g.DuplicateType);
                result.Success = groups.Count > 0;
                result.Message = groups.Count == 0
                    ? "Không có kích thước nào cần sửa."
                    : $"Preview: sẽ sửa {result.ChangedCount} phần tử" + (result.TypesDuplicated > 0 ? $", nhân {result.TypesDuplicated} type." : ".");
                return result;
            }

            using (var t = new Transaction(doc, "FenbeVel: Lỗ Ban Advisor"))
            {
                t.Start();
                foreach (var group in groups)
                {
                    try
                    {
                        if (!group.IsTypeParameter)
                        {
                            Element element = doc.GetElement(new ElementId(group.ElementIdValues[0]));
                            Write(element, group.Values);
                        }
                        else
                        {
                            var type = (ElementType)doc.GetElement(new ElementId(group.TypeIdValue));
                            if (group.DuplicateType)
                            {
                                var copy = type.Duplicate(UniqueTypeName(doc, type, group.Values));
                                Write(copy, group.Values);
                                foreach (long id in group.ElementIdValues)
                                    doc.GetElement(new ElementId(id)).ChangeTypeId(copy.Id);
                                result.TypesDuplicated++;
                            }
                            else
                            {
                                Write(type, group.Values);
                            }
                        }
                        result.ChangedCount += group.ElementIdValues.Count;
                    }
                    catch (Exception ex)
                    {
                        result.FailedCount += group.ElementIdValues.Count;
                        result.Warnings.Add(ex.Message);
                    }
                }
                t.Commit();
            }

            result.Success = result.FailedCount == 0;
            result.Message = $"Đã sửa {result.ChangedCount} phần tử"
                + (result.TypesDuplicated > 0 ? $", nhân {result.TypesDuplicated} type mới" : "")
                + (result.FailedCount > 0 ? $", {result.FailedCount} lỗi" : "") + ".";
            return result;
        }

        private static void Write(Element owner, List<AQLoBanApplyValue> values)
        {
            foreach (var value in values)
            {
                Parameter p = owner.LookupParameter(value.ParameterName);
                bool accepted = p != null && !p.IsReadOnly && p.Set(value.TargetMm / AQLoBanCalculator.MmPerFoot);
                double readBack = p == null ? 0 : p.AsDouble() * AQLoBanCalculator.MmPerFoot;
                if (!AQLoBanWriteVerifier.IsAccepted(accepted, value.TargetMm, readBack))
                    throw new InvalidOperationException($"'{owner.Name}': {value.ParameterName} không nhận {Mm(value.TargetMm)} mm.");
            }
        }

        private static string UniqueTypeName(Document doc, ElementType type, List<AQLoBanApplyValue> values)
        {
            string baseName = type.Name + " LB " + string.Join("x", values.Select(v => Mm(v.TargetMm)));
            var taken = new HashSet<string>(new FilteredElementCollector(doc).WhereElementIsElementType()
                .Where(e => e.GetType() == type.GetType() && e.Category?.Id == type.Category?.Id)
                .Select(e => e.Name), StringComparer.Ordinal);
            string name = baseName;
            for (int n = 2; taken.Contains(name); n++) name = baseName + " (" + n + ")";
            return name;
        }

        private static string Mm(double mm) => mm.ToString("0", CultureInfo.InvariantCulture);
    }
}
