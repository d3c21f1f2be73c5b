/*
 * Collects counts, total perimeter, elapsed time and messages from a roof fascia run, all filled
 * in by callers through public setters. Summary turns them into one user-facing sentence, chosen
 * by Success and ModeName.
 */
using System.Collections.Generic;

namespace FenbeVel
{
    public class RoofFasciaResult
    {
        public string ModeName { get; set; }
        public int RoofCount { get; set; }
        public int SuccessRoofCount { get; set; }
        public int FailedRoofCount { get; set; }
        public int PerimeterLoopCount { get; set; }
        public int SegmentCount { get; set; }
        public int CreatedFasciaCount { get; set; }

        public int CreatedGutterCount { get; set; }
        public int CreatedDirectShapeCount { get; set; }
        public int ErrorCount { get; set; }

        public double TotalPerimeterFeet { get; set; }

        public bool Success { get; set; }

        public System.TimeSpan Elapsed { get; set; }

        public List<string> Messages { get; } = new();

        public string Summary
        {
            get
            {
                // A failed run reports only the roof count, whatever the creation counts hold.
                if (!Success)
                    return $"Completed with errors for {RoofCount} roof(s). Please check the logs.";

                // ModeName is matched as text against the Basic enum member's name. Any other
                // value, null included, falls through to the sweep message.
                if (ModeName == RoofFasciaCreationMode.Basic.ToString())
                    return $"Created {CreatedFasciaCount} fascia element(s) and {CreatedGutterCount} gutter element(s) on {SuccessRoofCount} roof(s).";

                return $"Created {CreatedDirectShapeCount} generated sweep(s) on {SuccessRoofCount} roof(s).";
            }
        }
    }
}
