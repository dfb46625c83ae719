/*
 * Turns chat commands into calls on the server's house system. The commands cover claiming a
 * doorway, demolishing, toggling a door, inspecting houses, placing containers and yard
 * structures, moving items in and out of storage, drawing barrel water, running a street stall and
 * managing guests. Register builds one command object per verb around a shared ServerRuntime and
 * hands each one to the CommandRouter. Every command derives from HouseCommandBase, which resolves
 * the caller, parses house ids and numbers with the invariant culture, and exposes Houses. Each
 * Execute checks its arguments, then passes the change to Houses.Ownership or Houses.Containers
 * and builds a reply. After a successful change, the store, barrel and stall commands call
 * SendInventory.
 */
using System;
using System.Globalization;
using System.Text;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Server.Gameplay;
using Zendenia.Core.World.Generation;
using Zendenia.Core.World;
using Zendenia.Net.Adapters;

namespace Zendenia.Server.Commands
{
    /// <summary>
    /// Holds the house-related chat commands as private nested classes; only Register and
    /// FormatHouseCoordinates are reachable from outside.
    /// </summary>
    public static class HouseCommands
    {
        /// <summary>
        /// Registers all nine command objects, each built around the same runtime, so they all read
        /// the same Players, Houses and Items services. Adding a new house command means nesting a
        /// class below and adding a line here; otherwise the router never sees it.
        /// </summary>
        public static void Register(CommandRouter router, ServerRuntime runtime)
        {
            router.Register(new ClaimCommand(runtime));
            router.Register(new UnclaimCommand(runtime));
            router.Register(new DoorCommand(runtime));
            router.Register(new HouseCommand(runtime));
            router.Register(new PlaceCommand(runtime));
            router.Register(new StoreCommand(runtime));
            router.Register(new BarrelCommand(runtime));
            router.Register(new StallCommand(runtime));
            router.Register(new GuestCommand(runtime));
        }

        /// <summary>
        /// Builds the one-line coordinate text used in house listings. The door position is
        /// preferred, and the bounds centre is the fallback. A null house yields a placeholder row
        /// of dashes instead of throwing.
        /// </summary>
        public static string FormatHouseCoordinates(HouseRecord house)
        {
            if (house == null) return "X — Y — Z —";
            Vec3 point = house.DoorPosition;
            // A door position of exactly (0,0,0) counts as "not set", so a house whose door really
            // sits at the world origin is reported by its centre instead.
            bool usedDoor = point.X != 0f || point.Y != 0f || point.Z != 0f;
            if (!usedDoor) point = house.Bounds.Center;
            // Uses the invariant culture so the decimal separator is always a dot; for example, a
            // door at (12.34, 3, -7) prints as "X 12.3  Y 3.0  Z -7.0 (входная дверь)".
            return string.Format(
                CultureInfo.InvariantCulture,
                "X {0:0.0}  Y {1:0.0}  Z {2:0.0}{3}",
                point.X,
                point.Y,
                point.Z,
                usedDoor ? " (входная дверь)" : " (центр дома)");
        }

        /// <summary>
        /// Shared base for the house commands: the caller lookup, house-id parsing, number parsing,
        /// and the conversion of the player's pose into a world position and facing.
        /// </summary>
        private abstract class HouseCommandBase : ServerCommand
        {
            protected HouseCommandBase(ServerRuntime runtime) : base(runtime)
            {
            }

            /// <summary>
            /// Shortcut to the runtime's house system; Ownership and Containers are reached through
            /// it.
            /// </summary>
            protected ServerHouseSystem Houses => Runtime.Houses;

            /// <summary>
            /// Resolves both the saved profile and the live in-world player for the caller. It
            /// succeeds only when both exist, and on failure it fills reply with the message to
            /// send back. All three out values are assigned before either check, so callers may
            /// read them even after a false result.
            /// </summary>
            protected bool TryGetSelf(
                CommandContext context,
                out PlayerRecord record,
                out PlayerNet net,
                out string reply)
            {
                record = Runtime.Players.Get(context.PlayerId);
                net = Runtime.FindOnline(context.PlayerId);
                reply = string.Empty;
                // The profile is checked before the online player, so a caller with neither gets
                // the profile message.
                if (record == null)
                {
                    reply = "Профиль не найден.";
                    return false;
                }

                // Commands that need a position or an inventory refresh rely on this branch;
                // /house and /guest skip TryGetSelf and work from the profile alone.
                if (net == null)
                {
                    reply = "Команда доступна только игроку в мире.";
                    return false;
                }

                return true;
            }

