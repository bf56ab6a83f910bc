// Stand-in for UnityEngine.Networking.UnityWebRequest: a real GET through .NET's HttpClient.
// Setting BRC_WEB_BASE (e.g. http://127.0.0.1:5080) sends every request there instead of to the
// URL's own host, keeping its path and query.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;

        public override bool isDone => task.IsCompleted;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        public string url { get; }
        /// <summary>Seconds; 0 means no limit.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        private UnityWebRequest(string url) => this.url = url;

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url);

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

        private async Task Send()
        {
            try
            {
                using (System.Threading.CancellationTokenSource cts = timeout > 0 ? new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new System.Threading.CancellationTokenSource())
                using (HttpResponseMessage response = await client.GetAsync(Target(url), cts.Token))
                {
                    downloadHandler.text = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        result = Result.Success;
                    }
                    else
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
            }
        }

        private static string Target(string url)
        {
            string baseAddress = Environment.GetEnvironmentVariable("BRC_WEB_BASE");
            if (string.IsNullOrEmpty(baseAddress)) return url;
            return baseAddress.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>
        /// Dispose does nothing in this stub, while Unity's Dispose frees the request and aborts
        /// one still in progress.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
