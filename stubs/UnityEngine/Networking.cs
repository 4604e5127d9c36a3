// Stand-in of the Unity engine's UnityWebRequest, not the real thing: each request is a real HTTP
// call made with System.Net.Http.HttpClient on a background task, which a coroutine waits on by
// yielding the operation SendWebRequest returns.

using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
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

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
        }

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request is given up; 0 means no limit.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; }

        public string error { get; private set; }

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
            return new UnityWebRequestAsyncOperation(Task.Run(Send));
        }

        async Task Send()
        {
            using var timer = timeout > 0 ? new CancellationTokenSource(System.TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, _abort.Token);
            try
            {
                using var req = new HttpRequestMessage(new HttpMethod(_method), _url);
                byte[] body = uploadHandler?.data;
                if (body != null) req.Content = new ByteArrayContent(body);
                foreach (var h in _headers)
                {
                    // Content-Type and the like belong to the body in HttpClient, not the request.
                    if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value))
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
                error = _abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
                result = Result.ConnectionError;
            }
            catch (System.Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>Stops a call still in flight.</summary>
        public void Dispose()
        {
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

        public override bool isDone => _task.IsCompleted;
    }

    public abstract class UploadHandler
    {
        internal byte[] data { get; private protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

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

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
