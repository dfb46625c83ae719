/*
 * Sets up the server's admin and debug commands and routes each one to the shared ServerRuntime.
 * Register builds twenty-four private ServerCommand subclasses, all bound to the same runtime, and
 * adds them to a CommandRouter. Each class declares its name, aliases, minimum role, usage and
 * description. Its Execute method parses the raw string arguments, rejects bad input through Fail,
 * and resolves a player record or online PlayerNet. It then changes runtime state and records the
 * action with Audit. Commands that edit a player usually follow the same order: change the record,
 * store it with Backend.UpsertPlayer, push the change to the online client if there is one, audit,
 * then reply.
 */
using System.Globalization;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World.Generation;
using Zendenia.Core.World;
using Zendenia.Net.Adapters;

namespace Zendenia.Server.Commands
{
    /// <summary>
    /// Команды администрирования и отладки.
    /// </summary>
    public static class AdminCommands
    {
        /// <summary>
        /// Every command gets the same runtime instance, so they all read and change the same
        /// player records, online players, world clock, weather, factions and AI service. The
        /// router only knows about these commands after this method has run.
        /// </summary>
        public static void Register(CommandRouter router, ServerRuntime runtime)
        {
            router.Register(new AdminCommand(runtime));
            router.Register(new GiveCommand(runtime));
            router.Register(new KickCommand(runtime));
            router.Register(new BanCommand(runtime));
            router.Register(new UnbanCommand(runtime));
            router.Register(new TpCommand(runtime));
            router.Register(new CordsCommand(runtime));
            router.Register(new FlyCommand(runtime));
            router.Register(new GodCommand(runtime));
            router.Register(new IdsCommand(runtime));
            router.Register(new InspectCommand(runtime));
            router.Register(new TimeCommand(runtime));
            router.Register(new WeatherCommand(runtime));
            router.Register(new SpawnTraderCommand(runtime));
            router.Register(new SaveCommand(runtime));
            router.Register(new AnnounceCommand(runtime));
            router.Register(new StatusCommand(runtime));
            router.Register(new WorldCommand(runtime));
            router.Register(new TpCampCommand(runtime));
            router.Register(new SetRepCommand(runtime));
            router.Register(new FacTimeCommand(runtime));
            router.Register(new NpcResetCommand(runtime));
            router.Register(new AiCommand(runtime));
            router.Register(new AiStatusCommand(runtime));
        }

        /// <summary>
        /// Changes a stored player's role. It accepts three argument shapes: "revoke &lt;id&gt;",
        /// "grant &lt;id&gt; &lt;role&gt;" and the bare "&lt;id&gt; &lt;role&gt;". The Owner role
        /// has extra console-only rules on top of the MinRole gate.
        /// </summary>
        private sealed class AdminCommand : ServerCommand
        {
            public AdminCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "admin";
            public override string[] Aliases => new[] { "role", "setrole" };
            /// <summary>
            /// Only an Owner gets past the router for this command, but granting or removing Owner
            /// itself is further limited to the server console inside Execute.
            /// </summary>
            public override PlayerRole MinRole => PlayerRole.Owner;
            public override string Usage => "/admin <id> <player|mod|admin>   |   /admin revoke <id>";
            public override string Description => "Выдать или снять роль. Owner — только с консоли сервера.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // Two arguments are enough for both the revoke form and the bare form. The grant
                // form needs a third, which is checked separately in its own branch.
                if (args.Length < 2) return Fail(Usage, out reply);
                int targetArg;
                PlayerRole newRole;
                // This branch decides which argument holds the id and which holds the role.
                // "/admin revoke 7" gives targetArg 1 and role Player. "/admin grant 7 mod" reads
                // the id from args[1] and the role from args[2]. "/admin 7 mod" reads the id from
                // args[0] and the role from args[1].
                if (args[0].Equals("revoke", System.StringComparison.OrdinalIgnoreCase))
                {
                    targetArg = 1;
                    newRole = PlayerRole.Player;
                }
                else if (args[0].Equals("grant", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Without this check, "/admin grant 7" would index args[2] and throw instead
                    // of showing the usage text.
                    if (args.Length < 3) return Fail(Usage, out reply);
                    targetArg = 1;
                    if (!Roles.TryParse(args[2], out newRole))
                        return Fail("Неизвестная роль: " + args[2], out reply);
                }
                else
                {
                    // Any first word other than revoke or grant lands here. So "/admin bob admin"
                    // parses the role first and then fails the id parse with the example message.
                    targetArg = 0;
                    if (!Roles.TryParse(args[1], out newRole))
                        return Fail("Неизвестная роль: " + args[1], out reply);
                }

                // The id is parsed only after the role is known, so an unknown role is reported
                // before a malformed id.
                if (!TryParseId(args[targetArg], out int targetId))
                    return Fail("ID игрока — целое число. Пример: /admin 7 admin", out reply);
                // The lookup runs on stored records rather than online players, so roles can be
                // changed for offline players too.
                var record = Runtime.FindRecord(targetId);
                if (record == null) return Fail("Игрок #" + targetId + " не найден.", out reply);

                // The Owner checks run after the record lookup, so an unknown id is reported
                // before any permission refusal.
                if (newRole == PlayerRole.Owner && !context.IsConsole)
                    return Fail("Роль Owner выдаётся только с консоли сервера.", out reply);
                // Owner можно снять только с консоли.
                if (record.Role == PlayerRole.Owner && newRole < PlayerRole.Owner && !context.IsConsole)
                    return Fail("Снять Owner может только консоль сервера.", out reply);

                // The record is changed and stored before anything is sent, so an offline player
                // picks up the new role from the stored record on their next load.
                record.Role = newRole;
                Runtime.Backend.UpsertPlayer(record);
                // Only a connected player gets the live role update. The role is sent as its
                // underlying byte value.
                var target = Runtime.FindOnline(record.Id);
                if (target != null)
                    target.ServerSetRole((byte)newRole);

                // The chat notice goes to the record id whether or not that player is online. What
                // happens for an offline id is up to Chat.
                Audit(context, $"#{record.Id}", $"role={newRole}");
                Runtime.Chat.SendSystem(record.Id, "Ваша роль изменена: " + Roles.ToRussian(newRole) + ".");
                reply = $"{record.Name} #{record.Id} теперь {Roles.ToRussian(newRole)}.";
                return true;
            }
        }

