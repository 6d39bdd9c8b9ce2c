// Stand-in for the engine's web requests (UnityEngine.Networking): UnityWebRequest.Get does the real
// request with HttpClient on a thread of its own; the operation SendWebRequest answers is done when the
// worker is (a coroutine that yields it waits until then). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        public override bool isDone => request.isDone;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        // The weather server stand-in: where NATURAL_WEATHER_WEB is set (host[:port]), requests to
        // these hosts go over plain http to it instead, with the same path and query. Unset, they go
        // nowhere (no run reaches the internet) and fail as with no network.
        const string WebVariable = "NATURAL_WEATHER_WEB";
        static readonly string[] mappedHosts = { "geocoding-api.open-meteo.com", "api.open-meteo.com" };
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };

        Task work;
        volatile bool netError, httpError;
        volatile string err;

        // The engine's frames take real time and the stand-in's hardly any, so while a request is out
        // each frame lasts up to its own length in real time: an answer comes within as many frames as
        // it would in the engine.
        static readonly List<Task> outstanding = new List<Task>();
        static UnityWebRequest() { Frames.AfterFrame += Pace; }
        static void Pace()
        {
            outstanding.RemoveAll(t => t.IsCompleted);
            if (outstanding.Count > 0) Task.WaitAny(outstanding.ToArray(), (int)Math.Ceiling(Time.unscaledDeltaTime * 1000));
        }

        public string url { get; set; }
        public int timeout { get; set; }   // seconds; 0 is none
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public bool isDone => work != null && work.IsCompleted;
        public bool isNetworkError => isDone && netError;
        public bool isHttpError => isDone && httpError;
        public string error => isDone ? err : null;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

        // Where a request really goes: the mapped hosts to NATURAL_WEATHER_WEB; null (nowhere) when it is unset.
        static string Mapped(string uri)
        {
            string to = Environment.GetEnvironmentVariable(WebVariable);
            foreach (string host in mappedHosts)
            {
                string from = "https://" + host + "/";
                if (uri != null && uri.StartsWith(from, StringComparison.OrdinalIgnoreCase))
                    return string.IsNullOrEmpty(to) ? null : "http://" + to.Replace("http://", "").TrimEnd('/') + "/" + uri.Substring(from.Length);
            }
            return uri;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (work != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can only be sent once");
            string target = Mapped(url);
            int seconds = timeout;
            DownloadHandler into = downloadHandler;
            // A thread of its own, as the engine's requests do not wait on the pool the plug-in's own work fills.
            work = Task.Factory.StartNew(() =>
            {
                if (target == null) { netError = true; err = "Cannot resolve destination host"; return; }
                using (var cut = seconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(seconds)) : new CancellationTokenSource())
                {
                    try
                    {
                        using (var req = new HttpRequestMessage(HttpMethod.Get, target))
                        using (HttpResponseMessage res = client.Send(req, cut.Token))
                        using (var body = new MemoryStream())
                        {
                            int code = (int)res.StatusCode;
                            res.Content.ReadAsStream(cut.Token).CopyTo(body);
                            if (into != null) into.bytes = body.ToArray();
                            if (code >= 400)
                            {
                                httpError = true;
                                err = "HTTP/1.1 " + code + " " + res.ReasonPhrase;
                            }
                        }
                    }
                    catch (OperationCanceledException) { netError = true; err = "Request timeout"; }
                    catch (HttpRequestException e) when (e.InnerException is System.Net.Sockets.SocketException) { netError = true; err = "Cannot connect to destination host"; }
                    catch (Exception e) { netError = true; err = e.GetBaseException().Message; }
                }
            }, TaskCreationOptions.LongRunning);
            outstanding.Add(work);
            return new UnityWebRequestAsyncOperation { request = this };
        }

        public void Dispose() => downloadHandler?.Dispose();
    }
}
