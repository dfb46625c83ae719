/*
 * Tracks which players have tuned a world radio to one of channels 1 to 50, rate-limits their
 * transmissions and produces rumor lines for broadcast. A player tunes with TryTune and sends
 * through TrySend, which returns the cleaned text and channel. The caller then uses
 * CollectSubscribers to get recipient ids, since these classes return text and ids but deliver
 * nothing themselves. Player and NPC text both pass through NeutralityFilter.Clean. The rumor
 * generator picks a template with a Pcg32 seeded from world seed, slot and game time, and falls
 * back to a fixed line when the result contains forbidden content.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Server-side world radio with small fixed channels (1..50).
    /// </summary>
    public sealed class RadioService
    {
        public const int MinChannel = 1;
        public const int MaxChannel = 50;
        /// <summary>
        /// Width of the wrap range used by NextChannel; it equals MaxChannel - MinChannel + 1.
        /// </summary>
        public const int ChannelCount = 50;
        public const int MaxTextLength = 120;
        public const double SendCooldownSeconds = 2.0;
        public const int EstimatedPlayerBytes = 16;

        /// <summary>
        /// Channels are stored as bytes because 1..50 fits. A missing key means untuned, which
        /// ChannelOf reports as 0, a value outside the valid range.
        /// </summary>
        private readonly Dictionary<int, byte> channelByPlayer = new Dictionary<int, byte>(32);
        /// <summary>
        /// Time of each player's last accepted send, in the same units as TrySend's now argument.
        /// Rejected sends are never recorded.
        /// </summary>
        private readonly Dictionary<int, double> lastSent = new Dictionary<int, double>(32);

        /// <summary>Idle RAM estimate: state tables only.</summary>
        public int EstimatedRamBytes
        {
            // A fixed figure that does not change with the number of tuned players.
            get { return 16 * 20; }
        }

        public static bool IsValidChannel(int channel)
        {
            return channel >= MinChannel && channel <= MaxChannel;
        }

        public static int ClampChannel(int channel)
        {
            if (channel < MinChannel) return MinChannel;
            if (channel > MaxChannel) return MaxChannel;
            return channel;
        }

        public static int NextChannel(int channel, int delta)
        {
            // Wraps past either end instead of clamping. Examples: 50 + 1 gives 51, which becomes
            // 1; 1 - 1 gives 0, which becomes 50; 1 + 120 gives 121, which becomes 71 and then 21.
            // The input channel is clamped before delta is added.
            int c = ClampChannel(channel) + delta;
            while (c > MaxChannel) c -= ChannelCount;
            while (c < MinChannel) c += ChannelCount;
            return c;
        }

        public static string AnonymousName(int channel)
        {
            return "Голос на " + ClampChannel(channel);
        }

        public static bool HasHandset(InventoryData inventory)
        {
            if (inventory == null) return false;
            // EnsureShape runs before Quick and Slots are indexed. Only quick-bar slots are
            // searched, and quick entries pointing outside Slots are skipped.
            inventory.EnsureShape();
            for (int q = 0; q < inventory.Quick.Length; q++)
            {
                int idx = inventory.Quick[q];
                if (idx < 0 || idx >= inventory.Slots.Count) continue;
                InventorySlot slot = inventory.Slots[idx];
                if (!slot.IsEmpty && slot.ItemId == "radio_handset" && slot.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tuning again overwrites the previous channel. This method does not itself check for a
        /// handset.
        /// </summary>
        public bool TryTune(int playerId, int channel, out string error)
        {
            error = string.Empty;
            if (playerId <= 0)
            {
                error = "Профиль не найден.";
                return false;
            }
            if (!IsValidChannel(channel))
            {
                error = "Частота должна быть целым каналом " + MinChannel + ".." + MaxChannel + ".";
                return false;
            }
            channelByPlayer[playerId] = (byte)channel;
            return true;
        }

        public void Untune(int playerId)
        {
            if (playerId <= 0) return;
            // Clearing the cooldown as well means a player who re-tunes can transmit at once.
            channelByPlayer.Remove(playerId);
            lastSent.Remove(playerId);
        }

        public bool IsTuned(int playerId)
        {
            byte ch;
            return playerId > 0 && channelByPlayer.TryGetValue(playerId, out ch);
        }

        public int ChannelOf(int playerId)
        {
            byte ch;
            // Returns 0 for untuned players and for ids of zero or below, which are never stored.
            return channelByPlayer.TryGetValue(playerId, out ch) ? ch : 0;
        }

        public bool TrySend(int playerId, string raw, double now, out int channel, out string text, out string error)
        {
            channel = ChannelOf(playerId);
            text = string.Empty;
            error = string.Empty;
            if (channel == 0)
            {
                error = "Сначала настройте рацию на целый канал " + MinChannel + ".." + MaxChannel + ".";
                return false;
            }
            double last;
            // Example with a 2-second cooldown: last 10.0 and now 11.5 gives 1.5, which is
            // rejected; now 12.0 gives exactly 2.0, which is accepted.
            if (lastSent.TryGetValue(playerId, out last) && (now - last) < SendCooldownSeconds)
            {
                error = "Эфир занят: одно сообщение раз в " + ((int)SendCooldownSeconds) + " секунды.";
                return false;
            }
            string cleaned = NeutralityFilter.Clean(raw, MaxTextLength);
            if (cleaned.Length == 0)
            {
                error = "Пустая передача.";
                return false;
            }
            // The cooldown starts only on a successful send, so an empty or rejected message does
            // not block the next one.
            lastSent[playerId] = now;
            text = cleaned;
            return true;
        }

        /// <summary>Fills output with tuned player ids for <paramref name="channel"/>.</summary>
        public void CollectSubscribers(int channel, List<int> output)
        {
            // The caller's list is cleared and reused. An invalid channel leaves it empty instead
            // of throwing.
            if (output == null) return;
            output.Clear();
            if (!IsValidChannel(channel)) return;
            foreach (KeyValuePair<int, byte> kv in channelByPlayer)
            {
                if (kv.Value == channel)
                {
                    output.Add(kv.Key);
                }
            }
        }

        public int SubscriberCount(int channel)
        {
            // There is no range check here, but since TryTune stores only valid channels, an
            // invalid channel simply counts 0.
            int n = 0;
            foreach (KeyValuePair<int, byte> kv in channelByPlayer)
            {
                if (kv.Value == channel) n++;
            }
            return n;
        }

        /// <summary>NPC broadcast on a channel.</summary>
        public bool TryNpcBroadcast(int channel, string raw, out string text)
        {
            // NPC broadcasts have no cooldown and no tuned-sender requirement, and allow twice the
            // player length, 240 chars.
            text = string.Empty;
            if (!IsValidChannel(channel)) return false;
            string cleaned = NeutralityFilter.Clean(raw, MaxTextLength * 2);
            if (cleaned.Length == 0) return false;
            text = cleaned;
            return true;
        }
    }

    /// <summary>Small template table of radio rumors.</summary>
    public static class ProceduralRumorTable
    {
        /// <summary>
        /// Placeholders {patrols}, {npcs}, {status} and {location} are filled by Next. Templates
        /// without them are returned as written.
        /// </summary>
        private static readonly string[] Templates = new string[]
        {
            "Радист: патрули Надзора — {patrols} групп. Держитесь переулков, на площади свет.",
            "Радист: в городе {npcs} наших. Смена у костра через полчаса.",
            "Радист: «ржавые» на волне 13. Не отвечайте, если не уверены в канале.",
            "Радист: {status}. Сводка короткая, эфир слушают чужие.",
            "Радист: торговец прошёл через {location}. Цены на медикаменты кусаются.",
            "Радист: у {location} видели патрульный луч. Обходите открытые дворы.",
            "Радист: на {location} тихо. Если кто-то рядом — переключите канал.",
            "Радист: нам нужны бинты и жгуты. Лидер обещает талоны за доставку.",
            "Радист: захват шлагбаума продолжается. Кто в районе — не мешайте своим.",
            "Радист: в лагере пополнение. Медик работает до комендантского часа.",
            "Радист: патрули сменили маршрут. Слушайте шаги, а не вывески.",
            "Радист: на {location} наш тайник цел. Координаты передадут запиской.",
            "Радист: «ржавые» хвастаются добычей. Проверьте свои схроны.",
            "Радист: дождь глушит эфир. Короткие сообщения, целые частоты.",
            "Радист: если слышите щелчок — вас подслушивают. Меняйте волну.",
            "Радист: лидер просит не трогать КПП у {location} без приказа.",
            "Радист: стычка у лагеря закончилась. Раненые — к медику.",
            "Радист: на {location} появился чужой отряд. Не называйте имена в эфире.",
            "Радист: талоны у скупщика. Медикаменты — у Ордена, если вы «свой».",
            "Радист: ночью в районе {location} — минус одно подозрение своим. Не подводите.",
            "Радист: перехват — «слышишь? повторяю: рейд у Нижних Складов. Реквизиторы идут с фонарями и списком. Кто без двери — прячь хлам и молчи…»",
            "Радист: на целой волне — у КПП меняют пост. Надзор выставил вышку на восточном въезде. Кто ночью на улице — гасите фонари…",
            "Радист: голос без имени — скупщик встал у Квартала Ткачей до рассвета. Медь и деталь — в цене. Кто слышал — не опаздывай, к утру уйдёт…",
            "Радист: перехват — «ржавые» ищут пропавший груз у Старых Доков. Говорят, орденцы уже нашли. Не встревайте между двумя стволами…"
        };

        public static int Count { get { return Templates.Length; } }

        /// <summary>Snapshot of the compact template table.</summary>
        public static string[] TemplatesCopy
        {
            // Returns a clone so callers cannot modify the shared table.
            get { return (string[])Templates.Clone(); }
        }

        public static string Next(long worldSeed, float gameHour, int slot, int patrolCount,
            int npcCount, bool skirmish, string location)
        {
            // Game hour is scaled to tenths and truncated, so for a given seed and slot every call
            // within the same tenth of an hour picks the same template. Example: 13.47 becomes
            // 134, and so does 13.41.
            Math.Pcg32 rng = Math.Pcg32.ForFeature(
                worldSeed,
                slot,
                (int)(gameHour * 10f),
                353618448210UL);
            string template = Templates[rng.Range(0, Templates.Length)];
            // A skirmish takes priority over the NPC count. Without one, any positive npcCount
            // selects the held-perimeter line.
            string status = skirmish ? "у лагеря идёт стычка, обходите"
                : npcCount > 0 ? "периметр держим" : "периметр пуст, нужны люди";
            // Negative counts are clamped to 0, and a null or empty location falls back to a fixed
            // place name.
            string line = template
                .Replace("{patrols}", System.Math.Max(0, patrolCount).ToString())
                .Replace("{npcs}", System.Math.Max(0, npcCount).ToString())
                .Replace("{status}", status)
                .Replace("{location}", string.IsNullOrEmpty(location) ? "Нижние Склады" : location);
            // Checked after substitution, because the caller-supplied location is part of the
            // filtered text.
            if (NeutralityFilter.ContainsForbidden(line))
            {
                return "Радист: эфир шумит. Держите целую частоту и слушайте своих.";
            }
            return line;
        }

        private static readonly string[] WorldRumors = new string[]
        {
            "Говорят, у Больничного проезда снова жгли костры — кто-то грел чужих. Надзор это запомнил.",
            "В Нижних Складах ночью был слышен обрез. Утром у шлагбаума тихо, но свежая зола. Делянку кто-то переделил.",
            "Канцелярия добавила новый табель. Список на КПП «Шлагбаумы» переписывают. Внеучётных в очереди не видно.",
            "Старшина Кремень вышел к Площади Учёта один и без охраны. Вернулся. О чём говорил — не сказал, но весь вечер Орден точит инструмент."
        };

        public static string NextWorldRumor(long worldSeed, int slot)
        {
            // The time component is fixed at 0, so the world rumor depends only on the world seed
            // and slot.
            Math.Pcg32 rng = Math.Pcg32.ForFeature(worldSeed, slot, 0, 353618448210UL);
            string line = WorldRumors[rng.Range(0, WorldRumors.Length)];
            // Same filter as Next, with its own fixed fallback line.
            if (NeutralityFilter.ContainsForbidden(line))
            {
                return "Говорят, у реки снова тихо. Это ненадолго.";
            }
            return line;
        }
    }
}
