/*
 * Holds a join run's counts, elapsed time and error messages and condenses them into one summary
 * line.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    public class JoinResult
    {
        public int JoinedCount { get; set; }
        public int UnjoinedCount { get; set; }
        public int SwitchedCount { get; set; }
        public int SkippedCount { get; set; }
        public int ErrorCount { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Only positive joined, unjoined or switched counts select the counts form; Skip 3, Err 2
        /// and the rest 0 still yield the fixed message.
        /// </summary>
        public string Summary => (JoinedCount > 0 || UnjoinedCount > 0 || SwitchedCount > 0) ?
            $"J:{JoinedCount} | UN:{UnjoinedCount} | SW:{SwitchedCount} | Skip:{SkippedCount} | Err:{ErrorCount}" :
            "Không có thao tác nào được thực hiện.";
    }
}
