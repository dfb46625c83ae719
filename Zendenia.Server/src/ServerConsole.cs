/*
 * Offers a stdin command console in batch mode or when -console is passed. A background thread
 * reads lines into a concurrent queue, and Update drains that queue on the main thread, runs each
 * line through the runtime's command registry, logs the response and audits the line. Bind must
 * run before Start, because Start leaves the console off when no runtime is set.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Zendenia.Core.Commands;
using UnityEngine;

namespace Zendenia.Server
{
    public sealed class ServerConsole : MonoBehaviour
    {
        private ServerRuntime runtime;
        private Thread thread;
        private volatile bool running;
        private readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();

        public void Bind(ServerRuntime serverRuntime)
        {
            runtime = serverRuntime;
        }

        private void Start()
        {
            if (runtime == null) return;
            var argumentConsole = Array.IndexOf(Environment.GetCommandLineArgs(), "-console") >= 0;
            if (!Application.isBatchMode && !argumentConsole) return;

            running = true;
            thread = new Thread(ReadLoop) { IsBackground = true, Name = "ZendeniaConsole" };
            thread.Start();
            Debug.Log("[Console] Серверная консоль активна. Введите help.");
        }

        private void ReadLoop()
        {
            while (running)
            {
                string line;
                try { line = Console.In.ReadLine(); }
                catch { break; }
                // A null line means end of input and ends the thread, and a read exception also
                // ends it through the break.
                if (line == null) return;
                if (string.IsNullOrWhiteSpace(line)) continue;
                queue.Enqueue(line);
            }
        }

        private void Update()
        {
            if (runtime == null) return;
            while (queue.TryDequeue(out var line))
            {
                // Commands run here, in Update, rather than on the reader thread, so they execute
                // on Unity's main thread.
                var ok = runtime.Commands.TryExecute(CommandContext.Console(), line, out var response);
                if (!string.IsNullOrEmpty(response))
                {
                    if (ok) Debug.Log("[Console] " + response);
                    else Debug.LogWarning("[Console] " + response);
                }
                // Every dequeued line is audited, whether or not the command succeeded.
                runtime.Audit.Log(CommandContext.Console(), "console", string.Empty, line);
            }
        }

        private void OnDestroy()
        {
            // The reader checks this flag only between reads, so a thread blocked in ReadLine
            // keeps waiting, but as a background thread it does not keep the process alive.
            running = false;
        }
    }
}
