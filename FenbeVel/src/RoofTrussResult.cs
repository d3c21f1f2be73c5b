/*
 * Collects the outcome of one roof-truss run: error messages, success, error and removed counts,
 * elapsed time, and a one-line UI summary.
 */
namespace FenbeVel;

public sealed class RoofTrussResult
{
    public List<string> Errors { get; } = new();
    public int SuccessCount { get; set; }
    public int ErrorCount { get; set; }
    public int ExistingRemovedCount { get; set; }
    public TimeSpan Elapsed { get; set; }

    /// <summary>Tóm tắt UI.</summary>
    public string Summary => ErrorCount <= 0
        ? $"DONE: {SuccessCount} generated successfully."
        : $"DONE: {SuccessCount} OK, {ErrorCount} errors.";
}
