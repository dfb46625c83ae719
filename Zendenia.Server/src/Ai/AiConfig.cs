/*
 * Holds the settings for the AI integration stored in ai.json, along with the rules for reading,
 * writing and repairing them. AiConfigStore.Load turns the file into an AiConfig and then calls
 * EnsureDefaults. EnsureDefaults replaces blank strings, null sections and out-of-range numbers
 * with defaults, so callers can read the nested sections without null checks. A file that is
 * missing or cannot be parsed gives a config with Enabled false; LoadOrCreate instead writes a
 * template when the file is absent. The API key is not a field of AiConfig: Save copies the
 * existing apiKey over from the file on disk, and ResolveApiKey checks environment variables
 * before that file.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core;

namespace Zendenia.Server.Ai
{
    /// <summary>
    /// Rate-limit section. EnsureDefaults resets GlobalPerMinute and MaxPending when they are zero
    /// or negative, but resets PerPlayerSeconds only when it is negative, so a per-player value of
    /// 0 is kept; RetryAfter429 and MaxRetries are used as loaded.
    /// </summary>
    [Serializable]
    public sealed class AiRateLimitConfig
    {
        [JsonProperty("globalPerMinute")] public int GlobalPerMinute = 12;
        [JsonProperty("perPlayerSeconds")] public int PerPlayerSeconds = 15;
        [JsonProperty("maxPending")] public int MaxPending = 8;
        [JsonProperty("retryAfter429")] public bool RetryAfter429 = true;
        [JsonProperty("maxRetries")] public int MaxRetries = 1;
    }

    /// <summary>
    /// NPC chat section. Both radii and MaxReplyChars go back to their defaults when zero or
    /// negative, while CacheSeconds is reset only when negative, so a value of 0 survives loading.
    /// </summary>
    [Serializable]
    public sealed class AiNpcChatConfig
    {
        [JsonProperty("triggerRadiusM")] public float TriggerRadiusM = 5f;
        [JsonProperty("broadcastRadiusM")] public float BroadcastRadiusM = 15f;
        [JsonProperty("maxReplyChars")] public int MaxReplyChars = 240;
        [JsonProperty("cacheSeconds")] public int CacheSeconds = 60;
    }

    /// <summary>
    /// Quest section. MaxRewardTalons, RewardItemMaxCount and PerPlayerPerHour are reset when zero
    /// or negative; Enabled, RepRewardMin and RepRewardMax are kept as loaded, with no check that
    /// the minimum is below the maximum.
    /// </summary>
    [Serializable]
    public sealed class AiQuestsConfig
    {
        [JsonProperty("enabled")] public bool Enabled = true;
        [JsonProperty("maxRewardTalons")] public int MaxRewardTalons = 60;
        [JsonProperty("rewardItemMaxCount")] public int RewardItemMaxCount = 3;
        [JsonProperty("repRewardMin")] public int RepRewardMin = 10;
        [JsonProperty("repRewardMax")] public int RepRewardMax = 20;
        [JsonProperty("perPlayerPerHour")] public int PerPlayerPerHour = 3;
    }

    /// <summary>
    /// <c>ai.json</c> — настройки AI-интеграции. Ключ API берётся из переменной окружения
    /// <see cref="ApiKeyEnv"/>; если она пустая — из поля <c>apiKey</c> в файле.
    /// </summary>
    public sealed class AiConfig
    {
        /// <summary>Канонический endpoint chat/completions.</summary>
        public const string DefaultApiUrl = "https://polza.ai/api/v1/chat/completions";
        /// <summary>Модель по умолчанию: дешёвая и быстрая для NPC-реплик.</summary>
        public const string DefaultModel = "deepseek/deepseek-v4-flash";
        /// <summary>Имя переменной окружения для ключа API.</summary>
        public const string DefaultKeyEnvironment = "ZENDENIA_AI_KEY";

        /// <summary>
        /// These initializers are the defaults both for a new object and for keys absent from the
        /// JSON, since the deserializer sets only the properties present in the text; the
        /// JsonProperty names must match the keys that BuildDocument writes.
        /// </summary>
        [JsonProperty("enabled")] public bool Enabled = true;
        [JsonProperty("apiUrl")] public string ApiUrl = DefaultApiUrl;
        [JsonProperty("apiKeyEnv")] public string ApiKeyEnv = DefaultKeyEnvironment;
        [JsonProperty("model")] public string Model = DefaultModel;
        /// <summary>
        /// EnsureDefaults resets zero or negative values to 10, but small positive values pass
        /// through and are only clamped when read through SafeTimeoutSeconds.
        /// </summary>
        [JsonProperty("timeoutSec")] public float TimeoutSeconds = 10f;
        [JsonProperty("cooldownPerPlayerSec")] public int CooldownPerPlayerSeconds = 15;
        /// <summary>
        /// Kept as text; EnsureDefaults turns a blank value into "none".
        /// </summary>
        [JsonProperty("reasoningEffort")] public string ReasoningEffort = "none";
        [JsonProperty("rateLimit")] public AiRateLimitConfig RateLimit = new AiRateLimitConfig();
        [JsonProperty("npcChat")] public AiNpcChatConfig NpcChat = new AiNpcChatConfig();
        [JsonProperty("quests")] public AiQuestsConfig Quests = new AiQuestsConfig();

        /// <summary>URL запроса chat/completions.</summary>
        [JsonIgnore]
        public string Endpoint { get { return ApiUrl; } }

        /// <summary>Таймаут не может быть меньше 0.05 с.</summary>
        public float SafeTimeoutSeconds
        {
            // Example: 0.01 in the file survives EnsureDefaults because it is positive, and reads
            // here as 0.05; 10 reads as 10.
            get { return TimeoutSeconds < 0.05f ? 0.05f : TimeoutSeconds; }
        }

        /// <summary>
        /// Repairs this object in place after construction or deserialization. Values that are
        /// already valid are left alone, so a second call changes nothing further.
        /// </summary>
        internal void EnsureDefaults()
        {
            if (string.IsNullOrWhiteSpace(ApiUrl)) { ApiUrl = DefaultApiUrl; }
            if (string.IsNullOrWhiteSpace(ApiKeyEnv)) { ApiKeyEnv = DefaultKeyEnvironment; }
            if (string.IsNullOrWhiteSpace(Model)) { Model = DefaultModel; }
            if (TimeoutSeconds <= 0f) { TimeoutSeconds = 10f; }
            if (CooldownPerPlayerSeconds <= 0) { CooldownPerPlayerSeconds = 15; }
            if (string.IsNullOrWhiteSpace(ReasoningEffort)) { ReasoningEffort = "none"; }
            // These null replacements must come before the field checks below, which dereference
            // RateLimit, NpcChat and Quests; a section written as null in the JSON would otherwise
            // throw there.
            if (RateLimit == null) { RateLimit = new AiRateLimitConfig(); }
            if (NpcChat == null) { NpcChat = new AiNpcChatConfig(); }
            if (Quests == null) { Quests = new AiQuestsConfig(); }
            if (RateLimit.GlobalPerMinute <= 0) { RateLimit.GlobalPerMinute = 12; }
            if (RateLimit.MaxPending <= 0) { RateLimit.MaxPending = 8; }
            if (RateLimit.PerPlayerSeconds < 0) { RateLimit.PerPlayerSeconds = 15; }
            if (NpcChat.TriggerRadiusM <= 0f) { NpcChat.TriggerRadiusM = 5f; }
            if (NpcChat.BroadcastRadiusM <= 0f) { NpcChat.BroadcastRadiusM = 15f; }
            if (NpcChat.MaxReplyChars <= 0) { NpcChat.MaxReplyChars = 240; }
            if (NpcChat.CacheSeconds < 0) { NpcChat.CacheSeconds = 60; }
            if (Quests.MaxRewardTalons <= 0) { Quests.MaxRewardTalons = 60; }
            if (Quests.RewardItemMaxCount <= 0) { Quests.RewardItemMaxCount = 3; }
            if (Quests.PerPlayerPerHour <= 0) { Quests.PerPlayerPerHour = 3; }
        }
    }

    /// <summary>
    /// Чтение и первоначальная запись <c>ai.json</c>.
    /// </summary>
    public static class AiConfigStore
    {
        /// <summary>Читает конфиг без создания файла. Нет файла — <see cref="AiConfig.Enabled"/> = false.</summary>
        public static AiConfig Load(string path)
        {
            // A blank path or an absent file gives a disabled config with otherwise default
            // values, and nothing is written to disk.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                AiConfig missing = new AiConfig();
                missing.Enabled = false;
                missing.EnsureDefaults();
                return missing;
            }
            try
            {
                // If the text deserializes to null, a fresh default config is used, which keeps
                // Enabled true, unlike the missing-file branch; deserialization errors, such as
                // text in a numeric field, go to the catch below.
                AiConfig parsed = JsonConvert.DeserializeObject<AiConfig>(File.ReadAllText(path)) ?? new AiConfig();
                parsed.EnsureDefaults();
                return parsed;
            }
            catch (Exception e)
            {
                // Any exception from reading or parsing disables AI and logs a warning instead of
                // propagating; the file itself is left unchanged.
                Log.Warn("[AI] Конфиг " + path + " повреждён: " + e.Message + ". Использую шаблоны.");
                AiConfig broken = new AiConfig();
                broken.Enabled = false;
                broken.EnsureDefaults();
                return broken;
            }
        }

        /// <summary>Если файла нет — создаёт шаблон с полями по умолчанию.</summary>
        public static AiConfig LoadOrCreate(string path, out bool created)
        {
            created = false;
            // With a blank path nothing is written and the returned defaults keep Enabled true,
            // whereas Load returns a disabled config for the same input.
            if (string.IsNullOrWhiteSpace(path)) { AiConfig config = new AiConfig(); config.EnsureDefaults(); return config; }
            if (!File.Exists(path))
            {
                // The template written here has Enabled true and an empty apiKey, because Save
                // finds no existing file to copy a key from.
                AiConfig fresh = new AiConfig();
                fresh.EnsureDefaults();
                Save(path, fresh);
                created = true;
                return fresh;
            }
            // An existing file goes through Load, so a corrupt file comes back disabled rather
            // than being overwritten with a template.
            return Load(path);
        }

        /// <summary>
        /// Пишет конфиг, сохраняя ключ API, который уже был записан в файле.
        /// </summary>
        public static void Save(string path, AiConfig config)
        {
            // A blank path makes Save do nothing; a null config is replaced with defaults so a
            // template is still written.
            if (string.IsNullOrWhiteSpace(path)) { return; }
            if (config == null) { config = new AiConfig(); }
            // EnsureDefaults changes the caller's object, so after Save the passed config holds
            // the repaired values.
            config.EnsureDefaults();
            string keep = string.Empty;
            try
            {
                if (File.Exists(path))
                {
                    // AiConfig has no apiKey field, so the key can only come from the existing
                    // file. If the file is missing, unreadable or lacks the key, keep stays empty
                    // and the rewritten file gets an empty apiKey.
                    keep = JObject.Parse(File.ReadAllText(path)).Value<string>("apiKey") ?? string.Empty;
                }
            }
            catch (Exception) { }

            JObject doc = BuildDocument(config, keep);
            try
            {
                // A path with no directory part is written relative to the current directory;
                // otherwise any missing parent directories are created first. Write errors are
                // only logged, so the caller is not told that nothing was saved.
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
                File.WriteAllText(path, doc.ToString(Formatting.Indented));
            }
            catch (Exception e)
            {
                Log.Warn("[AI] Не удалось записать " + path + ": " + e.Message);
            }
        }

        /// <summary>Текст шаблона ai.json с пустым ключом API.</summary>
        public static string DefaultJson()
        {
            AiConfig config = new AiConfig();
            config.EnsureDefaults();
            // Produces the same layout Save writes for a new config, with apiKey empty.
            return BuildDocument(config, string.Empty).ToString(Formatting.Indented);
        }

        /// <summary>Ключ API: переменная окружения важнее файла.</summary>
        public static string ResolveApiKey(string path, AiConfig config)
        {
            // The configured variable name is trimmed before the lookup; a null config or a blank
            // name falls back to the default variable name.
            string envName = config != null && !string.IsNullOrWhiteSpace(config.ApiKeyEnv)
                ? config.ApiKeyEnv.Trim()
                : AiConfig.DefaultKeyEnvironment;
            string fromEnv = Environment.GetEnvironmentVariable(envName);
            // When a custom variable name is configured but that variable is empty, the default
            // variable is tried next. The comparison ignores case, so a name that differs from the
            // default only in case is not looked up twice.
            if (string.IsNullOrWhiteSpace(fromEnv) && !string.Equals(envName, AiConfig.DefaultKeyEnvironment, StringComparison.OrdinalIgnoreCase))
            {
                fromEnv = Environment.GetEnvironmentVariable(AiConfig.DefaultKeyEnvironment);
            }
            // Example: custom variable unset and default variable set to " abc " gives "abc". Only
            // when both are blank is the file's apiKey read, and it is trimmed too.
            if (!string.IsNullOrWhiteSpace(fromEnv)) { return fromEnv.Trim(); }
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    string stored = JObject.Parse(File.ReadAllText(path)).Value<string>("apiKey");
                    if (!string.IsNullOrWhiteSpace(stored)) { return stored.Trim(); }
                }
            }
            catch (Exception e)
            {
                Log.Warn("[AI] Не удалось прочитать apiKey: " + e.Message);
            }
            // An empty result means no key was found; a failed file read also ends here, after the
            // warning.
            return string.Empty;
        }
        /// <summary>
        /// Writes the top-level keys by hand instead of serializing AiConfig, so any new top-level
        /// field in AiConfig must also be added here or Save will leave it out of the file. Nested
        /// sections go through JObject.FromObject and keep their JsonProperty names, so Load can
        /// read the result back.
        /// </summary>
        private static JObject BuildDocument(AiConfig config, string apiKey)
        {
            return new JObject
            {
                ["enabled"] = config.Enabled,
                ["apiUrl"] = config.ApiUrl,
                ["apiKey"] = apiKey ?? string.Empty,
                ["apiKeyEnv"] = config.ApiKeyEnv,
                ["model"] = config.Model,
                ["timeoutSec"] = config.TimeoutSeconds,
                ["cooldownPerPlayerSec"] = config.CooldownPerPlayerSeconds,
                ["reasoningEffort"] = config.ReasoningEffort,
                ["rateLimit"] = JObject.FromObject(config.RateLimit),
                ["npcChat"] = JObject.FromObject(config.NpcChat),
                ["quests"] = JObject.FromObject(config.Quests)
            };
        }
    }

    /// <summary>
    /// Запрос к AI-слою.
    /// </summary>
    public sealed class AiRequest
    {
        /// <summary>Вид запроса.</summary>
        public AiRequestKind Kind;
        /// <summary>ID игрока.</summary>
        public int PlayerId;
        /// <summary>ID NPC.</summary>
        public int NpcId;
        /// <summary>Имя NPC.</summary>
        public string NpcName = string.Empty;
        /// <summary>Фракция NPC.</summary>
        public Zendenia.Core.Services.FactionId Faction;
        /// <summary>Номер запроса.</summary>
        public long Ticket;
        /// <summary>System prompt.</summary>
        public string SystemPrompt = string.Empty;
        /// <summary>User prompt: реплика игрока.</summary>
        public string UserPrompt = string.Empty;
        /// <summary>Верхняя граница длины ответа.</summary>
        public int MaxTokens = 320;
        /// <summary>Температура генерации.</summary>
        public float Temperature = 0.7f;
        /// <summary>Момент формирования запроса, секунды.</summary>
        public double CreatedAt;
        /// <summary>Ключ кеша ответа.</summary>
        public string CacheKey = string.Empty;
    }

    /// <summary>
    /// Ответ AI-слоя. При <see cref="Fallback"/> вызывающий код подставляет детерминированную фразу.
    /// </summary>
    public sealed class AiReply
    {
        /// <summary>Ответ получен.</summary>
        public bool Ok;
        /// <summary>Сработал fallback.</summary>
        public bool Fallback;
        /// <summary>Текст реплики NPC.</summary>
        public string Text = string.Empty;
        /// <summary>Причина fallback одним словом для логов: "timeout", "http_429", "empty" и т.п.</summary>
        public string Reason = string.Empty;
        /// <summary>HTTP-статус ответа; 0, если статуса нет.</summary>
        public int StatusCode;
        /// <summary>
        /// Рекомендуемая пауза перед повтором, секунды; 0, если не задана.
        /// </summary>
        public double RetryAfterSeconds;

        /// <summary>Удачный ответ с текстом реплики.</summary>
        public static AiReply Success(string text)
        {
            // Null text becomes an empty string so consumers can use Text without a null check.
            return new AiReply { Ok = true, Fallback = false, Text = text ?? string.Empty };
        }

        /// <summary>Деградация: вызывающий код подставляет детерминированную фразу.</summary>
        public static AiReply FallbackReply(string reason)
        {
            // In each of the three factories, Ok and Fallback are opposites; Reason falls back to
            // "fallback" when null.
            return new AiReply { Ok = false, Fallback = true, Reason = reason ?? "fallback" };
        }

        /// <summary>Деградация после ответа с HTTP-статусом; несёт статус и паузу перед повтором.</summary>
        public static AiReply HttpFailure(int statusCode, string reason, double retryAfterSeconds = 0d)
        {
            // Reason falls back to "http" when null; a retryAfterSeconds of 0 means no pause was
            // given.
            return new AiReply { Ok = false, Fallback = true, Reason = reason ?? "http", StatusCode = statusCode, RetryAfterSeconds = retryAfterSeconds };
        }
    }
}
