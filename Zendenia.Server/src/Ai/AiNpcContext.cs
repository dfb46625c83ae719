using Zendenia.Core.Services;

namespace Zendenia.Server.Ai
{
    /// <summary>Snapshot of the NPC and world state an AI request is answered against.</summary>
    public struct AiNpcContext
    {
        public int NpcId;
        public string NpcName;
        public string RoleName;
        public FactionId Faction;
        public string Post;
        /// <summary>
        /// TimeWord accepts any value here, wrapping negatives and hours past 24 into one day.
        /// </summary>
        public float GameHour;
        public WeatherKind Weather;
        public bool Curfew;
        public short Reputation;
        public string Standing;
    }
}
