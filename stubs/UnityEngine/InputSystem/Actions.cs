// Part of the engine stand-in: Input System actions, maps and assets read from the engine's
// .inputactions JSON, actions that follow their bound controls, binding overrides, interactive
// rebinding and PlayerInput.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static InputActionAsset projectWideActions;

        // Project-wide actions: the engine's InputSystem_Actions.inputactions shipped beside the
        // program, read on first use.
        public static InputActionAsset actions
        {
            get
            {
                if (projectWideActions is null)
                {
                    var path = Path.Combine(AppContext.BaseDirectory, "InputSystem_Actions.inputactions");
                    if (File.Exists(path)) projectWideActions = InputActionAsset.FromJson(File.ReadAllText(path));
                }
                return projectWideActions;
            }
        }

        internal static IEnumerable<InputDevice> devices
        {
            get
            {
                yield return Keyboard.current;
                yield return Mouse.current;
            }
        }

        // Start of a frame: queued device states take effect, then a running rebind sees them.
        internal static void Update()
        {
            foreach (var device in devices) device.Advance();
            Input.mousePosition = Mouse.current.position.ReadValue();
            InputActionRebindingExtensions.RebindingOperation.UpdateAll();
            foreach (var action in InputAction.enabledActions.ToArray()) action.Evaluate();
        }

        // A control by its path, e.g. "<Keyboard>/leftShift" or "<Mouse>/delta"; null for a device
        // that is not there (a gamepad).
        internal static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            var close = path.IndexOf(">/", StringComparison.Ordinal);
            if (close < 0) return null;
            var deviceName = path.Substring(1, close - 1);
            var controlName = path.Substring(close + 2);
            var device = devices.FirstOrDefault(d => string.Equals(d.name, deviceName, StringComparison.OrdinalIgnoreCase));
            return device?.controls.FirstOrDefault(c => string.Equals(c.name, controlName, StringComparison.OrdinalIgnoreCase));
        }

        // An engine reset releases every control and drops a running rebind.
        private static void Reset()
        {
            foreach (var device in devices) device.Reset();
            Input.mousePosition = Vector3.zero;
            InputActionRebindingExtensions.RebindingOperation.ResetAll();
            InputAction.enabledActions.Clear();
            // The reset destroyed the asset with every other object; the next read loads it again.
            projectWideActions = null;
        }

