/*
 * Runs the server side of player parties. It owns a PartyService and a DamageService whose
 * alliance and friendly-fire checks read that service, and it links both into the house, network
 * and chat layers. Initialize must run before use: it chains onto the existing player-ready and
 * player-stopped delegates and installs the menu action handler and the /party and /p commands.
 * Menu actions and most /party subcommands end in Apply, which asks PartyService to change state
 * and then pushes fresh PartyStateMessage snapshots and system chat lines to the affected members.
 * Tick clears the invites that PartyService reports as expired.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Commands;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using Zendenia.Server.Commands;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Серверная сторона отряда: до 4 человек, Friendly Fire по решению лидера,
    /// общий с отрядом доступ к домам (сейф остаётся личным).
    /// </summary>
    public sealed class ServerPartySystem
    {
        private readonly ServerRuntime runtime;
        /// <summary>
        /// Shared by all players but keyed "party:&lt;playerId&gt;", so each player has a separate
        /// budget for menu actions; only HandleAction consults it, and the /party text path does
        /// not.
        /// </summary>
        private readonly RateLimiter limiter = new RateLimiter(12d, 4d);

        public PartyService Party { get; }
        public DamageService Damage { get; }

        public ServerPartySystem(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            // Party must exist before DamageService is built, because AreAllied and
            // FriendlyFireAllowed are method groups bound to this Party instance; damage checks
            // therefore read party state at the moment they run rather than a copy taken here.
            Party = new PartyService();
            // Урон: Friendly Fire и союзники определяются одной политикой отряда.
            Damage = new DamageService
            {
                AreAllied = Party.AreAllied,
                FriendlyFireAllowed = Party.IsFriendlyFireEnabled
            };
        }

        /// <summary>
        /// Call once: every call wraps the current delegates again, so a second call would run the
        /// sync and leave logic twice per event.
        /// </summary>
        public void Initialize()
        {
            // Общий с отрядом доступ к домам.
            runtime.Houses.Ownership.GroupAccessHook = (house, playerId) =>
                house != null && Party.MayAccessHouse(house.OwnerId, playerId);
            // The earlier handler is captured and invoked first, so other systems hooked on
            // PlayerReady still run, and then the joining player receives his party snapshot.
            var previousReady = NetServices.PlayerReady;
            NetServices.PlayerReady = (Action<PlayerNet>)(net =>
            {
                previousReady?.Invoke(net);
                SyncFor(net);
            });
            var previousStopped = NetServices.PlayerStopped;
            NetServices.PlayerStopped = (Action<PlayerNet>)(net =>
            {
                // The party leave is processed before the earlier stop handlers run; IDs of 0 or
                // below are skipped because no player record can stand behind them.
                if (net != null && net.PlayerId > 0)
                {
                    Party.OnPlayerLeft(net.PlayerId); // офлайн не считается отрядом
                }
                previousStopped?.Invoke(net);
            });
            // Menu buttons go through the rate-limited HandleAction, while a client's state
            // request only triggers a fresh snapshot through SyncFor.
            NetServices.PartyActionHandler = HandleAction;
            NetServices.PartyStateRequestHandler = SyncFor;
            PartyCommands.Register(runtime.Commands, this);
        }

        public void Tick(float deltaSeconds)
        {
            // Entries in the returned list are used as player IDs to notify; a null result means
            // there is nothing to do this tick.
            var expired = Party.Tick();
            if (expired == null)
            {
                return;
            }
            for (var i = 0; i < expired.Count; i++)
            {
                var net = runtime.FindOnline(expired[i]);
                // Offline invitees and those without a connection get nothing. The others get
                // Clear=true, which drops the client's invite prompt, followed by a chat notice.
                if (net != null && net.connectionToClient != null)
                {
                    net.connectionToClient.Send(new PartyInviteMessage { Clear = true });
                    runtime.Chat.SendSystem(net, "Приглашение в отряд истекло.");
                }
            }
        }

        public void Shutdown()
        {
            Party.Clear();
        }

        /// <summary>
        /// Sends one snapshot of the player's own party, or the empty not-in-party state when
        /// GetPartyOf finds none; a player without a client connection is skipped.
        /// </summary>
        public void SyncFor(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null)
            {
                return;
            }
            var party = Party.GetPartyOf(net.PlayerId);
            net.connectionToClient.Send(ToMessage(party));
        }

        /// <summary>
        /// Refreshes each member of the party whom FindOnline finds; offline member IDs are passed
        /// over, and a null party sends nothing.
        /// </summary>
        public void Sync(PartyRecord party)
        {
            if (party == null)
            {
                return;
            }
            var ids = PartyService.MemberIds(party);
            for (var i = 0; i < ids.Count; i++)
            {
                var net = runtime.FindOnline(ids[i]);
                if (net != null)
                {
                    SyncFor(net);
                }
            }
        }

        /// <summary>
        /// Used for players who have just left a party. Sync of that party no longer reaches them
        /// by then, so they are told InParty=false directly.
        /// </summary>
        public void SendEmpty(int playerId)
        {
            var net = runtime.FindOnline(playerId);
            if (net == null || net.connectionToClient == null)
            {
                return;
            }
            net.connectionToClient.Send(new PartyStateMessage { InParty = false, Members = Array.Empty<PartyMemberNet>() });
        }

        /// <summary>
        /// Builds the snapshot from two sources: membership comes from the PartyRecord, while name,
        /// HP, food and the online flag come live from the runtime. Without a player record, the
        /// name falls back to the one stored in the party, and HP and food are reported as 100.
        /// </summary>
        private PartyStateMessage ToMessage(PartyRecord party)
        {
            if (party == null)
            {
                return new PartyStateMessage { InParty = false, Members = Array.Empty<PartyMemberNet>() };
            }
            var members = new PartyMemberNet[party.Members.Count];
            for (var i = 0; i < party.Members.Count; i++)
            {
                var member = party.Members[i];
                var record = runtime.FindRecord(member.PlayerId);
                var net = runtime.FindOnline(member.PlayerId);
                // Status precedence: HP at or below 0 gives "без сознания" even for an offline
                // member. Otherwise an online member standing inside a house gets "в доме", and
                // everyone else, offline members included, stays "на улице". For example, a member
                // with HP 0 inside a house is reported as unconscious.
                var status = "на улице";
                if (record != null && record.Body != null && record.Body.Hp <= 0f)
                {
                    status = "без сознания";
                }
                else if (net != null
                    && runtime.Houses != null
                    && runtime.Houses.Ownership.TryGetHouseAt(PlayerNet.ToVec3(net.transform.position)) != null)
                {
                    status = "в доме";
                }
                members[i] = new PartyMemberNet
                {
                    PlayerId = member.PlayerId,
                    Name = record != null ? record.Name : member.Name,
                    Hp = record != null && record.Body != null ? record.Body.Hp : 100f,
                    Food = record != null && record.Body != null ? record.Body.Food : 100f,
                    IsLeader = member.PlayerId == party.LeaderId,
                    HouseShared = member.HouseShared,
                    Online = net != null,
                    Status = status
                };
            }
            return new PartyStateMessage
            {
                InParty = true,
                PartyId = party.Id,
                LeaderId = party.LeaderId,
                FriendlyFire = party.FriendlyFire,
                Members = members
            };
        }

        /// <summary>
        /// ExpiresIn is the remaining time in seconds, clamped to at least 1. An invite expiring at
        /// now+30 sends 30, and one whose time has already passed still sends 1.
        /// </summary>
        private void PushInvite(PlayerNet target, PartyInvite invite)
        {
            if (target == null || target.connectionToClient == null)
            {
                return;
            }
            target.connectionToClient.Send(new PartyInviteMessage
            {
                Clear = false,
                FromId = invite.FromId,
                FromName = invite.FromName,
                PartyId = invite.PartyId,
                ExpiresIn = Mathf.Max(1f, invite.ExpiresAtUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            });
        }

        /// <summary>
        /// Rejects connections with no player (PlayerId 0 or below) before any party logic runs.
        /// The reply from Apply goes to chat on success and failure alike, and an empty reply sends
        /// nothing.
        /// </summary>
        private void HandleAction(PlayerNet net, int op, int targetId)
        {
            if (net == null || net.PlayerId <= 0)
            {
                return;
            }
            // Unscaled time is used so that Time.timeScale does not change the rate budget.
            if (!limiter.TryAcquire("party:" + net.PlayerId, Time.unscaledTimeAsDouble))
            {
                runtime.Chat.SendSystem(net, "Не так быстро.");
                return;
            }
            var actor = runtime.FindRecord(net.PlayerId);
            if (actor == null)
            {
                return;
            }
            // Та же точка входа, что у команды /party: кнопка в меню и команда
            // не расходятся в правилах.
            if (!Apply(net, actor, op, targetId, out var reply))
            {
                if (!string.IsNullOrEmpty(reply))
                {
                    runtime.Chat.SendSystem(net, reply);
                }
                return;
            }
            if (!string.IsNullOrEmpty(reply))
            {
                runtime.Chat.SendSystem(net, reply);
            }
        }

        /// <summary>
        /// Единая точка действий отряда: и команда /party, и кнопка в меню идут
        /// сюда, поэтому правила не расходятся между двумя входами.
        /// </summary>
        public bool Apply(PlayerNet net, PlayerRecord actor, int op, int targetId, out string reply)
        {
            // The reply starts empty. A failing Try* call overwrites it with PartyService's
            // reason, and every success branch overwrites it with its own text.
            reply = string.Empty;
            switch (op)
            {
                case PartyAction.Create:
                {
                    if (!Party.TryCreate(actor.Id, actor.Name, out var created, out reply))
                    {
                        return false;
                    }
                    // Pushes the new party snapshot to the members of the record that TryCreate
                    // returned.
                    Sync(created);
                    reply = "Отряд создан (" + created.Id + "). Приглашайте по ID: /party invite <id>.";
                    return true;
                }
                case PartyAction.Invite:
                {
                    // Both checks run before PartyService is asked, so an unknown or offline ID
                    // never produces an invite.
                    var target = runtime.FindRecord(targetId);
                    if (target == null)
                    {
                        return Fail("Игрок с таким ID не найден.", out reply);
                    }
                    if (runtime.FindOnline(targetId) == null)
                    {
                        return Fail("Игрок не в сети.", out reply);
                    }
                    if (!Party.TryInvite(actor.Id, actor.Name, targetId, target.Name, out var party, out reply))
                    {
                        return false;
                    }
                    // TryInvite returns only the party, so the stored invite is read back to fill
                    // the client prompt with the sender, the party and the expiry.
                    Party.TryGetInvite(targetId, out var invite);
                    PushInvite(runtime.FindOnline(targetId), invite);
                    runtime.Chat.SendSystem(targetId, $"#{actor.Id} {actor.Name} приглашает вас в отряд. /party accept или /party decline (30 с).");
                    Sync(party);
                    reply = $"Приглашение отправлено: #{targetId} {target.Name}.";
                    return true;
                }
                case PartyAction.Accept:
                {
                    if (!Party.TryAccept(actor.Id, actor.Name, out var party, out reply))
                    {
                        return false;
                    }
                    // Clears the accepting client's invite prompt; the null-conditional skips this
                    // step when there is no connection.
                    if (net?.connectionToClient != null)
                    {
                        net.connectionToClient.Send(new PartyInviteMessage { Clear = true });
                    }
                    Sync(party);
                    NotifyParty(party, $"{actor.Name} вступил в отряд.");
                    reply = $"Вы вступили в отряд {party.Id}.";
                    return true;
                }
                case PartyAction.Decline:
                {
                    if (!Party.TryDecline(actor.Id, out reply))
                    {
                        return false;
                    }
                    if (net?.connectionToClient != null)
                    {
                        net.connectionToClient.Send(new PartyInviteMessage { Clear = true });
                    }
                    reply = "Приглашение отклонено.";
                    return true;
                }
                case PartyAction.Leave:
                {
                    if (!Party.TryLeave(actor.Id, out var many, out reply))
                    {
                        return false;
                    }
                    // The leaver is sent the empty state first, because the remaining party's Sync
                    // and notice no longer include him.
                    SendEmpty(actor.Id);
                    Sync(many);
                    NotifyParty(many, $"{actor.Name} покинул отряд.");
                    reply = "Вы покинули отряд.";
                    return true;
                }
                case PartyAction.Kick:
                {
                    if (!Party.TryKick(actor.Id, targetId, out var party, out reply))
                    {
                        return false;
                    }
                    // The kicked player is no longer in the returned record, so he gets the empty
                    // state and a personal notice separately.
                    SendEmpty(targetId);
                    runtime.Chat.SendSystem(targetId, "Вас исключили из отряда.");
                    Sync(party);
                    reply = $"Игрок #{targetId} исключён.";
                    return true;
                }
                case PartyAction.Promote:
                {
                    if (!Party.TryPromote(actor.Id, targetId, out var party, out reply))
                    {
                        return false;
                    }
                    Sync(party);
                    NotifyParty(party, $"Новый лидер отряда — #{targetId}.");
                    reply = $"Лидерство передано #{targetId}.";
                    return true;
                }
                case PartyAction.Disband:
                {
                    if (!Party.TryDisband(actor.Id, out var party, out reply))
                    {
                        return false;
                    }
                    // Member IDs are read from the record returned by the disband, and each one
                    // gets the empty state; SendEmpty skips offline IDs. No party-wide chat notice
                    // is sent, only the actor's reply.
                    var ids = PartyService.MemberIds(party);
                    for (var i = 0; i < ids.Count; i++)
                    {
                        SendEmpty(ids[i]);
                    }
                    reply = "Отряд распущен.";
                    return true;
                }
                case PartyAction.ToggleFriendlyFire:
                {
                    // ToggleFriendlyFire reports only the new value, so the party is fetched again
                    // for the sync and the notice.
                    if (!Party.ToggleFriendlyFire(actor.Id, out var value, out reply))
                    {
                        return false;
                    }
                    var party = Party.GetPartyOf(actor.Id);
                    Sync(party);
                    NotifyParty(party, $"Friendly Fire {(value ? "ВКЛЮЧЁН" : "ВЫКЛЮЧЕН")}.");
                    reply = $"Friendly Fire {(value ? "включён" : "выключен")}.";
                    return true;
                }
                case PartyAction.ToggleHouseShare:
                {
                    // Toggles the actor's own house-sharing flag; the party is then fetched again
                    // so that the HouseShared change reaches every member's view.
                    if (!Party.ToggleHouseSharing(actor.Id, out var value, out reply))
                    {
                        return false;
                    }
                    var party = Party.GetPartyOf(actor.Id);
                    Sync(party);
                    NotifyParty(party, value
                        ? $"{actor.Name} открыл отряду доступ к своим домам (кроме сейфа)."
                        : $"{actor.Name} закрыл отряду доступ к своим домам.");
                    reply = value
                        ? "Доступ отряда к вашим домам включён (сейф остаётся личным)."
                        : "Доступ отряда к вашим домам выключен.";
                    return true;
                }
                // Any op code outside PartyAction's cases fails with a chat message rather than an
                // exception.
                default:
                    return Fail("Неизвестное действие отряда.", out reply);
            }
        }

        /// <summary>
        /// Addresses members by ID through the chat's ID overload, without the FindOnline filter
        /// that Sync applies.
        /// </summary>
        private void NotifyParty(PartyRecord party, string text)
        {
            var ids = PartyService.MemberIds(party);
            for (var i = 0; i < ids.Count; i++)
            {
                runtime.Chat.SendSystem(ids[i], text);
            }
        }

        /// <summary>
        /// Lets a failing branch set the reply and return false in one expression.
        /// </summary>
        private static bool Fail(string message, out string reply)
        {
            reply = message;
            return false;
        }

        /// <summary>
        /// Plain-text summary for /party and /party info. It holds a header with the party ID, the
        /// leader and the FF state, then one line per member, where the leader is marked "*" and
        /// others get a space, for example "*#12 Name · дома открыты".
        /// </summary>
        public string Describe(int playerId)
        {
            var party = Party.GetPartyOf(playerId);
            if (party == null)
            {
                return "Вы не в отряде. /party create — создать, /party invite <id> — пригласить.";
            }
            var lines = new List<string>(4)
            {
                $"Отряд {party.Id} · лидер #{party.LeaderId} · Friendly Fire {(party.FriendlyFire ? "ON" : "OFF")}"
            };
            for (var i = 0; i < party.Members.Count; i++)
            {
                var member = party.Members[i];
                var marker = member.PlayerId == party.LeaderId ? "*" : " ";
                var house = member.HouseShared ? " · дома открыты" : string.Empty;
                lines.Add($"{marker}#{member.PlayerId} {member.Name}{house}");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Text-command front end. It parses arguments and forwards them to Apply so that rule
        /// checks stay in one place; only "ff" and "house" call PartyService directly.
        /// </summary>
        private static class PartyCommands
        {
            public static void Register(CommandRouter router, ServerPartySystem system)
            {
                router.Register(new PartyCommand(system));
                router.Register(new PartyChatCommand(system));
            }

            private sealed class PartyCommand : ServerCommand
            {
                private readonly ServerPartySystem system;
                public PartyCommand(ServerPartySystem system) : base(system.runtime)
                {
                    this.system = system;
                }
                public override string Name { get { return "party"; } }
                public override string[] Aliases { get { return new[] { "отряд" }; } }
                public override PlayerRole MinRole { get { return PlayerRole.Player; } }
                public override string Usage { get { return "/party create|invite <id>|accept|decline|leave|kick <id>|promote <id>|disband|ff|house"; } }
                public override string Description { get { return "Отряд до 4 человек: приглашение по ID, настройки лидера и общий чат /p."; } }
                /// <summary>
                /// The caller must be online and must have a player record, which also guarantees
                /// Apply a non-null net. With no arguments the command prints Describe. Subcommands
                /// are matched in lowercase with Russian aliases, and ID arguments must parse as
                /// integers before Apply sees them.
                /// </summary>
                public override bool Execute(CommandContext context, string[] args, out string reply)
                {
                    reply = string.Empty;
                    var net = Runtime.FindOnline(context.PlayerId);
                    var actor = Runtime.FindRecord(context.PlayerId);
                    if (net == null || actor == null)
                    {
                        return Fail("Команда доступна только игроку в мире.", out reply);
                    }
                    if (args.Length == 0)
                    {
                        reply = system.Describe(context.PlayerId);
                        return true;
                    }
                    switch (args[0].ToLowerInvariant())
                    {
                        case "create":
                            return system.Apply(net, actor, PartyAction.Create, 0, out reply);
                        case "invite":
                        case "пригласить":
                            if (args.Length < 2)
                            {
                                return Fail("/party invite <id> — числовой ID игрока.", out reply);
                            }
                            if (!TryParseId(args[1], out var inviteId))
                            {
                                return Fail("ID игрока — целое число.", out reply);
                            }
                            return system.Apply(net, actor, PartyAction.Invite, inviteId, out reply);
                        case "accept":
                        case "принять":
                            return system.Apply(net, actor, PartyAction.Accept, 0, out reply);
                        case "decline":
                        case "отклонить":
                            return system.Apply(net, actor, PartyAction.Decline, 0, out reply);
                        case "leave":
                        case "выйти":
                            return system.Apply(net, actor, PartyAction.Leave, 0, out reply);
                        case "kick":
                        case "исключить":
                            if (args.Length < 2)
                            {
                                return Fail("/party kick <id>", out reply);
                            }
                            if (!TryParseId(args[1], out var kickId))
                            {
                                return Fail("ID игрока — целое число.", out reply);
                            }
                            return system.Apply(net, actor, PartyAction.Kick, kickId, out reply);
                        case "promote":
                        case "лидер":
                            if (args.Length < 2)
                            {
                                return Fail("/party promote <id>", out reply);
                            }
                            if (!TryParseId(args[1], out var promoteId))
                            {
                                return Fail("ID игрока — целое число.", out reply);
                            }
                            return system.Apply(net, actor, PartyAction.Promote, promoteId, out reply);
                        case "disband":
                        case "распустить":
                            return system.Apply(net, actor, PartyAction.Disband, 0, out reply);
                        case "ff":
                        case "fire":
                        {
                            // С аргументом on/1 задаётся явное значение, без аргумента — переключение.
                            var toggleParty = system.Party.GetPartyOf(actor.Id);
                            if (toggleParty == null)
                            {
                                return Fail("Вы не в отряде.", out reply);
                            }
                            // Leadership is checked here, before SetFriendlyFire, so a non-leader
                            // gets this specific message.
                            if (toggleParty.LeaderId != actor.Id)
                            {
                                return Fail("Friendly Fire меняет только лидер.", out reply);
                            }
                            // Any second argument other than "on" (in any case) or "1" turns FF
                            // off, so "/party ff yes" disables it. With no argument, the current
                            // value is inverted.
                            var toggleValue = args.Length > 1
                                ? (args[1].Equals("on", StringComparison.OrdinalIgnoreCase) || args[1] == "1")
                                : !toggleParty.FriendlyFire;
                            // This path uses SetFriendlyFire and syncs the party, but unlike the
                            // menu toggle it sends no party-wide chat notice.
                            if (!system.Party.SetFriendlyFire(actor.Id, toggleValue, out var toggled, out reply))
                            {
                                return false;
                            }
                            system.Sync(toggled);
                            reply = $"Friendly Fire {(toggled.FriendlyFire ? "включён" : "выключен")}.";
                            return true;
                        }
                        case "house":
                        case "дом":
                        {
                            // Uses the same toggle as the menu's ToggleHouseShare, with a
                            // different reply and no party-wide notice.
                            if (!system.Party.ToggleHouseSharing(actor.Id, out var shared, out reply))
                            {
                                return false;
                            }
                            var party = system.Party.GetPartyOf(actor.Id);
                            system.Sync(party);
                            reply = shared
                                ? "Отряд может открывать ваши двери и хранилища. Сейф — только ваш."
                                : "Доступ отряда к вашим домам закрыт.";
                            return true;
                        }
                        case "info":
                            reply = system.Describe(actor.Id);
                            return true;
                        default:
                            // An unknown subcommand returns the usage line as the failure text.
                            return Fail(Usage, out reply);
                    }
                }
            }

            private sealed class PartyChatCommand : ServerCommand
            {
                private readonly ServerPartySystem system;
                public PartyChatCommand(ServerPartySystem system) : base(system.runtime)
                {
                    this.system = system;
                }
                public override string Name { get { return "p"; } }
                public override string[] Aliases { get { return new[] { "party_chat", "отрядчат" }; } }
                public override PlayerRole MinRole { get { return PlayerRole.Player; } }
                public override string Usage { get { return "/p <текст>"; } }
                public override string Description { get { return "Сообщение только участникам отряда."; } }
                /// <summary>
                /// Relays the text as a Party-channel ChatMessage to each online member, sender
                /// included, under the context's player name; the command's own reply is left
                /// empty.
                /// </summary>
                public override bool Execute(CommandContext context, string[] args, out string reply)
                {
                    if (args.Length == 0)
                    {
                        return Fail("/p <текст>", out reply);
                    }
                    var party = system.Party.GetPartyOf(context.PlayerId);
                    if (party == null)
                    {
                        return Fail("Вы не в отряде.", out reply);
                    }
                    // Join(args, 0) rebuilds the message from all arguments, since /p has no
                    // subcommand.
                    var text = Join(args, 0);
                    var ids = PartyService.MemberIds(party);
                    for (var i = 0; i < ids.Count; i++)
                    {
                        var net = Runtime.FindOnline(ids[i]);
                        if (net != null && net.connectionToClient != null)
                        {
                            net.connectionToClient.Send(new ChatMessage
                            {
                                Channel = Zendenia.Net.Messages.ChatChannel.Party,
                                Sender = context.PlayerName,
                                Text = text
                            });
                        }
                    }
                    reply = string.Empty;
                    return true;
                }
            }
        }
    }
}
