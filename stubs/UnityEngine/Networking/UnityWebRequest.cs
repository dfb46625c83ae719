// Stand-in for the game engine's HTTP request (UnityEngine.Networking.UnityWebRequest), written from this project's calls.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// A real HTTP GET. SendWebRequest runs it in the background; the returned operation is done
    /// when it ends, and result, error and the download handler then hold the outcome.
    /// </summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3
        }

        private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string url;

        private UnityWebRequest(string url)
        {
            this.url = url;
        }

        /// <summary>Seconds before the request is abandoned; 0 waits without limit.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; }

        public string error { get; private set; }

        /// <summary>A GET whose response body is kept in memory (downloadHandler.text).</summary>
        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        }

        /// <summary>Escapes for a URL component; a space becomes '+'.</summary>
        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                using (CancellationTokenSource cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
                {
                    try
                    {
                        using (HttpResponseMessage response = await http.GetAsync(url, cancel.Token))
                        {
                            byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                            if (response.IsSuccessStatusCode)
                            {
                                downloadHandler?.Receive(body);
                                result = Result.Success;
                            }
                            else
                            {
                                error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                                result = Result.ProtocolError;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        error = "Request timeout";
                        result = Result.ConnectionError;
                    }
                    catch (Exception exception)
                    {
                        error = exception.Message;
                        result = Result.ConnectionError;
                    }
                }
                operation.Complete();
            });
            return operation;
        }

        public void Dispose()
        {
        }
    }
}
