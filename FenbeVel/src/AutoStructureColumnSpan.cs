/*
 * Names the two span targets: the next project level or the next checked level.
 */
namespace FenbeVel
{
    public enum AutoStructureColumnSpan
    {
        NextProjectLevel,
        NextCheckedLevel
    }
}
