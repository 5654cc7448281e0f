// Part of the engine stand-in: typed preferences kept in PlayerPrefs.json under Application.persistentDataPath.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private sealed class Entry
        {
            public string type { get; set; }
            public string value { get; set; }
        }

        private static Dictionary<string, Entry> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, Entry> Values
        {
            get
            {
                if (values != null && loadedFrom == FilePath) return values;
                loadedFrom = FilePath;
                values = new Dictionary<string, Entry>();
                try
                {
                    // A file that cannot be parsed leaves an empty store, and the next Save
                    // overwrites the file.
                    if (File.Exists(loadedFrom)) values = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(loadedFrom)) ?? values;
                }
                catch (JsonException)
                {
                    Debug.LogWarning("PlayerPrefs file is unreadable and was reset: " + loadedFrom);
                }
                return values;
            }
        }

        /// <summary>
        /// Unlike Unity, which keeps changes in memory until Save or application exit, this stub
        /// writes the whole file on every Set.
        /// </summary>
        private static void Set(string key, string type, string value)
        {
            Values[key] = new Entry { type = type, value = value };
            Save();
        }

        private static bool TryGet(string key, string type, out string value)
        {
            value = null;
            if (!Values.TryGetValue(key, out var entry) || entry.type != type) return false;
            value = entry.value;
            return true;
        }

        public static void SetString(string key, string value) => Set(key, "string", value ?? "");
        public static void SetInt(string key, int value) => Set(key, "int", value.ToString(CultureInfo.InvariantCulture));

        public static string GetString(string key, string defaultValue = "") => TryGet(key, "string", out var v) ? v : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => TryGet(key, "int", out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) Save();
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }

        internal static void ResetStatics()
        {
            values = null;
            loadedFrom = null;
        }
    }
}
