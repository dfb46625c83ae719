using System;
using System.Collections.Generic;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Squads of up to four online players. Friendly fire, kick, promote and disband are leader
    /// decisions; house sharing is set by each member for their own houses. Squads live in memory
    /// only. Failure replies are chat texts for the caller to show.
    /// </summary>
    public sealed class PartyService
    {
        public const int MaxMembers = 4;
        public const int InviteSeconds = 30;

        private readonly Dictionary<string, PartyRecord> parties = new Dictionary<string, PartyRecord>();
        private readonly Dictionary<int, PartyRecord> byPlayer = new Dictionary<int, PartyRecord>();
        private readonly Dictionary<int, PartyInvite> invites = new Dictionary<int, PartyInvite>();
        private int nextPartyNumber = 1;

        private static long NowUnix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public PartyRecord GetPartyOf(int playerId)
        {
            return byPlayer.TryGetValue(playerId, out PartyRecord party) ? party : null;
        }

        /// <summary>Member ids in join order; empty for a null record.</summary>
        public static IReadOnlyList<int> MemberIds(PartyRecord party)
        {
            if (party == null) return Array.Empty<int>();
            var ids = new int[party.Members.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = party.Members[i].PlayerId;
            return ids;
        }

        /// <summary>Two different players in the same squad.</summary>
        public bool AreAllied(int a, int b)
        {
            if (a <= 0 || b <= 0 || a == b) return false;
            PartyRecord party = GetPartyOf(a);
            return party != null && party == GetPartyOf(b);
        }

        /// <summary>
        /// Whether a may damage b: always outside a shared squad, inside it only with the leader's
        /// Friendly Fire on.
        /// </summary>
        public bool IsFriendlyFireEnabled(int a, int b)
        {
            PartyRecord party = GetPartyOf(a);
            return party == null || party != GetPartyOf(b) || party.FriendlyFire;
        }

        /// <summary>
        /// Squad access to a house: the player shares a squad with the owner and the owner has
        /// opened their houses to it. Containers kept for the owner only are checked by the caller.
        /// </summary>
        public bool MayAccessHouse(int ownerId, int playerId)
        {
            if (ownerId <= 0 || playerId <= 0) return false;
            if (ownerId == playerId) return true;
            if (!AreAllied(ownerId, playerId)) return false;
            PartyMember owner = GetPartyOf(ownerId).Find(ownerId);
            return owner != null && owner.HouseShared;
        }

        /// <summary>Drops an offline player's invite and squad membership.</summary>
        public void OnPlayerLeft(int playerId)
        {
            invites.Remove(playerId);
            RemoveMember(playerId);
        }

        /// <summary>Removes invites whose time ran out; returns the invited ids, or null if none.</summary>
        public List<int> Tick()
        {
            if (invites.Count == 0) return null;
            long now = NowUnix;
            List<int> expired = null;
            foreach (KeyValuePair<int, PartyInvite> entry in invites)
            {
                if (entry.Value.ExpiresAtUnix > now) continue;
                if (expired == null) expired = new List<int>();
                expired.Add(entry.Key);
            }
            if (expired == null) return null;
            for (int i = 0; i < expired.Count; i++) invites.Remove(expired[i]);
            return expired;
        }

        public void Clear()
        {
            parties.Clear();
            byPlayer.Clear();
            invites.Clear();
        }

        public bool TryCreate(int playerId, string name, out PartyRecord party, out string reply)
        {
            party = GetPartyOf(playerId);
            if (party != null) return Fail("Вы уже в отряде. Сначала выйдите: /party leave.", out reply);
            party = Create(playerId, name);
            // A player who founds their own squad no longer waits on someone else's invite.
            invites.Remove(playerId);
            reply = string.Empty;
            return true;
        }

        /// <summary>
        /// Any member may invite. A player with no squad gets one founded for the invite. A newer
        /// invite replaces an older one for the same player.
        /// </summary>
        public bool TryInvite(int fromId, string fromName, int targetId, string targetName, out PartyRecord party, out string reply)
        {
            party = GetPartyOf(fromId);
            if (targetId == fromId) return Fail("Нельзя пригласить самого себя.", out reply);
            if (targetId <= 0) return Fail("Игрок с таким ID не найден.", out reply);
            if (GetPartyOf(targetId) != null) return Fail($"#{targetId} {targetName} уже в отряде.", out reply);
            if (party != null && party.Members.Count >= MaxMembers) return Fail($"В отряде уже {MaxMembers} человека.", out reply);
            if (party == null) party = Create(fromId, fromName);
            invites[targetId] = new PartyInvite
            {
                FromId = fromId,
                FromName = fromName ?? string.Empty,
                PartyId = party.Id,
                ExpiresAtUnix = NowUnix + InviteSeconds
            };
            reply = string.Empty;
            return true;
        }

        /// <summary>The player's invite, if it has not expired yet.</summary>
        public bool TryGetInvite(int targetId, out PartyInvite invite)
        {
            if (invites.TryGetValue(targetId, out invite) && invite.ExpiresAtUnix > NowUnix) return true;
            invite = null;
            return false;
        }

        public bool TryAccept(int playerId, string name, out PartyRecord party, out string reply)
        {
            party = null;
            if (!TryGetInvite(playerId, out PartyInvite invite)) return Fail("Нет действующего приглашения в отряд.", out reply);
            if (GetPartyOf(playerId) != null) return Fail("Вы уже в отряде. Сначала выйдите: /party leave.", out reply);
            if (!parties.TryGetValue(invite.PartyId, out party))
            {
                invites.Remove(playerId);
                return Fail("Этот отряд уже распущен.", out reply);
            }
            if (party.Members.Count >= MaxMembers)
            {
                invites.Remove(playerId);
                party = null;
                return Fail($"Отряд уже полон ({MaxMembers} человека).", out reply);
            }
            invites.Remove(playerId);
            party.Members.Add(new PartyMember { PlayerId = playerId, Name = name ?? string.Empty });
            byPlayer[playerId] = party;
            reply = string.Empty;
            return true;
        }

        public bool TryDecline(int playerId, out string reply)
        {
            if (!invites.Remove(playerId)) return Fail("Нет действующего приглашения в отряд.", out reply);
            reply = string.Empty;
            return true;
        }

        /// <summary>
        /// remaining is the squad left behind (a new leader if the leader left); a squad that
        /// empties is removed.
        /// </summary>
        public bool TryLeave(int playerId, out PartyRecord remaining, out string reply)
        {
            remaining = RemoveMember(playerId);
            if (remaining == null) return Fail("Вы не в отряде.", out reply);
            reply = string.Empty;
            return true;
        }

        public bool TryKick(int actorId, int targetId, out PartyRecord party, out string reply)
        {
            if (!TryLeader(actorId, "Исключать из отряда может только лидер.", out party, out reply)) return false;
            if (targetId == actorId) return Fail("Себя не исключить. Чтобы выйти: /party leave.", out reply);
            if (party.Find(targetId) == null) return Fail($"Игрока #{targetId} нет в вашем отряде.", out reply);
            RemoveMember(targetId);
            return true;
        }

        public bool TryPromote(int actorId, int targetId, out PartyRecord party, out string reply)
        {
            if (!TryLeader(actorId, "Передать лидерство может только лидер.", out party, out reply)) return false;
            if (targetId == actorId) return Fail("Вы уже лидер отряда.", out reply);
            if (party.Find(targetId) == null) return Fail($"Игрока #{targetId} нет в вашем отряде.", out reply);
            party.LeaderId = targetId;
            return true;
        }

        /// <summary>formerParty still lists the members so the caller can notify them.</summary>
        public bool TryDisband(int actorId, out PartyRecord formerParty, out string reply)
        {
            if (!TryLeader(actorId, "Распустить отряд может только лидер.", out formerParty, out reply)) return false;
            for (int i = 0; i < formerParty.Members.Count; i++) byPlayer.Remove(formerParty.Members[i].PlayerId);
            parties.Remove(formerParty.Id);
            return true;
        }

        public bool ToggleFriendlyFire(int actorId, out bool value, out string reply)
        {
            value = false;
            if (!TryLeader(actorId, "Friendly Fire меняет только лидер.", out PartyRecord party, out reply)) return false;
            party.FriendlyFire = !party.FriendlyFire;
            value = party.FriendlyFire;
            return true;
        }

        public bool SetFriendlyFire(int actorId, bool value, out PartyRecord party, out string reply)
        {
            if (!TryLeader(actorId, "Friendly Fire меняет только лидер.", out party, out reply)) return false;
            party.FriendlyFire = value;
            return true;
        }

        /// <summary>Each member opens or closes their own houses to the squad.</summary>
        public bool ToggleHouseSharing(int actorId, out bool value, out string reply)
        {
            value = false;
            PartyRecord party = GetPartyOf(actorId);
            PartyMember member = party != null ? party.Find(actorId) : null;
            if (member == null) return Fail("Вы не в отряде.", out reply);
            member.HouseShared = !member.HouseShared;
            value = member.HouseShared;
            reply = string.Empty;
            return true;
        }

        private PartyRecord Create(int leaderId, string leaderName)
        {
            var party = new PartyRecord
            {
                Id = "P-" + nextPartyNumber++,
                LeaderId = leaderId,
                FriendlyFire = false
            };
            party.Members.Add(new PartyMember { PlayerId = leaderId, Name = leaderName ?? string.Empty });
            parties[party.Id] = party;
            byPlayer[leaderId] = party;
            return party;
        }

        /// <summary>
        /// Takes the player out of their squad and returns it, or null if they had none. The
        /// earliest remaining member takes over a leaderless squad.
        /// </summary>
        private PartyRecord RemoveMember(int playerId)
        {
            PartyRecord party = GetPartyOf(playerId);
            if (party == null) return null;
            byPlayer.Remove(playerId);
            party.Members.Remove(party.Find(playerId));
            if (party.Members.Count == 0) parties.Remove(party.Id);
            else if (party.LeaderId == playerId) party.LeaderId = party.Members[0].PlayerId;
            return party;
        }

        private bool TryLeader(int actorId, string notLeader, out PartyRecord party, out string reply)
        {
            party = GetPartyOf(actorId);
            if (party == null) return Fail("Вы не в отряде.", out reply);
            if (party.LeaderId != actorId)
            {
                party = null;
                return Fail(notLeader, out reply);
            }
            reply = string.Empty;
            return true;
        }

        private static bool Fail(string message, out string reply)
        {
            reply = message;
            return false;
        }
    }
}
