/*
 * Turns hard landings reported through NetServices.FallLanded into fall traumas. Initialize chains
 * onto the existing callback; OnHardLanding filters out weak landings and dead bodies, builds a
 * seed and asks TraumaSystem.RollFall for a trauma. A nonzero result is saved through the backend,
 * broadcast to all clients and reported to the player in chat.
 */
using System;
using Mirror;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Серверная обработка травм при падении. Жесткое приземление превращается в
    /// детерминированную травму по сиду мира, игроку, скорости и высоте.
    /// </summary>
    public sealed class ServerTraumaSystem
    {
        public const int EstimatedRamBytes = 64;
        private readonly ServerRuntime runtime;

        public ServerTraumaSystem(ServerRuntime runtime)
            => this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));

        public void Initialize()
        {
            // The earlier callback is kept and runs first.
            Action<int, float> previous = NetServices.FallLanded;
            NetServices.FallLanded = (playerId, speed) =>
            {
                previous?.Invoke(playerId, speed);
                OnHardLanding(playerId, speed);
            };
        }

        public void Shutdown()
        {
        }

        private void OnHardLanding(int playerId, float speed)
        {
            // Speeds below 15.5 are ignored; by the V²/40 estimate that threshold is about 6.0 m.
            if (playerId <= 0 || speed < 15.5f)
                return;
            PlayerRecord record = runtime.Players.Get(playerId);
            if (record == null || record.Body == null || record.Body.Hp <= 0f)
                return;

            // Приближенная высота по скорости приземления: V²/40.
            float estimatedHeight = speed * speed / 40f;
            // The speed enters in truncated hundredths (15.567 becomes 1556), so the same world,
            // player and speed always give the same roll.
            ulong seed = Pcg32.Mix64(
                (ulong)runtime.Config.WorldSeed ^ (uint)playerId ^
                (uint)(speed * 100f) ^ 0xFA11UL);
            byte trauma = TraumaSystem.RollFall(record.Body, seed, estimatedHeight);
            if (trauma == 0)
                return;
            runtime.Backend.UpsertPlayer(record);
            Broadcast(trauma, 0, playerId);
            PlayerNet net = runtime.FindOnline(playerId);
            if (net != null)
                runtime.Chat.SendSystem(net,
                    $"Падение с {estimatedHeight:0.0} м: {TraumaSystem.Describe(trauma)}. Нужна шина.");
        }

        /// <summary>
        /// Public and static so other code can send trauma events; here the action byte is always
        /// 0.
        /// </summary>
        public static void Broadcast(byte trauma, byte action, int playerId)
        {
            NetworkServer.SendToAll(new TraumaEventMessage
            {
                Trauma = trauma,
                Action = action,
                PlayerId = playerId
            }, 0);
        }
    }
}
