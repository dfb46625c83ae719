using System;
using System.Collections.Generic;

namespace Zendenia.Core.Model
{
    /// <summary>
    /// A squad of up to four players. The server generates Id; Members keeps join order.
    /// </summary>
    [Serializable]
    public sealed class PartyRecord
    {
        public string Id = string.Empty;
        public int LeaderId;
        public bool FriendlyFire;
        public List<PartyMember> Members = new List<PartyMember>(4);

        public PartyMember Find(int playerId)
        {
            for (int i = 0; i < Members.Count; i++)
                if (Members[i].PlayerId == playerId) return Members[i];
            return null;
        }
    }
}
