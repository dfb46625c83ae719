using System;

namespace Zendenia.Core.Model
{
    /// <summary>
    /// Pending invite into a squad, keyed by the invited player. Expires at ExpiresAtUnix.
    /// </summary>
    [Serializable]
    public sealed class PartyInvite
    {
        public int FromId;
        public string FromName = string.Empty;
        public string PartyId = string.Empty;
        public long ExpiresAtUnix;
    }
}
