/*
 * Rebuilds every binding override on a PlayerInput from stored profiles and handles per-device
 * resets to defaults. ApplyAll deletes legacy snapshots and resets the GameKeyBindings profile if
 * it fails validation. It then strips all overrides, applies GameKeyBindings, then the gamepad
 * overrides, and validates the result. Each reset cancels any pending capture, clears its store
 * and reapplies, either to one instance or to every PlayerInput found.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Garrovan.Game.Client.Input
{
    // Coordinates the replacement of the monolithic file by per-binding overrides.
    // To be called after the PlayerInput/actions of a playable instance are enabled.
    public static class GameplayBindingCoordinator
    {
        public static void ApplyAll(PlayerInput playerInput)
        {
            if (playerInput?.actions == null)
            {
                return;
            }

            DeleteLegacyWholeAssetSnapshot();
            GamepadBindingOverrides.DeleteLegacyV1Snapshot();

            // A stored profile that fails validation is reset before anything is applied; the
            // error is logged, not thrown.
            if (!GameKeyBindings.ValidateStoredProfile(out var profileError))
            {
                // Corrupt profile: back to the build's bindings.
                GameplayKeyBindingStore.ResetAll();
                Debug.LogWarning("CONTROL_BINDINGS_PROFILE_REPAIRED " + profileError + " action=reset_to_defaults");
            }

            // Clearing first keeps the rebuild repeatable. Without it, an override whose stored
            // entry was removed, as by GamepadBindingOverrides.Reset, would stay in place.
            playerInput.actions.RemoveAllBindingOverrides();
            GameKeyBindings.ApplyToPlayerInput(playerInput);
            GamepadBindingOverrides.Apply(playerInput);

            // A failed check is only logged, and the applied bindings stay as they are.
            if (!GameKeyBindings.ValidatePlayerInput(playerInput, out var error))
            {
                Debug.LogError("CONTROL_BINDINGS_INVALID " + error);
            }
        }

        public static void ApplyAllToAllPlayerInputs()
        {
            var inputs = UnityEngine.Object.FindObjectsByType<PlayerInput>();
            foreach (var item in inputs)
            {
                ApplyAll(item);
            }
        }
        public static void ResetKeyboardToDefaults()
        {
            KeyRebindCapture.Cancel();
            GameplayKeyBindingStore.ResetAll();
            DeleteLegacyWholeAssetSnapshot();
            ApplyAllToAllPlayerInputs();
            Debug.Log("CONTROL_BINDINGS_RESET device=keyboard legacy_overrides_deleted=true");
        }

        /// <summary>
        /// A null playerInput rebuilds every PlayerInput found; otherwise only the given one, even
        /// though the cleared gamepad store is shared by all.
        /// </summary>
        public static void ResetGamepadToDefaults(PlayerInput playerInput)
        {
            GamepadBindingOverrides.Cancel();
            GamepadBindingOverrides.ResetStoredOverrides();
            DeleteLegacyWholeAssetSnapshot();
            if (playerInput != null)
            {
                ApplyAll(playerInput);
            }
            else
            {
                ApplyAllToAllPlayerInputs();
            }

            Debug.Log("CONTROL_BINDINGS_RESET device=gamepad legacy_overrides_deleted=true");
        }

        private static void DeleteLegacyWholeAssetSnapshot()
        {
            // File errors are logged as warnings and never stop the caller.
            var path = Path.Combine(UnityEngine.Application.persistentDataPath, "input", "gameplay.inputactions.json");
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                File.Delete(path);
                Debug.Log("Legacy whole-asset input snapshot removed: " + path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Unable to delete legacy whole-asset input snapshot: " + ex.Message);
            }
        }
    }
}
