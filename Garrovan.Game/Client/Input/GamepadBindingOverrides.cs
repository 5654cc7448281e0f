/*
 * Stores gamepad binding overrides as versioned JSON in PlayerPrefs, keyed by each binding's id,
 * and lays them back onto a PlayerInput. Begin runs an interactive rebind on an action's first
 * non-composite gamepad binding. On completion it saves the new override path, then asks
 * GameplayBindingCoordinator.ApplyAll to rebuild every override, and ApplyAll in turn calls Apply.
 * Reset removes one stored entry and triggers the same rebuild. A single static rebinding
 * operation is shared, so Begin cancels any running one before it starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Garrovan.Game.Client.Input
{
    // Persists gamepad overrides by binding id.
    public static class GamepadBindingOverrides
    {
        /// <summary>
        /// Key of the current JSON profile; LoadProfile ignores a stored profile whose version
        /// field is not 2.
        /// </summary>
        private const string PlayerPrefsKey = "garrovan.gamepad.bindings.v2";
        private const string LegacyPlayerPrefsKey = "garrovan.gamepad.bindings.v1";
        /// <summary>
        /// The interactive rebind in progress, or null; both OnCancel and OnComplete dispose the
        /// operation and clear this field.
        /// </summary>
        private static InputActionRebindingExtensions.RebindingOperation activeOperation;

        public static bool IsRebinding
        {
            get { return activeOperation != null; }
        }

        /// <summary>
        /// Sets each stored override path onto matching gamepad bindings in every action map.
        /// Bindings with no entry or a blank path keep whatever override they already had, so
        /// callers clear overrides first, as ApplyAll does.
        /// </summary>
        public static void Apply(PlayerInput playerInput)
        {
            if (playerInput?.actions == null)
            {
                return;
            }

            var profile = LoadProfile();
            if (profile?.bindings == null || profile.bindings.Count == 0)
            {
                return;
            }

            foreach (var actionMap in playerInput.actions.actionMaps)
            {
                foreach (var action in actionMap.actions)
                {
                    for (var i = 0; i < action.bindings.Count; i++)
                    {
                        var binding = action.bindings[i];
                        // Unlike FindGamepadBindingIndex, composite parts are not skipped here; an
                        // override goes wherever a stored id matches.
                        if (!IsAuthoredGamepadBinding(binding))
                        {
                            continue;
                        }

                        var bindingId = binding.id.ToString();
                        // A linear, case-insensitive search of the stored list for each gamepad
                        // binding.
                        var entry = profile.bindings.Find(item => string.Equals(item.bindingId, bindingId, StringComparison.OrdinalIgnoreCase));
                        if (entry == null || string.IsNullOrWhiteSpace(entry.overridePath))
                        {
                            continue;
                        }

                        // The binding is addressed by its index i, and only overridePath is set.
                        action.ApplyBindingOverride(i, new InputBinding { overridePath = entry.overridePath });
                    }
                }
            }
        }

        public static bool CanRebind(PlayerInput playerInput, string actionName)
        {
            return FindGamepadBindingIndex(playerInput, actionName) >= 0;
        }

        public static void Begin(PlayerInput playerInput, string actionName, Action<string> completed, Action cancelled = null)
        {
            // Cancelling a running rebind fires that operation's OnCancel, so the earlier caller's
            // cancelled callback runs before this rebind begins.
            Cancel();
            if (playerInput?.actions == null)
            {
                cancelled?.Invoke();
                return;
            }

            var action = playerInput.actions.FindAction(actionName, false);
            var bindingIndex = FindGamepadBindingIndex(playerInput, actionName);
            // Both lookup failures are reported through cancelled; completed is never called.
            if (action == null || bindingIndex < 0)
            {
                cancelled?.Invoke();
                return;
            }

            // The action is disabled during the rebind and re-enabled in either callback only if
            // it was enabled before.
            var wasEnabled = action.enabled;
            action.Disable();
            activeOperation = action
                .PerformInteractiveRebinding(bindingIndex)
                .WithControlsHavingToMatchPath("<Gamepad>")
                .WithCancelingThrough("<Gamepad>/buttonEast")
                .OnCancel(operation =>
                {
                    operation.Dispose();
                    activeOperation = null;
                    if (wasEnabled)
                    {
                        action.Enable();
                    }

                    cancelled?.Invoke();
                })
                .OnComplete(operation =>
                {
                    operation.Dispose();
                    activeOperation = null;
                    if (wasEnabled)
                    {
                        action.Enable();
                    }

                    // The new overridePath must be saved before ApplyAll, because ApplyAll removes
                    // all overrides and rebuilds from storage; in the reverse order the fresh
                    // binding would be wiped.
                    SaveBinding(action, bindingIndex);
                    GameplayBindingCoordinator.ApplyAll(playerInput);
                    // The display string is read after the rebuild, so it shows the override as
                    // reapplied from storage.
                    completed?.Invoke(action.GetBindingDisplayString(bindingIndex));
                });
            activeOperation.Start();
        }

        /// <summary>
        /// Deletes only this binding's stored entry and rebuilds, so it returns to its asset path
        /// while the other overrides are restored from storage.
        /// </summary>
        public static void Reset(PlayerInput playerInput, string actionName)
        {
            if (playerInput?.actions == null)
            {
                return;
            }

            var action = playerInput.actions.FindAction(actionName, false);
            var bindingIndex = FindGamepadBindingIndex(playerInput, actionName);
            if (action == null || bindingIndex < 0)
            {
                return;
            }

            RemoveStoredBinding(action.bindings[bindingIndex].id.ToString());
            GameplayBindingCoordinator.ApplyAll(playerInput);
        }

        public static void ResetAll(PlayerInput playerInput)
        {
            GameplayBindingCoordinator.ResetGamepadToDefaults(playerInput);
        }

        /// <summary>
        /// Clears the v2 profile and the legacy v1 key; live bindings change only at the next
        /// ApplyAll.
        /// </summary>
        public static void ResetStoredOverrides()
        {
            PlayerPrefs.DeleteKey(PlayerPrefsKey);
            // DeleteLegacyV1Snapshot saves only when the legacy key existed, so the Save below is
            // needed to persist the v2 deletion.
            DeleteLegacyV1Snapshot();
            PlayerPrefs.Save();
        }

        public static void DeleteLegacyV1Snapshot()
        {
            if (!PlayerPrefs.HasKey(LegacyPlayerPrefsKey))
            {
                return;
            }

            PlayerPrefs.DeleteKey(LegacyPlayerPrefsKey);
            PlayerPrefs.Save();
            Debug.Log("Legacy whole-asset gamepad binding snapshot removed.");
        }

        /// <summary>
        /// Does nothing when idle; otherwise the operation's OnCancel handler does the cleanup.
        /// </summary>
        public static void Cancel()
        {
            if (activeOperation == null)
            {
                return;
            }

            activeOperation.Cancel();
        }

        /// <summary>
        /// Returns the first binding that is neither a composite nor part of one and counts as
        /// gamepad, or -1. Example: for bindings [keyboard W, 2DVector composite, its up part,
        /// &lt;Gamepad&gt;/leftStick], the result is 3.
        /// </summary>
        public static int FindGamepadBindingIndex(PlayerInput playerInput, string actionName)
        {
            var action = playerInput?.actions?.FindAction(actionName, false);
            if (action == null)
            {
                return -1;
            }

            for (var i = 0; i < action.bindings.Count; i++)
            {
                var binding = action.bindings[i];
                if (!binding.isComposite && !binding.isPartOfComposite && IsAuthoredGamepadBinding(binding))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A binding counts as gamepad when its groups contain "Gamepad" or its authored path
        /// contains "&lt;Gamepad&gt;", both case-insensitive. overridePath is not checked, so a
        /// rebind never changes whether a binding matches.
        /// </summary>
        private static bool IsAuthoredGamepadBinding(InputBinding binding)
        {
            var groups = binding.groups ?? string.Empty;
            var path = binding.path ?? string.Empty;
            return groups.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0
                || path.IndexOf("<Gamepad>", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SaveBinding(InputAction action, int bindingIndex)
        {
            if (action == null || bindingIndex < 0 || bindingIndex >= action.bindings.Count)
            {
                return;
            }

            var binding = action.bindings[bindingIndex];
            var overridePath = binding.overridePath;
            // A rebind that leaves no override path removes the stored entry instead of storing a
            // blank one.
            if (string.IsNullOrWhiteSpace(overridePath))
            {
                RemoveStoredBinding(binding.id.ToString());
                return;
            }

            var profile = LoadProfile() ?? new Profile();
            var bindingId = binding.id.ToString();
            // Updates an existing entry or adds one. Because every write goes through this lookup,
            // the list holds at most one entry per id.
            var entry = profile.bindings.Find(item => string.Equals(item.bindingId, bindingId, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new Entry();
                profile.bindings.Add(entry);
            }

            entry.bindingId = bindingId;
            // Lookups match on bindingId alone; this class never reads the map/action label back.
            entry.action = action.actionMap.name + "/" + action.name;
            entry.overridePath = overridePath;
            SaveProfile(profile);
        }

        private static void RemoveStoredBinding(string bindingId)
        {
            var profile = LoadProfile();
            if (profile?.bindings == null)
            {
                return;
            }

            profile.bindings.RemoveAll(entry => string.Equals(entry.bindingId, bindingId, StringComparison.OrdinalIgnoreCase));
            // An emptied profile deletes the key instead of saving an empty list; LoadProfile
            // treats a missing key as an empty profile.
            if (profile.bindings.Count == 0)
            {
                PlayerPrefs.DeleteKey(PlayerPrefsKey);
            }
            else
            {
                SaveProfile(profile);
            }

            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns a new empty profile for a blank value, a parsed profile with another version, or
        /// a parse failure. Only a parse failure also deletes the stored key; data with another
        /// version stays until the next save overwrites it.
        /// </summary>
        private static Profile LoadProfile()
        {
            var raw = PlayerPrefs.GetString(PlayerPrefsKey, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new Profile();
            }

            try
            {
                var profile = JsonUtility.FromJson<Profile>(raw);
                return profile != null && profile.version == 2 ? profile : new Profile();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Unable to load gamepad binding profile: " + ex.Message);
                PlayerPrefs.DeleteKey(PlayerPrefsKey);
                PlayerPrefs.Save();
                return new Profile();
            }
        }

        private static void SaveProfile(Profile profile)
        {
            try
            {
                PlayerPrefs.SetString(PlayerPrefsKey, JsonUtility.ToJson(profile));
                PlayerPrefs.Save();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Unable to save gamepad binding profile: " + ex.Message);
            }
        }

        [Serializable]
        private sealed class Profile
        {
            /// <summary>
            /// LoadProfile accepts a parsed profile only when this value is 2.
            /// </summary>
            public int version = 2;
            public List<Entry> bindings = new List<Entry>();
        }

        [Serializable]
        private sealed class Entry
        {
            public string bindingId;
            public string action;
            public string overridePath;
        }
    }
}
