using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>Collectors dùng chung, gọi được dạng tĩnh hoặc dạng mở rộng của Document.</summary>
    public static class AQCollectorUtils
    {
        /// <summary>
        /// Real views: templates are left out, and so are the browser and internal views, which
        /// cannot be deleted or given filters.
        /// </summary>
        public static IEnumerable<View> AllViews(this Document doc)
        {
            if (doc == null) return Enumerable.Empty<View>();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate
                    && v.ViewType != ViewType.ProjectBrowser
                    && v.ViewType != ViewType.SystemBrowser
                    && v.ViewType != ViewType.Internal
                    && v.ViewType != ViewType.Undefined);
        }

        /// <summary>Every element of class T in the document.</summary>
        public static IEnumerable<T> Collect<T>(this Document doc) where T : Element
        {
            if (doc == null) return Enumerable.Empty<T>();
            return new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>();
        }
    }
}
