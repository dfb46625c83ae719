/*
 * World snapshot storage: players are read by id or in bulk and upserted, with Flush to persist
 * (optionally compacted), a tagged Backup and Dispose.
 */
using System.Collections.Generic;
using Zendenia.Core.Model;

namespace Zendenia.Core.Persistence
{
    /// <summary>
    /// Storage for the full world snapshot.
    /// </summary>
    public interface ISaveBackend
    {
        string Root { get; }
        IReadOnlyCollection<PlayerRecord> Players { get; }
        PlayerRecord GetPlayer(int id);
        void UpsertPlayer(PlayerRecord record);
        void Flush(bool compact = false);
        void Backup(string tag);
        void Dispose();
    }
}