        /// <summary>
        /// Puts catalog items straight into a player's stored inventory and resyncs the client if
        /// the player is connected.
        /// </summary>
        private sealed class GiveCommand : ServerCommand
        {
            public GiveCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "give";
            public override string[] Aliases => new[] { "выдать" };
            public override PlayerRole MinRole => PlayerRole.Admin;
            public override string Usage => "/give <id> <item> [count]";
            public override string Description => "Выдать предмет в инвентарь игрока.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 2) return Fail(Usage, out reply);
                // TryResolveTarget turns the first argument into a player record and fills reply
                // when it fails, so this method just passes its false result on.
                if (!TryResolveTarget(context, args[0], out var target, out reply)) return false;
                // Item ids are trimmed and lowercased before the catalog check, so "  Crate " is
                // treated as "crate".
                var item = args[1].Trim().ToLowerInvariant();
                int count = 1;
                // int.TryParse sets count to 0 when it fails, which is why the failure case sets
                // it back to 1. For example, "/give 7 crate abc" gives one crate.
                if (args.Length >= 3 && !int.TryParse(args[2],
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) count = 1;
                // Zero or negative counts are raised to 1. So "/give 7 crate -5" also gives a
                // single item.
                if (count < 1) count = 1;
                // The catalog check comes before any inventory change, so an unknown id never
                // touches the inventory.
                if (!ItemCatalog.Exists(item))
                    return Fail("Неизвестный предмет: " + item
                        + ". Смотрите каталог предметов (например: door_1, crate, safe, " +
                        "fence, rain_barrel, street_stall).", out reply);

                // TryAdd may add fewer items than asked for. added holds the real number, and
                // error holds the message used when nothing could be added.
                if (!Runtime.Items.Inventories.TryAdd(target, item, count, out int added, out var error))
                    return Fail(error, out reply);
                // Only a connected player's client is sent the updated inventory. Offline players
                // see the change in their stored inventory.
                var online = Runtime.FindOnline(target.Id);
                if (online != null) Runtime.Items.SendInventory(online);
                Audit(context, $"#{target.Id}", $"item={item} count={added}");
                reply = $"Выдано #{target.Id}: {ItemCatalog.DisplayName(item)} ×{added}.";
                // For a partial add, the reply adds a note. For example, count 10 with added 4
                // reports ×4 and says only 4 fit in the inventory.
                if (added < count) reply += $" (в инвентаре поместилось только {added}).";
                return true;
            }
        }

        /// <summary>
        /// Disconnects a player who is online, with an optional free-text reason.
        /// </summary>
        private sealed class KickCommand : ServerCommand
        {
            public KickCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "kick";
            public override string[] Aliases => new[] { "кик" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/kick <id> [причина]";
            public override string Description => "Отключить игрока.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                if (!TryResolveTarget(context, args[0], out var target, out reply)) return false;
                var online = Runtime.FindOnline(target.Id);
                // Kicking needs a live session. A known but offline player gets an error instead.
                if (online == null) return Fail($"Игрок #{target.Id} не в сети.", out reply);
                // Every argument after the id is joined into the reason. With no reason given, the
                // default "без причины" is used.
                string reason = args.Length > 1 ? Join(args, 1) : "без причины";
                Runtime.Kick(online, reason);
                Audit(context, $"#{target.Id}", reason);
                reply = $"Кик: #{target.Id} ({reason}).";
                return true;
            }
        }

