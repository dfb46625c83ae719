using System.Collections.Generic;
using System.IO;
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
            return JsonLines.Load<HouseRecord>(Path, JsonSettings, "[Houses]", out _);
        }

        public void Save(IReadOnlyCollection<HouseRecord> houses)
        {
            JsonLines.Save(Path, houses, JsonSettings, "[Houses]");
        }
    }
}