            protected static Vec3 Position(PlayerNet net)
            {
                // Takes the player's live transform position, not a saved one, so results follow
                // where the body currently stands.
                return PlayerNet.ToVec3(net.transform.position);
            }

            /// <summary>
            /// Turns the player's yaw in degrees into a flat unit vector on the XZ plane, with no
            /// vertical part. X comes from the sine and Z from the cosine, so yaw 0 gives (0,0,1)
            /// and yaw 90 gives (1,0,0).
            /// </summary>
            protected static Vec3 Forward(PlayerNet net)
            {
                float rad = net.Yaw * (float)Math.PI / 180f;
                return new Vec3(
                    (float)Math.Sin(rad),
                    0f,
                    (float)Math.Cos(rad));
            }

            /// <summary>
            /// Parses a house id and looks the house up in Ownership; reply distinguishes a
            /// malformed id from an id with no house. It does not check who owns the house or who
            /// may use it.
            /// </summary>
            protected bool TryParseHouse(
                string text,
                out HouseRecord house,
                out string reply)
            {
                house = null;
                reply = string.Empty;
                // TryParseId comes from the ServerCommand base; any failure there becomes the
                // "must be an integer" hint.
                if (!TryParseId(text, out int houseId))
                {
                    reply = "ID дома — целое число. Смотрите /house.";
                    return false;
                }

                house = Houses.Ownership.Get(houseId);
                if (house == null)
                {
                    reply = $"Дом #{houseId} не найден.";
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Integer parsing with the invariant culture: leading and trailing spaces and a sign
            /// are accepted, so "-3" parses while "3.0" and "1 000" do not.
            /// </summary>
            protected static bool TryInt(string text, out int value)
            {
                return int.TryParse(
                    text,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out value);
            }

            /// <summary>
            /// Float parsing with the invariant culture and NumberStyles.Float: "1.5" and "2e1"
            /// parse, but a comma decimal such as "1,5" fails and no thousands separators are
            /// allowed.
            /// </summary>
            protected static bool TryFloat(string text, out float value)
            {
                return float.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value);
            }
        }

        /// <summary>
        /// /claim puts a fortified door into an empty doorway near the caller and takes ownership
        /// of that building.
        /// </summary>
        private sealed class ClaimCommand : HouseCommandBase
        {
            public ClaimCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "claim";
            public override string[] Aliases => new[] { "приватизировать", "дом" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage => "/claim [door_1|door_2|door_3]";
            public override string Description =>
                "Установить укреплённую дверь в пустой проём и приватизировать дом.";

            /// <summary>
            /// First the nearest claimable building and doorway index are located from the player's
            /// position. Then TryClaim decides the outcome, and on success the change is written to
            /// the audit log. The optional first argument is passed through as the requested door
            /// tier without being checked here.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (!TryGetSelf(context, out PlayerRecord record, out PlayerNet net, out reply))
                {
                    return false;
                }

                Vec3 position = Position(net);
                // Only the player's current position is used to locate the target; the reply text
                // names a 2 m range and says the house must be intact, a rule enforced inside
                // TryFindClaimTarget.
                if (!Houses.TryFindClaimTarget(
                        position,
                        out BuildingRecord candidate,
                        out int doorway))
                {
                    return Fail(
                        "Подойдите к пустому дверному проёму целого дома " +
                        "(не дальше 2 м). В развалинах дверь не ставится.",
                        out reply);
                }

                // With no argument the tier is null, which the audit entry records as "auto"; the
                // choice of a default tier is left to TryClaim.
                string requestedTier = args.Length > 0 ? args[0] : null;
                if (!Houses.Ownership.TryClaim(
                        record,
                        candidate,
                        doorway,
                        requestedTier,
                        position,
                        out HouseRecord claimed,
                        out string failure))
                {
                    return Fail(failure, out reply);
                }

                Audit(
                    context,
                    $"#{claimed.Id}",
                    $"building={candidate.Id} door={requestedTier ?? "auto"}");
                // The footprint printed is the bounds size on X and Z rounded to whole metres, for
                // example 7.6×9.2 shows as "8×9".
                reply =
                    $"Дверь установлена. Дом #{claimed.Id} теперь ваш: зона {claimed.Bounds.Size.X:0}×{claimed.Bounds.Size.Z:0} м, " +
                    $"дверь {claimed.DoorTier}. " +
                    "Хлам внутри больше не появляется. Управление: /door, /place, /store.";
                return true;
            }
        }

