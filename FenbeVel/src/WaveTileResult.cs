/*
 * Collects error messages, per-outcome counts and elapsed time for one run, and turns the counts
 * into a one-line status text.
 */
namespace FenbeVel;

public sealed class WaveTileResult
{
    public List<string> Errors { get; } = new();
    public int SuccessCount { get; set; }
    public int SkippedCount { get; set; }
    public int ErrorCount { get; set; }
    public int ClipFailedCount { get; set; }
    public int ExistingRemovedCount { get; set; }
    public TimeSpan Elapsed { get; set; }

    /// <summary>Tóm tắt UI.</summary>
    public string Summary
    {
        get
        {
            // Zero or negative counts are treated as none. For example, 10 successes, 2 skips, 0
            // errors and 1 clip failure yield "DONE: 10 OK, 2 skipped, 0 errors, 1 clip failed
            // (…).".
            if (ErrorCount <= 0 && SkippedCount <= 0 && ClipFailedCount <= 0)
            {
                return $"DONE: {SuccessCount} generated successfully.";
            }

            var clipFrag = ClipFailedCount > 0
                ? $", {ClipFailedCount} clip failed (giữ nguyên không cắt)"
                : "";
            return $"DONE: {SuccessCount} OK, {SkippedCount} skipped, {ErrorCount} errors{clipFrag}.";
        }
    }
}
