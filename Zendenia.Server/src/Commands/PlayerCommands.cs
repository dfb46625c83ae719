/*
 * Player-level chat commands: showing one's own ID and the online list, listing available commands
 * by role, renaming, joining and leaving a faction, viewing reputation and inspecting the nearest
 * control point. Register adds each command to the router. Each Execute reads the caller's
 * PlayerRecord through Runtime.Players and writes its outcome to reply. Changed records are saved
 * with Runtime.Backend.UpsertPlayer. The faction commands use Runtime.Factions when it is set and
 * fall back to the static FactionService helpers otherwise. Every command here requires only the
 * Player role.
 */
using System;
using System.Text;
using UnityEngine;
using Zendenia.Core.Commands;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net.Adapters;

namespace Zendenia.Server.Commands
{
    // ===================================================================
    // Команды игроков: постоянный ID, персонализация, фракции.
    // ===================================================================
    public static class PlayerCommands
    {
        /// <summary>
        /// Each command keeps the runtime passed here and reads players and services from it only
        /// when executed, so the null checks on Factions and ControlPoints happen per call.
        /// </summary>
        public static void Register(CommandRouter router, ServerRuntime runtime)
        {
            router.Register(new IdCommand(runtime));
            router.Register(new WhoCommand(runtime));
            router.Register(new HelpCommand(runtime));
            router.Register(new RenameCommand(runtime));
            router.Register(new JoinFactionCommand(runtime));
            router.Register(new LeaveFactionCommand(runtime));
            router.Register(new RepCommand(runtime));
            router.Register(new CheckpointCommand(runtime));
        }

        // ---- /id ---------------------------------------------------------
        private sealed class IdCommand : ServerCommand
        {
            public IdCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name { get { return "id"; } }
            public override string[] Aliases { get { return new[] { "myid", "мойid" }; } }
            public override PlayerRole MinRole { get { return PlayerRole.Player; } }
            public override string Usage { get { return "/id"; } }
            public override string Description { get { return "Показать свой постоянный ID."; } }

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // A missing profile fails with a message; otherwise the reply shows the numeric ID
                // and the role as rendered by Roles.ToRussian.
                PlayerRecord rec = Runtime.Players.Get(context.PlayerId);
                if (rec == null) { return Fail("Профиль не найден.", out reply); }
                reply = string.Format("Ваш постоянный ID: #{0}   (роль: {1})", rec.Id, Roles.ToRussian(rec.Role));
                return true;
            }
        }

