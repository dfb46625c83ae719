/*
 * Runs player combat on the server. Attack and reload requests arrive through the NetServices
 * handlers and pass a shared gate: rate limit, profile lookup and a check that the player can act.
 * Each request is then resolved against the weapon in the chosen quick-bar slot. An attack gathers
 * live player and NPC targets and runs them through CombatService. It then saves the attacker,
 * resends inventory and ammo, and broadcasts a combat event to every client. A reload is not
 * applied at once: HandleReload stores a timed ReloadState, and Tick completes expired ones, only
 * then moving rounds through CombatService.Reload.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Combat;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Серверная сторона боя: принимает атаку игрока, разворачивает её через
    /// <see cref="CombatService"/>, наносит урон по <see cref="PlayerRecord.Body"/>,
    /// изнашивает оружие и раздаёт боевые события всем клиентам для VFX и звуков.
    /// </summary>
    public sealed class ServerCombatSystem
    {
        /// <summary>
        /// Every lookup of players, inventories, parties and persistence goes through this runtime,
        /// so the constructor refuses null.
        /// </summary>
        private readonly ServerRuntime runtime;
        /// <summary>
        /// Built in the constructor on top of damageService, after the ally and friendly-fire
        /// delegates are set, so every attack sees them.
        /// </summary>
        private readonly CombatService combat;

        /// <summary>Боевой сервис (попадания, перезарядка); для тестов и сидера цели.</summary>
        public CombatService Service => combat;

        /// <summary>Сервис урона; отдаём наружу, чтобы сидер поднял НПС к бою сильнее стен.</summary>
        public DamageService Damage => damageService;
        /// <summary>
        /// Shared with combat and exposed through Damage; its ally checks are wired in the
        /// constructor.
        /// </summary>
        private readonly DamageService damageService = new DamageService();
        /// <summary>
        /// One limiter serves both attacks and reloads; TryBegin keys it by action and player, so
        /// each action has its own budget per player.
        /// </summary>
        private readonly RateLimiter limiter = new RateLimiter(20, 8);
        /// <summary>
        /// Reused buffer of candidate player targets, cleared and refilled by BuildTargets on every
        /// attack so no list is allocated per shot.
        /// </summary>
        private readonly List<CombatTarget> targets = new List<CombatTarget>(16);
        /// <summary>
        /// Reused buffer of NPC targets, cleared and refilled by the faction and street layers
        /// before each attack.
        /// </summary>
        private readonly List<CombatNpcTarget> npcTargets = new List<CombatNpcTarget>(28);
        // Перезарядка игроков — серверный отсчёт длительности оружия из каталога: без выстрела
        // оружие заряжено, после выстрела встаёт перезарядка, спуск не принимается до её конца.
        private readonly Dictionary<int, ReloadState> reloads = new Dictionary<int, ReloadState>(16);
        /// <summary>
        /// Scratch list for Tick: expired keys are gathered here first because the reloads
        /// dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private readonly List<int> finishedReloads = new List<int>(8);

        /// <summary>
        /// The ally and friendly-fire delegates read runtime.Parties at call time, so a party
        /// service set up later is still used; while it is null both answer false.
        /// </summary>
        public ServerCombatSystem(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            damageService.AreAllied = (a, b) => runtime.Parties != null && runtime.Parties.Party.AreAllied(a, b);
            damageService.FriendlyFireAllowed = (a, b) => runtime.Parties != null && runtime.Parties.Party.IsFriendlyFireEnabled(a, b);
            combat = new CombatService(damageService);
        }

        /// <summary>
        /// Wraps the existing PlayerReady and PlayerStopped delegates instead of replacing them, so
        /// handlers hooked earlier keep running; a second call would wrap the chain again.
        /// </summary>
        public void Initialize()
        {
            Action<PlayerNet> previousReady = NetServices.PlayerReady;
            NetServices.PlayerReady = net =>
            {
                previousReady?.Invoke(net);
                // A newly ready player gets the ammo state for quick slot 0 after the earlier
                // ready handlers have run.
                SendAmmo(net, 0);
            };
            Action<PlayerNet> previousStopped = NetServices.PlayerStopped;
            NetServices.PlayerStopped = net =>
            {
                if (net != null)
                {
                    // Combat state and any pending reload are dropped before the earlier stop
                    // handlers run, so a reload can never complete for a player who has left.
                    combat.ForgetPlayer(net.PlayerId);
                    reloads.Remove(net.PlayerId);
                }

                previousStopped?.Invoke(net);
            };
            // From here on, client attack and reload requests are routed into this class.
            NetServices.AttackHandler = HandleAttack;
            NetServices.ReloadHandler = HandleReload;
        }

        /// <summary>
        /// Серверный отсчёт перезарядки: как только таймер истёк, перезарядка завершается.
        /// </summary>
        public void Tick(float deltaSeconds)
        {
            if (reloads.Count == 0)
            {
                return;
            }

            // Unscaled time matches the timestamps HandleReload writes, so reloads count real
            // seconds regardless of Time.timeScale.
            double now = Time.unscaledTimeAsDouble;
            finishedReloads.Clear();
            foreach (KeyValuePair<int, ReloadState> reload in reloads)
            {
                if (now >= reload.Value.EndsAt)
                {
                    finishedReloads.Add(reload.Key);
                }
            }

            for (int i = 0; i < finishedReloads.Count; i++)
            {
                int playerId = finishedReloads[i];
                // The entry is removed before FinishReload runs, so IsReloading already reports
                // false when the refreshed ammo state is sent.
                if (reloads.TryGetValue(playerId, out ReloadState state))
                {
                    reloads.Remove(playerId);
                    FinishReload(playerId, state);
                }
            }
        }

        /// <summary>
        /// Resolves one trigger pull: it refuses while a reload is pending or when nothing is
        /// equipped, otherwise it traces from eye height along the aim and applies the outcome.
        /// Every early return still sends ammo so the client's display falls back to the server's
        /// state.
        /// </summary>
        private void HandleAttack(PlayerNet net, int quickIndex, float aimYaw, float aimPitch)
        {
            if (!TryBegin(net, "attack", out PlayerRecord record))
            {
                return;
            }

            // IsReloading is also true when the timer has run out but Tick has not yet removed the
            // entry, so a shot in that gap is refused with 0.0 s.
            if (IsReloading(record.Id, out float reloadRemaining))
            {
                Reply(net, $"Перезарядка ещё идёт ({reloadRemaining:0.0} с).");
                SendAmmo(net, quickIndex);
                return;
            }

            // A negative slot or a null weapon means that quick slot holds nothing usable, and the
            // attack is dropped without a message.
            int slot = WeaponCatalog.ResolveEquipped(runtime.Items.Inventories.Ensure(record), quickIndex, out ItemDef weapon);
            if (slot < 0 || weapon == null)
            {
                SendAmmo(net, quickIndex);
                return;
            }

            // The collision grid is rebuilt first if marked dirty, so the shot is traced against
            // current world geometry.
            GameWorld.Collision.RebuildIfDirty();
            Vec3 feet = PlayerNet.ToVec3(net.transform.position);
            // The ray starts 1.62 above the feet; feet at Y 10 give an origin at Y 11.62.
            var origin = new Vec3(feet.X, feet.Y + 1.62f, feet.Z);
            Vec3 direction = AimDirection(aimYaw, aimPitch);

            // Player targets leave out the attacker and anyone at 0 HP; NPC targets are added only
            // by the faction and street services that exist.
            BuildTargets(record.Id);
            // Живые НПС (фракций и уличный слой) — такие же цели, как игроки.
            npcTargets.Clear();
            runtime.Factions?.BuildCombatNpcTargets(npcTargets, record);
            runtime.Atmosphere?.BuildCombatNpcTargets(npcTargets, record);
            AttackResult result = combat.Attack(
                record,
                slot,
                origin,
                direction,
                targets,
                GameWorld.Collision.Grid,
                Time.unscaledTimeAsDouble,
                npcTargets);
            // Diagnostic log, written only when NPCs were among the candidates.
            if (npcTargets.Count > 0)
            {
                Debug.Log($"[Atk] player={record.Id} w={result.WeaponId} npcs={npcTargets.Count} hit={result.Hit} " +
                          $"isNpc={result.IsNpcTarget} npcId={result.NpcId} dmg={result.DamageDealt:0.#} " +
                          $"ff={result.BlockedByFriendlyFire} imm={result.BlockedByImmortal} accepted={result.Accepted}");
            }

            if (!result.Accepted)
            {
                Debug.Log($"[Atk] rejected player={record.Id}: {result.Error}");
                Reply(net, result.Error);
                SendAmmo(net, quickIndex);
                return;
            }

            // An accepted attack saves the attacker and resends inventory and ammo, since firing
            // can change loaded rounds and weapon wear.
            runtime.Backend.UpsertPlayer(record);
            runtime.Items.SendInventory(net);
            SendAmmo(net, quickIndex);
            // The faction layer receives every accepted result, while the street layer only gets
            // NPC hits whose id is 100000 or higher.
            runtime.Factions?.ApplyNpcCombatDamage(result, record);
            if (result.IsNpcTarget && result.NpcId >= 100000)
            {
                runtime.Atmosphere?.ApplyNpcCombatDamage(result, record);
            }

            BroadcastEvent(result, record.Id, net);

            // A trauma on a player victim saves that victim, broadcasts the trauma and tells the
            // victim, if online, that a tourniquet is needed.
            if (result.TargetTrauma != (byte)TraumaFlags.None && result.TargetId > 0)
            {
                PlayerRecord victim = runtime.Players.Get(result.TargetId);
                if (victim != null)
                {
                    runtime.Backend.UpsertPlayer(victim);
                }

                ServerTraumaSystem.Broadcast(result.TargetTrauma, 0, result.TargetId);
                PlayerNet victimNet = runtime.FindOnline(result.TargetId);
                if (victimNet != null)
                {
                    runtime.Chat.SendSystem(victimNet, "Ранение: " + TraumaSystem.Describe(result.TargetTrauma) + ". Нужен жгут.");
                }
            }

            if (result.BrokeWeapon)
            {
                Reply(net, ItemCatalog.DisplayName(result.WeaponId) + " сломалось от износа.");
            }

            // At most one outcome message is sent, in this priority: immortal block, friendly-fire
            // block, NPC knocked out, player knocked out.
            if (result.BlockedByImmortal)
            {
                Reply(net, "Лидер фракции неуязвим — урон не прошёл.");
            }
            else if (result.BlockedByFriendlyFire)
            {
                Reply(net, "Friendly Fire выключен лидером отряда — урон по союзнику отменён.");
            }
            else if (result.KilledNpc)
            {
                Reply(net, "Боец фракции выведен из строя.");
            }
            else if (result.KilledTarget)
            {
                // The knockout notice reaches the victim only if they are online; the attacker is
                // told either way.
                PlayerNet victim = runtime.FindOnline(result.TargetId);
                if (victim != null)
                {
                    runtime.Chat.SendSystem(victim, record.Name + " отправил вас в нокаут.");
                }

                Reply(net, "Цель упала.");
            }
        }

        /// <summary>
        /// Only starts a timed reload for a ranged weapon with a partly empty magazine and spare
        /// ammo; no rounds move here. A 30-round magazine holding 12 gives missing = 18; with
        /// reserve 0 the request is refused, naming the ammo.
        /// </summary>
        private void HandleReload(PlayerNet net, int quickIndex)
        {
            if (!TryBegin(net, "reload", out PlayerRecord record))
            {
                return;
            }

            if (IsReloading(record.Id, out float reloading))
            {
                Reply(net, $"Оружие уже перезаряжается ({reloading:0.0} с).");
                SendAmmo(net, quickIndex);
                return;
            }

            InventoryData data = runtime.Items.Inventories.Ensure(record);
            int slot = WeaponCatalog.ResolveEquipped(data, quickIndex, out ItemDef weapon);
            if (slot < 0 || weapon == null || !weapon.IsRanged)
            {
                SendAmmo(net, quickIndex);
                return;
            }

            int loaded = WeaponCatalog.LoadedOf(data.Slots[slot], weapon);
            int missing = weapon.MagazineSize - loaded;
            int reserve = WeaponCatalog.ReserveOf(data, weapon);
            if (missing <= 0)
            {
                Reply(net, "Магазин уже полон.");
                SendAmmo(net, quickIndex);
                return;
            }

            if (reserve <= 0)
            {
                Reply(net, "Нет патронов: " + WeaponCatalog.AmmoLabel(weapon.AmmoItemId) + ".");
                SendAmmo(net, quickIndex);
                return;
            }

            // The duration is floored at 0.2 s, so a weapon with ReloadSeconds 0 still waits 0.2
            // s.
            float reloadDuration = Mathf.Max(0.2f, weapon.ReloadSeconds);
            // Slot, quick index and weapon id are kept so FinishReload can confirm the same weapon
            // still sits in that slot.
            reloads[record.Id] = new ReloadState
            {
                Slot = slot,
                QuickIndex = quickIndex,
                WeaponId = weapon.Id,
                Duration = reloadDuration,
                EndsAt = Time.unscaledTimeAsDouble + reloadDuration
            };
            // Всем, включая стрелка.
            NetworkServer.SendToAll(new CombatEventMessage
            {
                Kind = 2,
                AttackerId = record.Id,
                WeaponId = weapon.Id,
                Duration = reloadDuration
            });
            // This ammo message already carries Reloading = true and the duration, because the
            // entry was stored first.
            SendAmmo(net, quickIndex);
        }

        /// <summary>
        /// Прерывает перезарядку игрока: патроны не тронуты, так как отсчёт не дошёл до конца.
        /// </summary>
        public void CancelReload(int playerId)
        {
            // Ids of 0 or below and players without a pending reload return at once; otherwise the
            // entry is dropped and no ammo is touched.
            if (playerId <= 0 || !reloads.Remove(playerId))
            {
                return;
            }

            PlayerNet net = runtime.FindOnline(playerId);
            if (net == null)
            {
                return;
            }

            // The active quick index is clamped to 0..4, the same range SendAmmo uses.
            int quickIndex = Mathf.Clamp(net.ActiveQuick, 0, 4);
            SendAmmo(net, quickIndex);
        }

        /// <summary>Идёт ли перезарядка у игрока и сколько секунд осталось.</summary>
        public bool IsReloading(int playerId, out float remaining)
        {
            remaining = 0f;
            if (playerId <= 0 || !reloads.TryGetValue(playerId, out ReloadState state))
            {
                return false;
            }

            // Remaining time is clamped to 0 once EndsAt has passed, but the method keeps
            // returning true until Tick removes the entry.
            double left = state.EndsAt - Time.unscaledTimeAsDouble;
            if (left <= 0)
            {
                remaining = 0f;
                return true;
            }

            remaining = (float)left;
            return true;
        }

        /// <summary>
        /// Called by Tick after the entry is removed. If the player is offline or cannot act,
        /// nothing is loaded and the reload is lost; an online player still gets a fresh ammo
        /// state.
        /// </summary>
        private void FinishReload(int playerId, ReloadState state)
        {
            PlayerNet net = runtime.FindOnline(playerId);
            PlayerRecord record = runtime.Players.Get(playerId);
            if (net == null || record == null || !DeathRules.CanAct(record))
            {
                if (net != null)
                {
                    SendAmmo(net, state.QuickIndex);
                }

                return;
            }

            InventoryData data = runtime.Items.Inventories.Ensure(record);
            // The slot must still hold the same weapon id; if the item was moved, dropped or
            // swapped during the countdown, the reload is abandoned with ammo untouched.
            if (state.Slot < 0 || state.Slot >= data.Slots.Count || data.Slots[state.Slot].ItemId != state.WeaponId)
            {
                SendAmmo(net, state.QuickIndex);
                return;
            }

            // combat.Reload performs the actual transfer into the magazine; on failure its error
            // text is shown to the player.
            ReloadResult result = combat.Reload(record, state.Slot);
            if (!result.Success)
            {
                Reply(net, result.Error);
                SendAmmo(net, state.QuickIndex);
                return;
            }

            runtime.Backend.UpsertPlayer(record);
            runtime.Items.SendInventory(net);
            SendAmmo(net, state.QuickIndex);
        }

        /// <summary>
        /// Fills targets with every other online player who has a record, a body and HP above zero.
        /// </summary>
        private void BuildTargets(int attackerId)
        {
            targets.Clear();
            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                // Null entries, ids of 0 or below and the attacker are skipped, so a player can
                // never target themselves.
                if (net == null || net.PlayerId <= 0 || net.PlayerId == attackerId)
                {
                    continue;
                }

                PlayerRecord candidate = runtime.Players.Get(net.PlayerId);
                // Players without a body or at 0 HP or below are left out of the list entirely.
                if (candidate == null || candidate.Body == null || candidate.Body.Hp <= 0f)
                {
                    continue;
                }

                targets.Add(new CombatTarget
                {
                    PlayerId = net.PlayerId,
                    Feet = PlayerNet.ToVec3(net.transform.position),
                    // God mode: the shot still stops at the player, but without a record no damage applies.
                    Payload = net.GodMode ? null : candidate
                });
            }
        }

        /// <summary>Сообщает стрелку актуальную обойму, резерв и износ выбранного оружия.</summary>
        public void SendAmmo(PlayerNet net, int quickIndex)
        {
            // Without a client connection nothing is sent and NetworkEquippedWeapon is left
            // unchanged.
            if (net == null || net.connectionToClient == null)
            {
                return;
            }

            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record == null || record.Inventory == null)
            {
                // A missing record or inventory is reported as unarmed.
                net.connectionToClient.Send(new AmmoStateMessage { HasWeapon = false });
                return;
            }

            int quick = Mathf.Clamp(quickIndex, 0, 4);
            // The quick index is clamped to 0..4; a missing Quick array or one shorter than the
            // index gives slot -1, which counts as unarmed.
            int slot = record.Inventory.Quick != null && quick < record.Inventory.Quick.Length ? record.Inventory.Quick[quick] : -1;
            ItemDef weapon = null;
            bool armed = slot >= 0 &&
                         slot < record.Inventory.Slots.Count &&
                         !record.Inventory.Slots[slot].IsEmpty &&
                         WeaponCatalog.TryGet(record.Inventory.Slots[slot].ItemId, out weapon);
            if (!armed)
            {
                // An unarmed state also clears NetworkEquippedWeapon to an empty string.
                net.NetworkEquippedWeapon = string.Empty;
                net.connectionToClient.Send(new AmmoStateMessage { HasWeapon = false });
                return;
            }

            net.NetworkEquippedWeapon = weapon.Id;
            InventorySlot instance = record.Inventory.Slots[slot];
            // Unlike IsReloading, this needs EndsAt still in the future, so an expired but
            // unprocessed reload is shown as finished.
            bool reloading = reloads.TryGetValue(record.Id, out ReloadState state) &&
                             state.EndsAt > Time.unscaledTimeAsDouble;
            // Loaded is 0 for non-ranged weapons, and a durability of 0 or below is reported as
            // 100.
            net.connectionToClient.Send(new AmmoStateMessage
            {
                HasWeapon = true,
                WeaponId = weapon.Id,
                Melee = weapon.Weapon == WeaponKind.Melee,
                Loaded = weapon.IsRanged ? WeaponCatalog.LoadedOf(instance, weapon) : 0,
                Magazine = weapon.MagazineSize,
                AmmoItemId = weapon.AmmoItemId,
                Reserve = WeaponCatalog.ReserveOf(record.Inventory, weapon),
                Durability = instance.Durability <= 0f ? 100f : instance.Durability,
                CooldownSeconds = weapon.CooldownSeconds,
                Reloading = reloading,
                ReloadDuration = reloading ? state.Duration : 0f
            });
        }

        /// <summary>
        /// Sends one event to all clients, Kind 0 for melee and 1 for ranged; reloads use Kind 2 in
        /// HandleReload.
        /// </summary>
        private void BroadcastEvent(AttackResult result, int attackerId, PlayerNet attacker)
        {
            Vector3 origin = ToVector3(result.Origin);
            Vector3 end = ToVector3(result.EndPoint);
            NetworkServer.SendToAll(new CombatEventMessage
            {
                Kind = result.Melee ? (byte)0 : (byte)1,
                AttackerId = attackerId,
                WeaponId = result.WeaponId,
                Origin = origin,
                End = end,
                Hit = result.Hit,
                Blocked = result.BlockedByFriendlyFire,
                Killed = result.KilledTarget,
                TargetId = result.TargetId,
                TargetIsNpc = result.IsNpcTarget
            });

            // Each ranged shot adds 3 to the attacker's suspicion through SuspicionMath.Clamp;
            // melee attacks add none.
            if (!result.Melee && attacker != null)
            {
                PlayerRecord atk = runtime.Players.Get(attacker.PlayerId);
                if (atk?.Body != null)
                {
                    atk.Body.Suspicion = SuspicionMath.Clamp(atk.Body.Suspicion + 3f);
                }
            }
        }

        /// <summary>
        /// Shared gate for attack and reload: checks for a valid id, the per-action rate limit, an
        /// existing profile and that the player can act, replying with the reason on each failure.
        /// Callers use record only when it returns true.
        /// </summary>
        private bool TryBegin(PlayerNet net, string action, out PlayerRecord record)
        {
            record = null;
            if (net == null || net.PlayerId <= 0)
            {
                return false;
            }

            if (!limiter.TryAcquire($"{action}:{net.PlayerId}", Time.unscaledTimeAsDouble))
            {
                Reply(net, "Не так быстро.");
                return false;
            }

            record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                Reply(net, "Профиль не найден.");
                return false;
            }

            if (!DeathRules.CanAct(record))
            {
                Reply(net, "Вы мертвы. Нажмите «Возродиться».");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Yaw 0 aims along +Z and yaw 90 along +X; positive pitch aims down, as the client's view
        /// pitch does. Pitch is clamped to ±85° so the ray never points straight up or down.
        /// </summary>
        private static Vec3 AimDirection(float yaw, float pitch)
        {
            // Yaw 90 with pitch 0 gives (1, 0, 0); yaw 0 with pitch 30 gives about (0, -0.5,
            // 0.866), aiming forward and down.
            float y = yaw * Mathf.Deg2Rad;
            float p = Mathf.Clamp(pitch, -85f, 85f) * Mathf.Deg2Rad;
            return new Vec3(Mathf.Sin(y) * Mathf.Cos(p), -Mathf.Sin(p), Mathf.Cos(y) * Mathf.Cos(p)).Normalized;
        }

        /// <summary>Состояние отсчёта перезарядки по действиям атакующего.</summary>
        private sealed class ReloadState
        {
            public int Slot;
            public int QuickIndex;
            public string WeaponId = string.Empty;
            /// <summary>
            /// Used only for the ReloadDuration field in ammo messages.
            /// </summary>
            public float Duration;
            /// <summary>
            /// Absolute unscaled time at which Tick completes the reload.
            /// </summary>
            public double EndsAt;
        }

        private static void Reply(PlayerNet net, string text)
        {
            // Missing connections and empty text are skipped, so callers can pass an empty error
            // without checking.
            if (net == null || net.connectionToClient == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            net.connectionToClient.Send(new NotificationMessage { Text = text });
        }

        private static Vector3 ToVector3(Vec3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }
    }
}
