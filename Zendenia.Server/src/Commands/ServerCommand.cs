/*
 * Base class for server commands. It stores the runtime and offers helpers for failing with a
 * message, writing an audit entry, parsing positive player IDs, joining arguments back into text,
 * and resolving a target player either as a stored record with a role check or as an online
 * player. Subclasses supply the name, minimum role, usage, description and Execute.
 */
using System;
using System.Globalization;
using System.Text;
using Zendenia.Core.Commands;
using Zendenia.Core.Model;
using Zendenia.Net.Adapters;

namespace Zendenia.Server.Commands
{
    // ===================================================================
    // Базовый класс серверных команд: разбор ID, проверка прав, аудит.
    // ===================================================================
    public abstract class ServerCommand : ICommand
    {
        protected readonly ServerRuntime Runtime;

        protected ServerCommand(ServerRuntime runtime)
        {
            Runtime = runtime;
        }

        public abstract string Name { get; }
        /// <summary>
        /// Commands without aliases return an empty array rather than null.
        /// </summary>
        public virtual string[] Aliases { get { return Array.Empty<string>(); } }
        public abstract PlayerRole MinRole { get; }
        public abstract string Usage { get; }
        public abstract string Description { get; }

        public abstract bool Execute(CommandContext context, string[] args, out string reply);

        /// <summary>
        /// Lets an Execute body set the reply and report failure in one statement: "return
        /// Fail(message, out reply);".
        /// </summary>
        protected static bool Fail(string message, out string reply)
        {
            reply = message;
            return false;
        }

        protected void Audit(CommandContext context, string target, string detail = "")
        {
            // The command name is recorded with a leading slash, for example "/rename".
            Runtime.Audit.Log(context, "/" + Name, target, detail);
        }

        protected static bool TryParseId(string text, out int playerId)
        {
            // Uses the invariant culture so the server's locale has no effect. Only values above
            // zero succeed, so "0" and "-3" fail even though they parse.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out playerId) && playerId > 0;
        }

        protected bool TryResolveTarget(CommandContext context, string rawId, out PlayerRecord record, out string reply)
        {
            record = null;
            int playerId;
            if (!TryParseId(rawId, out playerId))
            {
                reply = "ID игрока — целое число. Пример: 7";
                return false;
            }

            // Fails with a "not found" reply when no record exists for the parsed ID.
            record = Runtime.FindRecord(playerId);
            if (record == null)
            {
                reply = string.Format("Игрок #{0} не найден.", playerId);
                return false;
            }

            // The check receives both IDs, both roles and the console flag; a refusal is reported
            // as the target's role not being lower than the caller's.
            if (!ServerRuntime.CanModerate(context.PlayerId, context.Role, record.Id, record.Role, context.IsConsole))
            {
                reply = string.Format("Нельзя воздействовать на #{0}: роль {1} не ниже вашей.", record.Id, Roles.ToRussian(record.Role));
                return false;
            }

            reply = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns empty when args is null or from is past the end; otherwise the words are joined
        /// with single spaces, so ["a","b","c"] from 1 gives "b c".
        /// </summary>
        protected static string Join(string[] args, int from)
        {
            if (args == null || from >= args.Length) { return string.Empty; }
            StringBuilder sb = new StringBuilder();
            for (int i = from; i < args.Length; i++)
            {
                if (sb.Length > 0) { sb.Append(' '); }
                sb.Append(args[i]);
            }
            return sb.ToString();
        }

        protected PlayerNet ResolveOnline(CommandContext context, string rawId, out string reply)
        {
            reply = string.Empty;
            int playerId;
            if (!TryParseId(rawId, out playerId))
            {
                reply = "ID игрока — целое число. Пример: 3";
                return null;
            }

            PlayerNet online = Runtime.FindOnline(playerId);
            if (online == null)
            {
                reply = string.Format("Игрок #{0} не в сети.", playerId);
                return null;
            }

            // The role check is skipped when the caller targets themselves or runs from the
            // console. If no record is found for an online player, the check is also skipped and
            // that player is returned. Otherwise the three-argument CanModerate is called with the
            // console flag false.
            if (playerId != context.PlayerId && !context.IsConsole)
            {
                PlayerRecord target = Runtime.FindRecord(playerId);
                if (target != null && !ServerRuntime.CanModerate(context.Role, target.Role, false))
                {
                    reply = string.Format("Нельзя воздействовать на #{0}: роль не ниже вашей.", playerId);
                    return null;
                }
            }
            return online;
        }
    }
}