        // ---- /who --------------------------------------------------------
        private sealed class WhoCommand : ServerCommand
        {
            public WhoCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name { get { return "who"; } }
            public override string[] Aliases { get { return new[] { "online", "кто" }; } }
            public override PlayerRole MinRole { get { return PlayerRole.Player; } }
            public override string Usage { get { return "/who"; } }
            public override string Description { get { return "Список игроков онлайн."; } }

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                StringBuilder sb = new StringBuilder();
                // The header count comes from OnlineCount, while the rows come from filtering All
                // with IsOnline, so the two are taken by separate calls.
                sb.Append(string.Format("Онлайн: {0}. ", Runtime.Players.OnlineCount));
                foreach (PlayerRecord rec in Runtime.Players.All)
                {
                    if (!Runtime.Players.IsOnline(rec.Id)) { continue; }
                    // The caller's own row is marked with an asterisk and every other row with a
                    // space so the IDs line up; for example, caller 3 sees "*#3 Name — role".
                    string mark = (rec.Id == context.PlayerId) ? "*" : " ";
                    sb.Append(string.Format("\n{0}#{1} {2} — {3}", mark, rec.Id, rec.Name, Roles.ToRussian(rec.Role)));
                }
                reply = sb.ToString();
                return true;
            }
        }

        // ---- /help -------------------------------------------------------
        private sealed class HelpCommand : ServerCommand
        {
            public HelpCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name { get { return "help"; } }
            public override string[] Aliases { get { return new[] { "?", "помощь" }; } }
            public override PlayerRole MinRole { get { return PlayerRole.Player; } }
            public override string Usage { get { return "/help"; } }
            public override string Description { get { return "Список доступных команд."; } }

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                StringBuilder player = new StringBuilder();
                StringBuilder staff = new StringBuilder();
                StringBuilder admin = new StringBuilder();
                StringBuilder owner = new StringBuilder();

                foreach (ICommand cmd in Runtime.Commands.Commands)
                {
                    // Depends on PlayerRole values being ordered by rank: a command is listed only
                    // when the caller's role is at least its MinRole.
                    if (context.Role < cmd.MinRole) { continue; }   // не показываем недоступное
                    StringBuilder bucket;
                    // Sections are chosen by the command's MinRole, not the caller's role. Owner,
                    // Admin and Mod each get their own section, and any other value, including
                    // Player, goes into the general list.
                    switch (cmd.MinRole)
                    {
                        case PlayerRole.Owner: bucket = owner; break;
                        case PlayerRole.Admin: bucket = admin; break;
                        case PlayerRole.Mod: bucket = staff; break;
                        default: bucket = player; break;
                    }
                    // Each entry starts with a newline, so the section headers below need no
                    // trailing separator.
                    bucket.Append('\n').Append(cmd.Usage).Append(" — ").Append(cmd.Description);
                }

                StringBuilder sb = new StringBuilder();
                // The general header is always printed, even when it has no entries; the other
                // sections appear only if they received at least one command, so a plain player
                // sees a single section.
                sb.Append("=== КОМАНДЫ ===").Append(player);
                if (staff.Length > 0) { sb.Append("\n\n=== ПЕРСОНАЛ ===").Append(staff); }
                if (admin.Length > 0) { sb.Append("\n\n=== АДМИНИСТРАЦИЯ ===").Append(admin); }
                if (owner.Length > 0) { sb.Append("\n\n=== ВЛАДЕЛЕЦ СЕРВЕРА ===").Append(owner); }

                reply = sb.ToString();
                return true;
            }
        }

        // ---- /rename -----------------------------------------------------
        private sealed class RenameCommand : ServerCommand
        {
            public RenameCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name { get { return "rename"; } }
            public override string[] Aliases { get { return new[] { "имя" }; } }
            public override PlayerRole MinRole { get { return PlayerRole.Player; } }
            public override string Usage { get { return "/rename <новое имя>"; } }
            public override string Description { get { return "Сменить отображаемое имя (ID не меняется)."; } }

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                // Arguments are joined with single spaces starting from the first one, so "/rename
                // Old Fox" gives "Old Fox" before sanitizing; a bare /rename replies with the
                // usage text.
                if (args.Length < 1) { return Fail(Usage, out reply); }
                PlayerRecord rec = Runtime.Players.Get(context.PlayerId);
                if (rec == null) { return Fail("Профиль не найден.", out reply); }

                // The sanitized name, not the raw input, is stored, saved and echoed in the reply.
                rec.Name = Identity.SanitizeName(Join(args, 0));
                Runtime.Backend.UpsertPlayer(rec);

                // Отразим новое имя у живого игрока.
                PlayerNet online = Runtime.FindOnline(rec.Id);
                // The record is saved first; when the player is not found online, only the stored
                // record changes.
                if (online != null) { online.NetworkDisplayName = rec.Name; }

                reply = string.Format("Новое имя: {0} (#{1})", rec.Name, rec.Id);
                return true;
            }
        }

        // ---- /join -------------------------------------------------------
        private sealed class JoinFactionCommand : ServerCommand
        {
            public JoinFactionCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name { get { return "join"; } }
            public override string[] Aliases { get { return new[] { "вступить" }; } }
            public override PlayerRole MinRole { get { return PlayerRole.Player; } }
            public override string Usage { get { return "/join <order|bandits>"; } }
            public override string Description { get { return "Вступить в Орден Сбежавших или к Бандитам."; } }

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) { return Fail(Usage, out reply); }

                FactionId fid;
                // Any parse result other than Order or Bandits is rejected, including a value that
                // parses successfully to another faction.
                if (!FactionService.TryParse(args[0], out fid) || (fid != FactionId.Order && fid != FactionId.Bandits))
                {
                    return Fail("Фракция: order или bandits.", out reply);
                }

                PlayerRecord rec = Runtime.Players.Get(context.PlayerId);
                if (rec == null) { return Fail("Профиль не найден.", out reply); }

                if (Runtime.Factions != null)
                {
                    // When the faction service is present, it decides the outcome and writes the
                    // reply, and a refusal becomes a failed command; nothing is saved here on this
                    // path.
                    if (!Runtime.Factions.TryJoinFaction(rec, fid, out reply)) { return false; }
                }
                else
                {
                    // Without the service, the join is applied directly with the reason
                    // "вступление" and the current Unix time in seconds, then saved; this path has
                    // no refusal branch.
                    FactionService.Join(rec, fid, "вступление", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    Runtime.Backend.UpsertPlayer(rec);
                    reply = "Вы вступили: " + FactionService.DisplayName(fid) + ".";
                }
                return true;
            }
        }

        // ---- /leave ------------------------------------------------------
        private sealed class LeaveFactionCommand : ServerCommand
        {
            public LeaveFactionCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name { get { return "leave"; } }
            public override string[] Aliases { get { return new[] { "выйти" }; } }
            public override PlayerRole MinRole { get { return PlayerRole.Player; } }
            public override string Usage { get { return "/leave"; } }
            public override string Description { get { return "Покинуть текущую фракцию."; } }

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                PlayerRecord rec = Runtime.Players.Get(context.PlayerId);
                if (rec == null) { return Fail("Профиль не найден.", out reply); }

                if (Runtime.Factions != null)
                {
                    // Leaving is done by joining FactionId.None. The returned boolean is not
                    // checked, so the command returns true with whatever reply the service set.
                    Runtime.Factions.TryJoinFaction(rec, FactionId.None, out reply);
                }
                else
                {
                    // Mirrors the /join fallback: applies the change with the current Unix time,
                    // then saves the record.
                    FactionService.Leave(rec, "выход", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    Runtime.Backend.UpsertPlayer(rec);
                    reply = "Вы вышли из фракции.";
                }
                return true;
            }
        }

        // ---- /rep --------------------------------------------------------
        private sealed class RepCommand : ServerCommand
        {
            public RepCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name { get { return "rep"; } }
            public override string[] Aliases { get { return new[] { "реп", "фракции" }; } }
            public override PlayerRole MinRole { get { return PlayerRole.Player; } }
            public override string Usage { get { return "/rep"; } }
            public override string Description { get { return "Показать репутацию у Ордена и Бандитов."; } }

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                PlayerRecord rec = Runtime.Players.Get(context.PlayerId);
                if (rec == null) { return Fail("Профиль не найден.", out reply); }

                // CooldownRemaining is called once for the test and again for the text, each with
                // a new timestamp. A positive value is shown as "через" plus FormatCooldown; zero
                // or less is shown as available.
                string cd = FactionService.CooldownRemaining(rec, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) > 0
                    ? "через " + FactionService.FormatCooldown(FactionService.CooldownRemaining(rec, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
                    : "доступна";
                // The format "+0;-0;0" gives a sign to non-zero values: 15 shows "+15", -3 shows
                // "-3", 0 shows "0". Each value is followed by its standing name from
                // StandingName.
                reply = "=== РЕПУТАЦИЯ ===\n"
                      + string.Format("{0}: {1:+0;-0;0} ", FactionService.DisplayName(FactionId.Order), rec.RepOrder)
                      + "(" + FactionService.StandingName(rec.RepOrder) + ")\n"
                      + string.Format("{0}: {1:+0;-0;0} ", FactionService.DisplayName(FactionId.Bandits), rec.RepBandits)
                      + "(" + FactionService.StandingName(rec.RepBandits) + ")\n"
                      + "Смена стороны: " + cd + ". Вступить: /join order | /join bandits. Выйти: /leave.";
                return true;
            }
        }

        /// <summary>
        /// /cp reports the nearest control point, its owner, capture progress and whether the
        /// caller may capture it.
        /// </summary>
        private sealed class CheckpointCommand : ServerCommand
        {
            public CheckpointCommand(ServerRuntime runtime) : base(runtime) { }
            public override string Name { get { return "cp"; } }
            public override string[] Aliases { get { return new[] { "кпп", "checkpoint" }; } }
            public override PlayerRole MinRole { get { return PlayerRole.Player; } }
            public override string Usage { get { return "/cp"; } }
            public override string Description { get { return "Показать ближайший КПП и условия захвата."; } }

            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                PlayerRecord rec = Runtime.Players.Get(context.PlayerId);
                PlayerNet online = Runtime.FindOnline(context.PlayerId);
                // Needs both the stored record and the live player, since the position comes from
                // the online transform; if either is missing, the reply is the same "not found"
                // message.
                if (rec == null || online == null) { return Fail("Профиль не найден.", out reply); }
                // Dead players are refused before any control-point lookup.
                if (!DeathRules.CanAct(rec)) { return Fail("Вы мертвы. Нажмите «Возродиться».", out reply); }
                if (Runtime.ControlPoints == null) { return Fail("Система КПП не запущена.", out reply); }

                float distance;
                // Nearest takes the live position converted by ToVec3 and also returns the
                // distance, which the reply prints with no decimals.
                ControlPointRecord cp = Runtime.ControlPoints.Nearest(PlayerNet.ToVec3(online.transform.position), out distance);
                if (cp == null) { return Fail("КПП не найдены.", out reply); }

                // The reply checks canCapture first, then isDefender, so if both held, the capture
                // message would be shown.
                bool canCapture = ControlPointRules.CanCapture(rec, cp);
                bool isDefender = ControlPointRules.IsDefender(rec, cp);
                FactionId current = FactionService.CurrentFaction(rec);
                // The capturing faction is added in parentheses only when captureFactionId,
                // compared as a byte, differs from None.
                reply = string.Format("КПП #{0} · {1:0} м · владелец: {2}\n", cp.cpId, distance, ControlPointRules.OwnerName(cp.ownerFactionId))
                      + string.Format("Захват: {0}/{1:0} с", cp.captureProgress, 180f)
                      + (cp.captureFactionId != (byte)FactionId.None ? " (" + ControlPointRules.OwnerName(cp.captureFactionId) + ")" : string.Empty) + "\n"
                      + string.Format("Ваша фракция: {0} · Орден {1:+0;-0;0} · Бандиты {2:+0;-0;0}\n",
                            FactionService.DisplayName(current), rec.RepOrder, rec.RepBandits)
                      + (canCapture ? "Можно захватывать: стойте в кольце 8 м."
                      : isDefender ? "Это КПП вашей фракции."
                      : "Нельзя: нужен Standing ≥ +15 к фракции, враждебной владельцу.");
                return true;
            }
        }
    }
}
