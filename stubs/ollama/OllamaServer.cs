// A stand-in for the Ollama server, not a language model: a loopback HTTP server that answers
// POST /api/generate (the game's warm-up) and POST /api/chat in Ollama's reply shapes.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ollama.StandIn
{
    /// <summary>
    /// The HTTP side of the stand-in: binds 127.0.0.1 only and serves the two calls the game
    /// makes. Every other path or method gets 404.
    /// </summary>
    public sealed class OllamaServer : IDisposable
    {
        private readonly int _wanted;
        private HttpListener _listener;
        private Thread _loop;
        private volatile bool _stopping;

        /// <summary>A server for the given port; 0 picks a free one when started.</summary>
        public OllamaServer(int port)
        {
            if (port < 0 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));
            _wanted = port;
        }

        /// <summary>The port actually bound (known after Start).</summary>
        public int Port { get; private set; }

        /// <summary>The base address, e.g. http://127.0.0.1:11434 (no trailing slash).</summary>
        public string Url => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);

        /// <summary>Number of requests answered so far, whatever their status.</summary>
        public int Requests => _requests;
        private int _requests;

        /// <summary>Binds the port and starts serving on a background thread.</summary>
        public void Start()
        {
            if (_listener != null) throw new InvalidOperationException("already started");

            // HttpListener cannot bind port 0 itself, so a free port is asked of the OS first.
            // Another process may grab it in between, hence a few tries.
            for (int attempt = 0; ; attempt++)
            {
                int port = _wanted != 0 ? _wanted : FreePort();
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
                try
                {
                    l.Start();
                    _listener = l;
                    Port = port;
                    break;
                }
                catch (HttpListenerException) when (_wanted == 0 && attempt < 5)
                {
                    ((IDisposable)l).Dispose();
                }
            }

            _loop = new Thread(Serve) { IsBackground = true, Name = "ollama stand-in" };
            _loop.Start();
        }

        /// <summary>Stops listening and waits for the accept loop to end.</summary>
        public void Dispose()
        {
            if (_listener == null || _stopping) return;
            _stopping = true;
            try { _listener.Stop(); } catch (ObjectDisposedException) { }
            try { _listener.Close(); } catch (ObjectDisposedException) { }
            if (_loop != null && _loop != Thread.CurrentThread) _loop.Join(2000);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (!_stopping)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception) when (_stopping)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                // Each request on the pool, so a slow client cannot hold up the warm-up or a chat.
                Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            Interlocked.Increment(ref _requests);
            int status;
            string json;
            try
            {
                (status, json) = Answer(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, ReadBody(ctx.Request));
            }
            catch (Exception e)
            {
                status = 500;
                json = Error(e.Message);
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status;
                // Ollama's router answers unknown paths in plain text; everything else is JSON.
                ctx.Response.ContentType = status == 404 ? "text/plain" : "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // The client went away (the game drops a request when the player walks off).
                try { ctx.Response.Abort(); } catch (Exception) { }
            }
        }

        private static string ReadBody(HttpListenerRequest req)
        {
            if (!req.HasEntityBody) return "";
            using var r = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8);
            return r.ReadToEnd();
        }

        /// <summary>
        /// The whole routing table, without any HTTP plumbing: status code and JSON body for a
        /// method, path and request body. Public so tests can call it without a socket.
        /// </summary>
        public static (int status, string json) Answer(string method, string path, string body)
        {
            path = (path ?? "").TrimEnd('/');
            bool post = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);
            if (!post || (path != "/api/generate" && path != "/api/chat"))
                return (404, "404 page not found");

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "null" : body);
            }
            catch (JsonException e)
            {
                return (400, Error("invalid JSON: " + e.Message));
            }

            using (doc)
            {
                var req = doc.RootElement;
                if (req.ValueKind != JsonValueKind.Object) return (400, Error("request body must be a JSON object"));
                string model = req.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                if (string.IsNullOrEmpty(model)) return (400, Error("model is required"));

                return path == "/api/generate" ? Generate(req, model) : Chat(req, model);
            }
        }

        private static (int, string) Generate(JsonElement req, string model)
        {
            // An empty prompt is how Ollama is asked to load a model; this stand-in has nothing
            // to load, so it only confirms. It does not pretend to complete free prompts.
            string prompt = req.TryGetProperty("prompt", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : "";
            if (prompt.Length > 0)
                return (400, Error("this stand-in only loads models on /api/generate; talk on /api/chat"));

            return (200, Write(w =>
            {
                w.WriteString("model", model);
                w.WriteString("created_at", Now());
                w.WriteString("response", "");
                w.WriteBoolean("done", true);
                w.WriteString("done_reason", "load");
            }));
        }

        private static (int, string) Chat(JsonElement req, string model)
        {
            if (!req.TryGetProperty("messages", out var msgs) || msgs.ValueKind != JsonValueKind.Array)
                return (400, Error("messages is required"));

            string content = ChatReplies.Content(req);
            return (200, Write(w =>
            {
                w.WriteString("model", model);
                w.WriteString("created_at", Now());
                w.WriteStartObject("message");
                w.WriteString("role", "assistant");
                w.WriteString("content", content);
                w.WriteEndObject();
                w.WriteString("done_reason", "stop");
                w.WriteBoolean("done", true);
            }));
        }

        private static string Now() =>
            DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

        private static string Error(string message) => Write(w => w.WriteString("error", message));

        private static string Write(Action<Utf8JsonWriter> fill)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
            {
                // Keeps apostrophes and CJK readable in the body, as Ollama does.
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }))
            {
                w.WriteStartObject();
                fill(w);
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
