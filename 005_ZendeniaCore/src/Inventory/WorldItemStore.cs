using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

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
            var list = new List<WorldItem>();
            if (!File.Exists(path)) return list;
            try
            {
                foreach (string line in File.ReadLines(path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        var item = JsonConvert.DeserializeObject<WorldItem>(line);
                        if (item != null) list.Add(item);
                    }
                    catch (Exception e)
                    {
                        Log.Warn("[Loot] Повреждённая строка " + path + ": " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("[Loot] Не удалось прочитать " + path + ": " + e.Message);
            }
            return list;
        }

        public void Save(List<WorldItem> items)
        {
            string temp = path + ".tmp";
            try
            {
                var text = new StringBuilder();
                if (items != null)
                    foreach (WorldItem item in items)
                        if (item != null) text.Append(JsonConvert.SerializeObject(item)).Append('\n');
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                File.Move(temp, path, true);
            }
            catch (Exception e)
            {
                Log.Warn("[Loot] Не удалось сохранить " + path + ": " + e.Message);
            }
        }
    }
}
