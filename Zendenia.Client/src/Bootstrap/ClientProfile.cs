/*
 * Keeps the client's persistent profile in a static ClientProfileData, stored as JSON under the
 * user's application-data folder and mirrored in PlayerPrefs. Load reads the JSON and falls back
 * to PlayerPrefs for identity when it finds no positive PlayerId. It then sanitizes the name,
 * fills blank server fields and replaces any server other than DefaultServerIp and
 * DefaultServerPort. Save writes both stores, and SetServer, ApplyServerProfile and
 * EnsureOfficialServer all end by calling it. Until Load runs, Data holds only the defaults.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Zendenia.Client.Bootstrap
{
    [Serializable]
    public sealed class ClientProfileData
    {
        /// <summary>
        /// Zero or below means no id: Load then reads PlayerPrefs, and ApplyServerProfile ignores
        /// such values.
        /// </summary>
        public int PlayerId;

        public string Token = string.Empty;

        public string Name = "Выживший";

        public bool IntroSeen;

        /// <summary>
        /// ApplyServerProfile ignores 0, so a stored non-zero mode is never reset to 0 from the
        /// server.
        /// </summary>
        public int CameraMode;

        public float MouseSensitivity = 1f;

        public string ServerIp = string.Empty;

        public string ServerPort = string.Empty;
    }

    public static class ClientProfile
    {
        /// <summary>
        /// The address after "-server" on the command line, else the official server. A host that
        /// runs the client in its own process may set it before the client starts.
        /// </summary>
        public static string DefaultServerIp { get; set; } = ServerArgument() ?? "203.0.113.10";

        /// <summary>
        /// Kept as text, like ServerPort in the data.
        /// </summary>
        public const string DefaultServerPort = "7777";

        /// <summary>
        /// PlayerPrefs keys that mirror the JSON fields written by Save.
        /// </summary>
        private const string PrefsId = "zendenia.playerId";

        private const string PrefsToken = "zendenia.token";

        private const string PrefsName = "zendenia.name";

        private const string PrefsIntro = "zendenia.introSeen";

        private const string PrefsServerIp = "zendenia.server.ip";

        private const string PrefsServerPort = "zendenia.server.port";

        /// <summary>
        /// Load and Reset replace this object as a whole, so a reference held across those calls
        /// points at the old data.
        /// </summary>
        public static ClientProfileData Data { get; private set; } = new ClientProfileData();

        public static string Directory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zendenia");

        public static string FilePath => Path.Combine(Directory, "profile.json");

        public static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A JSON file that can't be read or parsed lands in the catch and resets Data;
                    // a missing file or a literal null leaves Data as it was.
                    ClientProfileData loaded = JsonConvert.DeserializeObject<ClientProfileData>(File.ReadAllText(FilePath));
                    if (loaded != null)
                        Data = loaded;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[Profile] Не удалось прочитать профиль: {exception.Message}");
                Data = new ClientProfileData();
            }

            // Only identity fields fall back to PlayerPrefs, and the token is read only when a
            // positive id was found there.
            if (Data.PlayerId <= 0)
            {
                Data.PlayerId = PlayerPrefs.GetInt(PrefsId, 0);
                Data.Token = Data.PlayerId <= 0 ? string.Empty : PlayerPrefs.GetString(PrefsToken, string.Empty);
                // The current name, default or from JSON, is the fallback when no key is stored.
                Data.Name = PlayerPrefs.GetString(PrefsName, Data.Name);
                Data.IntroSeen = PlayerPrefs.GetInt(PrefsIntro, 0) == 1;
            }

            // Sanitizing runs after both sources, so a name from either one is cleaned.
            Data.Name = Zendenia.Core.Services.Identity.SanitizeName(Data.Name);
            NormalizeServer();
            // Runs after NormalizeServer, so the final address is always the default pair; it
            // saves only when something changed.
            EnsureOfficialServer();
        }

        /// <summary>Старый адрес из профиля не мешает — всегда используется официальный сервер.</summary>
        public static void EnsureOfficialServer()
        {
            // Ordinal comparison is exact, so even " 7777" counts as different and triggers a
            // rewrite and save.
            if (string.Equals(Data.ServerIp, DefaultServerIp, StringComparison.Ordinal)
                && string.Equals(Data.ServerPort, DefaultServerPort, StringComparison.Ordinal))
                return;

            string previous = $"{Data.ServerIp}:{Data.ServerPort}";
            Data.ServerIp = DefaultServerIp;
            Data.ServerPort = DefaultServerPort;
            Save();
            Debug.Log($"[Profile] Адрес сервера {previous} заменён на {DefaultServerIp}:{DefaultServerPort}");
        }

        public static void SetServer(string ip, string port)
        {
            // Blank input falls back to the defaults; otherwise the value is trimmed. The next
            // Load replaces any non-default pair again.
            Data.ServerIp = string.IsNullOrWhiteSpace(ip) ? DefaultServerIp : ip.Trim();
            Data.ServerPort = string.IsNullOrWhiteSpace(port) ? DefaultServerPort : port.Trim();
            Save();
        }

        private static void NormalizeServer()
        {
            // A loopback address is treated as unset.
            if (Data.ServerIp == "127.0.0.1")
                Data.ServerIp = DefaultServerIp;
            // A blank field tries PlayerPrefs, and the following checks catch a blank value stored
            // there.
            if (string.IsNullOrWhiteSpace(Data.ServerIp))
                Data.ServerIp = PlayerPrefs.GetString(PrefsServerIp, DefaultServerIp);
            if (string.IsNullOrWhiteSpace(Data.ServerPort))
                Data.ServerPort = PlayerPrefs.GetString(PrefsServerPort, DefaultServerPort);

            if (string.IsNullOrWhiteSpace(Data.ServerIp))
                Data.ServerIp = DefaultServerIp;
            if (string.IsNullOrWhiteSpace(Data.ServerPort))
                Data.ServerPort = DefaultServerPort;
        }

        private static string ServerArgument()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Uses the first "-server"; if it is the last argument, null is returned and the
            // built-in address applies.
            int index = Array.IndexOf(args, "-server");
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }

        public static void Save()
        {
            try
            {
                // A failed file write is only logged; PlayerPrefs below are still written, so one
                // store keeps the data.
                System.IO.Directory.CreateDirectory(Directory);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Data, Formatting.Indented));
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[Profile] Не удалось сохранить профиль: {exception.Message}");
            }

            PlayerPrefs.SetInt(PrefsId, Data.PlayerId);
            // Null fields are stored as empty text or the defaults, since PlayerPrefs takes
            // non-null strings here.
            PlayerPrefs.SetString(PrefsToken, Data.Token ?? string.Empty);
            PlayerPrefs.SetString(PrefsName, Data.Name ?? string.Empty);
            PlayerPrefs.SetInt(PrefsIntro, Data.IntroSeen ? 1 : 0);
            PlayerPrefs.SetString(PrefsServerIp, Data.ServerIp ?? DefaultServerIp);
            PlayerPrefs.SetString(PrefsServerPort, Data.ServerPort ?? DefaultServerPort);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Id, token and name change only when the server sends a usable value, and so does
        /// CameraMode (the server never learns the V toggle, so its 0 would undo the saved view);
        /// IntroSeen is always taken as sent.
        /// </summary>
        public static void ApplyServerProfile(int playerId, string token, string name, bool introSeen, int cameraMode)
        {
            // A non-positive id, or an empty or null token or name, leaves the stored value
            // unchanged.
            if (playerId > 0)
                Data.PlayerId = playerId;
            if (!string.IsNullOrEmpty(token))
                Data.Token = token;
            if (!string.IsNullOrEmpty(name))
                Data.Name = name;

            Data.IntroSeen = introSeen;
            if (cameraMode != 0)
                Data.CameraMode = cameraMode;
            Save();
        }

        public static void Reset()
        {
            // Data goes back to defaults without calling Save, and the JSON file is not touched,
            // so a later Load reads it again unless Save runs first.
            Data = new ClientProfileData();
            PlayerPrefs.DeleteKey(PrefsId);
            PlayerPrefs.DeleteKey(PrefsToken);
            PlayerPrefs.DeleteKey(PrefsIntro);
            PlayerPrefs.DeleteKey(PrefsServerIp);
            PlayerPrefs.DeleteKey(PrefsServerPort);
            PlayerPrefs.Save();
        }
    }
}
