/*
 * Runs walkie-talkie radio on the server. Tune and chat requests from clients are checked for a
 * living sender, a handset in the inventory and a valid channel before RadioService records the
 * tuning or accepts the text. Accepted text goes out under an anonymous name to the channel's
 * subscribers. Tick periodically builds procedural NPC rumors and broadcasts them on two fixed
 * channels through the same send path. Initialize registers the Mirror handlers and chains onto
 * player-ready and player-stopped, so joining players get their radio state and leaving players
 * are untuned.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Commands;
using Zendenia.Core.Math;
using Zendenia.Core.Services;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Каналы рации и НПС-слухи по радио. Наличие рации, допустимость частоты
    /// и частота запросов проверяются на сервере.
    /// </summary>
    public sealed class ServerRadioSystem
    {
        /// <summary>
        /// Fixed channels used for the two NPC rumor broadcasts.
        /// </summary>
        public const byte OrderChannel = 7;
        public const byte BanditChannel = 13;
        public const float RumorIntervalGameMinutes = 30f;
        public const int EstimatedRamBytes = 512;
        /// <summary>
        /// Rumor locations; BroadcastRumor picks the index from the world seed and the rumor
        /// counter.
        /// </summary>
        private static readonly string[] Locations =
        {
            "Нижние Склады", "Старые Дворы", "Промзона", "Кирпичный край", "Стеклянный пустырь"
        };

        private readonly ServerRuntime runtime;
        public RadioService Radio { get { return radio; } }
        private readonly RadioService radio = new RadioService();
        /// <summary>
        /// Accumulated rumor time and a counter that gives each rumor its own k; both are held in
        /// memory only.
        /// </summary>
        private float rumorMinutes;
        private int rumorSlot;

        /// <summary>
        /// Rate limit for tune requests only, keyed "radio_tune:&lt;playerId&gt;".
        /// </summary>
        private readonly RateLimiter tuneLimiter = new RateLimiter(8d, 2d);
        /// <summary>
        /// Reusable buffer for subscriber IDs, filled by CollectSubscribers on each send so that no
        /// list is allocated per message.
        /// </summary>
        private readonly List<int> recipients = new List<int>(24);

        public ServerRadioSystem(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public void Initialize()
        {
            // requireAuthentication is false; each handler instead resolves the connection to a
            // PlayerNet and returns if none is found.
            NetworkServer.RegisterHandler<RadioTuneMessage>(OnTune, false);
            NetworkServer.RegisterHandler<RadioChatInputMessage>(OnChat, false);
            // Earlier ready hooks run first, and then the player receives his radio state.
            var previousReady = Zendenia.Net.NetServices.PlayerReady;
            Zendenia.Net.NetServices.PlayerReady = net =>
            {
                previousReady?.Invoke(net);
                SendState(net);
            };
            // On stop, the player is untuned before the earlier stop hooks run.
            var previousStopped = Zendenia.Net.NetServices.PlayerStopped;
            Zendenia.Net.NetServices.PlayerStopped = net =>
            {
                if (net != null)
                {
                    radio.Untune(net.PlayerId);
                }
                previousStopped?.Invoke(net);
            };
        }

        public void Shutdown()
        {
            NetworkServer.UnregisterHandler<RadioTuneMessage>();
            NetworkServer.UnregisterHandler<RadioChatInputMessage>();
        }

        public void Tick(float deltaSeconds)
        {
            // Интервал слухов считается в игровых минутах.
            if (runtime.Clock == null)
            {
                return;
            }
            // Negative deltas are ignored, and time accrues at 0.2 per second, so the 30-minute
            // threshold is reached after 150 seconds of ticks.
            rumorMinutes += Mathf.Max(0f, deltaSeconds) * 0.2f;
            if (rumorMinutes < RumorIntervalGameMinutes)
            {
                return;
            }
            // Subtracting rather than zeroing keeps the remainder, so 30.5 becomes 0.5. At most
            // one pair of rumors is sent per tick, even if several intervals have passed.
            rumorMinutes -= RumorIntervalGameMinutes;
            BroadcastRumor(OrderChannel, "Радист Ордена", "орден");
            BroadcastRumor(BanditChannel, "Радист «ржавых»", "бандиты");
        }

        private void BroadcastRumor(byte channel, string speaker, string faction)
        {
            // Each rumor consumes a slot, so the Order and bandit rumors of one tick get
            // consecutive k values. The location index is Mix64(seed XOR k) modulo 5, which is
            // stable for a given seed and k.
            var k = rumorSlot++;
            var location = Locations[(int)(Pcg32.Mix64((ulong)runtime.Config.WorldSeed ^ (ulong)k) % (ulong)Locations.Length)];
            var extraPatrols = runtime.Atmosphere != null ? runtime.Atmosphere.PatrolCount : 0;
            var extraNpcs = runtime.Factions != null ? runtime.Factions.NpcCount : 0;
            var skirmish = runtime.Factions != null && runtime.Factions.SkirmishActive;
            var text = ProceduralRumorTable.Next(
                runtime.Config.WorldSeed,
                runtime.GameHour,
                k,
                extraPatrols,
                extraNpcs,
                skirmish,
                location);
            // RadioService may refuse the NPC text. Only the cleaned text it returns is sent, with
            // npc true and senderId 0.
            if (!radio.TryNpcBroadcast((int)channel, text, out var clean))
            {
                return;
            }
            SendToChannel(channel, speaker, clean, true, 0);
        }

        /// <summary>
        /// Checks run in this order: known player, alive, rate limit, handset, channel range, then
        /// RadioService.TryTune. Handset and channel failures also resend the state so the client
        /// matches the server's view.
        /// </summary>
        private void OnTune(NetworkConnectionToClient conn, RadioTuneMessage message)
        {
            var net = PlayerNet.FromConnection(conn);
            if (net == null)
            {
                return;
            }
            var record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                return;
            }
            if (!DeathRules.CanAct(record))
            {
                Reply(net, "Вы мертвы. Нажмите «Возродиться».");
                return;
            }
            if (!tuneLimiter.TryAcquire("radio_tune:" + record.Id, Time.unscaledTimeAsDouble))
            {
                Reply(net, "Не так быстро.");
                return;
            }
            var inventory = runtime.Items.Inventories.Ensure(record);
            if (!RadioService.HasHandset(inventory))
            {
                Reply(net, "Нужна рация «верещалка» в быстром слоте.");
                SendState(net);
                return;
            }
            if (!RadioService.IsValidChannel((int)message.Channel))
            {
                Reply(net, "Частота должна быть целым каналом 1..50.");
                SendState(net);
                return;
            }
            if (!radio.TryTune(record.Id, (int)message.Channel, out var reason))
            {
                Reply(net, reason);
                return;
            }
            SendState(net);
            Reply(net, "Рация настроена на целый канал " + message.Channel + ". Нас слышат все на этой волне.");
        }

        /// <summary>
        /// Uses the same gates as tuning but without the rate limiter or the channel check. TrySend
        /// supplies the channel and the text to send, or a failure reason, and the line goes out
        /// under RadioService.AnonymousName(channel) instead of the player's name.
        /// </summary>
        private void OnChat(NetworkConnectionToClient conn, RadioChatInputMessage message)
        {
            var net = PlayerNet.FromConnection(conn);
            if (net == null)
            {
                return;
            }
            var record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                return;
            }
            if (!DeathRules.CanAct(record))
            {
                Reply(net, "Вы мертвы. Нажмите «Возродиться».");
                return;
            }
            var inventory = runtime.Items.Inventories.Ensure(record);
            if (!RadioService.HasHandset(inventory))
            {
                Reply(net, "Нужна рация «верещалка» в быстром слоте.");
                return;
            }
            if (!radio.TrySend(record.Id, message.Text, Time.unscaledTimeAsDouble,
                out var channel, out var text, out var failure))
            {
                Reply(net, failure);
                return;
            }
            SendToChannel(channel, RadioService.AnonymousName(channel), text, false, record.Id);
            Reply(net, "Передано на канал " + channel + ".");
        }

        /// <summary>
        /// The sender is skipped in the subscriber loop and sent the message once afterwards, so an
        /// online sender sees his own line even if he is not listed as a subscriber. With senderId
        /// 0 (NPC), no echo is sent.
        /// </summary>
        private void SendToChannel(int channel, string speaker, string text, bool npc, int senderId)
        {
            radio.CollectSubscribers(channel, recipients);
            var message = new RadioChatMessage { Channel = (byte)channel, Speaker = speaker, Text = text, Npc = npc };
            for (var i = 0; i < recipients.Count; i++)
            {
                if (recipients[i] == senderId)
                {
                    continue;
                }
                var net = runtime.FindOnline(recipients[i]);
                net?.connectionToClient?.Send(message);
            }
            if (senderId > 0)
            {
                var sender = runtime.FindOnline(senderId);
                sender?.connectionToClient?.Send(message);
            }
        }

        /// <summary>
        /// HasRadio reflects the handset check at the moment of sending; Channel is whatever
        /// RadioService reports for the player, cast to byte.
        /// </summary>
        private void SendState(PlayerNet net)
        {
            if (net?.connectionToClient == null)
            {
                return;
            }
            var record = runtime.Players.Get(net.PlayerId);
            var hasHandset = record != null && RadioService.HasHandset(runtime.Items.Inventories.Ensure(record));
            net.connectionToClient.Send(new RadioStateMessage
            {
                HasRadio = hasHandset,
                Channel = (byte)radio.ChannelOf(net.PlayerId)
            });
        }

        /// <summary>
        /// Sends a NotificationMessage; a missing player or connection is ignored.
        /// </summary>
        private static void Reply(PlayerNet net, string text)
        {
            net?.connectionToClient?.Send(new NotificationMessage { Text = text });
        }
    }
}
