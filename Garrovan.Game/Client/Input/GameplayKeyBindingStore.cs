/*
 * Persists only the gameplay keys a player has changed, as a JSON list in input/gameplay.keys.json
 * under the persistent data path. The table loads lazily on first use, and each Set or Reset that
 * changes it rewrites the file. Once the table is empty the file is deleted, so an absent file
 * means every action uses its default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Garrovan.Game.Client.Input
{
    public static class GameplayKeyBindingStore
    {
        [Serializable]
        private sealed class FileModel { public List<Entry> bindings = new List<Entry>(); }
        [Serializable]
        private sealed class Entry { public string action; public string key; }

        /// <summary>
        /// Null until the first call loads it; after that it is the single in-memory copy that the
        /// file is written from.
        /// </summary>
        private static Dictionary<GameBindingAction, Key> bindings;

        public static string FilePath => Path.Combine(UnityEngine.Application.persistentDataPath, "input", "gameplay.keys.json");

        public static bool TryGet(GameBindingAction action, out Key key)
        {
            EnsureLoaded();
            // Key.None counts as no binding, so callers fall back to their default.
            return bindings.TryGetValue(action, out key) && key != Key.None;
        }

        public static void Set(GameBindingAction action, Key key)
        {
            if (key == Key.None) return;
            EnsureLoaded();
            bindings[action] = key;
            Save();
        }

        public static void Reset(GameBindingAction action)
        {
            EnsureLoaded();
            // Nothing happens when the action had no entry. Removing the last entry deletes the
            // file instead of saving an empty list.
            if (!bindings.Remove(action)) return;
            if (bindings.Count == 0) DeleteFile();
            else Save();
        }

        /// <summary>Removes the user profile. Definitions remain the default profile.</summary>
        public static void ResetAll()
        {
            EnsureLoaded();
            bindings.Clear();
            DeleteFile();
        }

        private static void EnsureLoaded()
        {
            if (bindings != null) return;
            bindings = new Dictionary<GameBindingAction, Key>();
            try
            {
                // A missing file, or one without a bindings list, leaves the table empty, so every
                // action uses its default.
                if (!File.Exists(FilePath)) return;
                var file = JsonUtility.FromJson<FileModel>(File.ReadAllText(FilePath));
                if (file?.bindings == null) return;
                foreach (var entry in file.bindings)
                {
                    // Entries with an unknown action or key name, or a None key, are dropped. A
                    // later entry for the same action replaces an earlier one.
                    if (Enum.TryParse(entry.action, true, out GameBindingAction action)
                        && Enum.TryParse(entry.key, true, out Key key) && key != Key.None)
                    {
                        bindings[action] = key;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure discards entries already read and deletes the file, so a later run
                // starts from the defaults instead of hitting the same error.
                bindings.Clear();
                Debug.LogWarning($"Unable to load gameplay key bindings; defaults will be used: {e.Message}");
                DeleteFile();
            }
        }

        private static void DeleteFile()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception e) { Debug.LogWarning($"Unable to delete gameplay key bindings: {e.Message}"); }
        }

        private static void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                var file = new FileModel();
                // Writes the whole table every time, so after each successful save the file
                // matches memory; failures are only logged.
                foreach (var binding in bindings) file.bindings.Add(new Entry { action = binding.Key.ToString(), key = binding.Value.ToString() });
                File.WriteAllText(FilePath, JsonUtility.ToJson(file, true));
            }
            catch (Exception e) { Debug.LogWarning($"Unable to save gameplay key bindings: {e.Message}"); }
        }
    }
}
