// Stand-in of the Unity engine's UnityWebRequest, not the real thing: each request is a real HTTP
// call made with System.Net.Http.HttpClient on a background task, which a coroutine waits on by
// yielding the operation SendWebRequest returns.

using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>An HTTP request: method, URL, body, headers, and after it finishes the outcome.</summary>
    public class UnityWebRequest : System.IDisposable
    {
        // One client for every request, as HttpClient is meant to be shared. The stand-in only
        // talks to local services, so system proxy settings are not applied to it; time limits
        // are per request, so the client's own limit is off.
        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        readonly string _url;
        readonly string _method;
        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _op;
        volatile bool _timedOut;
        volatile bool _disposed;

        /// <summary>How a request ended.</summary>
        public enum Result
        {
            /// <summary>Not finished yet.</summary>
            InProgress,
            /// <summary>The server answered with a 2xx status.</summary>
            Success,
            /// <summary>No answer: the server could not be reached, or the time ran out.</summary>
            ConnectionError,
            /// <summary>The server answered with an error status.</summary>
            ProtocolError,
            /// <summary>The answer arrived but could not be handled.</summary>
            DataProcessingError,
        }

        /// <summary>A request of the given method ("GET", "POST", ...) to url.</summary>
        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        /// <summary>The request body, or null for none.</summary>
        public UploadHandler uploadHandler { get; set; }

        /// <summary>Receives the response body; null to drop it.</summary>
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request is given up; 0 means no limit.</summary>
        public int timeout { get; set; }

        /// <summary>How the request ended; InProgress until then.</summary>
        public Result result { get; private set; } = Result.InProgress;

        /// <summary>What went wrong, or null on success.</summary>
        public string error { get; private set; }

        /// <summary>Adds a request header; Content-Type goes with the body.</summary>
        public void SetRequestHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Starts the call in the background. The returned operation's isDone turns true once the
        /// outcome (result, error, response body) is in place.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new System.InvalidOperationException("UnityWebRequest has already been sent");
            if (_disposed) throw new System.ObjectDisposedException(nameof(UnityWebRequest));
            _op = new UnityWebRequestAsyncOperation(Task.Run(Send));
            return _op;
        }

        async Task Send()
        {
            using var timer = timeout > 0 ? new CancellationTokenSource(System.TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            timer.Token.Register(() => _timedOut = true);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, _abort.Token);
            try
            {
                using var req = new HttpRequestMessage(new HttpMethod(_method), _url);
                byte[] body = uploadHandler?.data;
                if (body != null) req.Content = new ByteArrayContent(body);
                foreach (var h in _headers)
                {
                    if (string.Equals(h.Key, "Content-Type", System.StringComparison.OrdinalIgnoreCase))
                    {
                        req.Content ??= new ByteArrayContent(new byte[0]);
                        req.Content.Headers.Remove("Content-Type");
                        req.Content.Headers.TryAddWithoutValidation("Content-Type", h.Value);
                    }
                    else if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    {
                        req.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false);
                byte[] data = await resp.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
                // The engine keeps the body of an error answer too, so the caller can read it.
                downloadHandler?.Receive(data);
                if (resp.IsSuccessStatusCode)
                {
                    result = Result.Success;
                }
                else
                {
                    error = $"HTTP/1.1 {(int)resp.StatusCode} {resp.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
            }
            catch (System.OperationCanceledException)
            {
                error = _timedOut && !_abort.IsCancellationRequested ? "Request timeout" : "Request aborted";
                result = Result.ConnectionError;
            }
            catch (HttpRequestException e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
            catch (System.Exception e)
            {
                error = e.Message;
                result = Result.DataProcessingError;
            }
        }

        /// <summary>Stops a call still in flight and lets go of its resources.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _abort.Cancel();
        }
    }

    /// <summary>The pending side of a sent request; a coroutine can yield it to wait.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task _task;

        internal UnityWebRequestAsyncOperation(Task task)
        {
            _task = task;
        }

        /// <summary>True once the HTTP call has finished, whatever its outcome.</summary>
        public override bool isDone => _task.IsCompleted;
    }

    /// <summary>Supplies a request's body.</summary>
    public abstract class UploadHandler
    {
        /// <summary>The body bytes.</summary>
        internal byte[] data { get; private protected set; }
    }

    /// <summary>A body given as bytes up front.</summary>
    public class UploadHandlerRaw : UploadHandler
    {
        /// <summary>Sends these bytes as the body.</summary>
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>Receives a response body.</summary>
    public abstract class DownloadHandler
    {
        byte[] _data;

        /// <summary>The body as UTF-8 text, or null before any arrived.</summary>
        public string text => _data == null ? null : System.Text.Encoding.UTF8.GetString(_data);

        internal void Receive(byte[] body)
        {
            _data = body;
        }
    }

    /// <summary>Keeps the whole body in memory.</summary>
    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
