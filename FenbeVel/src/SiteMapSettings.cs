using System.Globalization;

namespace FenbeVel;

/// Thiết lập ảnh nền được lưu lại giữa các lần chạy.
public class SiteMapSettings
{
    public const string Key = "SiteMap";

    /// <summary>
    /// MarginM is in metres.
    /// </summary>
    public double MarginM { get; set; } = 200;
    /// <summary>
    /// This must match a SiteMapTileSource.Name exactly, since the source is chosen by its display
    /// name.
    /// </summary>
    public string SourceName { get; set; } = "ESRI World Imagery";
    public int Zoom { get; set; } = 17;
}

/// Một mức zoom để người dùng chọn, kèm chi phí tải.
public sealed class SiteMapZoomOption
{
    public int Zoom { get; set; }
    public SiteMapPlan Plan { get; set; }
    public int CachedTiles { get; set; }

    /// <summary>
    /// A zoom level that is too large stays in the list with its cost shown, but it cannot be
    /// selected.
    /// </summary>
    public bool TooLarge { get => Plan.ExceedsCeiling; }

    public string Label { get => string.Format(CultureInfo.InvariantCulture, "z{0}", Zoom); }

    public string Detail
    {
        get
        {
            string cost = Plan.DescribeCost();
            if (TooLarge) return cost + "  —  VƯỢT TRẦN, không chọn được";
            if (CachedTiles > 0)
                return cost + string.Format(CultureInfo.InvariantCulture, "  —  đã có sẵn {0:N0} tile trong cache", CachedTiles);
            return cost;
        }
    }
}
