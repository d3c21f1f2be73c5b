using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>One line of a colour legend: a swatch colour and its label.</summary>
    public class AQLegendEntry
    {
        public string Label { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }

    /// <summary>
    /// Draws the colour legend of the filter tools in a drafting view: a title, then one solid
    /// swatch and one label per entry. Runs inside the caller's transaction.
    /// </summary>
    public static class AQColorLegendBuilder
    {
        public const string RegionTypePrefix = "AQ_Legend_";

        // Layout in feet: swatch size, row pitch and label gap.
        private const double Swatch = 0.5;
        private const double RowPitch = 0.8;
        private const double LabelGap = 0.3;

        /// <summary>
        /// Finds the drafting view named legendViewName (or creates it), wipes what an earlier run
        /// drew there and draws the entries again. Returns a status message.
        /// </summary>
        public static string CreateOrSync(Document doc, string legendViewName, string title, IList<AQLegendEntry> entries)
        {
            if (string.IsNullOrWhiteSpace(legendViewName))
                throw new ArgumentException("Tên Legend trống.", nameof(legendViewName));

            var view = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting))
                .Cast<ViewDrafting>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, legendViewName, StringComparison.OrdinalIgnoreCase));

            bool created = view == null;
            if (created)
            {
                var typeId = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)?.Id;
                if (typeId == null)
                    throw new InvalidOperationException("Project không có loại view Drafting để tạo Legend.");
                view = ViewDrafting.Create(doc, typeId);
                view.Name = legendViewName;
            }
            else
            {
                // Sync: what an earlier run drew in this view (regions and notes) is removed.
                var old = new FilteredElementCollector(doc, view.Id)
                    .Where(e => e is FilledRegion || e is TextNote)
                    .Select(e => e.Id)
                    .ToList();
                if (old.Count > 0) doc.Delete(old);
            }

            var textTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            var baseRegionType = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault();
            if (textTypeId == ElementId.InvalidElementId || baseRegionType == null)
                throw new InvalidOperationException("Project thiếu Text Type hoặc Filled Region Type để vẽ Legend.");

            var solidFillId = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(fp => fp.GetFillPattern()?.IsSolidFill == true)?.Id ?? ElementId.InvalidElementId;

            TextNote.Create(doc, view.Id, new XYZ(0, RowPitch, 0), title ?? string.Empty, textTypeId);

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                double y = -i * RowPitch;
                var regionType = GetOrCreateRegionType(doc, baseRegionType, entry, solidFillId);

                var p0 = new XYZ(0, y, 0);
                var p1 = new XYZ(Swatch, y, 0);
                var p2 = new XYZ(Swatch, y - Swatch, 0);
                var p3 = new XYZ(0, y - Swatch, 0);
                var loop = CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(p0, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p0)
                });
                FilledRegion.Create(doc, regionType.Id, view.Id, new List<CurveLoop> { loop });
                TextNote.Create(doc, view.Id, new XYZ(Swatch + LabelGap, y, 0), entry.Label ?? string.Empty, textTypeId);
            }

            return created
                ? $"Đã tạo Legend '{legendViewName}' với {entries.Count} mục."
                : $"Đã cập nhật Legend '{legendViewName}' với {entries.Count} mục.";
        }

        /// <summary>One filled-region type per colour, named "AQ_Legend_RRGGBB", reused across runs.</summary>
        private static FilledRegionType GetOrCreateRegionType(Document doc, FilledRegionType baseType, AQLegendEntry entry, ElementId solidFillId)
        {
            string name = $"{RegionTypePrefix}{entry.R:X2}{entry.G:X2}{entry.B:X2}";
            var type = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault(t => t.Name == name)
                ?? (FilledRegionType)baseType.Duplicate(name);

            if (solidFillId != ElementId.InvalidElementId) type.ForegroundPatternId = solidFillId;
            type.ForegroundPatternColor = new Color(entry.R, entry.G, entry.B);
            return type;
        }
    }
}
