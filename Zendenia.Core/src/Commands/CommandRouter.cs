/*
 * Maps command names and aliases to handlers and runs one line of text against them. TryExecute
 * strips a leading slash and splits the line with Tokenize. It then looks up the first token
 * case-insensitively, checks the caller's role against the command's MinRole, and passes the
 * remaining tokens as arguments. Unknown commands, missing rights and exceptions thrown by a
 * command all come back as false with a reply text.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Model;

namespace Zendenia.Core.Commands
{
    // Таблица команд. Клиент присылает одну строку, как в чате Project Zomboid, а сервер разбирает её,
    // проверяет роль и выполняет. Одни и те же команды работают из консоли, из чата и из Web.
    public sealed class CommandRouter
    {
        /// <summary>
        /// The lookup ignores case, so /Kick and /kick find the same command.
        /// </summary>
        private readonly Dictionary<string, ICommand> lookup = new Dictionary<string, ICommand>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ICommand> commands = new List<ICommand>();

        public IReadOnlyList<ICommand> Commands => commands;

        public void Register(ICommand command)
        {
            if (command == null) return;
            commands.Add(command);
            // A later registration with the same name or alias replaces the earlier one in lookup,
            // while commands keeps both entries.
            lookup[command.Name] = command;
            if (command.Aliases != null)
            {
                foreach (string alias in command.Aliases)
                {
                    if (!string.IsNullOrEmpty(alias)) lookup[alias] = command;
                }
            }
        }

        public bool TryResolve(string name, out ICommand command) => lookup.TryGetValue(name, out command);

        public bool TryExecute(CommandContext context, string rawLine, out string reply)
        {
            reply = string.Empty;
            if (string.IsNullOrWhiteSpace(rawLine)) { reply = "Пустая команда."; return false; }

            string line = rawLine.Trim();
            if (line.StartsWith("/", StringComparison.Ordinal)) line = line.Substring(1);
            string[] tokens = Tokenize(line);
            // A line made only of a slash, or only of quotes, yields no tokens.
            if (tokens.Length == 0) { reply = "Пустая команда."; return false; }

            if (!lookup.TryGetValue(tokens[0], out ICommand command))
            {
                reply = "Неизвестная команда: " + tokens[0] + ". Введите /help.";
                return false;
            }

            // Недостаточную роль не раскрываем наличием команды: для игрока такой команды просто нет.
            if (context.Role < command.MinRole)
            {
                // Hiding applies only to commands above Player level; a player-level command
                // refused to a lower role says so plainly.
                reply = command.MinRole > PlayerRole.Player
                    ? "Неизвестная команда: " + tokens[0] + ". Введите /help."
                    : "Недостаточно прав.";
                return false;
            }

            string[] args = new string[tokens.Length - 1];
            Array.Copy(tokens, 1, args, 0, args.Length);
            // An exception from a command becomes a reply carrying its message instead of
            // escaping.
            try { return command.Execute(context, args, out reply); }
            catch (Exception ex) { reply = "Ошибка выполнения команды: " + ex.Message; return false; }
        }

        // Разбор строки на аргументы с поддержкой кавычек: /kick "Network Crisis" 600
        public static string[] Tokenize(string line)
        {
            var result = new List<string>(8);
            var sb = new System.Text.StringBuilder(32);
            bool quoted = false;
            if (!string.IsNullOrEmpty(line) && line[0] == '/') line = line.Substring(1);

            foreach (char ch in line)
            {
                // Quote characters toggle grouping and are dropped, so "Network Crisis" becomes
                // one token without quotes. An unclosed quote groups to the end of the line, and
                // an empty "" produces no token.
                if (ch == '"') { quoted = !quoted; continue; }
                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (sb.Length > 0) { result.Add(sb.ToString()); sb.Length = 0; }
                    continue;
                }
                sb.Append(ch);
            }
            if (sb.Length > 0) result.Add(sb.ToString());
            return result.ToArray();
        }
    }
}
