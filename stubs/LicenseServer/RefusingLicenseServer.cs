// Stand-in for the FenbeVel licence server, not the real service: it listens on this machine and
// answers every /api/v1/ request with a refusal, so no sign-in, refresh or manifest ever succeeds.
// Point the add-in at it with FENBEVEL_LICENSE_URL=http://127.0.0.1:<port>.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace FenbeVel.LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        public const string RefusalMessage = "Máy chủ license thử nghiệm: yêu cầu bị từ chối.";

        private readonly HttpListener _listener = new HttpListener();

        /// <param name="port">Port on 127.0.0.1.</param>
        public RefusingLicenseServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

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
                Answer(context);
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            bool api = context.Request.Url.AbsolutePath.StartsWith("/api/v1/", StringComparison.Ordinal);
            context.Response.StatusCode = api ? (int)HttpStatusCode.Unauthorized : (int)HttpStatusCode.NotFound;
            context.Response.ContentType = "application/json; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes(api ? "{\"error\":\"" + RefusalMessage + "\"}" : "{}");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
            using var server = new RefusingLicenseServer(port);
            server.Start();
            Console.WriteLine("Refusing licence server on " + server.BaseUrl + " — press Enter to stop.");
            Console.ReadLine();
        }
    }
}
