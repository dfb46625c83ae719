using System;
using System.IO;
using Newtonsoft.Json;

namespace Zendenia.Core.Config
{
    /// <summary>
    /// Настройки сервера из config.json в папке данных. Отсутствующие в файле ключи
    /// получают значения по умолчанию.
    /// </summary>
    public sealed class ServerConfig
    {
        public string WorldName = "Zendenia";
        public long WorldSeed = 20261116;
        public int Port = 7777;
        /// <summary>Empty means the default folder (ServerBootstrap.ResolveDataDirectory).</summary>
        public string DataDirectory = string.Empty;
        public int MaxPlayers = 30;
        public int MaxQueuedPlayers = 10;
        public int TickRate = 30;
        public int InterestRadius = 128;
        /// <summary>Loopback HTTP port of the status and account service; 0 or below turns it off.</summary>
        public int StatusPort = 7778;
        public bool EnableServerConsole = true;
        public int ChunkLoadRadius = 2;
        public float WorldStartHour = 8f;
        public int AutoSaveSeconds = 30;
        public int BackupEverySaves = 12;
        /// <summary>Owner name that may log in without an account from an address in AdminIpWhitelist.</summary>
        public string AdminName = "Владыка";
        /// <summary>Addresses separated by commas, semicolons or spaces. Empty allows none.</summary>
        public string AdminIpWhitelist = "127.0.0.1, ::1";
        public float LootSpawnIntervalSeconds = 60f;
        public float LootNearbyRadius = 24f;
        public float LootSightRange = 48f;
        public float LootPointCooldownSeconds = 900f;
        public int LootItemsPerSpawn = 4;
        public int WorldItemCleanupMinutes = 10;
        public int MaxWorldItems = 1500;
        public bool DebugSearchlights;

        /// <summary>
        /// Reads the file, or returns defaults when it is missing or unreadable. A missing file is
        /// written with the defaults; an unreadable one is left as it is.
        /// </summary>
        public static ServerConfig LoadOrCreate(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    // A file holding only null gives defaults.
                    return JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(path)) ?? new ServerConfig();
                }
                catch (Exception e)
                {
                    Log.Warn("[Config] Не удалось прочитать " + path + ": " + e.Message);
                    return new ServerConfig();
                }
            }
            var config = new ServerConfig();
            config.Save(path);
            return config;
        }

        public void Save(string path)
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception e)
            {
                Log.Warn("[Config] Не удалось сохранить " + path + ": " + e.Message);
            }
        }
    }
}
