using System;

namespace Zendenia.Core.Persistence
{
    /// <summary>
    /// Contents of meta.json: the next free player id, the world seed and the world name.
    /// </summary>
    [Serializable]
    public sealed class ServerMeta
    {
        public int NextPlayerId = 1;
        public long WorldSeed;
        public string WorldName = string.Empty;
    }
}
