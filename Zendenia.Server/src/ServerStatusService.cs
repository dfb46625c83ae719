using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Model;
using UnityEngine;

namespace Zendenia.Server
{
    /// <summary>
    /// HTTP-сервис состояния и аккаунтов для сайта: GET /status, POST /register, /link, /check.
    /// Listens on 127.0.0.1 only, so just programs on this machine (the site's backend) reach it;
    /// the endpoints carry no further authentication.
    /// </summary>
    public sealed class ServerStatusService
    {
        /// <summary>How long a request waits for the main thread before it gets 503.</summary>
        private const int MainThreadTimeoutMs = 5000;

        private readonly ServerRuntime runtime;
        private readonly int port;
        private readonly ConcurrentQueue<Job> inbox = new ConcurrentQueue<Job>();
        private HttpListener listener;

        /// <summary>
        /// Work for the main thread. State goes 0 (waiting) → 1 (taken by the tick) or 2 (given up
        /// by the listener after the timeout), so a job runs only if its caller still waits.
        /// </summary>
        private sealed class Job
        {
            public Func<JObject> Work;
            public JObject Result;
            public int State;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }

        public ServerStatusService(ServerRuntime runtime, int port)
        {
            this.runtime = runtime ?? throw new ArgumentNullException("runtime");
            this.port = port;
        }

        /// <summary>A port of 0 or below leaves the service off. A port in use is logged, not fatal.</summary>
        public void Start()
        {
            if (port <= 0 || listener != null) return;
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try
            {
                http.Start();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Status] Не удалось открыть порт {port}: {e.Message}");
                http.Close();
                return;
            }
            listener = http;
            new Thread(() => Serve(http)) { IsBackground = true, Name = "ZendeniaStatus" }.Start();
            Debug.Log($"[Status] HTTP-сервис: http://127.0.0.1:{port}/status");
        }

        public void Stop()
        {
            var http = listener;
            listener = null;
            if (http == null) return;
            try { http.Close(); }
            catch (Exception e) { Debug.LogWarning($"[Status] Ошибка при остановке: {e.Message}"); }
        }

        /// <summary>
        /// Called by ServerRuntime.Tick: requests touch the registry and game state only here, on the
        /// main thread. PlayerRegistry's accountGate does not cover the backend or the spawn search
        /// of CreateRecord. After Stop nothing runs and waiting requests time out.
        /// </summary>
        public void Tick()
        {
            if (listener == null) return;
            while (inbox.TryDequeue(out var job))
            {
                if (Interlocked.CompareExchange(ref job.State, 1, 0) != 0) continue;
                try { job.Result = job.Work(); }
                catch (Exception e) { job.Result = Answer(false, "Ошибка сервера: " + e.Message); }
                job.Done.Set();
            }
        }

        private void Serve(HttpListener http)
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try { context = http.GetContext(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception e) { Debug.LogWarning($"[Status] Ошибка запроса: {e.Message}"); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            bool get = request.HttpMethod == "GET";
            bool post = request.HttpMethod == "POST";
            if (get && path == "/status")
            {
                Reply(context, OnMainThread(Status));
                return;
            }
            if (!post || (path != "/register" && path != "/link" && path != "/check"))
            {
                Write(context.Response, 404, Answer(false, "Нет такого адреса."));
                return;
            }

            JObject body;
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
            }
            catch (Exception)
            {
                Write(context.Response, 400, Answer(false, "Тело запроса должно быть объектом JSON."));
                return;
            }

            string name = (string)body["name"];
            string email = (string)body["email"];
            string password = (string)body["password"];
            string token = (string)body["token"];
            Func<JObject> work;
            // The owner name stays reserved, so nobody can register it on the site.
            if (path == "/register") work = () => Outcome(runtime.Players.RegisterAccount(name, email, password, runtime.Config.AdminName));
            else if (path == "/link") work = () => Outcome(runtime.Players.LinkAccount(token, email, password));
            else work = () => Outcome(runtime.Players.CheckCredentials(name, password));
            Reply(context, OnMainThread(work));
        }

        private JObject Status()
        {
            return new JObject
            {
                ["ok"] = true,
                ["world"] = runtime.Config.WorldName,
                ["online"] = runtime.Players != null ? runtime.Players.OnlineCount : 0,
                ["maxPlayers"] = runtime.Config.MaxPlayers,
                ["queued"] = runtime.Queue != null ? runtime.Queue.QueuedCount : 0,
                ["hour"] = Math.Round(runtime.GameHour, 1),
                ["weather"] = runtime.Weather
            };
        }

        /// <summary>Null when the main thread did not take the job in time.</summary>
        private JObject OnMainThread(Func<JObject> work)
        {
            var job = new Job { Work = work };
            inbox.Enqueue(job);
            if (job.Done.Wait(MainThreadTimeoutMs)) return job.Result;
            // Taken meanwhile: it is running now, so its answer is worth the wait.
            if (Interlocked.CompareExchange(ref job.State, 2, 0) == 1)
            {
                job.Done.Wait();
                return job.Result;
            }
            return null;
        }

        private static void Reply(HttpListenerContext context, JObject result)
        {
            if (result == null) Write(context.Response, 503, Answer(false, "Сервер не отвечает."));
            else Write(context.Response, 200, result);
        }

        private static JObject Outcome(AuthResult result)
        {
            JObject answer = Answer(result.Success, result.Success ? string.Empty : result.Error);
            if (result.Success && result.Record != null)
            {
                answer["id"] = result.Record.Id;
                answer["name"] = result.Record.Name;
            }
            return answer;
        }

        private static JObject Answer(bool ok, string message)
        {
            return new JObject { ["ok"] = ok, ["message"] = message ?? string.Empty };
        }

        private static void Write(HttpListenerResponse response, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
