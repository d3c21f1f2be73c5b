/*
 * Plans and downloads a rectangle of web-map tiles that covers a latitude/longitude box, then
 * stitches them into one PNG. SiteMapTileSource supplies the URL template and the per-source cache
 * folder name. SiteMapPlan.Build turns the two corners into a whole-tile range at one zoom using
 * AQGeoVN2000, and reports the pixel size, memory and time cost. SiteMapDownloader.RunAsync takes
 * a built plan and loads each tile from the disk cache or over HTTP, with at most six requests
 * running at once. It writes newly fetched tiles to the cache, then Stitch draws them onto one
 * canvas in grid order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeVel;

/// Một nguồn ảnh nền: dạng URL với chỉ dẫn {z}/{x}/{y}.
public sealed class SiteMapTileSource
{
    /// Tên hiển thị trên Revit.
    public string Name { get; }
    /// <summary>
    /// Placeholders are replaced by plain text substitution, so their positions in the template
    /// decide the URL layout. The ESRI template puts {y} before {x}.
    /// </summary>
    public string UrlTemplate { get; }
    public int MaxZoom { get; }
    /// Chú thích bản quyền.
    public string Attribution { get; }

    public SiteMapTileSource(string name, string urlTemplate, int maxZoom, string attribution)
    {
        Name = name;
        UrlTemplate = urlTemplate;
        MaxZoom = maxZoom;
        Attribution = attribution;
    }

    /// <summary>
    /// Invariant culture keeps the numbers as plain digits whatever the user's locale is. For
    /// example, OpenStreetMap at zoom 17, x 104000, y 59000 gives .../17/104000/59000.png.
    /// </summary>
    public string BuildUrl(int zoom, int tileX, int tileY)
    {
        return UrlTemplate
            .Replace("{z}", zoom.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{x}", tileX.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{y}", tileY.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// Thư mục cache cho nguồn này (bền qua Revit, kẻo tải lại mỗi lần update vị trí).
    public string CacheKey { get => new string(Name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant(); }

    public static readonly SiteMapTileSource EsriWorldImagery = new(
        "ESRI World Imagery",
        "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}",
        maxZoom: 19,
        attribution: "Esri, Maxar, Earthstar Geographics");

    public static readonly SiteMapTileSource OpenStreetMap = new(
        "OpenStreetMap",
        "https://tile.openstreetmap.org/{z}/{x}/{y}.png",
        maxZoom: 19,
        attribution: "© OpenStreetMap contributors");

    public static IReadOnlyList<SiteMapTileSource> Builtin { get; } = new[] { EsriWorldImagery, OpenStreetMap };
}

/// Tính kế hoạch cho một ô nền: bao trong hộp rồi phóng ra luôn đủ số tile nguyên, để biết
/// trước bao nhiêu kB bao nhiêu giây trước khi tải, và chặn trước con số to đến mức tràn RAM.
public sealed class SiteMapPlan
{
    /// <summary>
    /// Stitch draws every tile into a square of this size, so the plan's pixel sizes are tile
    /// counts times 256.
    /// </summary>
    public const int TilePixels = 256;

    /// Trần số điểm ảnh của ảnh ghép.
    public const long PixelCeiling = 200_000_000;

    public int Zoom { get; private set; }
    public int TileX0 { get; private set; }
    public int TileY0 { get; private set; }
    public int TileCountX { get; private set; }
    public int TileCountY { get; private set; }
    public int PixelWidth { get => TileCountX * TilePixels; }
    public int PixelHeight { get => TileCountY * TilePixels; }
    public long PixelCount { get => (long)PixelWidth * PixelHeight; }
    public int TileCount { get => TileCountX * TileCountY; }
    public double MetresPerPixel { get; private set; }
    /// <summary>
    /// Four bytes per pixel matches the Format32bppArgb canvas that Stitch allocates.
    /// </summary>
    public long BitmapBytes { get => PixelCount * 4; }
    public AQGeoVN2000.LatLon NorthWest { get; private set; }
    public AQGeoVN2000.LatLon SouthEast { get; private set; }

    /// Ước lượng thời gian tải nếu tải được ~12 tile mỗi giây.
    public TimeSpan EstimatedDownload { get => TimeSpan.FromSeconds(TileCount / 12.0); }
    /// <summary>
    /// RunAsync checks this flag and throws before it starts any download.
    /// </summary>
    public bool ExceedsCeiling { get => PixelCount > PixelCeiling; }

    /// Dựng kế hoạch phủ hộp ranh giới ở một mức zoom.
    public static SiteMapPlan Build(AQGeoVN2000.LatLon northWest, AQGeoVN2000.LatLon southEast, int zoom)
    {
        // The results are floored and ceiled below, so they are handled as fractional tile
        // positions.
        AQGeoVN2000.LatLonToTile(northWest, zoom, out double tlX, out double tlY);
        AQGeoVN2000.LatLonToTile(southEast, zoom, out double brX, out double brY);

        // phóng tràn ra mỗi cạnh một tile nguyên và thu vào khung ngay bên dưới
        int x0 = (int)Math.Floor(Math.Min(tlX, brX));
        // Min and Max make the range independent of which corner is passed first. For example, tlX
        // 10.3 and brX 12.7 give x0 10 and x1 13, which is three tiles wide.
        int y0 = (int)Math.Floor(Math.Min(tlY, brY));
        int x1 = (int)Math.Ceiling(Math.Max(tlX, brX));
        int y1 = (int)Math.Ceiling(Math.Max(tlY, brY));

        // A zoom level has 2^zoom tiles per axis, for example 131072 at zoom 17.
        int maxCoord = 1 << zoom;
        x0 = Clamp(x0, 0, maxCoord - 1);
        y0 = Clamp(y0, 0, maxCoord - 1);
        // x1 is exclusive, so its upper bound is maxCoord. Its lower bound of x0 + 1 guarantees at
        // least one tile when both corners round to the same edge.
        x1 = Clamp(x1, x0 + 1, maxCoord);
        y1 = Clamp(y1, y0 + 1, maxCoord);

        // The scale is taken at the mean latitude of the box, so it is only an average across tall
        // areas.
        double cy = (northWest.LatDeg + southEast.LatDeg) / 2.0;
        // NorthWest and SouthEast are recomputed from the whole-tile edges. They describe the
        // stitched image, which can be larger than the requested box.
        return new SiteMapPlan
        {
            Zoom = zoom,
            TileX0 = x0,
            TileY0 = y0,
            TileCountX = x1 - x0,
            TileCountY = y1 - y0,
            MetresPerPixel = AQGeoVN2000.TileResolution(zoom, cy),
            NorthWest = AQGeoVN2000.TileToLatLon(x0, y0, zoom),
            SouthEast = AQGeoVN2000.TileToLatLon(x1, y1, zoom),
        };
    }

    static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

    public string DescribeCost()
    {
        double mPerPx = MetresPerPixel;
        // Megapixels use a base of 10^6, while the MB figure uses 1024². The minutes shown are at
        // least 1, so 300 tiles (25 s, 0.42 min) still print as about 1 minute.
        double mp = PixelCount / 1e6;
        double mb = BitmapBytes / (1024.0 * 1024.0);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0:F2} m/px · {1:N0}×{2:N0} px · {3:N0} MP · {4:N0} MB RAM · {5:N0} tile · ~{6:N0} phút",
            mPerPx, PixelWidth, PixelHeight, mp, mb, TileCount, Math.Max(1, EstimatedDownload.TotalMinutes));
    }
}

/// <summary>
/// Download tasks update the counters concurrently through Interlocked, and each tile task adds at
/// most one to one of them.
/// </summary>
public sealed class SiteMapDownloadResult
{
    public string PngPath;
    public int TilesFetched;
    public int TilesFromCache;
    public int TilesMissing;
}

/// Tải tile và ghép thành một ảnh PNG, có cache trên đĩa theo từng tile.

public static class SiteMapDownloader
{
    const int MaxParallel = 6;

    /// <summary>
    /// One static client serves every request in the session.
    /// </summary>
    static readonly System.Net.Http.HttpClient Http = CreateClient();

    /// HttpClient dùng chung cho cả phiên.
    static System.Net.Http.HttpClient CreateClient()
    {
        return new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders = { { "User-Agent", "FenbeVel-SiteMap/1.0 (Revit add-in)" } },
        };
    }

    public static string CacheRoot
    {
        get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenbeVel", "MapTiles");
    }

    /// <summary>
    /// Counts only whether each cache file exists, without reading it. The result feeds the
    /// cached-tile hint before a download.
    /// </summary>
    public static int CountCached(SiteMapTileSource source, SiteMapPlan plan)
    {
        int hit = 0;
        for (var y = 0; y < plan.TileCountY; y++)
            for (var x = 0; x < plan.TileCountX; x++)
            {
                string p = CachePath(source, plan.Zoom, plan.TileX0 + x, plan.TileY0 + y);
                if (File.Exists(p)) hit++;
            }

        return hit;
    }

    /// <summary>
    /// Files are laid out as root/source/z/x/y.img and hold the response bytes exactly as received.
    /// </summary>
    static string CachePath(SiteMapTileSource source, int z, int x, int y)
    {
        return Path.Combine(CacheRoot, source.CacheKey, z.ToString(System.Globalization.CultureInfo.InvariantCulture),
            x.ToString(System.Globalization.CultureInfo.InvariantCulture),
            y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".img");
    }

    public static async Task<SiteMapDownloadResult> RunAsync(SiteMapTileSource source, SiteMapPlan plan,
        string outputPngPath, IProgress<string> progress, CancellationToken cancel)
    {
        if (plan.ExceedsCeiling)
            throw new InvalidOperationException($"Ảnh {plan.PixelCount / 1_000_000:N0} MP vượt trần {SiteMapPlan.PixelCeiling / 1_000_000:N0} MP. Chọn mức zoom thấp hơn.");

        var result = new SiteMapDownloadResult();
        int done = 0;
        int total = plan.TileCount;
        // Every tile task is created up front, but the semaphore lets only MaxParallel of them do
        // I/O at once.
        var gate = new SemaphoreSlim(MaxParallel);
        // Each task writes only its own [x, y] slot, so the array needs no lock. A null slot means
        // no tile data.
        var payloads = new byte[plan.TileCountX, plan.TileCountY][];

        var tasks = new List<Task>();
        for (int ty = 0; ty < plan.TileCountY; ty++)
            for (int tx = 0; tx < plan.TileCountX; tx++)
            {
                // The for-loop variables are shared by all the closures, so each task gets its own
                // copy.
                int localX = tx, localY = ty;
                tasks.Add(Task.Run(async () =>
                {
                    // If cancellation fires during the wait, the exception is thrown before the
                    // try block. The finally then does not release a slot that was never taken.
                    await gate.WaitAsync(cancel).ConfigureAwait(false);
                    try
                    {
                        int x = plan.TileX0 + localX;
                        int y = plan.TileY0 + localY;
                        string cached = CachePath(source, plan.Zoom, x, y);
                        if (File.Exists(cached))
                        {
                            payloads[localX, localY] = File.ReadAllBytes(cached);
                            Interlocked.Increment(ref result.TilesFromCache);
                            return;
                        }

                        // A null result means the server answered 404 or every retry failed.
                        byte[] data = await FetchAsync(source, plan.Zoom, x, y, cancel).ConfigureAwait(false);
                        if (data != null)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(cached));
                            // The tile is written to the cache before it goes into the payload
                            // slot. A later run then reads it from disk.
                            File.WriteAllBytes(cached, data);
                            payloads[localX, localY] = data;
                            Interlocked.Increment(ref result.TilesFetched);
                        }
                        else Interlocked.Increment(ref result.TilesMissing);
                    }
                    finally
                    {
                        gate.Release();
                        // The done count rises even for missing tiles. Progress is reported every
                        // 20 tiles and on the last one.
                        int n = Interlocked.Increment(ref done);
                        if (n % 20 == 0 || n == total) progress?.Report($"Đang tải ảnh: {n:N0}/{total:N0} tile...");
                    }
                }, cancel));
            }

        // WhenAll rethrows if any task failed, for example through cancellation or a file error.
        await Task.WhenAll(tasks).ConfigureAwait(false);
        // Stops before the costly stitch if cancellation was requested after the tasks finished.
        cancel.ThrowIfCancellationRequested();

        progress?.Report("Đang ghép ảnh...");
        Stitch(plan, payloads, outputPngPath);
        result.PngPath = outputPngPath;
        return result;
    }

    /// <summary>
    /// Makes up to three attempts, waiting 300, 600 and 900 ms after each failed one. A non-404
    /// error status, a request exception or a client timeout leads to a retry. Only the caller's
    /// own cancellation propagates.
    /// </summary>
    static async Task<byte[]> FetchAsync(SiteMapTileSource source, int z, int x, int y, CancellationToken cancel)
    {
        string url = source.BuildUrl(z, x, y);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                using var response = await Http.GetAsync(url, cancel).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;  // tile không có, khỏi thử lại
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { /* hết thời gian chờ, thử lại bên dưới */ }
            catch (HttpRequestException) { /* thử lại bên dưới */ }
            await Task.Delay(300 * (attempt + 1), cancel).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// The canvas starts fully transparent. Tiles that are missing or fail to decode stay
    /// transparent, and tile (x, y) is drawn at pixel (x*256, y*256).
    /// </summary>
    static void Stitch(SiteMapPlan plan, byte[,][] payloads, string outputPngPath)
    {
        using var canvas = new Bitmap(plan.PixelWidth, plan.PixelHeight, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(canvas);
        g.Clear(Color.FromArgb(0, 0, 0, 0));

        for (var y = 0; y < plan.TileCountY; y++)
            for (var x = 0; x < plan.TileCountX; x++)
            {
                byte[] data = payloads[x, y];
                if (data == null) continue;  // giữ nguyên alpha 0.
                try
                {
                    using var stream = new MemoryStream(data);
                    using var tile = Image.FromStream(stream);
                    g.DrawImage(tile, x * SiteMapPlan.TilePixels, y * SiteMapPlan.TilePixels,
                        SiteMapPlan.TilePixels, SiteMapPlan.TilePixels);
                }
                catch (ArgumentException) { /* PNG hỏng, để trống */ }
            }

        // The output folder may not exist yet, and Save needs it to.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPngPath));
        canvas.Save(outputPngPath, ImageFormat.Png);
    }
}