        /// <summary>
        /// /unclaim demolishes a house, either the one named by id or the caller's nearest own
        /// house.
        /// </summary>
        private sealed class UnclaimCommand : HouseCommandBase
        {
            public UnclaimCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "unclaim";
            public override string[] Aliases => new[] { "снестидом", "продатьдом" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage => "/unclaim [houseId]";
            public override string Description =>
                "Снести свой дом (администратор может указать чужой ID).";

            /// <summary>
            /// An explicit id goes through TryParseHouse; without one, the search is limited to
            /// houses matching the caller's id within 16 units. Whether an admin may remove someone
            /// else's house is decided inside TryUnclaim from the admin flag.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (!TryGetSelf(context, out PlayerRecord record, out PlayerNet net, out reply))
                {
                    return false;
                }

                HouseRecord target;
                if (args.Length > 0)
                {
                    if (!TryParseHouse(args[0], out target, out reply))
                    {
                        return false;
                    }
                }
                else
                {
                    // Unlike /door and /place, this search passes the caller's own id instead of
                    // -1, so a neighbour's closer house is not picked by mistake.
                    target = Houses.Ownership.FindNearestHouse(
                        Position(net),
                        16f,
                        record.Id);
                    if (target == null)
                    {
                        return Fail("Рядом нет вашего дома. Укажите ID: /house", out reply);
                    }
                }

                // Relies on PlayerRole being ordered, so every role at or above Admin counts as
                // admin here.
                bool admin = context.Role >= PlayerRole.Admin;
                if (!Houses.Ownership.TryUnclaim(
                        record,
                        admin,
                        target.Id,
                        out HouseRecord removed,
                        out string failure))
                {
                    return Fail(failure, out reply);
                }

                // The audit and reply use the record returned by TryUnclaim, not the looked-up
                // target.
                Audit(context, $"#{removed.Id}", "unclaim");
                reply = $"Дом #{removed.Id} снесён. Укреплённая дверь и постройки убраны с карты.";
                return true;
            }
        }

        /// <summary>
        /// /door toggles the open state of a house door, either named by id or the nearest one the
        /// caller may use.
        /// </summary>
        private sealed class DoorCommand : HouseCommandBase
        {
            public DoorCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "door";
            public override string[] Aliases => new[] { "дверь" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage => "/door [houseId]";
            public override string Description => "Открыть или закрыть дверь своего дома.";

            /// <summary>
            /// The target state is the inverse of the house's current DoorOpen flag. The reply is
            /// chosen from the effective state that TryToggleDoor reports, not from the requested
            /// one.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (!TryGetSelf(context, out PlayerRecord record, out PlayerNet net, out reply))
                {
                    return false;
                }

                HouseRecord house;
                if (args.Length > 0)
                {
                    if (!TryParseHouse(args[0], out house, out reply))
                    {
                        return false;
                    }
                }
                else
                {
                    // Searches within 16 units with -1 as the filter, then checks access
                    // separately, so guests as well as owners can toggle a nearby door.
                    house = Houses.Ownership.FindNearestHouse(
                        Position(net),
                        16f,
                        -1);
                    // A missing house and a house without access give the same reply.
                    if (house == null || !Houses.Ownership.HasAccess(house, record.Id))
                    {
                        return Fail("Рядом нет вашего дома.", out reply);
                    }
                }

                // Reading DoorOpen just before the call means two quick /door commands flip the
                // door back and forth.
                bool open = !house.DoorOpen;
                if (!Houses.Ownership.TryToggleDoor(
                        record,
                        house.Id,
                        open,
                        out bool effective,
                        out string failure))
                {
                    return Fail(failure, out reply);
                }

                reply = effective
                    ? $"Дверь дома #{house.Id} открыта. Проход свободен, коллайдер снят."
                    : $"Дверь дома #{house.Id} закрыта и заперта. Посторонние не пройдут.";
                return true;
            }
        }