        /// <summary>
        /// Bans a player for a number of hours and disconnects them at once if they are connected.
        /// </summary>
        private sealed class BanCommand : ServerCommand
        {
            public BanCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "ban";
            public override string[] Aliases => new[] { "бан" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/ban <id> <часы> [причина]";
            public override string Description => "Забанить игрока на N часов (0 = навсегда).";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 2) return Fail(Usage, out reply);
                if (!TryResolveTarget(context, args[0], out var target, out reply)) return false;
                // Hours are parsed with the invariant culture, so "1.5" is accepted and "1,5" is
                // not.
                if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float hours))
                    return Fail("Часы должны быть числом.", out reply);
                string reason = args.Length > 2 ? Join(args, 2) : "без причины";
                // Zero or a negative value means a ban of 3650 days, which is what the reply calls
                // permanent. For example, "2.5" gives 2 hours 30 minutes, while "0" or "-3" gives
                // 3650 days.
                var duration = hours <= 0 ? System.TimeSpan.FromDays(3650) : System.TimeSpan.FromHours(hours);
                Runtime.Players.TryBan(target.Id, duration, reason, out _);
                var online = Runtime.FindOnline(target.Id);
                // An online target is disconnected with "бан: " in front of the reason, so the
                // kick message shows it was a ban.
                if (online != null) Runtime.Kick(online, "бан: " + reason);
                Audit(context, $"#{target.Id}", $"hours={hours} reason={reason}");
                // The reply shows "всегда" for the same zero-or-negative values that chose the
                // 3650-day duration.
                reply = $"Забанен #{target.Id} ({target.Name}) на {(hours <= 0 ? "всегда" : hours + " ч")}: {reason}";
                return true;
            }
        }

        /// <summary>
        /// Lifts a ban by player id.
        /// </summary>
        private sealed class UnbanCommand : ServerCommand
        {
            public UnbanCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "unban";
            public override string[] Aliases => new[] { "разбан" };
            public override PlayerRole MinRole => PlayerRole.Admin;
            public override string Usage => "/unban <id>";
            public override string Description => "Снять бан.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                // The id is parsed and looked up directly rather than through TryResolveTarget, so
                // any stored record can be unbanned by id.
                if (!TryParseId(args[0], out int id)) return Fail("ID игрока — целое число.", out reply);
                var record = Runtime.FindRecord(id);
                if (record == null) return Fail("Игрок #" + id + " не найден.", out reply);
                Runtime.Players.TryUnban(record.Id);
                Audit(context, $"#{record.Id}", "unban");
                reply = $"Бан снят: #{record.Id} ({record.Name}).";
                return true;
            }
        }

        /// <summary>
        /// Teleports a player to coordinates or to another online player. The argument count and
        /// whether the values parse as numbers choose which of the four forms applies.
        /// </summary>
        private sealed class TpCommand : ServerCommand
        {
            public TpCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "tp";
            public override string[] Aliases => new[] { "телепорт" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/tp <x> <y> <z>   |   /tp <id>   |   /tp <id> <id>   |   /tp <id|me> <x> <y> <z>";
            public override string Description => "Телепорт по координатам или к игроку по числовому ID.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length == 0) return Fail(Usage, out reply);
                // self is null when the command comes from the console. So the forms that move the
                // caller fail there, while the forms that name a subject by id still work.
                var self = Runtime.FindOnline(context.PlayerId);
                // /tp к себе по координатам: x y z
                if (args.Length == 3 && TryFloat(args[0], out float xs) && TryFloat(args[1], out float ys) && TryFloat(args[2], out float zs))
                {
                    // Three numbers are always treated as coordinates for the caller, which is
                    // checked before any id form. For example, "/tp 7 10 20" moves the caller to x
                    // 7, y 10, z 20, not to player 7.
                    if (self == null) return Fail("Вы не в мире.", out reply);
                    return Teleport(self, new UnityEngine.Vector3(xs, ys, zs), context, out reply);
                }
                // /tp id
                if (args.Length == 1)
                {
                    // With one argument, the caller moves to an online player. A value that is not
                    // an id shows the usage text.
                    if (self == null) return Fail("Вы не в мире.", out reply);
                    if (!TryParseId(args[0], out int targetId)) return Fail(Usage, out reply);
                    var target = Runtime.FindOnline(targetId);
                    if (target == null) return Fail($"Игрок #{targetId} не в сети.", out reply);
                    return TeleportToPlayer(self, target, context, out reply);
                }
                // /tp id id
                if (args.Length == 2
                    && TryParseId(args[0], out int subjId) && TryParseId(args[1], out int destId))
                {
                    // Two ids move the first player to the second. ResolveSubject applies the role
                    // check before the destination is looked up.
                    if (!ResolveSubject(context, subjId, out var subject, out reply)) return false;
                    var destination = Runtime.FindOnline(destId);
                    if (destination == null) return Fail($"Игрок #{destId} не в сети.", out reply);
                    return TeleportToPlayer(subject, destination, context, out reply);
                }
                // /tp <id|me> x y z
                if (args.Length >= 4)
                {
                    // Arguments after the fourth are ignored. Only the three numbers after the
                    // subject are read.
                    if (!TryFloat(args[1], out float x) || !TryFloat(args[2], out float y) || !TryFloat(args[3], out float z))
                        return Fail(Usage, out reply);
                    PlayerNet subject;
                    // "me" picks the caller. From the console self is null, which the null check
                    // below reports as the player not being online.
                    if (args[0].Equals("me", System.StringComparison.OrdinalIgnoreCase)) subject = self;
                    else
                    {
                        if (!TryParseId(args[0], out int subjectId)) return Fail(Usage, out reply);
                        if (!ResolveSubject(context, subjectId, out subject, out reply)) return false;
                    }
                    if (subject == null) return Fail("Игрок не в сети.", out reply);
                    return Teleport(subject, new UnityEngine.Vector3(x, y, z), context, out reply);
                }
                return Fail(Usage, out reply);
            }

            /// <summary>
            /// Finds the online player to move. Moving anyone other than the caller, from a player
            /// rather than the console, needs CanModerate to allow the caller's role over the
            /// target's stored role. If no stored record is found, the role check is skipped.
            /// </summary>
            private bool ResolveSubject(CommandContext context, int playerId, out PlayerNet subject,
                                        out string reply)
            {
                subject = Runtime.FindOnline(playerId);
                if (subject == null)
                {
                    reply = $"Игрок #{playerId} не в сети.";
                    return false;
                }
                if (subject.PlayerId != context.PlayerId && !context.IsConsole)
                {
                    var target = Runtime.FindRecord(playerId);
                    if (target != null
                        && !ServerRuntime.CanModerate(context.Role, target.Role, actorIsConsole: false))
                    {
                        reply = $"Нельзя телепортировать #{playerId}: роль не ниже вашей.";
                        return false;
                    }
                }
                // reply must be assigned on success as well, because it is an out parameter. It
                // stays empty because the caller writes its own reply.
                reply = string.Empty;
                return true;
            }

            private bool TeleportToPlayer(PlayerNet subject, PlayerNet target,
                                          CommandContext context, out string reply)
            {
                // The destination is the target's current position raised by 0.25, and it then
                // goes through the same clamping and free-space search as coordinate teleports.
                var position = target.transform.position + new UnityEngine.Vector3(0, 0.25f, 0);
                return Teleport(subject, position, context, out reply);
            }

            private bool Teleport(PlayerNet subject, UnityEngine.Vector3 destination,
                                  CommandContext context, out string reply)
            {
                // x and z are clamped to plus or minus 100000 and y is kept at 0.1 or higher. For
                // example, (250000, -5, 3) becomes (100000, 0.1, 3) before the free-space search.
                var safe = new UnityEngine.Vector3(
                    ClampWorld(destination.x),
                    System.Math.Max(0.1f, destination.y),
                    ClampWorld(destination.z));
                // Clamping comes first so the collision probe runs inside the world bounds.
                safe = EnsureFree(safe);
                subject.ServerTeleport(safe);
                // The audit and the reply both show the final, adjusted position with at most one
                // decimal place, not the requested one.
                Audit(context, $"#{subject.PlayerId}", $"to={safe.x:0.#},{safe.y:0.#},{safe.z:0.#}");
                reply = $"Телепорт #{subject.PlayerId} → {safe.x:0.#} {safe.y:0.#} {safe.z:0.#}";
                return true;
            }

            /// <summary>
            /// Raises the position until the collision world reports it free, checking 0.1 above it
            /// with parameters 0.3 and 1.7.
            /// </summary>
            private static UnityEngine.Vector3 EnsureFree(UnityEngine.Vector3 position)
            {
                // There are at most 12 checks, and each blocked one raises y by 1. If the first
                // two checks are blocked and the third is free, the result is 2 higher. If all 12
                // are blocked, the position comes back 12 higher without a free check.
                for (int i = 0; i < 12; i++)
                {
                    var player = new Vec3(position.x, position.y + 0.1f, position.z);
                    if (!GameWorld.Collision.IsBlocked(player, 0.3f, 1.7f))
                        break;
                    position.y += 1f;
                }
                return position;
            }

            /// <summary>
            /// Parsing with the invariant culture means a dot is always the decimal separator,
            /// whatever the server's locale.
            /// </summary>
            private static bool TryFloat(string text, out float value)
                => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

            /// <summary>
            /// Ограничивает координату игрового мира заданными границами.
            /// </summary>
            private static float ClampWorld(float value)
                => value < -100_000 ? -100_000f
                : (value > 100_000 ? 100_000f : value);
        }

        /// <summary>
        /// Shows the caller's exact position and which 32-unit chunk it falls in.
        /// </summary>
        private sealed class CordsCommand : ServerCommand
        {
            public CordsCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "cords";
            public override string[] Aliases => new[] { "coords", "позиция", "координаты" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/cords";
            public override string Description => "Точные координаты и номер чанка.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                var self = Runtime.FindOnline(context.PlayerId);
                if (self == null) return Fail("Команда доступна только игроку в мире.", out reply);
                var position = self.transform.position;
                // Floor rather than an int cast keeps negative coordinates in the right chunk. x
                // -5 gives floor(-0.156) = -1, where truncation would give 0. x 70 gives chunk 2.
                int cx = (int)System.Math.Floor(position.x / 32f);
                int cz = (int)System.Math.Floor(position.z / 32f);

                reply = $"X: {position.x:0.00}   Y: {position.y:0.00}   Z: {position.z:0.00}\n"
                      + $"Чанк: ({cx}, {cz})   Размер чанка: 32 м";
                return true;
            }
        }

        /// <summary>
        /// Turns flying on or off for the caller or for a player named by id.
        /// </summary>
        private sealed class FlyCommand : ServerCommand
        {
            public FlyCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "fly";
            public override string[] Aliases => new[] { "полёт", "полет" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/fly [id]";
            public override string Description => "Режим полёта (без гравитации и коллизий).";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                PlayerNet subject;
                if (args.Length != 0)
                {
                    // With an argument, ResolveOnline finds the subject and fills reply when it
                    // returns null.
                    subject = ResolveOnline(context, args[0], out reply);
                    if (subject == null) return false;
                }
                else
                {
                    subject = Runtime.FindOnline(context.PlayerId);
                    if (subject == null) return Fail("Вы не в мире.", out reply);
                }
                // The new state is the opposite of the current one. There is no explicit on or off
                // argument, so calling it again switches it back.
                bool flying = !subject.Flying;
                subject.ServerSetFlying(flying);
                if (flying)
                {
                    // Поднять над землёй, чтобы не застрять в блоке.
                    var position = subject.transform.position + new UnityEngine.Vector3(0, 1.5f, 0);
                    // This lift happens only when flying is turned on, and it comes after
                    // ServerSetFlying.
                    subject.ServerTeleport(position);
                }
                Audit(context, $"#{subject.PlayerId}", $"fly={flying}");
                reply = $"Полёт {(flying ? "включён" : "выключен")} для #{subject.PlayerId}.";
                return true;
            }
        }

        /// <summary>
        /// Turns damage immunity on or off for the caller or for a player named by id. Subject
        /// resolution works the same way as in the fly command.
        /// </summary>
        private sealed class GodCommand : ServerCommand
        {
            public GodCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "god";
            public override string[] Aliases => new[] { "бог" };
            public override PlayerRole MinRole => PlayerRole.Admin;
            public override string Usage => "/god [id]";
            public override string Description => "Неуязвимость.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                PlayerNet subject;
                if (args.Length != 0)
                {
                    subject = ResolveOnline(context, args[0], out reply);
                    if (subject == null) return false;
                }
                else
                {
                    subject = Runtime.FindOnline(context.PlayerId);
                    if (subject == null) return Fail("Вы не в мире.", out reply);
                }
                // This is a pure toggle of GodMode with no other side effects. Each call flips the
                // current state.
                bool god = !subject.GodMode;
                subject.ServerSetGod(god);
                Audit(context, $"#{subject.PlayerId}", $"god={god}");
                reply = $"Неуязвимость {(god ? "включена" : "выключена")} для #{subject.PlayerId}.";
                return true;
            }
        }

        /// <summary>
        /// Turns on or off whether player ids are shown for the caller or a named player. Subject
        /// resolution works the same way as fly and god.
        /// </summary>
        private sealed class IdsCommand : ServerCommand
        {
            public IdsCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "ids";
            public override string[] Aliases => new[] { "idoverlay", "показid" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/ids [id]";
            public override string Description => "Показывать ID игроков над головой.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                PlayerNet subject;
                if (args.Length != 0)
                {
                    subject = ResolveOnline(context, args[0], out reply);
                    if (subject == null) return false;
                }
                else
                {
                    subject = Runtime.FindOnline(context.PlayerId);
                    if (subject == null) return Fail("Вы не в мире.", out reply);
                }
                // The toggle is stored on the subject through ServerSetRevealIds. A moderator who
                // names another player changes that player's setting, not their own.
                bool reveal = !subject.RevealIds;
                subject.ServerSetRevealIds(reveal);
                Audit(context, $"#{subject.PlayerId}", $"ids={reveal}");
                reply = $"Отображение ID {(reveal ? "включено" : "выключено")} для #{subject.PlayerId}.";
                return true;
            }
        }

        /// <summary>
        /// Builds a multi-line text dump of a stored player record, including offline players.
        /// </summary>
        private sealed class InspectCommand : ServerCommand
        {
            public InspectCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "inspect";
            public override string[] Aliases => new[] { "осмотр" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/inspect <id>";
            public override string Description => "Показать данные игрока.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                if (!TryParseId(args[0], out int id)) return Fail("ID игрока — целое число.", out reply);
                // The data comes from the stored record, so for an online player some values may
                // be those last stored rather than live ones. Only the online flag is checked
                // live.
                var record = Runtime.FindRecord(id);
                if (record == null) return Fail("Игрок #" + id + " не найден.", out reply);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"=== #{record.Id} {record.Name} ===");
                sb.AppendLine($"Роль: {Roles.ToRussian(record.Role)}   Валюта: {record.Currency}");
                sb.AppendLine($"Позиция: {record.Position}   Yaw: {record.Yaw:0.#}");
                // Body stats are shown rounded to whole numbers by the "0" format.
                sb.AppendLine($"HP: {record.Body.Hp:0}  Сытость: {record.Body.Food:0}  "
                    + $"Тепло: {record.Body.Warmth:0}  Усталость: {record.Body.Fatigue:0}");
                sb.AppendLine($"Мораль: {record.Body.Morale:0}  Болезнь: {record.Body.Illness:0}  "
                    + $"Намокание: {record.Body.Wet:0}  Подозрение: {record.Body.Suspicion:0}");
                sb.AppendLine($"Онлайн: {(Runtime.Players.IsOnline(record.Id) ? "да" : "нет")}   "
                    + $"Играл: {record.PlaySeconds / 60} мин");
                sb.AppendLine("Создан: " + record.CreatedAt + "   Последний вход: " + record.LastSeen);
                // The ban line is added only for banned records. It uses Append, not AppendLine,
                // because it is always the last line.
                if (record.Banned) sb.Append("Бан: да, до " + record.BanUntil
                    + ", причина: " + record.BanReason);
                // Even this read-only lookup is audited, so looking at a player's data leaves a
                // record.
                Audit(context, $"#{record.Id}", "inspect");
                reply = sb.ToString();
                return true;
            }
        }

        /// <summary>
        /// Sets the world clock to a given hour and broadcasts the new world state.
        /// </summary>
        private sealed class TimeCommand : ServerCommand
        {
            public TimeCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "time";
            public override string[] Aliases => new[] { "время" };
            public override PlayerRole MinRole => PlayerRole.Admin;
            public override string Usage => "/time <час 0-23>";
            public override string Description => "Установить игровое время.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                // A fractional hour is accepted, so "6.5" sets half past six in game time.
                if (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float hour))
                    return Fail("Час должен быть числом.", out reply);
                // The hour is clamped to 0 through 23.99. If Clock is null, nothing is set, but
                // the broadcast and reply still happen. For example, "/time 30" sets 23.99, while
                // the audit below records hour=30 as typed.
                Runtime.Clock?.SetHour(UnityEngine.Mathf.Clamp(hour, 0f, 23.99f));
                Runtime.BroadcastWorldState();
                Audit(context, "world", $"hour={hour}");
                // The reply reads GameHour back, so it shows the clamped value rather than the
                // argument.
                reply = $"Игровое время: {Runtime.GameHour:0.0} ч.";
                return true;
            }
        }

        /// <summary>
        /// Sets the weather from a Russian or English name and broadcasts the new world state.
        /// </summary>
        private sealed class WeatherCommand : ServerCommand
        {
            public WeatherCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "weather";
            public override string[] Aliases => new[] { "погода" };
            public override PlayerRole MinRole => PlayerRole.Admin;
            public override string Usage => "/weather <ясно|морось|дождь|холод>";
            public override string Description => "Установить погоду.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                byte weather;
                // The input is lowercased first, so "RAIN" and "Дождь" both match.
                switch (args[0].ToLowerInvariant())
                {
                    // Each Russian name and its English pair map to the same weather byte, from 0
                    // for clear up to 3 for cold.
                    case "ясно": case "clear": weather = 0; break;
                    case "морось": case "drizzle": weather = 1; break;
                    case "дождь": case "rain": weather = 2; break;
                    case "холод": case "cold": weather = 3; break;
                    default: return Fail(Usage, out reply);
                }
                // The weather is set before the broadcast so clients get the new value. The reply
                // shows Runtime.Weather instead of the raw byte.
                Runtime.SetWeather(weather);
                Runtime.BroadcastWorldState();
                Audit(context, "world", $"weather={weather}");
                reply = "Погода: " + Runtime.Weather + ".";
                return true;
            }
        }

        /// <summary>
        /// Asks the trader system to spawn a trader next to the caller.
        /// </summary>
        private sealed class SpawnTraderCommand : ServerCommand
        {
            public SpawnTraderCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "spawn_trader";
            public override string[] Aliases => new[] { "торговец" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/spawn_trader [scavenger|supplier]";
            public override string Description => "Спавн торговца рядом с вами (Этап 5).";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // Without an argument the archetype is "scavenger". The value is not checked here,
                // and TrySpawnNear decides whether it is valid.
                string archetype = args.Length != 0 ? args[0] : "scavenger";
                if (Runtime.Traders == null)
                {
                    reply = "Система торговцев ещё не запущена.";
                    return false;
                }
                // TrySpawnNear writes the reply whether it succeeds or fails. The spawn position
                // is based on context.PlayerId.
                if (!Runtime.Traders.TrySpawnNear(context.PlayerId, archetype, out reply))
                    return false;
                Audit(context, $"#{context.PlayerId}", "trader=" + archetype);
                return true;
            }
        }

        /// <summary>
        /// Saves player state and flushes the storage backend with compaction when asked.
        /// </summary>
        private sealed class SaveCommand : ServerCommand
        {
            public SaveCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "save";
            public override string[] Aliases => new[] { "сохранить" };
            public override PlayerRole MinRole => PlayerRole.Admin;
            public override string Usage => "/save";
            public override string Description => "Немедленное сохранение мира.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // Players are saved first, and only then does the backend flush with compaction
                // run.
                Runtime.SavePlayers();
                Runtime.Backend.Flush(compact: true);
                Audit(context, "world", "manual save");
                reply = "Мир сохранён.";
                return true;
            }
        }

        /// <summary>
        /// Sends one system message to every player.
        /// </summary>
        private sealed class AnnounceCommand : ServerCommand
        {
            public AnnounceCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "announce";
            public override string[] Aliases => new[] { "объявление", "say" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/announce <текст>";
            public override string Description => "Объявление всем игрокам.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                // All arguments are joined back into one message. The same text is also written to
                // the audit log.
                string text = Join(args, 0);
                Runtime.BroadcastSystem(text);
                Audit(context, "all", text);
                reply = "Объявление отправлено.";
                return true;
            }
        }

        /// <summary>
        /// A read-only one-line summary: online count against the player limit, game hour, weather
        /// and the data directory. It is the only command here that writes no audit entry.
        /// </summary>
        private sealed class StatusCommand : ServerCommand
        {
            public StatusCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "status";
            public override string[] Aliases => new[] { "статус" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/status";
            public override string Description => "Состояние сервера.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                reply = $"Игроков: {Runtime.Players.OnlineCount}/{Runtime.Config.MaxPlayers}   "
                      + $"Время: {Runtime.GameHour:0.0} ч   Погода: {Runtime.Weather}   "
                      + $"Данные: {Runtime.DataDirectory}";
                return true;
            }
        }

        /// <summary>
        /// Shows world generation and loading counters.
        /// </summary>
        private sealed class WorldCommand : ServerCommand
        {
            public WorldCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "world";
            public override string[] Aliases => new[] { "chunks", "мир" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/world";
            public override string Description => "Состояние генерации: сид, чанки, коллайдеры.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // If the world or item system is missing, its count shows as 0 rather than
                // throwing. The collider count is read from GameWorld directly.
                int loaded = Runtime.World != null ? Runtime.World.LoadedChunks : 0;
                int colliders = GameWorld.Collision.BoxCount;
                int items = Runtime.Items != null ? Runtime.Items.WorldItemCount : 0;
                // The camp layout number 14 is a fixed text in the reply. The camp description
                // comes from the faction system, or "нет" when that system is missing.
                reply = $"Сид: {GameWorld.Seed}   Точка прибытия: {GameWorld.SpawnPoint}\n"
                      + $"Раскладка лагерей: 14\n"
                      + $"Лагеря: " + (Runtime.Factions != null ? Runtime.Factions.DescribeCampLayout() : "нет")
                      + $"\n"
                      + $"Загружено чанков: {loaded}   Коллайдеров: {colliders}   "
                      + $"Радиус: {Runtime.Config.ChunkLoadRadius}\n"
                      + $"Предметов на земле: {items} / {Runtime.Config.MaxWorldItems}";
                return true;
            }
        }

        /// <summary>
        /// Teleports the caller, or a player named by id, to the main entrance of the Order or
        /// Bandits camp.
        /// </summary>
        private sealed class TpCampCommand : ServerCommand
        {
            public TpCampCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "tp_camp";
            public override string[] Aliases => new[] { "лагерь" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/tp_camp <order|bandits> [id]";
            public override string Description
                => "Телепорт к лагерю: order — Старые Доки, bandits — за КПП «Шлагбаумы» (Mod+).";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                // FactionService.TryParse may know other factions, but only Order and Bandits are
                // accepted here.
                if (!FactionService.TryParse(args[0], out var faction)
                    || (faction != FactionId.Order && faction != FactionId.Bandits))
                    return Fail("Фракция: order или bandits.", out reply);

                // The caller is the default subject. When a second argument is given, TaskSubject
                // replaces it with the named online player.
                PlayerNet subject = Runtime.FindOnline(context.PlayerId);
                // If the optional id does not resolve, TaskSubject has already filled reply, so
                // this returns straight away.
                if (args.Length >= 2 && !TaskSubject(context, args[1], out subject, out reply))
                    return false;
                // This catches the console case, where there is no caller in the world and no id
                // was given.
                if (subject == null) return Fail("Вы не в мире.", out reply);
                if (Runtime.Factions == null)
                    return Fail("Система фракций не инициализирована.", out reply);

                // The camp record is looked up by the faction's byte value. Null means the world
                // has no camp of that layout for the faction.
                var record = Runtime.Factions.CampRecordFor((byte)faction);
                if (record == null)
                    return Fail("Лагерей раскладки v14 в мире нет — проверьте, что сервер " +
                        "собран из актуальной версии.", out reply);

                // The target is the approach point in front of the camp entrance. Only its X and Z
                // are used, and the height is fixed at 0.15.
                var point = CampGen.ApproachEntrance(record);
                // Unlike the plain teleport, this search moves sideways rather than up, so the
                // player stays at ground height next to the entrance.
                var safe = EnsureFreeCampPoint(new UnityEngine.Vector3(point.X, 0.15f, point.Z));
                subject.ServerTeleport(safe);

                Audit(context, $"#{subject.PlayerId}",
                    $"camp={FactionService.ShortName(faction)} at={safe.x:0.#},{safe.z:0.#}");
                string place = faction == FactionId.Order ? "Старые Доки" : "за КПП «Шлагбаумы»";
                reply = $"Телепорт к лагерю «{FactionService.DisplayName(faction)}» ({place}), "
                      + $"главный вход: {safe.x:0.#} {safe.z:0.#} (раскладка v14)";
                return true;
            }

            /// <summary>
            /// Wraps ResolveOnline in a bool-returning shape so it can be used inside the if
            /// condition in Execute.
            /// </summary>
            private bool TaskSubject(CommandContext context, string rawId, out PlayerNet subject,
                out string reply)
            {
                subject = ResolveOnline(context, rawId, out reply);
                return subject != null;
            }

            /// <summary>
            /// Ближайшая к входу точка без коллайдеров: сдвиг по четырём направлениям.
            /// </summary>
            private static UnityEngine.Vector3 EnsureFreeCampPoint(UnityEngine.Vector3 position)
            {
                // The probe is 0.1 above the point with parameters 0.35 and 1.7, a little wider
                // than the 0.3 used by the plain teleport.
                var probe = new Vec3(position.x, position.y + 0.1f, position.z);
                if (!GameWorld.Collision.IsBlocked(probe, 0.35f, 1.7f))
                    return position;
                // The search works outward in steps of 1.5, from 1.5 up to 12 units away, and
                // returns the first free spot it finds.
                for (int radius = 1; radius <= 8; radius++)
                {
                    float d = radius * 1.5f;
                    // At each distance the order is +z, -z, +x, -x, with no diagonals. For
                    // example, if the start is blocked and +z 1.5 is blocked but -z 1.5 is free,
                    // the result is z minus 1.5.
                    for (int side = 0; side < 4; side++)
                    {
                        var candidate = position;
                        switch (side)
                        {
                            case 0: candidate.z += d; break;
                            case 1: candidate.z -= d; break;
                            case 2: candidate.x += d; break;
                            default: candidate.x -= d; break;
                        }
                        var p = new Vec3(candidate.x, candidate.y + 0.1f, candidate.z);
                        if (!GameWorld.Collision.IsBlocked(p, 0.35f, 1.7f))
                            return candidate;
                    }
                }
                // When all 32 candidates are blocked, the original point is used anyway.
                return position;
            }
        }

        /// <summary>
        /// Установка репутации вручную.
        /// </summary>
        private sealed class SetRepCommand : ServerCommand
        {
            /// <summary>
            /// Sets one player's reputation with the Order or Bandits faction to an exact value.
            /// </summary>
            public SetRepCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "set_rep";
            public override string[] Aliases => new[] { "репутация" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/set_rep <playerId> <order|bandits> <-1000..1000>";
            public override string Description => "Установить репутацию игрока у фракции (Mod+, аудит).";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // Checks run in this order: the value parses, the value is in range, the faction
                // is valid, then the player is resolved. So a bad number is reported before an
                // unknown player.
                if (args.Length < 3) return Fail(Usage, out reply);
                if (!int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    return Fail(
                        "Репутация — целое число от -1000 " +
                        "до +1000.", out reply);
                // The range is inclusive, so both -1000 and 1000 are accepted and 1001 is
                // rejected.
                if (value < -1000 || value > 1000)
                    return Fail(
                        "Репутация вне диапазона -1000..1000.",
                        out reply);
                if (!FactionService.TryParse(args[1], out var faction)
                    || (faction != FactionId.Order && faction != FactionId.Bandits))
                    return Fail("Фракция: order или bandits.", out reply);
                if (!TryResolveTarget(context, args[0], out var subject, out reply)) return false;

                // The change is applied to the record and stored before the client is told. "admin
                // /set_rep" is passed to SetRep along with the new value.
                FactionService.SetRep(subject, faction, value, "admin /set_rep");
                Runtime.Backend.UpsertPlayer(subject);
                var online = Runtime.FindOnline(subject.Id);
                // The result of FindOnline is passed on even when it is null for an offline
                // player. If Factions is null, the call is skipped.
                Runtime.Factions?.SendRepState(online);

                Audit(context, $"#{subject.Id}",
                    $"faction={FactionService.ShortName(faction)} rep={value}");
                reply = $"#{subject.Id} {subject.Name}: {FactionService.DisplayName(faction)} = {value}";
                return true;
            }
        }

        /// <summary>
        /// Сброс 24-часового кулдауна смены фракции (Mod+, аудит).
        /// </summary>
        private sealed class FacTimeCommand : ServerCommand
        {
            /// <summary>
            /// Clears the waiting period before a player can switch factions, then stores the
            /// record and updates the client.
            /// </summary>
            public FacTimeCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "fac_time";
            public override string[] Aliases => new[] { "фрак_тайм" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/fac_time <player_id>";
            public override string Description => "Сбросить 24-часовой кулдаун смены фракции у игрока (Mod+, аудит).";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                // Runtime is checked before the target is resolved. None of the other commands in
                // this class check it.
                if (Runtime == null) return Fail("Сервер не запущен.", out reply);
                if (!TryResolveTarget(context, args[0], out var subject, out reply)) return false;

                // The remaining cooldown is read before the reset, using the current Unix time in
                // seconds, so the audit can record how much was cleared.
                long remaining = FactionService.CooldownRemaining(subject,
                    System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // The record is reset first, then stored, then the rep state is sent to the
                // player's online session. FindOnline returns null for an offline player.
                FactionService.ResetFactionCooldown(subject);
                Runtime.Backend.UpsertPlayer(subject);
                Runtime.Factions?.SendRepState(Runtime.FindOnline(subject.Id));
                Audit(context, $"#{subject.Id}", $"faction cooldown reset (was {remaining}s)");
                reply = $"#{subject.Id} {subject.Name}: кулдаун смены фракции сброшен.";
                return true;
            }
        }

        /// <summary>
        /// Сброс состояния NPC лагерей.
        /// </summary>
        private sealed class NpcResetCommand : ServerCommand
        {
            /// <summary>
            /// Resets every camp NPC through the faction system.
            /// </summary>
            public NpcResetCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "npc_reset";
            public override string[] Aliases => new[] { "сброс_npc" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/npc_reset";
            public override string Description => "Вернуть всех NPC лагерей на посты с полным HP.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // A missing faction system ends the command with an error before ResetAll is
                // called.
                if (Runtime.Factions == null)
                    return Fail("Система фракций не инициализирована.", out reply);
                // This one call covers every camp. The command takes no arguments to pick a single
                // camp or faction.
                Runtime.Factions.ResetAll();
                Audit(context, "camps", "npc_reset");
                reply = "NPC лагерей сброшены: HP восстановлено, посты заняты.";
                return true;
            }
        }

        /// <summary>
        /// Облачный ИИ фракций: включение и отключение на лету (Mod+).
        /// Без ключа остаются шаблоны.
        /// </summary>
        private sealed class AiCommand : ServerCommand
        {
            /// <summary>
            /// Turns the faction AI service on or off while the server is running.
            /// </summary>
            public AiCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "ai";
            public override string[] Aliases => new[] { "ии" };
            public override PlayerRole MinRole => PlayerRole.Mod;
            public override string Usage => "/ai <on|off>";
            public override string Description => "Включить или выключить облачный ИИ (Mod+, аудит). Без ключа — шаблоны.";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                if (Runtime.Ai == null) return Fail("Система ИИ не инициализирована.", out reply);
                bool on;
                // The argument is lowercased, and each state has three spellings: on, вкл or 1,
                // and off, выкл or 0.
                switch (args[0].ToLowerInvariant())
                {
                    case "on":  case "вкл": case "1": on = true; break;
                    case "off": case "выкл": case "0": on = false; break;
                    default: return Fail(Usage, out reply);
                }
                // SetEnabled writes the reply and may refuse. The audit entry is written only when
                // it succeeds.
                if (!Runtime.Ai.SetEnabled(on, out reply)) return false;
                Audit(context, "ai", on ? "on" : "off");
                return true;
            }
        }

        /// <summary>
        /// Состояние ИИ-шлюза: ключ, лимиты, провалы, работа квестов (Owner/консоль).
        /// </summary>
        private sealed class AiStatusCommand : ServerCommand
        {
            /// <summary>
            /// Shows the AI service's status report. It needs the Owner role.
            /// </summary>
            public AiStatusCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name => "ai_status";
            public override string[] Aliases => new[] { "статус_ии" };
            public override PlayerRole MinRole => PlayerRole.Owner;
            public override string Usage => "/ai_status";
            public override string Description => "Состояние ИИ-шлюза, лимитов и квестов (Owner/консоль).";

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // A missing AI service is reported before any status is requested, so StatusReport
                // is never called on null.
                if (Runtime.Ai == null)
                    return Fail("Система ИИ не инициализирована.", out reply);
                // The report text is built entirely by the AI service and sent back as the reply.
                reply = Runtime.Ai.StatusReport();
                Audit(context, "ai", "status");
                return true;
            }
        }
    }
}
