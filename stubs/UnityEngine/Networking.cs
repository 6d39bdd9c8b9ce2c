// Stand-in for the engine's web requests (UnityEngine.Networking): UnityWebRequest.Get does the real
// request with HttpClient on a worker thread; the operation SendWebRequest answers is done when the
// worker is (a coroutine that yields it waits until then). Only the members the plug-in calls.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        public UnityWebRequest webRequest => request;
        public override bool isDone => request.isDone;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        // The weather server stand-in: where NATURAL_WEATHER_WEB is set (host[:port]), requests to
        // these hosts go over plain http to it instead, with the same path and query.
        public const string WebVariable = "NATURAL_WEATHER_WEB";
        static readonly string[] mappedHosts = { "geocoding-api.open-meteo.com", "api.open-meteo.com" };
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };

        Task work;
        volatile bool netError, httpError;
        volatile string err;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }   // seconds; 0 is none
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public bool isDone => work != null && work.IsCompleted;
        public bool isNetworkError => isDone && netError;
        public bool isHttpError => isDone && httpError;
        public string error => isDone ? err : null;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

        // Where a request really goes: the mapped hosts are sent to NATURAL_WEATHER_WEB when it is set.
        public static string Mapped(string uri)
        {
            string to = Environment.GetEnvironmentVariable(WebVariable);
            if (string.IsNullOrEmpty(to) || uri == null) return uri;
            foreach (string host in mappedHosts)
            {
                string from = "https://" + host + "/";
                if (uri.StartsWith(from, StringComparison.OrdinalIgnoreCase))
                    return "http://" + to.TrimEnd('/') + "/" + uri.Substring(from.Length);
            }
            return uri;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (work != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can only be sent once");
            string target = Mapped(url);
            int seconds = timeout;
            DownloadHandler into = downloadHandler;
            work = Task.Run(async () =>
            {
                using (var cut = seconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(seconds)) : new CancellationTokenSource())
                {
                    try
                    {
                        using (var req = new HttpRequestMessage(new HttpMethod(method), target))
                        using (HttpResponseMessage res = await client.SendAsync(req, cut.Token).ConfigureAwait(false))
                        {
                            responseCode = (long)res.StatusCode;
                            byte[] body = await res.Content.ReadAsByteArrayAsync(cut.Token).ConfigureAwait(false);
                            if (into != null) { into.bytes = body; into.isDone = true; }
                            if (responseCode >= 400)
                            {
                                httpError = true;
                                err = "HTTP/1.1 " + responseCode + " " + res.ReasonPhrase;
                            }
                        }
                    }
                    catch (OperationCanceledException) { netError = true; err = "Request timeout"; }
                    catch (Exception e) { netError = true; err = e.GetBaseException().Message; }
                }
            });
            return new UnityWebRequestAsyncOperation { request = this };
        }

        public void Abort() { }
        public void Dispose() => downloadHandler?.Dispose();
    }
}
