/*
 * Result of syncing a wall's hosted openings: ready, updated, partial or already synced, or the
 * reason it was skipped or failed.
 */
namespace FenbeVel
{
    public enum WallHostSyncStatusKind
    {
        Ready,
        Updated,
        RuleNotMatched,
        NoHostedOpenings,
        WallParameterMissing,
        DoorParameterMissing,
        WindowParameterMissing,
        TypeTarget,
        ReadOnly,
        UnsupportedType,
        PartialSync,
        AlreadySynced,
        Error
    }
}
