/*
 * Plain data holders with no logic of their own: one describes a formula or value change for a
 * named parameter, one describes a shared parameter to add, and a result object gathers per-row
 * failures with requested, applied and added counts.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace FenbeVel
{
    public class FamilyFormulaChange
    {
        public string ParameterName { get; set; }
        public string NewFormula { get; set; }
        public string NewValueString { get; set; }
        public bool ApplyValue { get; set; }
    }

    public class FamilySharedAddItem
    {
        public string ParameterName { get; set; }
        public System.Guid Guid { get; set; }
        public string DataTypeLabelOrTypeId { get; set; }
        public string SpFileGroup { get; set; }
        public string FamilyGroupName { get; set; }
        public bool IsInstance { get; set; }
    }

    public class FamilyFormulaRowFailure
    {
        public string Name { get; set; }
        public string Reason { get; set; }
    }

    public class FamilyFormulaApplyResult
    {
        /// <summary>
        /// Get-only and created with the object, so Failed is never null and callers record
        /// failures by adding to it.
        /// </summary>
        public List<FamilyFormulaRowFailure> Failed { get; } = new List<FamilyFormulaRowFailure>();
        public int Requested { get; set; }
        public int Applied { get; set; }
        public int AddedToSpFile { get; set; }
    }
}
