/*
 * Chat or console command contract: names, aliases, minimum role, help text and an Execute that
 * returns success plus a reply.
 */
using Zendenia.Core.Model;

namespace Zendenia.Core.Commands
{
    /// <summary>A chat/console command.</summary>
    public interface ICommand
    {
        string Name { get; }
        string[] Aliases { get; }
        PlayerRole MinRole { get; }
        string Usage { get; }
        string Description { get; }
        bool Execute(CommandContext context, string[] args, out string reply);
    }
}
