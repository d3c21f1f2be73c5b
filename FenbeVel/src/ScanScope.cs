/*
 * How far a scan reaches: selection, current view or whole document.
 */
namespace FenbeVel
{
    public enum ScanScope
    {
        Selection,
        CurrentView,
        AllDocument
    }
}
