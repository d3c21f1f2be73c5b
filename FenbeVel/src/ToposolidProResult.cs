/*
 * Holds the outcome of one slab-point run: counts of targets and points handled, elapsed time,
 * free-form messages, and a one-line Summary that the view model shows.
 */
using System.Collections.Generic;

namespace FenbeVel;

public class ToposolidProResult
{
    public bool Success { get; set; }

    public int RequestedTargetCount { get; set; }

    public int ProcessedTargetCount { get; set; }

    public int SkippedTargetCount { get; set; }

    public int GeneratedPointCount { get; set; }

    public int CandidatePointCount { get; set; }

    public int AddedPointCount { get; set; }

    public int AdjustedPointCount { get; set; }

    public int SkippedPointCount { get; set; }

    public int ErrorCount { get; set; }

    public long CreatedElementIdValue { get; set; }

    public System.TimeSpan Elapsed { get; set; }

    public List<string> Messages { get; } = new List<string>();

    /// <summary>
    /// Reports processed over requested targets, so 3 of 5 gives "Targets:3/5". Generated,
    /// candidate and created-element values are left out of this line.
    /// </summary>
    public string Summary
    {
        get
        {
            return $"Targets:{ProcessedTargetCount}/{RequestedTargetCount} Added:{AddedPointCount} Adjusted:{AdjustedPointCount} Skipped:{SkippedPointCount} Errors:{ErrorCount}";
        }
    }
}
