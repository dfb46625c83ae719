using System;

namespace Zendenia.Core.Model
{
    /// <summary>
    /// One squad member. HouseShared opens this member's houses to the squad (the safe stays
    /// personal).
    /// </summary>
    [Serializable]
    public sealed class PartyMember
    {
        public int PlayerId;
        public string Name = string.Empty;
        public bool HouseShared;
    }
}
