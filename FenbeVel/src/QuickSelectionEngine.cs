using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    // Engine tính toán của Quick Selection tách khỏi Model: đưa vào Document
    // và một lựa chọn, biết ngay các sàn và các lỗ trên sàn.
    public static class QuickSelectionEngine
    {
        public static List<ElementId> FilterFloors(Document doc, ICollection<ElementId> selection)
        {
            var result = new List<ElementId>();
            // A null document or selection gives an empty list rather than an exception.
            if (doc == null || selection == null) return result;

            foreach (ElementId id in selection)
            {
                // Only Floor elements are kept; every other selected element is dropped without a
                // message.
                if (doc.GetElement(id) is Floor)
                {
                    result.Add(id);
                }
            }
            return result;
        }

        // Lỗ trên sàn là đối tượng Opening: lấy các Opening có Host thuộc
        // danh sách sàn đang chọn.
        public static List<ElementId> FindFloorVoids(Document doc, ICollection<ElementId> floorIds)
        {
            var result = new List<ElementId>();
            if (doc == null || floorIds == null || floorIds.Count == 0) return result;

            // The hash set keeps each host lookup constant-time while every Opening in the
            // document is scanned.
            var floorSet = new HashSet<ElementId>(floorIds);

            // Collects every Opening in the document, whatever its host; the host check below
            // narrows it to the chosen floors.
            var collector = new FilteredElementCollector(doc).OfClass(typeof(Opening));
            foreach (Opening hole in collector)
            {
                Element host = hole.Host;
                if (host != null && floorSet.Contains(host.Id))
                {
                    result.Add(hole.Id);
                }
            }

            return result;
        }
    }
}
