/*
 * Starts the dedicated server on a fresh temporary folder and checks it from outside: the files it
 * writes on first start, the console's replies, the game clock, and the HTTP status service with
 * its account registration. The HTTP requests go through Call, which keeps running server frames
 * until each request completes.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zendenia.Tests.Server
{
    public class ServerStartTests
    {
        [Fact]
        public void ServerStartsOnAFreshFolderAndTheConsoleAnswers()
        {
            using var server = new TestServer();
            Assert.True(File.Exists(Path.Combine(server.DataDir, "config.json")));
            Assert.True(File.Exists(Path.Combine(server.DataDir, "meta.json")));
            // With no player entered yet, the status reply is expected to contain "0/".
            Assert.Contains("0/", server.Console("status"));
            Assert.Contains("12", server.Console("time 12"));
            // The last argument is decimal precision, so the hour must equal 12 when rounded to
            // one decimal place.
            Assert.Equal(12f, server.Runtime.Clock.GameHour, 1);
        }

        [Fact]
        public void StatusServiceAnswersAndRegistersAnAccount()
        {
            using var server = new TestServer();
            // For a fresh folder, StatusPort is the free loopback port that TestServer picked, so
            // the client targets this test's own server.
            using var http = new HttpClient { BaseAddress = new System.Uri($"http://127.0.0.1:{server.Config.StatusPort}/") };

            var status = JObject.Parse(Call(server, http.GetAsync("status")));
            Assert.Equal(server.Config.WorldName, (string)status["world"]);
            Assert.Equal(server.Config.MaxPlayers, (int)status["maxPlayers"]);

            var body = new StringContent("{\"name\":\"Volkov\",\"email\":\"v@example.org\",\"password\":\"secret-pass\"}", Encoding.UTF8, "application/json");
            var registered = JObject.Parse(Call(server, http.PostAsync("register", body)));
            Assert.True((bool)registered["ok"], (string)registered["message"]);
            Assert.NotNull(server.Runtime.Players.FindByName("Volkov"));
            Assert.Contains("Volkov", server.Console("inspect " + (int)registered["id"]));

            var again = new StringContent("{\"name\":\"Volkov\",\"email\":\"x@example.org\",\"password\":\"secret-pass\"}", Encoding.UTF8, "application/json");
            // The same name with a different email must still be refused.
            Assert.False((bool)JObject.Parse(Call(server, http.PostAsync("register", again)))["ok"]);
        }

        /// <summary>The service answers from the main thread, so frames run while the call waits.</summary>
        static string Call(TestServer server, System.Threading.Tasks.Task<HttpResponseMessage> call)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Each pass runs one server frame and then sleeps 5 ms so the request can be answered.
            // The wait gives up after 10 seconds of wall-clock time.
            while (!call.IsCompleted && clock.Elapsed.TotalSeconds < 10)
            {
                server.Frames(1);
                System.Threading.Thread.Sleep(5);
            }
            return call.Result.Content.ReadAsStringAsync().Result;
        }
    }
}
