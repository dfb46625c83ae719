/*
 * Sends one OpenAI-compatible chat-completion request over a single HttpClient and turns every
 * outcome into an AiReply instead of an exception. ChatAsync is the public entry point. It first
 * checks that a call can be made at all: there must be a key or a loopback endpoint. It then calls
 * SendOnceAsync in a loop and retries an HTTP 429 only when config enables it, the reason is not
 * "free_limit" and the Retry-After wait is within MaxRetryAfterSeconds. SendOnceAsync builds the
 * JSON payload, applies a per-request timeout linked to the caller's token, and maps each failure
 * to a short reason tag using ClassifyFailure, ExtractContent and ReadRetryAfter. Both methods
 * write counters and the last error into one shared AiStatus instance.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zendenia.Server.Ai
{
    /// <summary>
    /// Single non-blocking chat-completion client (OpenAI compatible).
    /// One process-wide <see cref="HttpClient"/>. Never throws to callers:
    /// every failure path returns an <see cref="AiReply"/> with <c>Fallback</c>.
    ///
    /// Threading: network I/O runs on a background task; the caller (tick thread)
    /// only checks the already-completed task. A 429 is retried only if the delay
    /// stays small (otherwise it falls back, never blocks the tick).
    /// </summary>
    public sealed class AiGatewayClient : IDisposable
    {
        /// <summary>Longest Retry-After delay that is still waited out before a retry.</summary>
        public const double MaxRetryAfterSeconds = 5.0;

        /// <summary>
        /// Never null after construction, and EnsureDefaults has already run on it, so later reads
        /// of ApiUrl, Model and SafeTimeoutSeconds need no null checks here.
        /// </summary>
        private readonly AiConfig config;
        /// <summary>
        /// Stored as an empty string when null, so HasKey and the bearer header never see null.
        /// </summary>
        private readonly string apiKey;
        /// <summary>
        /// Either supplied by the caller, so others can read the same counters, or created here;
        /// every request path writes to it.
        /// </summary>
        private readonly AiStatus status;
        private readonly HttpClient http;
        /// <summary>
        /// Set by the first Dispose call, so later calls do nothing.
        /// </summary>
        private bool disposed;

        public AiGatewayClient(AiConfig config, string apiKey, AiStatus status = null, HttpMessageHandler handler = null)
        {
            // When the caller passes a config, EnsureDefaults runs on that same instance, so any
            // change it makes is visible to the caller too.
            this.config = config ?? new AiConfig();
            this.config.EnsureDefaults();
            this.apiKey = apiKey ?? string.Empty;
            this.status = status ?? new AiStatus();

            // A supplied handler, such as a test stub, is used as is and disposed with the client;
            // the TLS setting is not touched on this path.
            if (handler != null)
            {
                http = new HttpClient(handler, disposeHandler: true);
            }
            else
            {
                // The TLS flag is process-wide state set before the default handler is built; it
                // only adds to the protocols already allowed.
                TryEnableModernTls();
                http = new HttpClient(CreatePortableHandler(), disposeHandler: true);
            }

            // Per-request timeout is enforced with a linked CancellationTokenSource;
            // disable HttpClient's own 100 s default so the configured window is authoritative.
            http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// A key made only of whitespace counts as no key.
        /// </summary>
        public bool HasKey => !string.IsNullOrWhiteSpace(apiKey);

        /// <summary>True when the configured endpoint points at this machine (e.g. LM Studio on localhost).</summary>
        public bool IsLocalEndpoint => IsLocalUrl(config.ApiUrl);

        /// <summary>
        /// A request can be attempted without a key only against a local OpenAI-compatible
        /// server, which ignores the Authorization header.
        /// </summary>
        public bool CanCall => HasKey || IsLocalEndpoint;

        /// <summary>True for loopback URLs (LM Studio, local proxies).</summary>
        public static bool IsLocalUrl(string url)
        {
            // Null, blank, relative or malformed URLs all count as remote; the Uri constructor
            // throws on bad input and the catch turns that into false.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            try
            {
                var uri = new Uri(url, UriKind.Absolute);
                if (uri.IsLoopback)
                {
                    return true;
                }

                string h = uri.Host;
                return h == "localhost" || h == "127.0.0.1" || h == "::1" || h == "[::1]";
            }
            catch (Exception)
            {
                return false;
            }
        }

        public AiConfig Config => config;

        /// <summary>Portable HttpClientHandler: decompression + redirects, no cookies.</summary>
        private static HttpMessageHandler CreatePortableHandler()
        {
            // UseCookies is false, so no cookie container carries values between requests on the
            // shared client.
            return new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
                UseCookies = false
            };
        }

        private static void TryEnableModernTls()
        {
            try
            {
                // Uses |= so TLS 1.2 is added without removing protocols already enabled; any
                // exception is swallowed so the constructor cannot fail at this step.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
                // best-effort
            }
        }

        /// <summary>
        /// Sends one chat request. Awaits network I/O on the thread-pool;
        /// returns the parsed reply or a safe fallback on any failure.
        /// </summary>
        public async Task<AiReply> ChatAsync(AiRequest request, CancellationToken ct)
        {
            // A null request returns a fallback without touching any counter, unlike the no-key
            // path below.
            if (request == null)
            {
                return AiReply.FallbackReply("empty_request");
            }

            // This path counts as a request and a fallback but not as a failure, so the status
            // screen keeps it apart from HTTP errors.
            if (!CanCall)
            {
                // no_key stays a distinct status
                status.MarkRequest();
                status.MarkFallback();
                status.SetError("no_key");
                return AiReply.FallbackReply("no_key");
            }

            // Retries happen only when RateLimit exists and RetryAfter429 is set, and MaxRetries
            // is clamped to 0..2. For example, 5 becomes 2 and -1 becomes 0, so there are at most
            // three sends in total.
            int maxRetries = config.RateLimit != null && config.RateLimit.RetryAfter429
                ? Math.Max(0, Math.Min(2, config.RateLimit.MaxRetries))
                : 0;

            // Counted once per ChatAsync call and not once per attempt, so retries do not inflate
            // Requests.
            status.MarkRequest();
            int attempt = 0;
            while (true)
            {
                AiReply reply = await SendOnceAsync(request, ct).ConfigureAwait(false);
                if (reply.Ok)
                {
                    status.MarkSuccess();
                    return reply;
                }

                // Only a 429 can lead to a retry; every other non-Ok reply, including timeout and
                // network fallbacks, goes straight to the failure bookkeeping below.
                if (reply.StatusCode == 429)
                {
                    status.MarkHttp429();
                    // Never retry a hard quota error: it needs a minute, not a second
                    bool hardQuota = string.Equals(reply.Reason, "free_limit", StringComparison.Ordinal);
                    // A missing Retry-After header reads as 0, which passes the bound and waits 1
                    // s. A header of 3 s waits 3 s. A header of 30 s skips the retry and falls
                    // back at once.
                    if (attempt < maxRetries && !hardQuota && reply.RetryAfterSeconds <= MaxRetryAfterSeconds)
                    {
                        double waitSec = reply.RetryAfterSeconds > 0 ? reply.RetryAfterSeconds : 1.0;
                        try
                        {
                            // The wait uses the caller's token; cancelling during the wait returns
                            // "cancelled" and counts a fallback but not a failure.
                            await Task.Delay(TimeSpan.FromSeconds(waitSec), ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            status.MarkFallback();
                            return AiReply.FallbackReply("cancelled");
                        }

                        attempt++;
                        continue;
                    }
                }

                // The failed reply itself is returned, so the caller still sees its StatusCode and
                // Reason.
                status.MarkFailure();
                status.MarkFallback();
                status.SetError(reply.Reason);
                return reply;
            }
        }

        /// <summary>
        /// Makes one HTTP attempt. It records only timeouts and the last error; ChatAsync owns the
        /// request, success, failure and fallback counters.
        /// </summary>
        private async Task<AiReply> SendOnceAsync(AiRequest request, CancellationToken ct)
        {
            using (var cts = new CancellationTokenSource())
            {
                // The timer starts before the payload is built, so the configured window covers
                // building the request, sending it and reading the whole body.
                cts.CancelAfter(TimeSpan.FromSeconds(config.SafeTimeoutSeconds));
                // The linked token fires on either caller cancellation or our timeout;
                // cts.IsCancellationRequested is checked later to tell the two apart.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token))
                {
                    // Temperature is clamped to 0..1.5 and max_tokens has a floor of 32: for
                    // example, 2.0 becomes 1.5 and 10 becomes 32. Null prompts are sent as empty
                    // strings, and stream is false so the whole answer arrives in one body.
                    var payload = new JObject
                    {
                        ["model"] = config.Model,
                        ["messages"] = new JArray
                        {
                            new JObject { ["role"] = "system", ["content"] = request.SystemPrompt ?? string.Empty },
                            new JObject { ["role"] = "user", ["content"] = request.UserPrompt ?? string.Empty }
                        },
                        ["temperature"] = Math.Max(0f, Math.Min(1.5f, request.Temperature)),
                        ["max_tokens"] = Math.Max(32, request.MaxTokens),
                        ["stream"] = false
                    };

                    // Thinking models burn the whole token budget on hidden reasoning unless told not to
                    if (IsLocalEndpoint && !string.IsNullOrWhiteSpace(config.ReasoningEffort))
                    {
                        // reasoning_effort is sent only to loopback endpoints, and only when
                        // config holds a non-blank value.
                        payload["reasoning_effort"] = config.ReasoningEffort;
                    }

                    using (var req = new HttpRequestMessage(HttpMethod.Post, config.ApiUrl))
                    {
                        // Local endpoints ignore the bearer.
                        if (HasKey)
                        {
                            // The bearer header is added whenever a key exists, local endpoints
                            // included.
                            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                        }

                        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        req.Headers.TryAddWithoutValidation("User-Agent", "ZendeniaGame/1.0");
                        req.Headers.TryAddWithoutValidation("Accept-Language", "ru-RU,ru;q=0.9,en;q=0.5");
                        req.Content = new StringContent(payload.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json");

                        try
                        {
                            // ResponseContentRead buffers the whole body while the linked token is
                            // active, so a slow download also counts against the timeout.
                            using (HttpResponseMessage response = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false))
                            {
                                int code = (int)response.StatusCode;
                                if (!response.IsSuccessStatusCode)
                                {
                                    // Retry-After is read before the body; the body read is
                                    // best-effort because it only feeds ClassifyFailure. The code
                                    // and reason go back through HttpFailure so ChatAsync can
                                    // decide on a retry.
                                    double retryAfter = ReadRetryAfter(response);
                                    string errBody = string.Empty;
                                    try
                                    {
                                        errBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                    }
                                    catch (Exception)
                                    {
                                        // body is only used for failure classification
                                    }

                                    string why = ClassifyFailure(code, errBody);
                                    status.SetError(why);
                                    return AiReply.HttpFailure(code, why, retryAfter);
                                }

                                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                string text = ExtractContent(body);
                                // A 2xx response with no usable text becomes an "empty_choice"
                                // fallback rather than a success.
                                if (string.IsNullOrWhiteSpace(text))
                                {
                                    status.SetError("empty_choice");
                                    return AiReply.FallbackReply("empty_choice");
                                }

                                return AiReply.Success(text.Trim());
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Distinguish our timeout from a real cancellation
                            if (cts.IsCancellationRequested)
                            {
                                // Only our own timer fired, so this is counted as a timeout rather
                                // than a cancellation.
                                status.MarkTimeout();
                                status.SetError("timeout");
                                return AiReply.FallbackReply("timeout");
                            }

                            // The caller's token was cancelled; no timeout is counted.
                            status.SetError("cancelled");
                            return AiReply.FallbackReply("cancelled");
                        }
                        catch (HttpRequestException requestFailure)
                        {
                            // The full exception chain goes into LastError, while the reply
                            // carries only the short "network" tag.
                            string why = Describe(requestFailure);
                            status.SetError("network:" + why);
                            return AiReply.FallbackReply("network");
                        }
                        catch (Exception problem)
                        {
                            // Any other exception raised inside the try, for example while parsing
                            // the body, is reported as a gateway problem with its full chain.
                            status.SetError("gateway:" + Describe(problem));
                            return AiReply.FallbackReply("gateway");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds "Type: message" and adds " &lt;- Type: message" for each inner exception, for
        /// example "HttpRequestException: ... &lt;- SocketException: ...".
        /// </summary>
        private static string Describe(Exception exception)
        {
            if (exception == null)
            {
                return "unknown";
            }

            string value = exception.GetType().Name + ": " + exception.Message;
            Exception inner = exception.InnerException;
            while (inner != null)
            {
                value += " <- " + inner.GetType().Name + ": " + inner.Message;
                inner = inner.InnerException;
            }

            return value;
        }

        /// <summary>
        /// Reads choices[0].message.content, and falls back to choices[0].text. An empty choices
        /// array or malformed JSON throws inside the try and gives an empty string, which
        /// SendOnceAsync reports as "empty_choice".
        /// </summary>
        private static string ExtractContent(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            try
            {
                JObject response = JObject.Parse(body);
                JToken choice = response["choices"]?[0];
                if (choice == null)
                {
                    return string.Empty;
                }

                JToken content = choice["message"]?["content"];
                if (content != null)
                {
                    // Non-string content, such as an array of parts, is returned as compact JSON
                    // text rather than dropped.
                    return content.Type == Newtonsoft.Json.Linq.JTokenType.String ? content.ToString() : content.ToString(Formatting.None);
                }

                // some providers return text
                return choice["text"]?.ToString() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the delta in seconds, or the HTTP date minus the current time, never below 0. A
        /// date 2 s in the past gives 0, as does a missing or unreadable header; ChatAsync waits 1
        /// s for a 0.
        /// </summary>
        private static double ReadRetryAfter(HttpResponseMessage response)
        {
            try
            {
                if (response.Headers.RetryAfter == null)
                {
                    return 0.0;
                }

                if (response.Headers.RetryAfter.Delta.HasValue)
                {
                    return Math.Max(0.0, response.Headers.RetryAfter.Delta.Value.TotalSeconds);
                }

                if (response.Headers.RetryAfter.Date.HasValue)
                {
                    return Math.Max(0.0, (response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow).TotalSeconds);
                }
            }
            catch (Exception)
            {
                // header is best-effort
            }

            return 0.0;
        }

        /// <summary>Maps HTTP status + body to a stable status-panel reason.</summary>
        private static string ClassifyFailure(int statusCode, string body)
        {
            // Body text is checked before status codes. A 429 whose body mentions
            // FreeUsageLimitError becomes "free_limit", which is never retried, instead of
            // "rate_limited". A body containing "insufficient" gives "no_credits" whatever the
            // code. Codes not listed give "http_" plus the code, for example "http_500".
            string text = body ?? string.Empty;
            if (text.IndexOf("FreeUsageLimitError", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "free_limit";
            }

            if (text.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "no_credits";
            }

            if (statusCode == 401)
            {
                return "unauthorized";
            }

            if (statusCode == 403)
            {
                return "forbidden";
            }

            if (statusCode == 402)
            {
                return "no_credits";
            }

            if (statusCode == 404)
            {
                return "endpoint_not_found";
            }

            if (statusCode == 429)
            {
                return "rate_limited";
            }

            return "http_" + statusCode;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // Only the HttpClient, and with it the handler, is released; status and config are
            // left to whoever holds them.
            http?.Dispose();
        }
    }
}
