/*
 * Join actions (join, unjoin, switch order) and the scope they apply to.
 */
namespace FenbeVel
{
    public enum JoinMode
    {
        Join,
        UnJoin,
        SwitchJoinOrder
    }

    public enum JoinScope
    {
        Selection,
        CurrentView,
        AllDocument
    }
}
