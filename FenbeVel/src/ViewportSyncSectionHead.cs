using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Sync Section Head is unsupported.
/// <para>
/// 2D section head markers (OST_Viewers) are not DatumPlane; a 2D head is not
/// emulated by copying the 3D CropBox.
/// </para>
/// </summary>
public static class ViewportSyncSectionHead
{
    /// <summary>
    /// Callers read this to show the option as not available.
    /// </summary>
    public const string Status = "Unsupported";

    public const string UnsupportedReason =
        "Sync Section Head không hỗ trợ: đầu cắt 2D (OST_Viewers) không phải DatumPlane "
        + "— không copy CropBox 3D.";

    /// <summary>
    /// No-op; always returns false.
    /// </summary>
    public static bool TryApply(View? sourceView, View? targetView)
    {
        // Always false: nothing is changed for any views, including null ones.
        return false;
    }
}
