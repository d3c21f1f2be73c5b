namespace FenbeVel
{
    /// <summary>
    /// Nguồn của kinh tuyến trục trong <see cref="AQGeoContext"/>. Missing is the default (0).
    /// </summary>
    public enum AQGeoSource
    {
        Missing,
        /// <summary>Giải ra từ Location and Site cộng toạ độ chia sẻ.</summary>
        SiteLocation,
        /// <summary>Giải từ Location cộng toạ độ của Project Base Point; chưa có đường nào đặt giá trị này.</summary>
        SiteLocationProjectBase
    }
}
