// Stand-in for the map tile servers (ESRI World Imagery, OpenStreetMap), not a real map: it listens
// on this machine and answers GET /{z}/{x}/{y}.png with a 256×256 PNG it draws itself, one flat
// colour per tile with a dark border; a tile outside the 2^z grid gets 404.
// Point Site Map at it with a SiteMapTileSource whose URL is http://127.0.0.1:<port>/{z}/{x}/{y}.png.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeVel.TileServer
{
    public sealed class GeneratedTileServer : IDisposable
    {
        public const int TilePixels = 256;

        private readonly HttpListener _listener = new HttpListener();
        private int _requestCount;

        /// <param name="port">Port on 127.0.0.1.</param>
        public GeneratedTileServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        /// <summary>The URL template a tile source takes.</summary>
        public string UrlTemplate => BaseUrl + "/{z}/{x}/{y}.png";

        /// <summary>Requests answered so far, tiles and refusals alike.</summary>
        public int RequestCount => Volatile.Read(ref _requestCount);

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref _requestCount);
                try { Answer(context); }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            // Here z is accepted up to 30 and every tile of the 2^z grid is drawn. A real imagery
            // server can have no tile at deep zooms, but this one never lacks one. The shift is
            // done in long, so 1L << 30 does not overflow. Any extension on the last part is
            // stripped, so a request ending in .jpg still gets a PNG.
            bool ok = parts.Length == 3
                && int.TryParse(parts[0], out int z) && z >= 0 && z <= 30
                && int.TryParse(parts[1], out int x)
                && int.TryParse(Path.GetFileNameWithoutExtension(parts[2]), out int y)
                && x >= 0 && y >= 0 && x < (1L << z) && y < (1L << z);
            if (!ok)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
                return;
            }
            byte[] png = Tile(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(Path.GetFileNameWithoutExtension(parts[2])));
            context.Response.StatusCode = (int)HttpStatusCode.OK;
            context.Response.ContentType = "image/png";
            context.Response.ContentLength64 = png.Length;
            context.Response.OutputStream.Write(png, 0, png.Length);
            context.Response.Close();
        }

        /// <summary>The tile's PNG: a colour taken from z/x/y, framed by a one-pixel dark border.</summary>
        public static byte[] Tile(int z, int x, int y)
        {
            byte r = (byte)(40 + (x * 53) % 200), g = (byte)(40 + (y * 97) % 200), b = (byte)(40 + (z * 31) % 200);
            var raw = new byte[TilePixels * (1 + TilePixels * 3)];
            int i = 0;
            for (int row = 0; row < TilePixels; row++)
            {
                raw[i++] = 0; // filter: none
                for (int col = 0; col < TilePixels; col++)
                {
                    bool edge = row == 0 || col == 0 || row == TilePixels - 1 || col == TilePixels - 1;
                    raw[i++] = edge ? (byte)20 : r;
                    raw[i++] = edge ? (byte)20 : g;
                    raw[i++] = edge ? (byte)20 : b;
                }
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new byte[13];
            WriteBigEndian(header, 0, TilePixels);
            WriteBigEndian(header, 4, TilePixels);
            header[8] = 8;  // bit depth
            header[9] = 2;  // colour type: RGB
            WriteChunk(png, "IHDR", header);
            using (var packed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw, 0, raw.Length);
                WriteChunk(png, "IDAT", packed.ToArray());
            }
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc32(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc32(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBigEndian(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Crc32(byte[] data, int offset, int count, uint crc)
        {
            for (int n = offset; n < offset + count; n++)
            {
                crc ^= data[n];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8788;
            using var server = new GeneratedTileServer(port);
            server.Start();
            Console.WriteLine("Tile server on " + server.UrlTemplate + " — press Enter to stop.");
            Console.ReadLine();
        }
    }
}
