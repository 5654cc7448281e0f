/*
 * Keeps a registry of named UI layers and derives global state from the open ones: time scale,
 * chat input capture, and cursor lock and visibility. Callers register a layer with options and a
 * visibility callback, then open, close, toggle or go back by id. Each change stamps an order,
 * calls the callback, moves UI selection, recomputes the aggregate state and raises StackChanged.
 * The open layer with the highest order is the top and receives Back. A single persistent
 * instance, created on first use or after the first scene loads, also serves as the desktop input
 * context's UI state and reads key bindings every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Garrovan.Game.Client.Application.UI;
using Garrovan.Game.Client.Input;

namespace Garrovan.Game.UI.Navigation
{
    /// <summary>
    /// A strongly negative order makes this component's Awake and Update run before those of
    /// default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class UiScreenRouter : MonoBehaviour, IUiInputState
    {
        /// <summary>
        /// Raised after opens, closes, unregistering and scene resets, but not after Register or
        /// pruning.
        /// </summary>
        public static event Action StackChanged;

        /// <summary>
        /// These go through Instance, so reading them can create the router object.
        /// </summary>
        public static string TopLayerId => Instance.GetTopLayer()?.Id;
        public static bool HasOpenLayers => Instance.GetTopLayer() != null;
        public static bool IsGameplayInputBlocked => Instance.HasAnyGameplayBlockingLayer();

        private static UiScreenRouter instance;

        /// <summary>
        /// Ordinal comparison makes ids case-sensitive, so "Pause" and "pause" are different
        /// layers.
        /// </summary>
        private readonly Dictionary<string, Layer> layers = new(StringComparer.Ordinal);
        /// <summary>
        /// Each open takes ++nextOrder, so the most recently opened layer has the highest Order; it
        /// is reset to 0 only by ResetForScene.
        /// </summary>
        private long nextOrder;
        /// <summary>
        /// Cursor state restored whenever no open layer shows the cursor.
        /// </summary>
        private CursorLockMode gameplayCursorLock = CursorLockMode.Locked;
        private bool gameplayCursorVisible;
        /// <summary>
        /// Makes nested ApplyAggregateState calls return early.
        /// </summary>
        private bool applyingState;

        private sealed class Layer
        {
            public string Id;
            public UiLayerOptions Options;
            public Action<bool> SetVisible;
            public Action BackRequested;
            public GameObject DefaultSelection;
            /// <summary>
            /// Selection that was current when the layer opened, restored on close if it is still
            /// active.
            /// </summary>
            public GameObject PreviousSelection;
            public bool Open;
            public long Order;
        }

        private static UiScreenRouter Instance
        {
            get
            {
                if (instance != null)
                    return instance;

                var go = new GameObject("UiScreenRouter");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<UiScreenRouter>();
                return instance;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Reading Instance creates the router after the first scene loads, so Update runs even
            // before any layer registers.
            _ = Instance;
        }

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                // The duplicate's OnDestroy then sees instance != this and leaves the shared
                // subscriptions alone.
                Destroy(gameObject);
                return;
            }

            instance = this;
            DesktopInputContextState.SetUiState(this);
            DontDestroyOnLoad(gameObject);
            // No layers exist yet, so the startup cursor is always captured as the gameplay state.
            CaptureGameplayCursorState();
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            if (instance != this)
                return;

            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            DesktopInputContextState.ResetUiState(this);
            instance = null;
        }

        private void OnSceneUnloaded(Scene scene)
        {
            // Layers left open from the old scene would otherwise keep the game paused and the
            // cursor free.
            ResetForScene();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Layers whose callbacks belonged to destroyed objects are dropped before the state is
            // recomputed.
            PruneDestroyedTargets();
            ApplyAggregateState();
        }

        private void Update()
        {
            var context = DesktopInputContextState.Current;
            // In gameplay, Console toggles the console layer and ends the frame. Pause first
            // offers Back to an open layer, and opens the pause layer only when nothing handled
            // it.
            if (context == DesktopInputContext.Gameplay)
            {
                if (GameKeyBindings.WasPressedThisFrame(GameBindingAction.Console))
                {
                    if (layers.ContainsKey("game.console"))
                        Toggle("game.console");
                    return;
                }

                if (!GameKeyBindings.WasPressedThisFrame(GameBindingAction.Pause))
                    return;

                if (TryBack())
                    return;

                if (layers.ContainsKey("pause"))
                    Open("pause");
                return;
            }

            // NextControl (Tab) moves focus, with Shift reversing.
            if (DesktopInputProfileStore.WasPressedThisFrame(context, DesktopContextAction.NextControl))
            {
                // With no keyboard device, focus moves forward.
                var forward = !(Keyboard.current != null &&
                    (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed));
                MoveUiFocus(forward ? 1 : -1);
                return;
            }

            if (DesktopInputProfileStore.WasPressedThisFrame(context, DesktopContextAction.Cancel))
                TryBack();
        }

        private static void MoveUiFocus(int direction)
        {
            var all = Selectable.allSelectablesArray;
            if (all == null || all.Length == 0 || EventSystem.current == null)
                return;

            var selected = EventSystem.current.currentSelectedGameObject;
            // With no current selection, start sits just outside the array on the side cycling
            // comes from, so forward cycling begins at index 0 and backward at the last element.
            var start = direction < 0 ? all.Length : -1;
            // If the current selection isn't found, start keeps its edge value.
            for (var i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].gameObject == selected)
                {
                    start = i;
                    break;
                }
            }

            var step = direction < 0 ? -1 : 1;
            // Each element is visited at most once. Example with 4 selectables, start 0, backward:
            // index = 0 − 1 = −1; C# gives −1 % 4 = −1, and adding 4 yields 3, the last element.
            // If nothing is active and interactable, selection stays unchanged.
            for (var offset = 1; offset <= all.Length; offset++)
            {
                int index = start + (step * offset);
                index %= all.Length;
                if (index < 0) index += all.Length;
                var candidate = all[index];
                if (candidate == null || !candidate.IsActive() || !candidate.IsInteractable())
                    continue;
                EventSystem.current.SetSelectedGameObject(candidate.gameObject);
                return;
            }
        }

        public static UiLayerHandle Register(
            string id,
            UiLayerOptions options,
            Action<bool> setVisible,
            Action backRequested = null,
            GameObject defaultSelection = null)
        {
            // Arguments are validated before Instance is touched, so a bad call never creates the
            // router.
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("UI layer id is required.", nameof(id));
            if (setVisible == null)
                throw new ArgumentNullException(nameof(setVisible));

            // Re-registering an existing id replaces that entry.
            Instance.RegisterInternal(id, options, setVisible, backRequested, defaultSelection);
            return new UiLayerHandle(id);
        }

        public static bool IsOpen(string id)
        {
            // Blank or unknown ids report closed without the warning that Open and Close log.
            return !string.IsNullOrWhiteSpace(id) && Instance.layers.TryGetValue(id, out var layer) && layer.Open;
        }

        public static void Open(string id) => Instance.SetOpenInternal(id, true);

        public static void Close(string id) => Instance.SetOpenInternal(id, false);

        public static void Toggle(string id)
        {
            if (IsOpen(id)) Close(id);
            else Open(id);
        }

        public static bool TryBack()
        {
            // True when the top layer handled Back; false when nothing is open or the top layer
            // has neither a back callback nor CloseOnBack.
            return Instance.TryBackInternal();
        }

        public static void ResetForScene()
        {
            var router = Instance;
            // Closing through the normal path lets each callback hide its layer and restore
            // selection before destroyed targets are pruned.
            router.CloseAllInternal();
            router.PruneDestroyedTargets();
            router.nextOrder = 0;
            // The gameplay cursor goes back to locked and hidden, replacing any captured state.
            // The explicit assignments below also apply when no layer was open and nothing ran
            // ApplyAggregateState.
            router.gameplayCursorLock = CursorLockMode.Locked;
            router.gameplayCursorVisible = false;
            Time.timeScale = 1f;
            ChatInputCapture.SetUiCaptured(false);
            Cursor.lockState = router.gameplayCursorLock;
            Cursor.visible = router.gameplayCursorVisible;
            StackChanged?.Invoke();
        }

        public static void CloseAll() => Instance.CloseAllInternal();

        private void CloseAllInternal()
        {
            var ids = new List<string>();
            foreach (var layer in Instance.layers.Values)
            {
                if (layer.Open)
                    ids.Add(layer.Id);
            }

            // Descending Order closes the newest layer first, so selections unwind in reverse:
            // orders 3, 7 and 5 close as 7, 5, 3.
            ids.Sort((left, right) => Instance.layers[right].Order.CompareTo(Instance.layers[left].Order));

            foreach (var id in ids)
                Instance.SetOpenInternal(id, false);
        }

        internal static void Unregister(string id)
        {
            Instance.UnregisterInternal(id);
        }

        public static void SetGameplayCursorState(CursorLockMode lockMode, bool visible)
        {
            var router = Instance;
            router.gameplayCursorLock = lockMode;
            router.gameplayCursorVisible = visible;
            // If a cursor layer is open, these values are only stored and take effect once the
            // last such layer closes.
            router.ApplyAggregateState();
        }

        private void RegisterInternal(
            string id,
            UiLayerOptions options,
            Action<bool> setVisible,
            Action backRequested,
            GameObject defaultSelection)
        {
            // An open layer being replaced is hidden through its old callback, with any exception
            // logged so registration still completes. The new entry starts closed with Order 0.
            if (layers.TryGetValue(id, out var previous) && previous.Open)
            {
                try
                {
                    previous.SetVisible(false);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            layers[id] = new Layer
            {
                Id = id,
                Options = options,
                SetVisible = setVisible,
                BackRequested = backRequested,
                DefaultSelection = defaultSelection
            };

            ApplyAggregateState();
        }

        private void UnregisterInternal(string id)
        {
            if (!layers.TryGetValue(id, out var layer))
                return;

            // The layer is hidden directly through its callback, without restoring selection.
            if (layer.Open)
            {
                layer.Open = false;
                try { layer.SetVisible(false); } catch (Exception exception) { Debug.LogException(exception); }
            }

            layers.Remove(id);
            ApplyAggregateState();
            StackChanged?.Invoke();
        }

        private void SetOpenInternal(string id, bool value)
        {
            if (!layers.TryGetValue(id, out var layer))
            {
                Debug.LogWarning($"UI layer '{id}' is not registered.");
                return;
            }

            // Opening an already-open layer only raises its Order to bring it to the top, with no
            // callback and no StackChanged. Closing a closed layer does nothing.
            if (layer.Open == value)
            {
                if (value)
                    layer.Order = ++nextOrder;
                return;
            }

            // Capturing only for the first cursor layer saves the gameplay cursor, not the
            // unlocked UI cursor.
            if (value && layer.Options.ShowCursor && !HasAnyCursorLayer())
                CaptureGameplayCursorState();

            // An exclusive layer hides every open non-exclusive layer, and they stay closed after
            // it closes; other exclusive layers stay open. The list is built first so the
            // dictionary isn't being enumerated while callbacks run.
            if (value && layer.Options.Exclusive)
            {
                var open = new List<Layer>();
                foreach (var candidate in layers.Values)
                {
                    if (candidate.Open && !candidate.Options.Exclusive)
                        open.Add(candidate);
                }

                foreach (var candidate in open)
                    SetLayerVisible(candidate, false);
            }

            SetLayerVisible(layer, value);
            ApplyAggregateState();
            StackChanged?.Invoke();
        }

        private void SetLayerVisible(Layer layer, bool value)
        {
            // Open and Order are set before the callback, so code in the callback already sees
            // this layer as open and on top.
            layer.Open = value;
            if (value)
            {
                layer.Order = ++nextOrder;
                // Saved before SelectDefault moves focus, so closing can return focus here.
                layer.PreviousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            }

            try
            {
                layer.SetVisible(value);
                if (value)
                    SelectDefault(layer);
                else
                    RestoreSelection(layer);
            }
            catch (Exception exception)
            {
                // A failing callback leaves the layer marked closed, whether it was opening or
                // closing.
                layer.Open = false;
                Debug.LogError($"Failed to change UI layer '{layer.Id}'.\n{exception}");
            }
        }

        private void SelectDefault(Layer layer)
        {
            if (EventSystem.current == null || layer.DefaultSelection == null || !layer.DefaultSelection.activeInHierarchy)
                return;

            // Clearing first forces select events even if the default was already selected, since
            // selecting the current object again does nothing.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(layer.DefaultSelection);
        }

        private void RestoreSelection(Layer layer)
        {
            if (EventSystem.current == null)
                return;

            var previous = layer.PreviousSelection;
            layer.PreviousSelection = null;
            if (previous != null && previous.activeInHierarchy)
            {
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(previous);
            }
        }

        private bool TryBackInternal()
        {
            var layer = GetTopLayer();
            if (layer == null)
                return false;

            // A back callback takes precedence over CloseOnBack, and the router does not close the
            // layer itself.
            if (layer.BackRequested != null)
            {
                layer.BackRequested();
                return true;
            }

            if (!layer.Options.CloseOnBack)
                return false;

            SetOpenInternal(layer.Id, false);
            return true;
        }

        private void PruneDestroyedTargets()
        {
            List<string> removals = null;
            foreach (var entry in layers)
            {
                // A Unity object delegate target compares equal to null once destroyed. Layers
                // removed here are not hidden, and static or plain C# targets are never pruned.
                if (entry.Value.SetVisible?.Target is UnityEngine.Object destroyed && destroyed == null)
                {
                    removals ??= new List<string>();
                    removals.Add(entry.Key);
                }
            }

            if (removals == null)
                return;

            foreach (var id in removals)
                layers.Remove(id);
        }

        private Layer GetTopLayer()
        {
            Layer top = null;
            foreach (var layer in layers.Values)
            {
                if (!layer.Open)
                    continue;
                if (top == null || layer.Order > top.Order)
                    top = layer;
            }

            return top;
        }

        private void CaptureGameplayCursorState()
        {
            // While a cursor layer is open, the live cursor is the UI cursor, so capturing it
            // would overwrite the saved gameplay state.
            if (HasAnyCursorLayer())
                return;

            gameplayCursorLock = Cursor.lockState;
            gameplayCursorVisible = Cursor.visible;
        }

        private bool HasAnyCursorLayer()
        {
            foreach (var layer in layers.Values)
            {
                if (layer.Open && layer.Options.ShowCursor)
                    return true;
            }

            return false;
        }

        private bool HasAnyGameplayBlockingLayer()
        {
            foreach (var layer in layers.Values)
            {
                if (layer.Open && layer.Options.BlockGameplayInput)
                    return true;
            }

            return false;
        }

        private void ApplyAggregateState()
        {
            if (applyingState)
                return;

            applyingState = true;
            try
            {
            var cursorLayer = false;
            var blockInput = false;
            var pause = false;

            foreach (var layer in layers.Values)
            {
                if (!layer.Open)
                    continue;
                // Flags are OR-ed, so any one open layer is enough: one pausing layer plus one
                // non-pausing layer still gives timeScale 0.
                cursorLayer |= layer.Options.ShowCursor;
                blockInput |= layer.Options.BlockGameplayInput;
                pause |= layer.Options.PauseGame;
            }

            // When nothing pauses, Time.timeScale is forced to 1, replacing any value set
            // elsewhere.
            Time.timeScale = pause ? 0f : 1f;
            ChatInputCapture.SetUiCaptured(blockInput);

            if (cursorLayer)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = gameplayCursorLock;
                Cursor.visible = gameplayCursorVisible;
            }
            }
            finally
            {
                applyingState = false;
            }
        }

        /// <summary>
        /// These members serve the input context and check the fixed ids "game.console" and
        /// "settings".
        /// </summary>
        bool IUiInputState.IsConsoleOpen => IsOpen("game.console");
        bool IUiInputState.IsSettingsOpen => IsOpen("settings");
        bool IUiInputState.IsGameplayInputBlocked => HasAnyGameplayBlockingLayer();
        bool IUiInputState.HasOpenLayers => GetTopLayer() != null;
    }
}
