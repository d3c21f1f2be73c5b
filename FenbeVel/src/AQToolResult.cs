using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    /// <summary>
    /// Standardized result object returned by any tool's Execute() method.
    /// Contains processing counts, timing, errors, and a pre-built summary string.
    /// </summary>
    public class AQToolResult
    {
        public int ProcessedCount { get; set; }
        public int SuccessCount { get; set; }
        public int SkippedCount { get; set; }
        public int ErrorCount { get; set; }
        public TimeSpan Elapsed { get; set; }

        /// <summary>
        /// ErrorCount counts every error, but only the first 50 messages are kept, so the two can
        /// differ.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        /// <summary>Up to 50 error messages are stored.</summary>
        public IReadOnlyList<string> Errors => _errors;

        /// <summary>Records an error message (increments ErrorCount, caps stored list at 50).</summary>
        public void AddError(string message)
        {
            ErrorCount++;
            if (_errors.Count < 50)
                _errors.Add(message);
        }

        /// <summary>Records an error from a caught exception.</summary>
        public void AddError(Exception ex)
        {
            // A null exception is still counted, with a placeholder message.
            AddError(ex?.Message ?? "Unknown error");
        }

        /// <summary>Formatted summary string ready for display in a task dialog or log.</summary>
        public string Summary
        {
            get
            {
                // This is checked before timing, so a zero-work run shows the notice instead of
                // zero counts.
                if (ProcessedCount == 0)
                    return "Không có thao tác nào được thực hiện.";

                // Under one minute is shown in seconds, otherwise in minutes; 90 s shows as
                // "1.5m".
                string timeStr = Elapsed.TotalSeconds < 60
                    ? $"{Elapsed.TotalSeconds:F1}s"
                    : $"{Elapsed.TotalMinutes:F1}m";

                return $"✓ {SuccessCount} | ⊘ {SkippedCount} | ✗ {ErrorCount} | {timeStr}";
            }
        }

        public bool HasErrors => ErrorCount > 0;

        /// <summary>
        /// This is false when nothing was processed, even if there were no errors.
        /// </summary>
        public bool IsAllSuccess => ErrorCount == 0 && ProcessedCount > 0 && SuccessCount == ProcessedCount;
    }

    /// <summary>
    /// Extended result that additionally carries typed payload data.
    /// </summary>
    /// <typeparam name="T">Type of the payload returned by the tool.</typeparam>
    public class AQToolResult<T> : AQToolResult
    {
        public T? Data { get; set; }
    }
}
