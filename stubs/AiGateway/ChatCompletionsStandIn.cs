// Stand-in for the chat-completions service that the server's AiGatewayClient calls (ai_config.json apiUrl).
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zendenia.Stubs.AiGateway
{
    /// <summary>
    /// Answers POSTed chat-completions requests on 127.0.0.1 from what each request holds, with no
    /// model: a quest request (its system prompt carries the quest schema) gets an eliminate quest
    /// built from the target faction and bounds named in the prompt; any other request gets one
    /// short line built from the NPC, the hour and the player's words in the prompt.
    /// </summary>
    public sealed class ChatCompletionsStandIn : IDisposable
    {
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly HttpListener listener = new HttpListener();

        public ChatCompletionsStandIn(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>Number of requests answered.</summary>
        public int Answered { get; private set; }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Dispose closed the listener.
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                int status = 200;
                string answer;
                try
                {
                    answer = Answer(body);
                }
                catch (Exception e)
                {
                    // A request that is not chat-completions JSON gets an error body, as the service gives.
                    status = 400;
                    answer = new JsonObject { ["error"] = new JsonObject { ["message"] = e.Message } }.ToJsonString();
                }

                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
                Answered++;
            }
        }

        /// <summary>The response body for one request body.</summary>
        public static string Answer(string requestBody)
        {
            JsonNode request = JsonNode.Parse(requestBody);
            string system = string.Empty;
            string user = string.Empty;
            foreach (JsonNode message in request["messages"].AsArray())
            {
                string role = (string)message["role"];
                if (role == "system") system += (string)message["content"];
                else if (role == "user") user += (string)message["content"];
            }

            string content = system.Contains("deadlineGameMinutes", StringComparison.Ordinal)
                ? Quest(system, user)
                : Line(system, user);
            return new JsonObject
            {
                ["id"] = "standin-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["model"] = (string)request["model"] ?? string.Empty,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                    ["finish_reason"] = "stop",
                }),
            }.ToJsonString(Plain);
        }

        /// <summary>An eliminate quest within the bounds the prompt states.</summary>
        private static string Quest(string system, string user)
        {
            string who = Find(system, @"Ты — ([^,\n]+), лидер", "Лидер");
            string faction = Find(system, "лидер фракции «([^»]+)»", "лагерь");
            string target = Find(system, "npcFaction ровно \"([a-z]+)\"", "bandits");
            string asker = Find(user, "«([^»]+)»", "Выживший");
            int minCount = Number(system, @"npcCount (\d+)\.\.", 1);
            int maxTalons = Number(system, @"talons не больше (\d+)", 60);
            int minRep = Number(system, @"rep (\d+)\.\.", 5);
            int minDeadline = Number(system, @"deadlineGameMinutes (\d+)\.\.", 30);
            // One more head for every 20 letters of the asker's name, kept within 1..5.
            int count = Math.Clamp(minCount + asker.Length / 20, 1, 5);
            string enemies = target == "order" ? "орденцев" : "налётчиков";
            var quest = new JsonObject
            {
                ["title"] = Cut("Поручение: " + who, 60),
                ["description"] = Cut(asker + ", " + faction + " просит убрать " + enemies + ": " + count + ".", 240),
                ["type"] = "eliminate",
                ["target"] = new JsonObject { ["itemId"] = null, ["count"] = 0, ["npcFaction"] = target, ["npcCount"] = count },
                ["reward"] = new JsonObject { ["talons"] = Math.Min(maxTalons, 20 * count), ["itemId"] = null, ["itemCount"] = 0, ["rep"] = Math.Max(10, minRep) },
                ["deadlineGameMinutes"] = Math.Max(minDeadline, 60 * count),
            };
            return quest.ToJsonString(Plain);
        }

        /// <summary>A short in-role line with the time of day and the player's words; the server names the speaker.</summary>
        private static string Line(string system, string user)
        {
            string phase = Find(system, @"Сейчас \d\d:\d\d, погода: [^,]+, ([^.(\n]+)", "день").Trim();
            string weather = Find(system, @"погода: ([^,\n]+)", "морось");
            string said = Find(user, "«([^»]*)»", string.Empty);
            return Cut("Слышу: «" + said + "». А тут " + weather + ", " + phase + ". Ступай, пока тихо.", 240);
        }

        private static string Find(string text, string pattern, string fallback)
        {
            Match match = Regex.Match(text, pattern);
            return match.Success ? match.Groups[1].Value : fallback;
        }

        private static int Number(string text, string pattern, int fallback)
        {
            Match match = Regex.Match(text, pattern);
            return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : fallback;
        }

        private static string Cut(string text, int max) => text.Length > max ? text.Substring(0, max) : text;
    }
}