        /// <summary>
        /// /house prints either one house by id or every house of the caller, with door, guests,
        /// coordinates, containers, structures and pending stall revenue.
        /// </summary>
        private sealed class HouseCommand : HouseCommandBase
        {
            public HouseCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "house";
            public override string[] Aliases => new[] { "доминфо", "мойдом" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage => "/house [houseId]";
            public override string Description =>
                "Список домов, двери, хранилища, структуры и выручка лавки.";

            /// <summary>
            /// Works from the profile alone, without TryGetSelf, so it also answers when the caller
            /// is not in the world.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                PlayerRecord record = Runtime.Players.Get(context.PlayerId);
                if (record == null)
                {
                    return Fail("Профиль не найден.", out reply);
                }

                var builder = new StringBuilder(256);
                if (args.Length > 0)
                {
                    if (!TryParseHouse(args[0], out HouseRecord chosen, out reply))
                    {
                        return false;
                    }

                    AppendHouse(builder, chosen);
                }
                else
                {
                    var houses = Houses.Ownership.HousesOf(record.Id);
                    // Having no houses counts as success: the reply is a hint on how to buy a door
                    // and claim, not an error.
                    if (houses.Count == 0)
                    {
                        reply =
                            "У вас пока нет дома. Купите /give <id> door_1, подойдите к проёму целого дома и введите /claim.";
                        return true;
                    }

                    // The denominator is the fixed literal 3 and is only printed; nothing here
                    // limits the list to that count.
                    builder.Append(
                        $"Ваши дома: {houses.Count}/{3}");
                    for (int i = 0; i < houses.Count; i++)
                    {
                        builder.Append('\n');
                        AppendHouse(builder, houses[i]);
                    }
                }

                reply = builder.ToString();
                return true;
            }

            /// <summary>
            /// Appends one house in several lines: a header line, then lines for coordinates,
            /// containers, structures and, when there is any, revenue. The caller adds the newline
            /// between houses.
            /// </summary>
            private static void AppendHouse(StringBuilder builder, HouseRecord house)
            {
                builder.Append($"Дом #{house.Id}  владелец #{house.OwnerId}");
                builder.Append(
                    $"  дверь {house.DoorTier} ({(house.DoorOpen ? "открыта" : "закрыта")}, HP {house.DoorHp:0})");
                builder.Append($"  гости: {house.Guests.Count}");
                builder.Append('\n').Append("  Координаты: ")
                    .Append(FormatHouseCoordinates(house));
                builder.Append('\n').Append("  Хранилища:");
                if (house.Containers.Count == 0)
                {
                    builder.Append(" нет");
                }
                else
                {
                    for (int i = 0; i < house.Containers.Count; i++)
                    {
                        HouseContainerRecord container = house.Containers[i];
                        // Each container shows its id, item display name and total slot count,
                        // whether or not the slots hold anything.
                        builder.Append(
                            $" [{container.Id}] {ItemCatalog.DisplayName(container.Type)} {container.Slots.Count} сл.");
                    }
                }

                builder.Append('\n').Append("  Структуры:");
                if (house.Structures.Count == 0)
                {
                    builder.Append(" нет");
                }
                else
                {
                    for (int i = 0; i < house.Structures.Count; i++)
                    {
                        HouseStructureRecord structure = house.Structures[i];
                        builder.Append($" [{structure.Id}] {structure.Kind}");
                        // Rain barrels add their Water value over a fixed 10, and stalls add their
                        // count of filled listings over a fixed 8.
                        if (structure.Kind == HouseStructureKind.RainBarrel)
                        {
                            builder.Append($" вода {structure.Water}/{10}");
                        }
                        if (structure.Kind == HouseStructureKind.Stall)
                        {
                            builder.Append(
                                $" товаров {CountListings(structure)}/{8}");
                        }
                    }
                }

                // The revenue line appears only when the summed payout is positive, so an empty or
                // all-zero payout list adds nothing.
                int payout = PayoutTotal(house);
                if (payout > 0)
                {
                    builder.Append($"\n  Выручка лавки: {payout} (забрать: /stall collect {house.Id})");
                }
            }

            /// <summary>
            /// Counts only the non-empty listing slots, so a stall with 8 slots and 3 filled shows
            /// 3.
            /// </summary>
            private static int CountListings(HouseStructureRecord stall)
            {
                int count = 0;
                for (int i = 0; i < stall.Listings.Count; i++)
                {
                    if (!stall.Listings[i].IsEmpty)
                    {
                        count++;
                    }
                }

                return count;
            }

            /// <summary>
            /// Adds up the Count of every pending payout entry regardless of currency, so 4 tickets
            /// plus 6 ammo report as 10.
            /// </summary>
            private static int PayoutTotal(HouseRecord house)
            {
                int total = 0;
                for (int i = 0; i < house.PendingPayout.Count; i++)
                {
                    total += house.PendingPayout[i].Count;
                }

                return total;
            }
        }

