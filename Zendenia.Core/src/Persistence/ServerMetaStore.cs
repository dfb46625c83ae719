/*
 * Keeps server-wide metadata in meta.json under a root folder and hands out player ids in
 * sequence, saving the counter after each change. One lock guards the counter, meta file writes
 * and appends to JSON-lines files in the same folder. The constructor loads or creates the
 * metadata, repairs missing values and saves at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Zendenia.Core.Services;

namespace Zendenia.Core.Persistence
{
    /// <summary>
    /// Уникальная выдача ID игрокам. Хранится в meta.json: следующий свободный ID,
    /// базовый сид и имя мира.
    /// </summary>
    public sealed class ServerMetaStore
    {
        private readonly object gate = new object();
        private readonly string root;
        private readonly string path;
        public ServerMeta Data { get; private set; }

        public string Root { get { return root; } }

        /// <summary>
        /// Used by the JSON-lines helpers only: fields-only contract with nulls omitted, whereas
        /// meta.json is read and written with default settings.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new FieldsOnlyContractResolver()
        };

        public ServerMetaStore(string root, long defaultValueSeed, string defaultWorldName)
        {
            System.IO.Directory.CreateDirectory(root);
            this.root = root;
            this.path = System.IO.Path.Combine(root, "meta.json");
            // A missing or unreadable file yields defaults with NextPlayerId 1; loaded values are
            // then repaired, so a stored 0 seed or blank name takes the defaults.
            ServerMeta loaded = Load();
            if (loaded == null)
            {
                loaded = new ServerMeta
                {
                    WorldSeed = defaultValueSeed,
                    WorldName = defaultWorldName,
                    NextPlayerId = 1
                };
            }
            Data = loaded;
            if (Data.NextPlayerId < 1) Data.NextPlayerId = 1;
            if (Data.WorldSeed == 0) Data.WorldSeed = defaultValueSeed;
            if (string.IsNullOrEmpty(Data.WorldName)) Data.WorldName = defaultWorldName;
            // Writes the repaired values back even when nothing was loaded.
            Save();
        }

        private ServerMeta Load()
        {
            // Any read or parse error is logged and treated like a missing file.
            try
            {
                if (!System.IO.File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<ServerMeta>(System.IO.File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Log.Warn("[Meta] Не удалось прочитать " + path + ": " + e.Message);
                return null;
            }
        }

        public void Save()
        {
            lock (gate)
            {
                // Write failures are logged and swallowed, so callers never see them.
                try { System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(Data, Formatting.Indented)); }
                catch (Exception e) { Log.Warn("[Meta] Не удалось сохранить " + path + ": " + e.Message); }
            }
        }

        public int AllocateId()
        {
            int id;
            // Read, increment and save share one lock, and Save re-enters it on the same thread,
            // which Monitor allows; with NextPlayerId 7 this returns 7 and stores 8, even if the
            // save fails.
            lock (gate)
            {
                id = Data.NextPlayerId;
                Data.NextPlayerId = id + 1;
                Save();
                Log.Info(string.Format("[Meta] Выдан постоянный ID #{0}", id));
            }
            return id;
        }

        /// <summary>Если игроки уже есть (восстановление), следующий ID не должен их пересекать.</summary>
        public void EnsureAbove(int highestExistingId)
        {
            lock (gate)
            {
                // With highestExistingId 12 and NextPlayerId 10 the counter becomes 13; at 13 or
                // more nothing changes or is written.
                if (Data.NextPlayerId <= highestExistingId)
                {
                    Data.NextPlayerId = highestExistingId + 1;
                    Save();
                }
            }
        }

        public string PathFor(string fileName)
        {
            // A blank name returns the root folder itself.
            if (string.IsNullOrWhiteSpace(fileName)) return root;
            return Path.Combine(root, fileName);
        }

        public List<T> LoadJsonLines<T>(string fileName)
        {
            return JsonLines.Load<T>(PathFor(fileName), JsonSettings, "[Meta]", out _);
        }

        public void AppendJsonLine<T>(string fileName, T value)
        {
            if (value == null) return;
            string path = PathFor(fileName);
            lock (gate)
            {
                // Each value becomes one UTF-8 JSON line; null values are skipped and errors are
                // logged.
                try { File.AppendAllText(path, JsonConvert.SerializeObject(value, JsonSettings) + "\n", Encoding.UTF8); }
                catch (Exception e) { Log.Warn("[Meta] Не удалось записать " + fileName + ": " + e.Message); }
            }
        }
    }
}
