namespace FenbeVel;

/// <summary>
/// State of one hosted element in CutGementry: before a run (Ready, Cut, NotHosted,
/// HostNotCuttable, NotVoidCutter, Unsupported, Error), after a preview (Previewed) and after a
/// run (Applied, Failed, SkippedGeometry, TransactionRolledBack).
/// </summary>
public enum CutGementryStatus
{
    Ready,
    Previewed,
    /// <summary>The cut already existed before the run.</summary>
    Cut,
    /// <summary>The cut was created, committed and read back.</summary>
    Applied,
    Error,
    NotHosted,
    HostNotCuttable,
    NotVoidCutter,
    Unsupported,
    SkippedGeometry,
    TransactionRolledBack,
    /// <summary>Committed, but the cut is not there afterwards.</summary>
    Failed
}
