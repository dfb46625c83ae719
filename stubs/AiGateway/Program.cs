// Stand-in for the chat-completions service that the server's AiGatewayClient calls (ai_config.json apiUrl).
using System;
using System.Threading;

namespace Zendenia.Stubs.AiGateway
{
    /// <summary>
    /// Serves the stand-in on 127.0.0.1 until Ctrl+C. Usage: AiGateway [port] (default 8089);
    /// the server's apiUrl is then http://127.0.0.1:&lt;port&gt;/v1/chat/completions.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            using var gateway = new ChatCompletionsStandIn(port);
            gateway.Start();
            Console.WriteLine("[AiGateway] http://127.0.0.1:" + port + "/v1/chat/completions");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
