/*
 * Defines the fixed list of remappable gameplay actions, each with a localisation key, a default
 * key and, for PlayerInput actions, the action name and composite part it drives. Lookups go to
 * GameplayKeyBindingStore, which keeps only keys that differ from the defaults, and fall back to
 * the definition default. Set keeps every action bound by swapping keys when two actions would
 * share one. ApplyToPlayerInput turns stored keys into path overrides on the keyboard bindings of
 * an actions asset. The two Validate methods check the resolved profile for gaps and duplicates,
 * and check that a live asset's effective paths match it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using Garrovan.Game.Localization;

namespace Garrovan.Game.Client.Input
{
    /// <summary>Immutable read model for one remappable action. <see cref="LabelKey"/> resolves against the active catalogue.</summary>
    public readonly struct GameBindingDefinition
    {
        /// <summary>
        /// A null label key becomes empty, so Label never passes null to GameLocalization. A null
        /// input action name marks an action that has no PlayerInput binding.
        /// </summary>
        public GameBindingDefinition(GameBindingAction action, GameBindingCategory category,
            string labelKey, Key defaultKey, string inputActionName = null, string compositePartName = null)
        {
            Action = action;
            Category = category;
            LabelKey = labelKey ?? string.Empty;
            DefaultKey = defaultKey;
            InputActionName = inputActionName;
            CompositePartName = compositePartName;
        }

        public GameBindingAction Action { get; }
        public GameBindingCategory Category { get; }
        public string LabelKey { get; }
        /// <summary>
        /// Resolved on every read, so the text follows whichever catalogue is active at that
        /// moment.
        /// </summary>
        public string Label => GameLocalization.Get(LabelKey);
        public Key DefaultKey { get; }
        public string InputActionName { get; }
        public string CompositePartName { get; }
        /// <summary>
        /// False for the interface actions, which name no input action, so ApplyToPlayerInput and
        /// ValidatePlayerInput skip them.
        /// </summary>
        public bool IsPlayerInputBinding => !string.IsNullOrWhiteSpace(InputActionName);
    }

    public static class GameKeyBindings
    {
        /// <summary>
        /// Array order decides which action TryFindActionUsingKey finds first and which pair
        /// ValidateStoredProfile reports. The four Move entries each target one part of the Move
        /// composite: up, down, left and right.
        /// </summary>
        private static readonly GameBindingDefinition[] definitions =
        {
            new GameBindingDefinition(GameBindingAction.MoveForward,  GameBindingCategory.Movement,  "settings.controls.move_forward", Key.W, "Move", "up"),
            new GameBindingDefinition(GameBindingAction.MoveBackward, GameBindingCategory.Movement,  "settings.controls.move_backward", Key.S, "Move", "down"),
            new GameBindingDefinition(GameBindingAction.MoveLeft,     GameBindingCategory.Movement,  "settings.controls.move_left", Key.A, "Move", "left"),
            new GameBindingDefinition(GameBindingAction.MoveRight,    GameBindingCategory.Movement,  "settings.controls.move_right", Key.D, "Move", "right"),
            new GameBindingDefinition(GameBindingAction.Jump,         GameBindingCategory.Movement,  "settings.controls.jump", Key.Space, "Jump"),
            new GameBindingDefinition(GameBindingAction.Sprint,       GameBindingCategory.Movement,  "settings.controls.sprint", Key.LeftShift, "Sprint"),
            new GameBindingDefinition(GameBindingAction.Chat,         GameBindingCategory.Interface, "settings.controls.open_chat", Key.Enter),
            new GameBindingDefinition(GameBindingAction.Inventory,    GameBindingCategory.Interface, "settings.controls.inventory", Key.I),
            new GameBindingDefinition(GameBindingAction.Party,        GameBindingCategory.Interface, "settings.controls.party", Key.P),
            new GameBindingDefinition(GameBindingAction.Pause,        GameBindingCategory.Interface, "settings.controls.pause", Key.Escape),
            new GameBindingDefinition(GameBindingAction.Console,      GameBindingCategory.Interface, "settings.controls.console", Key.Backquote),
            new GameBindingDefinition(GameBindingAction.ToggleView,   GameBindingCategory.Interface, "settings.controls.toggle_view", Key.C),
        };

        public static IReadOnlyList<GameBindingDefinition> Definitions => definitions;

        public static Key Get(GameBindingAction action)
        {
            // The store treats Key.None as absent, so this returns either a stored override or the
            // definition default.
            return GameplayKeyBindingStore.TryGet(action, out var key) ? key : GetDefault(action);
        }

        /// <summary>
        /// Assigns <paramref name="key"/> to <paramref name="action"/>. If another action already
        /// owns that key, the two actions exchange keys so a gameplay action never disappears.
        /// Key.None and no-op assignments are ignored.
        /// </summary>
        public static void Set(GameBindingAction action, Key key, bool applyImmediately = false)
        {
            if (key == Key.None) return;
            // Comparing against the resolved key, not the stored one, turns a reassignment of the
            // current key into a no-op.
            var oldKey = Get(action);
            if (oldKey == key) return;

            // Example: with Jump on Space and Sprint on Left Shift, Set(Jump, LeftShift) finds
            // Sprint and gives it Space, then gives Jump Left Shift. Both keys differ from their
            // defaults, so both are stored.
            if (TryFindActionUsingKey(key, action, out var conflictingAction))
                Persist(conflictingAction, oldKey);
            Persist(action, key);
            // Without applyImmediately the key is stored, but PlayerInput overrides change only at
            // the next apply, such as the one that runs after a scene load.
            if (applyImmediately) GameplayBindingCoordinator.ApplyAllToAllPlayerInputs();
        }

        public static void Reset(GameBindingAction action, bool applyImmediately = false)
        {
            // Removing the stored entry makes Get fall back to the definition default. Unlike Set,
            // no other action is moved, so ValidateStoredProfile can then report a duplicate.
            GameplayKeyBindingStore.Reset(action);
            if (applyImmediately) GameplayBindingCoordinator.ApplyAllToAllPlayerInputs();
        }

        /// <summary>Removes every player customization and activates the compile-time defaults.</summary>
        public static void ResetAll() => GameplayBindingCoordinator.ResetKeyboardToDefaults();

        /// <summary>Sets one keyboard path on every matching <see cref="PlayerInput"/> action.</summary>
        public static void ApplyToPlayerInput(PlayerInput playerInput)
        {
            // A null PlayerInput, or one without an actions asset, is left untouched.
            var asset = playerInput?.actions;
            if (asset == null) return;

            foreach (var definition in definitions)
            {
                if (!definition.IsPlayerInputBinding) continue;
                var action = asset.FindAction(definition.InputActionName, false);
                if (action == null) continue;

                var bindingIndex = FindKeyboardBindingIndex(action, definition.CompositePartName);
                if (bindingIndex < 0) continue;
                // Only stored overrides are written; an action at its default keeps whatever
                // binding the asset currently has.
                if (!GameplayKeyBindingStore.TryGet(definition.Action, out var key)) continue;

                // Only the path is overridden. For example, a stored Key.LeftShift becomes
                // <Keyboard>/leftShift on the matching keyboard binding.
                action.ApplyBindingOverride(bindingIndex, new InputBinding
                {
                    overridePath = ToKeyboardControlPath(key)
                });
            }
        }

        /// <summary>Returns true when every binding is assigned and no gameplay key is assigned twice.</summary>
        public static bool ValidateStoredProfile(out string error)
        {
            error = string.Empty;
            var usedKeys = new Dictionary<Key, GameBindingAction>();
            // Walks the definitions in order and resolves each key with Get. The first unassigned
            // action, or the first key seen twice, ends the check with a reason string.
            foreach (var definition in definitions)
            {
                var key = Get(definition.Action);
                if (key == Key.None)
                {
                    error = "reason=unassigned action=" + definition.Action;
                    return false;
                }
                if (usedKeys.TryGetValue(key, out var previousAction))
                {
                    // Example: if Chat were stored as Space, Jump claims Space first because it
                    // comes earlier in the array, and the error reads reason=duplicate key=Space
                    // actions=Jump,Chat.
                    error = "reason=duplicate key=" + key + " actions=" + previousAction + "," + definition.Action;
                    return false;
                }
                usedKeys.Add(key, definition.Action);
            }
            return true;
        }

        /// <summary>True when the live player-input action paths equal the stored profile.</summary>
        public static bool ValidatePlayerInput(PlayerInput playerInput, out string error)
        {
            error = string.Empty;
            var asset = playerInput?.actions;
            // Unlike ApplyToPlayerInput, a missing asset, action or keyboard binding counts as an
            // error here, because there would be nothing to compare.
            if (asset == null) { error = "reason=no_action_asset"; return false; }

            foreach (var definition in definitions)
            {
                if (!definition.IsPlayerInputBinding) continue;
                var action = asset.FindAction(definition.InputActionName, false);
                if (action == null) { error = "reason=missing_action action=" + definition.InputActionName; return false; }

                var bindingIndex = FindKeyboardBindingIndex(action, definition.CompositePartName);
                if (bindingIndex < 0)
                {
                    error = "reason=missing_keyboard_binding action=" + definition.Action;
                    return false;
                }

                // Expected comes from Get, so an action at its default must still show the default
                // path. effectivePath includes any override, and the comparison ignores case.
                var expected = ToKeyboardControlPath(Get(definition.Action));
                var actual = action.bindings[bindingIndex].effectivePath ?? string.Empty;
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    error = "reason=path_mismatch action=" + definition.Action +
                            " expected=" + expected + " actual=" + actual;
                    return false;
                }
            }
            return true;
        }

        public static bool WasPressedThisFrame(GameBindingAction action)
        {
            // Returns false whenever DesktopInputContextState.AllowsGameplayInput is false, before
            // the keyboard is read.
            if (!DesktopInputContextState.AllowsGameplayInput) return false;
            var keyboard = Keyboard.current;
            if (keyboard == null) return false;
            var key = Get(action);
            return key != Key.None && keyboard[key].wasPressedThisFrame;
        }

        public static string GetDisplayName(GameBindingAction action) => GetDisplayName(Get(action));

        /// <summary>
        /// Space is the only name that is localised. The other listed keys use fixed text or arrow
        /// symbols, and all remaining keys use the enum name, so Key.W gives W.
        /// </summary>
        public static string GetDisplayName(Key key)
            => key switch
            {
                Key.Enter => "Enter",
                Key.NumpadEnter => "Num Enter",
                Key.Escape => "Esc",
                Key.Space => GameLocalization.Get("settings.controls.space"),
                Key.LeftShift => "Left Shift",
                Key.RightShift => "Right Shift",
                Key.LeftCtrl => "Left Ctrl",
                Key.RightCtrl => "Right Ctrl",
                Key.LeftAlt => "Left Alt",
                Key.RightAlt => "Right Alt",
                Key.UpArrow => "↑",
                Key.DownArrow => "↓",
                Key.LeftArrow => "←",
                Key.RightArrow => "→",
                _ => key.ToString()
            };

        private static void Persist(GameBindingAction action, Key key)
        {
            // Keys equal to the default are not stored, so the custom profile only holds real overrides.
            if (key == GetDefault(action)) GameplayKeyBindingStore.Reset(action);
            else GameplayKeyBindingStore.Set(action, key);
        }

        /// <summary>
        /// Linear scan that skips the action being assigned and returns the first other action
        /// whose resolved key matches.
        /// </summary>
        private static bool TryFindActionUsingKey(Key key, GameBindingAction except, out GameBindingAction action)
        {
            foreach (var definition in definitions)
            {
                if (definition.Action == except || Get(definition.Action) != key) continue;
                action = definition.Action;
                return true;
            }
            action = default;
            return false;
        }

        /// <summary>
        /// A binding counts as keyboard when its groups mention KeyboardMouse or its path mentions
        /// &lt;Keyboard&gt;. With a part name, the first composite part of that name matches;
        /// without one, the first binding that is neither a composite nor a part matches. Returns
        /// -1 when nothing matches, and callers then skip or report an error.
        /// </summary>
        private static int FindKeyboardBindingIndex(InputAction action, string compositePartName)
        {
            for (var index = 0; index < action.bindings.Count; index++)
            {
                var binding = action.bindings[index];
                var groups = binding.groups ?? string.Empty;
                var path = binding.path ?? string.Empty;
                if (groups.IndexOf("KeyboardMouse", StringComparison.OrdinalIgnoreCase) < 0
                    && path.IndexOf("<Keyboard>", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(compositePartName))
                {
                    if (binding.isPartOfComposite && string.Equals(binding.name, compositePartName, StringComparison.OrdinalIgnoreCase))
                        return index;
                }
                else if (!binding.isComposite && !binding.isPartOfComposite)
                {
                    return index;
                }
            }
            return -1;
        }

        private static string ToKeyboardControlPath(Key key)
        {
            string control;
            switch (key)
            {
                // Digit keys map to the bare digit, since the fallback rule would turn Digit1 into
                // digit1.
                case Key.Digit0: control = "0"; break;
                case Key.Digit1: control = "1"; break;
                case Key.Digit2: control = "2"; break;
                case Key.Digit3: control = "3"; break;
                case Key.Digit4: control = "4"; break;
                case Key.Digit5: control = "5"; break;
                case Key.Digit6: control = "6"; break;
                case Key.Digit7: control = "7"; break;
                case Key.Digit8: control = "8"; break;
                case Key.Digit9: control = "9"; break;
                case Key.Numpad0: control = "numpad0"; break;
                case Key.Numpad1: control = "numpad1"; break;
                case Key.Numpad2: control = "numpad2"; break;
                case Key.Numpad3: control = "numpad3"; break;
                case Key.Numpad4: control = "numpad4"; break;
                case Key.Numpad5: control = "numpad5"; break;
                case Key.Numpad6: control = "numpad6"; break;
                case Key.Numpad7: control = "numpad7"; break;
                case Key.Numpad8: control = "numpad8"; break;
                case Key.Numpad9: control = "numpad9"; break;
                case Key.NumpadEnter: control = "numpadEnter"; break;
                case Key.Backquote: control = "backquote"; break;
                case Key.LeftBracket: control = "leftBracket"; break;
                case Key.RightBracket: control = "rightBracket"; break;
                case Key.Semicolon: control = "semicolon"; break;
                case Key.Quote: control = "quote"; break;
                case Key.Comma: control = "comma"; break;
                case Key.Period: control = "period"; break;
                case Key.Slash: control = "slash"; break;
                case Key.Backslash: control = "backslash"; break;
                case Key.Minus: control = "minus"; break;
                case Key.Equals: control = "equals"; break;
                default:
                    // The fallback lower-cases only the first letter: Key.LeftShift becomes
                    // leftShift and Key.W becomes w.
                    var name = key.ToString();
                    // Keep explicit aliases above; otherwise use Unity's lower-camel control name.
                    control = char.ToLowerInvariant(name[0]) + name.Substring(1);
                    break;
            }
            return "<Keyboard>/" + control;
        }

        private static Key GetDefault(GameBindingAction action)
        {
            // Returns Key.None only for an action that has no definition.
            foreach (var definition in definitions) if (definition.Action == action) return definition.DefaultKey;
            return Key.None;
        }
    }
}
