// Stand-in for the Garmevia companion desktop app, which these machines do not have. It serves the
// add-in's loopback protocol for real: /save-target answers the action it was started with, and
// /office-upload stores the uploaded file in a storage folder.
// Usage: CompanionApp <storage folder> <action> [slug] [folder]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CompanionApp
{
    public class CompanionServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _token = Guid.NewGuid().ToString("N");
        readonly string _storage, _action, _slug, _folder;
        readonly TextWriter _output;
        public readonly int Port;

        // Listens on a free loopback port and writes ipc.json where the add-in reads it.
        public CompanionServer(string storage, string action, string slug, string folder, TextWriter output)
        {
            _storage = storage; _action = action; _slug = slug; _folder = folder; _output = output;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garmevia");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "ipc.json"), "{\"port\": " + Port + ", \"token\": " + JsonString(_token) + "}");
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { _listener.Close(); }

        void Serve()
        {
            try { while (true) Handle(_listener.GetContext()); }
            catch (Exception) { } // the listener was closed
        }

        void Handle(HttpListenerContext ctx)
        {
            string json = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string answer = null;
            if (ctx.Request.Headers["X-Garmevia-Token"] != _token) ctx.Response.StatusCode = 403;
            else if (ctx.Request.Url.AbsolutePath == "/save-target")
            {
                _output.WriteLine("save-target: app=" + JsonStr(json, "app") + " source=" + JsonStr(json, "source") +
                    " fileName=" + JsonStr(json, "fileName") + " fullName=" + JsonStr(json, "fullName"));
                answer = "{\"action\":" + JsonString(_action) + ",\"slug\":" + JsonString(_slug) +
                    ",\"folder\":" + JsonString(_folder) + ",\"fileName\":" + JsonString(JsonStr(json, "fileName")) + "}";
            }
            else if (ctx.Request.Url.AbsolutePath == "/office-upload")
            {
                string slug = JsonStr(json, "slug"), folder = JsonStr(json, "folder"), fileName = JsonStr(json, "fileName");
                try
                {
                    string target = Path.Combine(_storage, slug, folder, fileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(JsonStr(json, "tempPath"), target, true);
                    _output.WriteLine("office-upload: stored " + target);
                    answer = "{\"webUrl\":" + JsonString("http://127.0.0.1:" + Port + "/" + slug + "/" + folder + "/" + fileName) + "}";
                }
                catch (Exception e) { _output.WriteLine("office-upload failed: " + e.Message); ctx.Response.StatusCode = 500; }
            }
            else ctx.Response.StatusCode = 404;
            if (answer != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(answer);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            ctx.Response.Close();
        }

        // JSON strings are read and written as the add-in does: only \ and " are escaped, and only
        // \/, \\ and \" are undone.
        static string JsonStr(string json, string key)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? m.Groups[1].Value.Replace("\\/", "/").Replace("\\\\", "\\").Replace("\\\"", "\"") : "";
        }

        static string JsonString(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: CompanionApp <storage folder> <action> [slug] [folder]"); return 2; }
            using (CompanionServer server = new CompanionServer(args[0], args[1], args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : "", Console.Out))
            {
                Console.WriteLine("listening on 127.0.0.1:" + server.Port + "; Enter stops");
                // With no console input (started in the background), it serves until it is stopped.
                if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
