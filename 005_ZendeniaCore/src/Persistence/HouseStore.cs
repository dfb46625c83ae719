using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Zendenia.Core.Model;

namespace Zendenia.Core.Persistence
{
    /// <summary>
    /// Houses as JSON lines, one record a line. Save rewrites the whole file through a temp file,
    /// so a crash leaves either the old or the new file.
    /// </summary>
    public sealed class HouseStore
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new FieldsOnlyContractResolver()
        };

        public string Path { get; private set; }

        public HouseStore(string directory, string fileName)
        {
            Directory.CreateDirectory(directory);
            Path = System.IO.Path.Combine(directory, fileName);
        }

        /// <summary>A missing file gives an empty list; a bad line is logged and skipped.</summary>
        public List<HouseRecord> Load()
        {
            var list = new List<HouseRecord>();
            if (!File.Exists(Path)) return list;
            try
            {
                foreach (string line in File.ReadLines(Path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        var record = JsonConvert.DeserializeObject<HouseRecord>(line, JsonSettings);
                        if (record != null) list.Add(record);
                    }
                    catch (Exception e)
                    {
                        Log.Warn("[Houses] Повреждённая строка " + Path + ": " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("[Houses] Не удалось прочитать " + Path + ": " + e.Message);
            }
            return list;
        }

        public void Save(IReadOnlyCollection<HouseRecord> houses)
        {
            string temp = Path + ".tmp";
            try
            {
                var lines = new List<string>(houses.Count);
                foreach (HouseRecord house in houses)
                {
                    if (house != null) lines.Add(JsonConvert.SerializeObject(house, JsonSettings));
                }
                File.WriteAllLines(temp, lines, Encoding.UTF8);
                File.Move(temp, Path, true);
            }
            catch (Exception e)
            {
                Log.Warn("[Houses] Не удалось сохранить " + Path + ": " + e.Message);
            }
        }
    }
}
