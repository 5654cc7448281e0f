/*
 * Keeps one keyboard binding table per desktop input context, each backed by its own JSON file in
 * an input folder under the persistent data path. The first Get, WasPressedThisFrame or Set for a
 * context loads that table through GetProfile and caches it. Loading seeds the built-in defaults
 * and then overlays any valid entries from the file. Set changes the cached table and rewrites the
 * whole file. If a context has no file yet, its seeded defaults are written out on first load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Garrovan.Game.Client.Input
{
    public static class DesktopInputProfileStore
    {
        /// <summary>
        /// Holds the loaded table for each context; nothing in this class removes entries, so a
        /// file changed on disk is not reread while the process runs.
        /// </summary>
        private static readonly Dictionary<DesktopInputContext, Dictionary<DesktopContextAction, Key>> cache = new Dictionary<DesktopInputContext, Dictionary<DesktopContextAction, Key>>();

        /// <summary>
        /// Shape of the JSON file: a list of action and key pairs, both stored as enum names.
        /// </summary>
        [Serializable]
        private sealed class ProfileFile { public List<Entry> bindings = new List<Entry>(); }
        [Serializable]
        private sealed class Entry { public string action; public string key; }

        public static Key Get(DesktopInputContext context, DesktopContextAction action)
        {
            var profile = GetProfile(context);
            // The table already holds every default that is not Key.None, so this fallback is
            // reached only for actions with no default and no saved entry, and it yields Key.None.
            return profile.TryGetValue(action, out var key) ? key : GetDefault(context, action);
        }

        public static bool WasPressedThisFrame(DesktopInputContext context, DesktopContextAction action)
        {
            var keyboard = Keyboard.current; if (keyboard == null) return false;
            var key = Get(context, action);
            // Key.None is rejected before the keyboard is indexed, so an unbound action reads as
            // not pressed.
            return key != Key.None && keyboard[key].wasPressedThisFrame;
        }

        public static void Set(DesktopInputContext context, DesktopContextAction action, Key key)
        {
            // Key.None would unbind the action, so it is ignored and both the table and the file
            // stay unchanged.
            if (key == Key.None) return;
            var profile = GetProfile(context);
            profile[action] = key;
            // Save writes every entry in the table, seeded defaults included, not just the changed
            // one.
            Save(context, profile);
        }

        public static string GetFilePath(DesktopInputContext context)
            => Path.Combine(UnityEngine.Application.persistentDataPath, "input", GetFileName(context));

        private static Dictionary<DesktopContextAction, Key> GetProfile(DesktopInputContext context)
        {
            if (cache.TryGetValue(context, out var cached)) return cached;
            var profile = Load(context);
            cache[context] = profile;
            return profile;
        }

        private static Dictionary<DesktopContextAction, Key> Load(DesktopInputContext context)
        {
            // Defaults go in first so that file entries override them. Example: a file holding
            // only Submit=Space gives Submit=Space, while Cancel=Escape and NextControl=Tab stay
            // at their defaults.
            var profile = new Dictionary<DesktopContextAction, Key>();
            SeedDefaults(context, profile);
            var path = GetFilePath(context);
            try
            {
                // When no file exists, the seeded defaults are written out at once, and the input
                // folder is created if needed.
                if (File.Exists(path))
                {
                    var document = JsonUtility.FromJson<ProfileFile>(File.ReadAllText(path));
                    // Entries with an unknown action or key name, or a key of None, are skipped
                    // rather than failing the load.
                    if (document?.bindings != null)
                        foreach (var entry in document.bindings)
                            if (Enum.TryParse(entry.action, true, out DesktopContextAction parsedAction) && Enum.TryParse(entry.key, true, out Key parsedKey) && parsedKey != Key.None)
                                profile[parsedAction] = parsedKey;
                }
                else Save(context, profile);
            }
            catch (Exception e) { Debug.LogWarning($"Unable to load desktop input profile '{path}': {e.Message}"); }
            // A read or parse failure is only logged. The returned table then holds the defaults
            // plus any entries already applied, and GetProfile caches it like any other.
            return profile;
        }

        private static void Save(DesktopInputContext context, Dictionary<DesktopContextAction, Key> profile)
        {
            try
            {
                var path = GetFilePath(context);
                var directory = Path.GetDirectoryName(path);
                // A failure creating the folder or writing the file is logged only, so after Set
                // the cached table is changed but the file is not.
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                var document = new ProfileFile();
                foreach (var binding in profile)
                    document.bindings.Add(new Entry { action = binding.Key.ToString(), key = binding.Value.ToString() });
                File.WriteAllText(path, JsonUtility.ToJson(document, true));
            }
            catch (Exception e) { Debug.LogWarning($"Unable to save desktop input profile: {e.Message}"); }
        }

        private static void SeedDefaults(DesktopInputContext context, Dictionary<DesktopContextAction, Key> profile)
        {
            // Only actions with a non-None default are added, so the seeded table never holds
            // Key.None.
            foreach (DesktopContextAction action in Enum.GetValues(typeof(DesktopContextAction)))
            {
                var key = GetDefault(context, action);
                if (key != Key.None) profile[action] = key;
            }
        }

        private static string GetFileName(DesktopInputContext context)
            => context switch
            {
                DesktopInputContext.LoginRegister => "login-register.bindings.json",
                DesktopInputContext.Gameplay => "gameplay.bindings.json",
                DesktopInputContext.Menu => "menu.bindings.json",
                DesktopInputContext.Settings => "settings.bindings.json",
                DesktopInputContext.Console => "console.bindings.json",
                _ => "desktop.bindings.json"
            };

        private static Key GetDefault(DesktopInputContext context, DesktopContextAction action)
        {
            // Cancel, NextControl and Submit have the same defaults in every context.
            // ToggleConsole and HoldDiagnostics get a default only in Gameplay, and every other
            // pair gets Key.None.
            if (action == DesktopContextAction.Cancel) return Key.Escape;
            if (action == DesktopContextAction.NextControl) return Key.Tab;
            if (action == DesktopContextAction.Submit) return Key.Enter;
            if (context == DesktopInputContext.Gameplay)
            {
                if (action == DesktopContextAction.ToggleConsole) return Key.Backquote;
                // In Gameplay both NextControl and HoldDiagnostics default to Tab; this store
                // does not check for duplicates.
                if (action == DesktopContextAction.HoldDiagnostics) return Key.Tab;
            }
            return Key.None;
        }
    }
}
