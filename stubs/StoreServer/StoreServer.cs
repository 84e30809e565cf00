// Stand-in for the Steam store, the Steam CDN and the publisher's web server: a small HTTP server on 127.0.0.1
// that serves the files of a folder and answers api/appdetails from that folder's apps.json, in Steam's shape.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class StoreServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        public StoreServer(string prefix, string root)
        {
            _root = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                byte[] body = path == "/api/appdetails" ? AppDetails(context.Request.QueryString["appids"]) : ReadFile(path);
                if (body == null)
                    context.Response.StatusCode = 404;
                context.Response.Close(body ?? Array.Empty<byte>(), false);
            }
        }

        private byte[] ReadFile(string path)
        {
            string file = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/')));
            return file.StartsWith(_root, StringComparison.Ordinal) && File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        // apps.json: {"<id>": {"currency": "EUR", "initial": 1999, "discount_percent": 50}}, prices in cents.
        private byte[] AppDetails(string id)
        {
            var app = JObject.Parse(File.ReadAllText(Path.Combine(_root, "apps.json")))[id ?? ""];
            var answer = new JObject { ["success"] = app != null };
            if (app != null)
            {
                string currency = (string)app["currency"];
                int initial = (int)app["initial"], discount = (int)app["discount_percent"];
                int final = initial * (100 - discount) / 100;
                answer["data"] = new JObject
                {
                    ["price_overview"] = new JObject
                    {
                        ["currency"] = currency,
                        ["initial"] = initial,
                        ["final"] = final,
                        ["discount_percent"] = discount,
                        ["initial_formatted"] = Format(initial, currency),
                        ["final_formatted"] = Format(final, currency),
                    },
                };
            }
            return Encoding.UTF8.GetBytes(new JObject { [id ?? ""] = answer }.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static string Format(int cents, string currency) =>
            (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + currency;

        public void Dispose() => _listener.Close();
    }
}
