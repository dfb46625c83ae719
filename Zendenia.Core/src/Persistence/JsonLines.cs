using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Zendenia.Core.Persistence
{
    /// <summary>
    /// JSON-lines files, one record a line. A bad line is logged and skipped while the rest still
    /// load; Save rewrites the whole file through a temp file, so a crash leaves either the old or
    /// the new file.
    /// </summary>
    public static class JsonLines
    {
        /// <summary>lines counts the non-blank lines read, or is -1 when the file could not be read.</summary>
        public static List<T> Load<T>(string path, JsonSerializerSettings settings, string tag, out int lines)
        {
            var list = new List<T>();
            lines = 0;
            if (!File.Exists(path)) return list;
            try
            {
                foreach (string line in File.ReadLines(path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    lines++;
                    try
                    {
                        var row = JsonConvert.DeserializeObject<T>(line, settings);
                        if (row != null) list.Add(row);
                    }
                    catch (Exception e)
                    {
                        Log.Warn(tag + " Повреждённая строка " + path + ": " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(tag + " Не удалось прочитать " + path + ": " + e.Message);
                lines = -1;
            }
            return list;
        }

        public static void Save<T>(string path, IEnumerable<T> rows, JsonSerializerSettings settings, string tag)
        {
            string temp = path + ".tmp";
            try
            {
                var lines = new List<string>();
                foreach (T row in rows)
                {
                    if (row != null) lines.Add(JsonConvert.SerializeObject(row, settings));
                }
                File.WriteAllLines(temp, lines, new UTF8Encoding(false));
                File.Move(temp, path, true);
            }
            catch (Exception e)
            {
                Log.Warn(tag + " Не удалось сохранить " + path + ": " + e.Message);
            }
        }
    }
}
