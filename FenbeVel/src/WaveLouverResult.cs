namespace FenbeVel;

/// <summary>Kết quả một lần chạy Wave Louver (cùng dạng WaveTileResult).</summary>
public sealed class WaveLouverResult
{
    public List<string> Errors { get; } = new();
    public int SuccessCount { get; set; }
    public int SkippedCount { get; set; }
    public int ErrorCount { get; set; }
    public int ExistingRemovedCount { get; set; }
    /// <summary>Strips processed on the face, created or not.</summary>
    public int ProcessedCount { get; set; }
    public TimeSpan Elapsed { get; set; }

    /// <summary>Tóm tắt UI.</summary>
    public string Summary => ErrorCount <= 0 && SkippedCount <= 0
        ? $"DONE: {SuccessCount} generated successfully."
        : $"DONE: {SuccessCount} OK, {SkippedCount} skipped, {ErrorCount} errors.";
}
