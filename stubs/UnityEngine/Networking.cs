// Stand-in for the engine's web requests (UnityEngine.Networking): UnityWebRequest.Get does the real
// request (HTTP over a socket) on a thread of its own; the operation SendWebRequest answers is done when the
// worker is (a coroutine that yields it waits until then). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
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
            // A thread of its own, with blocking calls only: the engine's requests run outside the
            // thread pool, which the plug-in's own work may keep busy (HttpClient waits on it to open a
            // connection, so it is not used here).
            work = Task.Factory.StartNew(() =>
            {
                try
                {
                    if (target == null) throw new SocketException((int)SocketError.HostNotFound);
                    byte[] got = Fetch(new Uri(target), seconds > 0 ? seconds * 1000 : 0);
                    // The answer: "HTTP/1.1 200 OK", headers, a blank line, the body. As ASCII each byte
                    // is one character, so the text's indexes are the bytes'.
                    int head = Encoding.ASCII.GetString(got).IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    string[] status = Encoding.ASCII.GetString(got, 0, Math.Max(0, head)).Split('\r')[0].Split(new[] { ' ' }, 3);
                    if (head < 0 || status.Length < 2 || !int.TryParse(status[1], out int code)) throw new IOException("Received no data in response");
                    if (into != null) into.bytes = got.Skip(head + 4).ToArray();
                    if (code >= 400) { httpError = true; err = "HTTP/1.1 " + code + " " + (status.Length > 2 ? status[2] : ""); }
                }
                catch (Exception e)
                {
                    netError = true;
                    SocketError why = (e.GetBaseException() as SocketException)?.SocketErrorCode ?? SocketError.SocketError;
                    err = why == SocketError.HostNotFound ? "Cannot resolve destination host" : why == SocketError.TimedOut ? "Request timeout"
                        : why == SocketError.ConnectionRefused ? "Cannot connect to destination host" : e.GetBaseException().Message;
                }
            }, TaskCreationOptions.LongRunning);
            outstanding.Add(work);
            return new UnityWebRequestAsyncOperation { request = this };
        }

        // A plain HTTP/1.1 GET; the server closes the connection after its answer, which is read whole.
        static byte[] Fetch(Uri to, int ms)
        {
            using (var tcp = new TcpClient { SendTimeout = ms, ReceiveTimeout = ms })
            {
                tcp.Connect(to.Host, to.Port);
                NetworkStream net = tcp.GetStream();
                byte[] ask = Encoding.ASCII.GetBytes("GET " + to.PathAndQuery + " HTTP/1.1\r\nHost: " + to.Authority + "\r\nConnection: close\r\n\r\n");
                net.Write(ask, 0, ask.Length);
                var all = new MemoryStream();
                net.CopyTo(all);
                return all.ToArray();
            }
        }

        public void Dispose() => downloadHandler?.Dispose();
    }
}
