/*
 * Appends one JSON object per line for each command run from the console or by a player. Each line
 * records the time, who ran it, their role, the source, the command, the target and the detail.
 * Lines go to a daily file under Logs in the given root. A write error is only logged as a
 * warning, so audit logging never interrupts the command.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Zendenia.Core.Commands
{
    // Учёт действий администраторов и владельца: кто, когда и что выполнил.
    public sealed class AuditLogger
    {
        private readonly string directory;
        private readonly object gate = new object();

        public AuditLogger(string rootDirectory)
        {
            directory = Path.Combine(rootDirectory, "Logs");
            // Creates the Logs folder at construction; CreateDirectory does nothing if it already
            // exists.
            System.IO.Directory.CreateDirectory(directory);
        }

        public string Directory => directory;

        public void Log(CommandContext context, string command, string target, string detail = "")
        {
            // A null context is dropped without a record.
            if (context == null) return;
            try
            {
                // The date in the file name is UTC, so files roll over at UTC midnight.
                string file = Path.Combine(directory, string.Format("admin_{0:yyyyMMdd}.jsonl", DateTime.UtcNow));
                string line = JsonConvert.SerializeObject(new
                {
                    time = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    playerId = context.PlayerId,
                    player = context.PlayerName,
                    role = context.Role.ToString(),
                    source = context.Source,
                    command,
                    target = target ?? string.Empty,
                    detail = detail ?? string.Empty
                }) + "\n";
                // The lock keeps two callers on this instance from appending at the same time, so
                // their lines do not interleave.
                lock (gate) File.AppendAllText(file, line, Encoding.UTF8);
            }
            catch (Exception ex) { Zendenia.Core.Log.Warn("[Audit] Не удалось записать действие: " + ex.Message); }
        }
    }
}
