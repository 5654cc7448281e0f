// Part of the engine stand-in: web requests over real HTTP (HttpClient) and file:// URLs,
// run in the background and observed frame by frame through the operation's isDone.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task != null && task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3 }

        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private volatile bool started;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        /// <summary>
        /// Unlike Unity, which reports the fraction of the body received so far, this stub gives -1
        /// before the response starts, 0 while it is downloading and 1 once finished.
        /// </summary>
        public float downloadProgress => isDone ? 1f : started ? 0f : -1f;

        /// <summary>
        /// Unity throws if a request is sent a second time; this stub has no such check and starts
        /// another background run that writes to the same result fields.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            operation.task = Task.Run(Run);
            return operation;
        }

        private async Task Run()
        {
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    started = true;
                    if (!File.Exists(uri.LocalPath))
                    {
                        Finish(Result.ProtocolError, 404, "HTTP/1.1 404 Not Found", null);
                        return;
                    }
                    Finish(Result.Success, 200, null, await File.ReadAllBytesAsync(uri.LocalPath, cancel.Token));
                    return;
                }
                using var response = await Client.SendAsync(new HttpRequestMessage(new HttpMethod(method), uri), cancel.Token);
                started = true;
                var bytes = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                var code = (long)response.StatusCode;
                if (code >= 400) Finish(Result.ProtocolError, code, "HTTP/1.1 " + code + " " + response.ReasonPhrase, bytes);
                else Finish(Result.Success, code, null, bytes);
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, 0, "Request timeout", null);
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException)
            {
                Finish(Result.ConnectionError, 0, "Cannot connect to destination host", null);
            }
        }

        private void Finish(Result outcome, long code, string message, byte[] bytes)
        {
            responseCode = code;
            error = message;
            if (downloadHandler != null) downloadHandler.data = bytes;
            result = outcome;
        }


        public void Dispose() => cancel.Cancel();
    }
}