#pragma warning disable CA2255 // the stand-in joins the engine loop when its assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
#pragma warning restore CA2255
        {
            EngineHost.BeforeUpdate += _ => Update();
            Engine.Resetting += Reset;
        }
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public Guid id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        internal string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public enum InputActionType { Value, Button, PassThrough }

    // Enabled actions follow their bound controls each frame: a button action starts and performs
    // when pressed and is canceled on release; a value action starts and performs when it leaves
    // zero, performs on each change and is canceled back at zero.
    public sealed class InputAction
    {
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        internal InputBinding[] bindingArray = Array.Empty<InputBinding>();
        /// <summary>
        /// This is the only callback in the stub. Unity's public started, performed and canceled
        /// events do not exist here, and the context carries no phase.
        /// </summary>
        internal event Action<CallbackContext> triggered;
        private Vector2 current;
        private bool inProgress;

        public InputAction(string name = null, InputActionType type = default)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        internal InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(bindingArray);
        public bool enabled { get; private set; }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            enabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            enabledActions.Remove(this);
            if (inProgress) Change(false, Vector2.zero);
        }

        internal void Evaluate()
        {
            var value = ReadBindings();
            // PassThrough is handled like Value here, so it starts and is canceled. In Unity a
            // pass-through action only performs, including when the value returns to zero.
            var actuated = type == InputActionType.Button ? value.x >= 0.5f : value != Vector2.zero;
            if (actuated && (!inProgress || value != current)) Change(true, value);
            else if (!actuated && inProgress) Change(false, Vector2.zero);
        }

        private void Change(bool actuated, Vector2 value)
        {
            var starting = actuated && !inProgress;
            inProgress = actuated;
            current = value;
            if (starting) Raise();
            Raise();
        }

        private void Raise()
        {
            try
            {
                triggered?.Invoke(new CallbackContext(this, current));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // The strongest of the bindings; a 2D-vector composite combines its up/down/left/right parts.
        private Vector2 ReadBindings()
        {
            var best = Vector2.zero;
            for (var i = 0; i < bindingArray.Length; i++)
            {
                var binding = bindingArray[i];
                Vector2 value;
                if (binding.isComposite)
                {
                    float up = 0f, down = 0f, left = 0f, right = 0f;
                    for (; i + 1 < bindingArray.Length && bindingArray[i + 1].isPartOfComposite; i++)
                    {
                        var part = bindingArray[i + 1];
                        var amount = Read(part.effectivePath).x;
                        switch (part.name?.ToLowerInvariant())
                        {
                            case "up": up = Math.Max(up, amount); break;
                            case "down": down = Math.Max(down, amount); break;
                            case "left": left = Math.Max(left, amount); break;
                            case "right": right = Math.Max(right, amount); break;
                        }
                    }
                    value = new Vector2(right - left, up - down);
                    if (value.sqrMagnitude > 1f) value = value.normalized;
                }
                else if (!binding.isPartOfComposite)
                {
                    value = Read(binding.effectivePath);
                }
                else continue;
                if (value.sqrMagnitude > best.sqrMagnitude) best = value;
            }
            return best;
        }

        private static Vector2 Read(string path) => InputSystem.FindControl(path) switch
        {
            AxisControl axis => new Vector2(axis.ReadValue(), 0f),
            Vector2Control vector => vector.ReadValue(),
            _ => Vector2.zero,
        };

        public struct CallbackContext
        {
            private readonly Vector2 value;

            internal CallbackContext(InputAction action, Vector2 value)
            {
                this.action = action;
                this.value = value;
            }

            public InputAction action { get; }

            /// <summary>
            /// Reading a type other than Vector2 or float gives default here, and reading float
            /// from a vector gives x. Unity throws InvalidOperationException when the type does not
            /// match the control's value type.
            /// </summary>
            public TValue ReadValue<TValue>() where TValue : struct =>
                value is TValue vector ? vector : value.x is TValue scalar ? scalar : default;

            public bool ReadValueAsButton() => value.magnitude >= 0.5f;
        }
    }

    public sealed class InputActionMap
    {
        internal InputAction[] actionArray = Array.Empty<InputAction>();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(actionArray);
    }

    public interface IInputActionCollection2 : IEnumerable<InputAction> { }

    public class InputActionAsset : ScriptableObject, IInputActionCollection2
    {
        internal InputActionMap[] mapArray = Array.Empty<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(mapArray);

        // "Map/Action" or an action name looked up in every map, ignoring case.
        public InputAction FindAction(string actionNameOrPath, bool throwIfNotFound = false)
        {
            string mapName = null;
            var actionName = actionNameOrPath ?? string.Empty;
            var slash = actionName.IndexOf('/');
            if (slash >= 0)
            {
                mapName = actionName.Substring(0, slash);
                actionName = actionName.Substring(slash + 1);
            }

            foreach (var map in mapArray)
            {
                if (mapName != null && !string.Equals(map.name, mapName, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var action in map.actionArray)
                {
                    if (string.Equals(action.name, actionName, StringComparison.OrdinalIgnoreCase)) return action;
                }
            }

            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrPath + "' in '" + name + "'");
            return null;
        }

        public IEnumerator<InputAction> GetEnumerator() => mapArray.SelectMany(m => m.actionArray).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            asset.name = Text(root, "name");
            var maps = new List<InputActionMap>();
            foreach (var mapJson in Items(root, "maps"))
            {
                var map = new InputActionMap(Text(mapJson, "name"));
                // Interactions, processors and control schemes in the JSON are not read, so every
                // action behaves as if it had none, while Unity applies them.
                var bindings = Items(mapJson, "bindings").Select(b => new InputBinding
                {
                    name = Text(b, "name"),
                    id = Guid.TryParse(Text(b, "id"), out var id) ? id : Guid.NewGuid(),
                    path = Text(b, "path"),
                    groups = Text(b, "groups"),
                    action = Text(b, "action"),
                    isComposite = Flag(b, "isComposite"),
                    isPartOfComposite = Flag(b, "isPartOfComposite"),
                }).ToList();
                map.actionArray = Items(mapJson, "actions").Select(a =>
                {
                    Enum.TryParse<InputActionType>(Text(a, "type"), true, out var type);
                    var action = new InputAction(Text(a, "name"), type) { actionMap = map };
                    action.bindingArray = bindings.Where(b => string.Equals(b.action, action.name, StringComparison.OrdinalIgnoreCase)).ToArray();
                    return action;
                }).ToArray();
                maps.Add(map);
            }
            asset.mapArray = maps.ToArray();
            return asset;
        }

        private static IEnumerable<JsonElement> Items(JsonElement element, string property) =>
            element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : Enumerable.Empty<JsonElement>();

        private static string Text(JsonElement element, string property) =>
            element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : string.Empty;

        private static bool Flag(JsonElement element, string property) =>
            element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding bindingOverride)
        {
            action.bindingArray[bindingIndex].overridePath = bindingOverride.overridePath;
        }

        public static void RemoveAllBindingOverrides(this IInputActionCollection2 actions)
        {
            foreach (var action in actions)
            {
                for (var i = 0; i < action.bindingArray.Length; i++) action.bindingArray[i].overridePath = null;
            }
        }

        // The control's name in words: "<Keyboard>/leftShift" shows as "Left Shift".
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            // Only the last path segment is turned into words, so a composite binding shows its
            // own path segment, while Unity joins its parts' names.
            var path = action.bindingArray[bindingIndex].effectivePath;
            var control = (path ?? string.Empty).Substring((path ?? string.Empty).LastIndexOf('/') + 1);
            var words = new System.Text.StringBuilder();
            for (var i = 0; i < control.Length; i++)
            {
                if (i > 0 && char.IsUpper(control[i]) && !char.IsUpper(control[i - 1])) words.Append(' ');
                words.Append(i == 0 ? char.ToUpperInvariant(control[i]) : control[i]);
            }
            return words.ToString();
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, bindingIndex);

        // Waits for a control pressed on a device, skipping those outside the match path; the
        // cancel path cancels. On completion the binding gets the control's path as its override.
        public sealed class RebindingOperation : IDisposable
        {
            private static readonly List<RebindingOperation> running = new List<RebindingOperation>();
            private readonly InputAction target;
            private readonly int bindingIndex;
            private string matchPath;
            private string cancelPath;
            private Action<RebindingOperation> onCancel;
            private Action<RebindingOperation> onComplete;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                target = action;
                this.bindingIndex = bindingIndex;
            }

            public RebindingOperation WithControlsHavingToMatchPath(string path)
            {
                matchPath = path;
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                cancelPath = binding;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                onCancel = callback;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                onComplete = callback;
                return this;
            }

            /// <summary>
            /// The action may be enabled here, while Unity's Start throws InvalidOperationException
            /// for an enabled action.
            /// </summary>
            public RebindingOperation Start()
            {
                if (!running.Contains(this)) running.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!running.Remove(this)) return;
                onCancel?.Invoke(this);
            }

            public void Dispose() => running.Remove(this);

            internal static void ResetAll() => running.Clear();

            internal static void UpdateAll()
            {
                foreach (var operation in running.ToArray())
                {
                    foreach (var device in InputSystem.devices)
                    {
                        var pressed = device.controls.OfType<ButtonControl>().FirstOrDefault(c => c.wasPressedThisFrame);
                        if (pressed != null && operation.Offer(pressed)) break;
                    }
                }
            }

            private bool Offer(ButtonControl control)
            {
                var path = "<" + control.device.name + ">/" + control.name;
                if (cancelPath != null && string.Equals(path, cancelPath, StringComparison.OrdinalIgnoreCase))
                {
                    Cancel();
                    return true;
                }
                if (matchPath != null && !path.StartsWith(matchPath, StringComparison.OrdinalIgnoreCase)) return false;

                running.Remove(this);
                if (bindingIndex >= 0) target.bindingArray[bindingIndex].overridePath = path;
                onComplete?.Invoke(this);
                return true;
            }
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        [SerializeField] private InputActionAsset m_Actions = InputSystem.actions;
        /// <summary>
        /// Raised whatever the notification setting, since this stub has none, while Unity raises
        /// onActionTriggered only in Invoke C Sharp Events mode and otherwise sends messages or
        /// invokes Unity events.
        /// </summary>
        private Action<InputAction.CallbackContext> actionTriggered;

        // Raised when an action of the asset starts, performs or is canceled, while enabled.
        public event Action<InputAction.CallbackContext> onActionTriggered
        {
            add => actionTriggered += value;
            remove => actionTriggered -= value;
        }

        public InputActionAsset actions => m_Actions;

        public void ActivateInput()
        {
            if (m_Actions is null) return;
            foreach (var action in m_Actions) action.Enable();
        }

        public void DeactivateInput()
        {
            if (m_Actions is null) return;
            foreach (var action in m_Actions) action.Disable();
        }

        private void Relay(InputAction.CallbackContext context) => actionTriggered?.Invoke(context);

        private void OnEnable()
        {
            if (m_Actions is null) return;
            foreach (var action in m_Actions) action.triggered += Relay;
            ActivateInput();
        }

        private void OnDisable()
        {
            if (m_Actions is null) return;
            DeactivateInput();
            foreach (var action in m_Actions) action.triggered -= Relay;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
