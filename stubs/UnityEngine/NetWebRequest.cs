// Stand-in for Unity's engine: UnityWebRequest, its download handlers and WWW. file:// URLs are read
// from disk and http(s):// URLs fetched with HttpClient, on a background task; the request is done
// (and a coroutine waiting on it goes on) when the answer is in.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    // One fetch: the body, the HTTP status (200 for a file read) and the error, if any.
    internal sealed class Fetch
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        public byte[] data;
        public long code;
        public string error;
        public bool networkError;
        volatile bool done;
        public bool isDone => done;

        public Fetch(string url, string method, byte[] body, int timeoutSeconds, Action<Fetch> onData)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    {
                        var path = "/" + Uri.UnescapeDataString(url.Substring(5)).TrimStart('/');
                        if (File.Exists(path)) { data = File.ReadAllBytes(path); code = 200; }
                        else { networkError = true; error = "Cannot connect to destination host"; }
                    }
                    else
                    {
                        using (var cts = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource())
                        using (var req = new HttpRequestMessage(new HttpMethod(method), url))
                        {
                            if (body != null) req.Content = new ByteArrayContent(body);
                            using (var resp = await client.SendAsync(req, cts.Token))
                            {
                                code = (long)resp.StatusCode;
                                data = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                                if (code >= 400) error = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { networkError = true; error = "Request timeout"; }
                catch (Exception e) { networkError = true; error = e is HttpRequestException ? "Cannot connect to destination host" : e.Message; }
                // The download handler gets no data when an error is set, so after an HTTP 4xx or
                // 5xx its data stays null; Unity still hands the error body to the download
                // handler.
                try { if (error == null) onData?.Invoke(this); }
                catch (Exception e) { error = e.Message; }
                done = true;
            });
        }
    }

    public class DownloadHandler : IDisposable
    {
        byte[] bytes;
        public bool isDone { get; internal set; }
        public byte[] data => bytes;
        internal virtual void Receive(byte[] data) { bytes = data; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D tex;
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { }
        public Texture2D texture => tex;
        internal override void Receive(byte[] data)
        {
            base.Receive(data);
            var t = new Texture2D(2, 2);
            tex = t.LoadImage(data) ? t : null;
        }
        public static Texture2D GetContent(UnityWebRequest www) { return (www.downloadHandler as DownloadHandlerTexture)?.texture; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        Fetch fetch;
        byte[] body;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() }; }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone => fetch != null && fetch.isDone;
        public string error => isDone ? fetch.error : null;
        public bool isNetworkError => isDone && fetch.networkError;
        public bool isHttpError => isDone && !fetch.networkError && fetch.code >= 400;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var handler = downloadHandler;
            // Each call starts a new fetch; Unity throws if a request is sent a second time.
            fetch = new Fetch(url, method, body, timeout, f => { if (handler != null) { handler.Receive(f.data); handler.isDone = true; } });
            return new UnityWebRequestAsyncOperation(this);
        }
        public void Dispose() { }
    }
}

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Fetch fetch;
        public WWW(string url) : this(url, (byte[])null) { }
        public WWW(string url, byte[] postData)
        {
            this.url = url;
            fetch = new Fetch(url, postData == null ? "GET" : "POST", postData, 0, null);
        }

        public string url { get; }
        public bool isDone => fetch.isDone;
        public override bool keepWaiting => !isDone;
        public string error => isDone ? fetch.error : null;
        public byte[] bytes => isDone && fetch.data != null ? fetch.data : new byte[0];
        public int bytesDownloaded => bytes.Length;
        public string text => Encoding.UTF8.GetString(bytes);
        // A new texture each time, as in Unity; null when the body is no image.
        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(2, 2);
                return isDone && t.LoadImage(bytes) ? t : null;
            }
        }
        public void Dispose() { }
    }
}
