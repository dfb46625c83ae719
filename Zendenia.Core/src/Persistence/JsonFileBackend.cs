using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Zendenia.Core.Model;

namespace Zendenia.Core.Persistence
{
    /// <summary>
    /// Player records in players.jsonl: every upsert appends one line at once, and the last line
    /// per id wins on load. Compacting rewrites the file with one line per player through a temp
    /// file, so a crash leaves either the old or the new file. Main thread only: the web side's
    /// account calls reach it through ServerStatusService.Tick.
    /// </summary>
    public sealed class JsonFileBackend : ISaveBackend
    {
        private const string PlayersFile = "players.jsonl";
        private const string BackupsFolder = "backups";

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new FieldsOnlyContractResolver()
        };

        private readonly Dictionary<int, PlayerRecord> players = new Dictionary<int, PlayerRecord>();
        private readonly string root;
        private readonly string path;
        private bool disposed;

        public JsonFileBackend(string root)
        {
            Directory.CreateDirectory(root);
            this.root = root;
            path = Path.Combine(root, PlayersFile);
            // Superseded or broken lines (e.g. a half-written last line) are dropped right away.
            if (Load() != players.Count) Compact();
        }

        public string Root { get { return root; } }

        /// <summary>A copy, so callers may upsert while they enumerate it (PlayerRegistry.SaveAll).</summary>
        public IReadOnlyCollection<PlayerRecord> Players
        {
            get { return new List<PlayerRecord>(players.Values); }
        }

        public PlayerRecord GetPlayer(int id)
        {
            PlayerRecord record;
            return players.TryGetValue(id, out record) ? record : null;
        }

        public void UpsertPlayer(PlayerRecord record)
        {
            if (record == null) return;
            players[record.Id] = record;
            // A failed write is only logged; the record stays in memory and the next compact
            // writes it.
            try { File.AppendAllText(path, JsonConvert.SerializeObject(record, JsonSettings) + "\n", Encoding.UTF8); }
            catch (Exception e) { Log.Warn("[Save] Не удалось записать игрока #" + record.Id + ": " + e.Message); }
        }

        /// <summary>
        /// Every upsert is already on disk, so only compact does work: it rewrites the file with
        /// one line per player.
        /// </summary>
        public void Flush(bool compact = false)
        {
            if (compact) Compact();
        }

        /// <summary>
        /// Compacts, then copies the data folder (without backups and Logs) into
        /// backups/&lt;tag&gt;_&lt;yyyyMMdd_HHmmss&gt;.
        /// </summary>
        public void Backup(string tag)
        {
            Compact();
            string name = (string.IsNullOrWhiteSpace(tag) ? "manual" : tag.Trim()) + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            string target = Path.Combine(root, BackupsFolder, name);
            try
            {
                CopyFolder(root, target, true);
                Log.Info("[Save] Резервная копия: " + target);
            }
            catch (Exception e)
            {
                Log.Warn("[Save] Не удалось сделать резервную копию " + target + ": " + e.Message);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Compact();
        }

        /// <summary>Returns the number of non-blank lines read.</summary>
        private int Load()
        {
            // A temp file left by a crash during compacting is incomplete; players.jsonl is intact.
            if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
            List<PlayerRecord> records = JsonLines.Load<PlayerRecord>(path, JsonSettings, "[Save]", out int lineCount);
            foreach (PlayerRecord record in records)
            {
                players[record.Id] = record;
            }
            Log.Info("[Save] Загружено игроков: " + players.Count + " (" + path + ")");
            // An unreadable file is kept as it is; compacting over it would lose the unread players.
            return lineCount < 0 ? players.Count : lineCount;
        }

        private void Compact()
        {
            JsonLines.Save(path, players.Values, JsonSettings, "[Save]");
        }

        private static void CopyFolder(string source, string target, bool top)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                string name = Path.GetFileName(folder);
                // Earlier backups and the audit logs stay out of the copy.
                if (top && (name == BackupsFolder || name == "Logs")) continue;
                CopyFolder(folder, Path.Combine(target, name), false);
            }
        }
    }
}
