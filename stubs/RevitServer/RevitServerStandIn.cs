// Stand-in for a Revit Server, not Revit Server: its administration REST service
// (`RevitServerAdminRESTService{version}/AdminRESTService.svc/{|folder|sub}/contents`) answers on this
// machine's loopback, listing a folder on disk: its subfolders are the server's folders, its files the
// models. Only the listing that the add-in's browser calls.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RevitServerStandIn
{
    public sealed class RevitServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        /// <summary>Serves the folder at a free loopback port; Host is what the add-in is given as the server.</summary>
        public RevitServer(string root)
        {
            _root = root;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = "localhost:" + port;
            _listener.Prefixes.Add("http://" + Host + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string Host { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // /RevitServerAdminRESTService2024/AdminRESTService.svc/%7Cfolder%7Csub/contents
            string[] segments = context.Request.RawUrl.Split('?')[0].Split('/');
            int at = Array.FindIndex(segments, s => s.Equals("AdminRESTService.svc", StringComparison.OrdinalIgnoreCase));
            string folder = at > 0 && at + 2 == segments.Length - 1 && segments[at + 2] == "contents"
                ? Uri.UnescapeDataString(segments[at + 1]) : null;
            string dir = folder == null || !folder.StartsWith("|") ? null
                : Path.Combine(new[] { _root }.Concat(folder.Split('|', StringSplitOptions.RemoveEmptyEntries)).ToArray());
            using (HttpListenerResponse response = context.Response)
            {
                if (dir == null || !Directory.Exists(dir))
                {
                    response.StatusCode = 404;
                    return;
                }

                byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    Path = folder,
                    Folders = Directory.GetDirectories(dir).Select(d => new { Name = Path.GetFileName(d) }),
                    Models = Directory.GetFiles(dir).Select(f => new { Name = Path.GetFileName(f) }),
                }));
                response.ContentType = "application/json";
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
