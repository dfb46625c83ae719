/*
 * Defines the persisted player record: credentials and role, ban state, position and view angles,
 * body, settings, inventory, faction reputation and bed spawn. Clone builds a copy whose body,
 * settings, inventory and house list are new objects. Roles maps each role to a permission flag
 * set and converts roles to and from English or Russian text, and Describe uses the Russian name
 * in its one-line summary.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;

namespace Zendenia.Core.Model {
    /// <summary>
    /// Persistent account and character snapshot.
    /// </summary>
    [Serializable]
    public sealed class PlayerRecord {
        public int Version = 5;
        public int Id;
        public string Name = string.Empty;
        public string TokenHash = string.Empty;
        public PlayerRole Role;
        public string Email = string.Empty;
        public string PasswordHash = string.Empty;
        public string PasswordSalt = string.Empty;
        public int PasswordIterations;
        public Vec3 Position = new Vec3(0f, 0f, 0f);
        public float Yaw;
        public float Pitch;
        /// <summary>
        /// Each new record starts with a fresh body, default settings and the starter inventory.
        /// </summary>
        public BodyState Body = new BodyState();
        public PlayerSettings Settings = new PlayerSettings();
        public InventoryData Inventory = InventoryData.CreateStarterKit();
        public int Currency;
        public List<string> Houses = new List<string>();
        public string PartyId = string.Empty;
        public string CreatedAt = string.Empty;
        public string LastSeen = string.Empty;
        public int PlaySeconds;
        public bool HasBedSpawn;
        public Vec3 BedSpawnPosition;
        public int BedSpawnHouseId;
        public float LastSleepUnix;
        public short RepOrder;
        public short RepBandits;
        public long FactionChangedUnix;
        public int DonateRepDay = -1;
        public int DonateRepToday;
        public int LastNoteCacheId;

        public bool IsDead;
        public bool Banned;
        public string BanUntil = string.Empty;
        public string BanReason = string.Empty;

        /// <summary>Public player tag: always #[id].</summary>
        public string IdTag { get { return "#" + Id; } }

        /// <summary>
        /// Body, Settings and Inventory are cloned and the Houses list rebuilt, so edits to the
        /// copy do not reach them; a null sub-object becomes a fresh default, the starter kit for
        /// inventory, and other fields are copied by assignment.
        /// </summary>
        public PlayerRecord Clone() {
            return new PlayerRecord {
                Version = Version,
                Id = Id,
                Name = Name,
                TokenHash = TokenHash,
                Role = Role,
                Email = Email,
                PasswordHash = PasswordHash,
                PasswordSalt = PasswordSalt,
                PasswordIterations = PasswordIterations,
                Position = Position,
                Yaw = Yaw,
                Pitch = Pitch,
                Body = Body != null ? Body.Clone() : new BodyState(),
                Settings = Settings != null ? Settings.Clone() : new PlayerSettings(),
                Inventory = Inventory != null ? Inventory.Clone() : InventoryData.CreateStarterKit(),
                Currency = Currency,
                Houses = new List<string>(Houses ?? new List<string>()),
                PartyId = PartyId,
                CreatedAt = CreatedAt,
                LastSeen = LastSeen,
                PlaySeconds = PlaySeconds,
                HasBedSpawn = HasBedSpawn,
                BedSpawnPosition = BedSpawnPosition,
                BedSpawnHouseId = BedSpawnHouseId,
                LastSleepUnix = LastSleepUnix,
                RepOrder = RepOrder,
                RepBandits = RepBandits,
                FactionChangedUnix = FactionChangedUnix,
                DonateRepDay = DonateRepDay,
                DonateRepToday = DonateRepToday,
                LastNoteCacheId = LastNoteCacheId,
                IsDead = IsDead,
                Banned = Banned,
                BanUntil = BanUntil,
                BanReason = BanReason
            };
        }

        /// <summary>
        /// For Id 7, role Player and Hp 84.6 this yields the name, then "#7 Игрок HP 85 | " and the
        /// position, with HP rounded to no decimals.
        /// </summary>
        public string Describe() {
            return string.Format("{0} {1} {2} HP {3:0} | {4}", Name, IdTag, Roles.ToRussian(Role), Body.Hp, Position);
        }
    }

    public sealed class AuthResult {
        public bool Success;
        public bool IsNewPlayer;
        public PlayerRecord Record;
        public string Error = string.Empty;
        public string PlainToken = string.Empty;
    }

    public static class Roles {
        /// <summary>
        /// Owner gets every flag and Admin an explicit list; Mod gets a smaller list lacking
        /// GiveItem, GodMode, TimeWeather and SaveWorld, and any other role gets none.
        /// </summary>
        public static Permission PermissionsOf(PlayerRole role) {
            switch (role) {
                case PlayerRole.Owner:
                    return Permission.All;
                case PlayerRole.Admin:
                    return Permission.GiveItem | Permission.Teleport | Permission.SpawnTrader | Permission.Flight | Permission.GodMode
                        | Permission.RevealIds | Permission.KickBan | Permission.TimeWeather | Permission.Inspect | Permission.SaveWorld
                        | Permission.Announce;
                case PlayerRole.Mod:
                    return Permission.Teleport | Permission.SpawnTrader | Permission.Flight | Permission.RevealIds | Permission.KickBan | Permission.Inspect | Permission.Announce;
                default:
                    return Permission.None;
            }
        }

        /// <summary>
        /// Every bit of the requested permission must be present, so Mod asking for Teleport |
        /// GiveItem gets false.
        /// </summary>
        public static bool Has(PlayerRole role, Permission permission) {
            return (PermissionsOf(role) & permission) == permission;
        }

        /// <summary>Parses both English wire names and Russian UI names.</summary>
        public static bool TryParse(string text, out PlayerRole role) {
            // role is set to Player before any check, so a failed parse still leaves Player in the
            // out value.
            role = PlayerRole.Player;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Input is trimmed and lowercased with the invariant culture, so " Admin " and "АДМИН"
            // both match.
            switch (text.Trim().ToLowerInvariant()) {
                case "player": case "игрок": role = PlayerRole.Player; return true;
                case "mod": case "модератор": role = PlayerRole.Mod; return true;
                case "admin": case "админ": role = PlayerRole.Admin; return true;
                case "owner": case "владелец": role = PlayerRole.Owner; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Any role not listed, including Player, is shown as "Игрок".
        /// </summary>
        public static string ToRussian(PlayerRole role) {
            switch (role) {
                case PlayerRole.Owner: return "Владелец";
                case PlayerRole.Admin: return "Админ";
                case PlayerRole.Mod: return "Модератор";
                default: return "Игрок";
            }
        }
    }
}
