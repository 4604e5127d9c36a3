// A stand-in for the Ollama server, not a language model: a loopback HTTP server that answers
// POST /api/generate (the game's warm-up) with success, and POST /api/chat with a line and an
// action taken from the request itself by word overlap. No phrases of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ollama.StandIn
{
    /// <summary>
    /// Serves the game's two calls on 127.0.0.1. The reply's <c>say</c> is the system prompt's
    /// fact line sharing the most words with the player's last line (else the last fact line),
    /// its <c>action</c> the offered id whose prompt line shares the most words with it (else
    /// <c>none</c>), its <c>feeling</c> <c>neutral</c>.
    /// </summary>
    public sealed class OllamaServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly int _port;

        /// <summary>A server for the given port; 0 picks a free one when started.</summary>
        public OllamaServer(int port)
        {
            _port = port;
        }

        /// <summary>The base address, e.g. http://127.0.0.1:11434, known after Start.</summary>
        public string Url { get; private set; }

        /// <summary>Binds the port and serves on a background thread.</summary>
        public void Start()
        {
            // HttpListener cannot bind port 0 itself, so a free port is asked of the OS first.
            int port = _port;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening.</summary>
        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var ctx = _listener.GetContext();
                    string path = ctx.Request.Url.AbsolutePath;
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    string json = path == "/api/chat" ? Chat(body)
                                : path == "/api/generate" ? "{\"response\":\"\",\"done\":true}" : null;
                    if (json == null) ctx.Response.StatusCode = 404;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(json ?? "404 page not found");
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                // The listener was closed, or the game hung up before the reply was written.
                catch (Exception) { }
            }
        }

        private static string Chat(string body)
        {
            using var doc = JsonDocument.Parse(body);
            var req = doc.RootElement;
            string system = "", player = "";
            foreach (var m in req.GetProperty("messages").EnumerateArray())
            {
                string role = m.GetProperty("role").GetString();
                if (role == "system") system = m.GetProperty("content").GetString();
                if (role == "user") player = m.GetProperty("content").GetString();
            }
            var lines = system.Split('\n');
            var heard = Words(player);

            // The fact lines are the "- " lines between "Things you know:" and the actions.
            var facts = lines.SkipWhile(l => l != "Things you know:").Skip(1)
                             .TakeWhile(l => l.StartsWith("- ")).Select(l => l.Substring(2)).ToList();
            string say = Closest(facts, heard) ?? facts.LastOrDefault();

            var ids = req.GetProperty("format").GetProperty("properties").GetProperty("action")
                         .GetProperty("enum").EnumerateArray().Select(e => e.GetString()).ToList();
            string action = Closest(ids, heard, id => lines.FirstOrDefault(l => l.StartsWith("- " + id + ":")) ?? "") ?? "none";

            string content = JsonSerializer.Serialize(new { say, action, feeling = "neutral" });
            return JsonSerializer.Serialize(new { message = new { role = "assistant", content }, done = true });
        }

        /// <summary>The first of the items whose text shares the most words with the heard ones; null when none shares any.</summary>
        private static string Closest(List<string> items, HashSet<string> heard, Func<string, string> text = null)
        {
            string best = null;
            int most = 0;
            foreach (var item in items)
            {
                int shared = Words(text == null ? item : text(item)).Count(heard.Contains);
                if (shared > most) { most = shared; best = item; }
            }
            return best;
        }

        private static HashSet<string> Words(string s) =>
            new HashSet<string>(Regex.Split(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0));
    }
}
