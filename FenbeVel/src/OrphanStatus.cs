/*
 * Reasons an item counts as orphaned: type deleted, no instance, or empty type mark.
 */
namespace FenbeVel
{
    public enum OrphanStatus
    {
        TypeDeleted,
        NoInstance,
        TypeMarkEmpty
    }
}
