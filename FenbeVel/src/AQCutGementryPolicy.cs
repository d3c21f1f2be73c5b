namespace FenbeVel;

/// <summary>
/// Pure decision logic for cutting a host with a void, kept free of the
/// Revit API.
/// </summary>
public static class AQCutGementryPolicy
{
    /// <summary>
    /// True when the volume dropped by more than <paramref name="tolerance"/>.
    /// False for any non-finite or negative reading.
    /// </summary>
    public static bool HasVolumeReduction(double before, double after, double tolerance)
    {
        // Each reading must be finite and non-negative; a NaN or a negative volume makes the
        // result false whatever the difference.
        return double.IsFinite(before) && double.IsFinite(after) && double.IsFinite(tolerance)
            && before >= 0.0 && after >= 0.0 && tolerance >= 0.0
            && before - after > tolerance;
    }

    /// <summary>
    /// Ordinal-ignore-case identity check: true only when the expected
    /// value is present AND equal to the actual one.
    /// </summary>
    public static bool MatchesDocument(string? expected, string? actual)
    {
        // Null, empty or whitespace expected values never match, not even when the actual value is
        // the same.
        return !string.IsNullOrWhiteSpace(expected)
            && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a transaction outcome onto Applied/TransactionRolledBack/Failed from
    /// whether it committed and whether the cut exists afterwards.
    /// </summary>
    public static CutGementryStatus FinalizeCreation(bool committed, bool cutExistsAfterCommit)
    {
        // A rollback is reported before the existence of the cut is checked, because without a
        // commit that check says nothing.
        if (!committed)
        {
            return CutGementryStatus.TransactionRolledBack;
        }

        if (!cutExistsAfterCommit)
        {
            return CutGementryStatus.Failed;
        }

        return CutGementryStatus.Applied;
    }

    public static CutGementryStatus Classify(bool isHosted, bool hostCanBeCut, bool isVoidCutter, bool cutExists)
    {
        // The checks run in a fixed order and the first failing one decides the status, so
        // Cut and Ready can only be reached once all three preconditions hold.
        if (!isHosted)
        {
            return CutGementryStatus.NotHosted;
        }

        if (!hostCanBeCut)
        {
            return CutGementryStatus.HostNotCuttable;
        }

        if (!isVoidCutter)
        {
            return CutGementryStatus.NotVoidCutter;
        }

        return cutExists ? CutGementryStatus.Cut : CutGementryStatus.Ready;
    }
}
