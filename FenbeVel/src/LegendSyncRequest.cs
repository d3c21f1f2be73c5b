using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Value object capturing user selection for a mass legend sync transaction.
    /// </summary>
    public sealed class LegendSyncRequest
    {
        /// <summary>
        /// Corresponds to the dw flag of BuildSelectedCategories, which covers both doors and
        /// windows.
        /// </summary>
        public bool DW { get; set; }

        public bool StructureColumn { get; set; }

        public bool StructureFraming { get; set; }

        public bool StructureFoundation { get; set; }

        /// <summary>When true, only <seealso cref="BuiltInCategory.OST_LegendComponents"/> in the current selection are processed.</summary>
        public bool ScopeSelection { get; set; }

        public IReadOnlyList<ElementId> SelectedLegendIds { get; set; } = Array.Empty<ElementId>();

        public IReadOnlyList<Family> SelectedAnnotationFamilies { get; set; } = Array.Empty<Family>();
        
        /// <summary>Optional: report progress to the caller.</summary>
        public Action<int, int> ProgressCallback { get; set; }
    }
}
