/*
 * Scope for wall cuts, and each wall's cut status from ready to unsupported.
 */
namespace FenbeVel
{
    public enum WallCutScope
    {
        ActiveView,
        Selection,
        EntireModel
    }

    public enum WallCutStatus
    {
        ReadySketch,
        ReadyRecreate,
        NeedManualEdit,
        AlreadyCut,
        NotSupported
    }
}
