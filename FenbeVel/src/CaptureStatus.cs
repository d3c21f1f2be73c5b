/*
 * Outcome of a capture: failed, captured, captured with warnings, or cancelled.
 */
namespace FenbeVel
{
    public enum CaptureStatus
    {
        Failed,
        Captured,
        CapturedWithWarnings,
        Cancelled
    }
}