        /// <summary>
        /// /place puts a named item at the caller's house: a container inside or a structure in the
        /// yard.
        /// </summary>
        private sealed class PlaceCommand : HouseCommandBase
        {
            public PlaceCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "place";
            public override string[] Aliases => new[] { "разместить", "поставить" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage => "/place <item> [x z] [yaw]";
            public override string Description =>
                "Разместить хранилище в доме или структуру во дворе.";

            /// <summary>
            /// By default the spot is 2 units ahead of where the player faces, and the yaw is the
            /// player's own. Explicit X and Z, and then a yaw, may override them. The final check
            /// is left to TryPlaceItem, which receives the road test and the collision grid.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 1) return Fail(Usage, out reply);
                if (!TryGetSelf(context, out PlayerRecord record, out PlayerNet net, out reply))
                {
                    return false;
                }

                Vec3 origin = Position(net);
                // Uses a wider 20-unit search than /door and /unclaim, and lets guests as well as
                // owners place items.
                HouseRecord house = Houses.Ownership.FindNearestHouse(origin, 20f, -1);
                if (house == null || !Houses.Ownership.HasAccess(house, record.Id))
                {
                    return Fail("Рядом нет вашего дома.", out reply);
                }

                // For example, standing at (10,5,20) with yaw 90 gives (12,5,20).
                Vec3 position = origin + Forward(net) * 2f;
                float yaw = net.Yaw;
                // X and Z must be given together, and if either fails to parse the whole command
                // fails; Y always stays the player's current height.
                if (args.Length >= 3)
                {
                    if (!TryFloat(args[1], out float px) || !TryFloat(args[2], out float pz))
                    {
                        return Fail(Usage, out reply);
                    }

                    position = new Vec3(px, origin.Y, pz);
                }

                // An unparsable yaw is ignored, and the player's own yaw is kept instead of
                // failing.
                if (args.Length >= 4 && TryFloat(args[3], out float atY))
                {
                    yaw = atY;
                }

                // The collision data is rebuilt if marked dirty before its Grid is read and handed
                // to the placement check.
                GameWorld.Collision.RebuildIfDirty();
                if (!Houses.Ownership.TryPlaceItem(
                        record,
                        house.Id,
                        args[0],
                        position,
                        yaw,
                        Houses.IsRoad,
                        GameWorld.Collision.Grid,
                        out HouseContainerRecord container,
                        out HouseStructureRecord structure,
                        out string failure))
                {
                    return Fail(failure, out reply);
                }

                // The reply branches on container: when it is set, storage hints are shown;
                // otherwise the structure record is described, with listing syntax for stalls.
                if (container != null)
                {
                    reply =
                        $"Хранилище [{container.Id}] {ItemCatalog.DisplayName(container.Type)} " +
                        $"установлено в доме #{house.Id}. " +
                        $"Положить: /store put {house.Id} {container.Id} <слот> <кол-во>";
                }
                else
                {
                    reply =
                        $"Структура [{structure.Id}] {structure.Kind} установлена у дома #{house.Id}.";
                    if (structure.Kind == HouseStructureKind.Stall)
                    {
                        reply += $" Витрина: /stall list {house.Id} {structure.Id} <слот> <слот_инв> <кол-во> <цена>";
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// /store lists, deposits into or withdraws from one container in a house.
        /// </summary>
        private sealed class StoreCommand : HouseCommandBase
        {
            public StoreCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "store";
            public override string[] Aliases => new[] { "ящик", "хранилище" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage =>
                "/store list <hid> <cid> | /store put <hid> <cid> <invSlot> <count> | /store take <hid> <cid> <slot> <count>";
            public override string Description =>
                "Перекладывать вещи между инвентарём и хранилищем дома.";

            /// <summary>
            /// Argument order is action, house id, container id. The house and container are
            /// resolved before the action is read, so a bad id fails the same way for every action.
            /// Deposit and withdraw pass the container's current Version to the container system.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 3) return Fail(Usage, out reply);
                if (!TryGetSelf(context, out PlayerRecord record, out PlayerNet net, out reply))
                {
                    return false;
                }

                if (!TryParseHouse(args[1], out HouseRecord house, out reply))
                {
                    return false;
                }

                if (!TryInt(args[2], out int containerId))
                {
                    return Fail("ID хранилища — целое число.", out reply);
                }

                HouseContainerRecord container = house.FindContainer(containerId);
                if (container == null)
                {
                    return Fail("Хранилище не найдено.", out reply);
                }

                // Lower-casing with the invariant culture makes "PUT" and "Put" match; each action
                // also has a Russian alias.
                string action = args[0].ToLowerInvariant();
                switch (action)
                {
                    case "list":
                    case "список":
                        // A caller without access gets the same "not found" text as for a missing
                        // container.
                        if (!Houses.Ownership.HasAccess(house, record.Id))
                        {
                            return Fail("Хранилище не найдено.", out reply);
                        }

                        return List(container, out reply);
                    case "put":
                    case "положить":
                    {
                        if (args.Length < 5
                            || !TryInt(args[3], out int inventorySlot)
                            || !TryInt(args[4], out int amount))
                        {
                            return Fail(Usage, out reply);
                        }

                        // The version is read from the record just before the call, so it is the
                        // value current on the server at that moment.
                        if (!Houses.Containers.TryDeposit(
                                record,
                                house.Id,
                                container.Id,
                                inventorySlot,
                                amount,
                                container.Version,
                                out string failure))
                        {
                            return Fail(failure, out reply);
                        }

                        // The client's inventory is resent after a successful move so the player
                        // sees the changed slots.
                        Runtime.Items.SendInventory(net);
                        // The reply echoes the requested amount, not an amount returned by the
                        // call.
                        reply = $"В {ItemCatalog.DisplayName(container.Type)} #{container.Id} переложено {amount}.";
                        return true;
                    }
                    case "take":
                    case "взять":
                    {
                        if (args.Length < 5
                            || !TryInt(args[3], out int slot)
                            || !TryInt(args[4], out int amount))
                        {
                            return Fail(Usage, out reply);
                        }

                        if (!Houses.Containers.TryWithdraw(
                                record,
                                house.Id,
                                container.Id,
                                slot,
                                amount,
                                container.Version,
                                out string failure))
                        {
                            return Fail(failure, out reply);
                        }

                        Runtime.Items.SendInventory(net);
                        reply = $"Из {ItemCatalog.DisplayName(container.Type)} #{container.Id} взято {amount}.";
                        return true;
                    }
                    default:
                        return Fail(Usage, out reply);
                }
            }

            /// <summary>
            /// Prints the container header with its version, then one line per non-empty slot by
            /// index; empty slots are skipped, so indices can jump (for example [0], [3]).
            /// </summary>
            private static bool List(HouseContainerRecord container, out string reply)
            {
                var builder = new StringBuilder(160);
                builder.Append(
                    $"{ItemCatalog.DisplayName(container.Type)} #{container.Id} (версия {container.Version}):");
                bool any = false;
                for (int i = 0; i < container.Slots.Count; i++)
                {
                    InventorySlot slot = container.Slots[i];
                    if (slot.IsEmpty)
                    {
                        continue;
                    }

                    any = true;
                    builder.Append($"\n  [{i}] {ItemCatalog.DisplayName(slot.ItemId)} ×{slot.Count}");
                }

                if (!any)
                {
                    builder.Append(" пусто");
                }

                reply = builder.ToString();
                return true;
            }
        }

        /// <summary>
        /// /barrel draws clean water from a rain-barrel structure into the caller's inventory.
        /// </summary>
        private sealed class BarrelCommand : HouseCommandBase
        {
            public BarrelCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "barrel";
            public override string[] Aliases => new[] { "бочка", "вода" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage => "/barrel <hid> <sid> [count]";
            public override string Description =>
                "Забрать чистую воду из бочки у дома.";

            /// <summary>
            /// The house id and structure id are required; the count defaults to 1. The reply
            /// reports the amount actually drawn, as given by TryTakeBarrelWater, which may differ
            /// from the request.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 2) return Fail(Usage, out reply);
                if (!TryGetSelf(context, out PlayerRecord record, out PlayerNet net, out reply))
                {
                    return false;
                }

                if (!TryParseHouse(args[0], out HouseRecord house, out reply))
                {
                    return false;
                }

                if (!TryInt(args[1], out int structureId))
                {
                    return Fail("ID структуры — целое число.", out reply);
                }

                // A missing or unparsable third argument both give a count of 1; for example,
                // "/barrel 4 2 x" draws one unit.
                int count = args.Length > 2 && TryInt(args[2], out int parsed) ? parsed : 1;
                if (!Houses.Ownership.TryTakeBarrelWater(
                        record,
                        house.Id,
                        structureId,
                        count,
                        out int drawn,
                        out string failure))
                {
                    return Fail(failure, out reply);
                }

                Runtime.Items.SendInventory(net);
                reply = $"Набрано чистой воды: {drawn}.";
                return true;
            }
        }

        /// <summary>
        /// /stall manages a street stall: view listings, list or unlist goods, buy, and collect the
        /// owner's revenue.
        /// </summary>
        private sealed class StallCommand : HouseCommandBase
        {
            public StallCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "stall";
            public override string[] Aliases => new[] { "лавка", "витрина" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage =>
                "/stall view <hid> <sid> | " +
                "/stall list <hid> <sid> <slot> <invSlot> <count> <price> [ticket|ammo] | " +
                "/stall unlist <hid> <sid> <slot> | " +
                "/stall buy <hid> <sid> <slot> [version] | /stall collect <hid>";
            public override string Description =>
                "Уличная лавка: офлайн-продажа вещей за талоны или патроны.";

            /// <summary>
            /// Collect needs only a house id and is handled before the structure id is parsed.
            /// Every other action needs a structure id that names a Stall on that house. Each
            /// action that changes holdings resends the caller's inventory afterwards.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 2) return Fail(Usage, out reply);
                if (!TryGetSelf(context, out PlayerRecord record, out PlayerNet net, out reply))
                {
                    return false;
                }

                if (!TryParseHouse(args[1], out HouseRecord house, out reply))
                {
                    return false;
                }

                string action = args[0].ToLowerInvariant();
                if (action == "collect" || action == "забрать")
                {
                    if (!Houses.Ownership.TryCollectPayout(
                            record,
                            house.Id,
                            out int paid,
                            out string failure))
                    {
                        return Fail(failure, out reply);
                    }

                    Runtime.Items.SendInventory(net);
                    reply = $"Из лавки забрано выручки: {paid}.";
                    return true;
                }

                // The structure id is the third argument for every action except collect.
                if (args.Length < 3 || !TryInt(args[2], out int structureId))
                {
                    return Fail(Usage, out reply);
                }

                HouseStructureRecord stall = house.FindStructure(structureId);
                // A structure that exists but is not a stall gives the same reply as a missing
                // one.
                if (stall == null || stall.Kind != HouseStructureKind.Stall)
                {
                    return Fail("Лавка не найдена.", out reply);
                }

                switch (action)
                {
                    case "view":
                    case "витрина":
                        return View(stall, out reply);
                    case "list":
                    case "выставить":
                    {
                        // List needs slot, inventory slot, count and price, so at least 7
                        // arguments including the action and ids.
                        if (args.Length < 7
                            || !TryInt(args[3], out int slot)
                            || !TryInt(args[4], out int invSlot)
                            || !TryInt(args[5], out int count)
                            || !TryInt(args[6], out int price))
                        {
                            return Fail(Usage, out reply);
                        }

                        // The optional eighth argument selects the currency; without it, listings
                        // are priced in tickets.
                        string currency = args.Length > 7 ? NormalizeCurrency(args[7]) : "ticket";
                        if (!Houses.Ownership.TryListOnStall(
                                record,
                                house.Id,
                                stall.Id,
                                slot,
                                invSlot,
                                count,
                                price,
                                currency,
                                out string failure))
                        {
                            return Fail(failure, out reply);
                        }

                        Runtime.Items.SendInventory(net);
                        reply = $"Товар выставлен в слот {slot} за {price} ({ItemCatalog.DisplayName(currency)}).";
                        return true;
                    }
                    case "unlist":
                    case "снять":
                    {
                        if (args.Length < 4 || !TryInt(args[3], out int slot))
                        {
                            return Fail(Usage, out reply);
                        }

                        if (!Houses.Ownership.TryUnlist(
                                record,
                                house.Id,
                                stall.Id,
                                slot,
                                out string failure))
                        {
                            return Fail(failure, out reply);
                        }

                        Runtime.Items.SendInventory(net);
                        reply = "Товар снят с витрины.";
                        return true;
                    }
                    case "buy":
                    case "купить":
                    {
                        if (args.Length < 4 || !TryInt(args[3], out int slot))
                        {
                            return Fail(Usage, out reply);
                        }

                        // The version shown by /stall view may be given; without it, the stall's
                        // current one, read server-side during this call, is passed.
                        uint expectedVersion = stall.Version;
                        // NumberStyles.None accepts only plain digits, so "-1", "+2" or " 3" are
                        // rejected and the whole command fails.
                        if (args.Length > 4 && !uint.TryParse(args[4], NumberStyles.None, CultureInfo.InvariantCulture, out expectedVersion))
                        {
                            return Fail(Usage, out reply);
                        }

                        if (!Houses.Ownership.TryBuyFromStall(
                                record,
                                house.Id,
                                stall.Id,
                                slot,
                                expectedVersion,
                                out string failure))
                        {
                            return Fail(failure, out reply);
                        }

                        Runtime.Items.SendInventory(net);
                        // The reply states that the revenue is credited to the stall owner; the
                        // crediting happens inside TryBuyFromStall.
                        reply = "Покупка совершена. Выручка зачислена владельцу лавки.";
                        return true;
                    }
                    default:
                        return Fail(Usage, out reply);
                }
            }

            /// <summary>
            /// Shows the stall version, which the buyer can pass to /stall buy, and a fixed 5%
            /// label, then each filled listing by slot index with item, count, price and currency.
            /// </summary>
            private static bool View(HouseStructureRecord stall, out string reply)
            {
                var builder = new StringBuilder(160);
                builder.Append(
                    $"Витрина (версия {stall.Version}), налог {5}%:");
                bool any = false;
                for (int i = 0; i < stall.Listings.Count; i++)
                {
                    StallListing listing = stall.Listings[i];
                    if (listing.IsEmpty)
                    {
                        continue;
                    }

                    any = true;
                    builder.Append(
                        $"\n  [{i}] {ItemCatalog.DisplayName(listing.ItemId)} ×{listing.Count} — {listing.Price} {ItemCatalog.DisplayName(listing.CurrencyId)}");
                }

                if (!any)
                {
                    builder.Append(" пусто");
                }

                reply = builder.ToString();
                return true;
            }

            /// <summary>
            /// Any text other than "ammo" or "патроны", in any letter case, becomes "ticket"; a
            /// mistyped currency is not rejected.
            /// </summary>
            private static string NormalizeCurrency(string text)
            {
                string lower = text.ToLowerInvariant();
                return lower == "ammo" || lower == "патроны"
                    ? "ammo"
                    : "ticket";
            }
        }

        /// <summary>
        /// /guest gives or removes another player's access to a house's door and storage, and tells
        /// that player if they are online.
        /// </summary>
        private sealed class GuestCommand : HouseCommandBase
        {
            public GuestCommand(ServerRuntime runtime) : base(runtime)
            {
            }

            public override string Name => "guest";
            public override string[] Aliases => new[] { "гость", "доступ" };
            public override PlayerRole MinRole => PlayerRole.Player;
            public override string Usage => "/guest add|remove <hid> <playerId>";
            public override string Description =>
                "Выдать или отозвать доступ к своему дому (дверь и хранилища).";

            /// <summary>
            /// Works from the profile alone, so the caller need not be in the world. The ownership
            /// layer decides whether the caller may change guests for that house.
            /// </summary>
            public override bool Execute(CommandContext context, string[] args, out string reply)
            {
                if (args.Length < 3) return Fail(Usage, out reply);
                PlayerRecord record = Runtime.Players.Get(context.PlayerId);
                if (record == null)
                {
                    return Fail("Профиль не найден.", out reply);
                }

                if (!TryParseHouse(args[1], out HouseRecord house, out reply))
                {
                    return false;
                }

                if (!TryParseId(args[2], out int guestId))
                {
                    return Fail("ID игрока — целое число.", out reply);
                }

                // Only "add" or "добавить" (ignoring case) selects adding; any other first word
                // goes to TryRemoveGuest.
                bool add = string.Equals(args[0], "add", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(args[0], "добавить", StringComparison.OrdinalIgnoreCase);
                bool ok = add
                    ? Houses.Ownership.TryAddGuest(record, house.Id, guestId, out string failure)
                    : Houses.Ownership.TryRemoveGuest(record, house.Id, guestId, out failure);
                if (!ok)
                {
                    return Fail(failure, out reply);
                }

                // The guest is told only if online at this moment; an offline guest gets no notice
                // from here.
                PlayerNet target = Runtime.FindOnline(guestId);
                if (target != null)
                {
                    Runtime.Chat.SendSystem(
                        target,
                        add
                            ? $"Вам выдан доступ к дому #{house.Id}."
                            : $"Ваш доступ к дому #{house.Id} отозван.");
                }

                reply = add
                    ? $"Доступ к дому #{house.Id} выдан игроку #{guestId}."
                    : $"Доступ игрока #{guestId} отозван.";
                return true;
            }
        }
    }
}
