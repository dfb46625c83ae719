using Zendenia.Core.Model;

namespace Zendenia.Core.Commands
{
    // Кто выполняет команду и от чьего имени. Права выводятся из роли — единого источника истины,
    // чтобы одна и та же таблица решала и в консоли, и в чате, и в Web API.
    public sealed class CommandContext
    {
        public int PlayerId;
        public string PlayerName = string.Empty;
        public PlayerRole Role;
        public bool IsConsole;
        public string Source = "chat";

        /// <summary>
        /// Derived from Role on every read, so it always agrees with Has.
        /// </summary>
        public Permission Permissions => Roles.PermissionsOf(Role);

        public bool Has(Permission permission) => Roles.Has(Role, permission);

        /// <summary>
        /// The console acts as Owner with PlayerId 0.
        /// </summary>
        public static CommandContext Console() => new CommandContext
        {
            PlayerId = 0,
            PlayerName = "console",
            Role = PlayerRole.Owner,
            IsConsole = true,
            Source = "console"
        };

        /// <summary>
        /// Role is copied at creation, so a later role change on the record does not reach an
        /// existing context. record must not be null.
        /// </summary>
        public static CommandContext FromPlayer(PlayerRecord record, string source = "chat") => new CommandContext
        {
            PlayerId = record.Id,
            PlayerName = record.Name,
            Role = record.Role,
            IsConsole = false,
            Source = source
        };
    }
}
