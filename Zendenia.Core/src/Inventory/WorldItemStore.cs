using System.Collections.Generic;
using System.IO;
using Zendenia.Core.Persistence;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// Ground items as JSON lines, one item per line. Save writes a temporary file and then
    /// replaces the old one, so a crash mid-write leaves the previous file intact.
    /// </summary>
    public sealed class WorldItemStore
    {
        private readonly string path;

        public WorldItemStore(string path)
        {
            this.path = path;
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        }

        /// <summary>A missing file gives an empty list; unreadable lines are logged and skipped.</summary>
        public List<WorldItem> Load()
        {
            return JsonLines.Load<WorldItem>(path, null, "[Loot]", out _);
        }

        public void Save(List<WorldItem> items)
        {
            JsonLines.Save(path, items ?? new List<WorldItem>(), null, "[Loot]");
        }
    }
}
