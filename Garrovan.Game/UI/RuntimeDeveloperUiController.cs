/*
 * Runs a persistent IMGUI developer tool that draws two panels: a network and world diagnostics
 * overlay shown while a hold key is down, and a text console opened through a UI router layer. A
 * developer tools port supplies runtime state and raises events. Network status messages fill a
 * rolling queue that appears in the overlay, while teleport acceptances, teleport rejections and
 * server console replies are written to the console log. Update decides each frame whether the
 * overlay shows and rebuilds its text on a timer, so OnGUI only draws cached strings. Typed
 * console lines go to Execute, which answers some commands locally and forwards others to the
 * server through the port. On each scene load the controller resubscribes to the port and adds a
 * pause menu when it detects gameplay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Garrovan.Game.Client.Developer.Ports;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Geo;
using Garrovan.Game.UI.Navigation;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Garrovan.Game.UI
{
    /// <summary>
    /// Lightweight IMGUI diagnostics and console.
    /// </summary>
    [DefaultExecutionOrder(-9500)]
    public sealed class RuntimeDeveloperUiController : MonoBehaviour
    {
        /// <summary>
        /// Compared ordinally in EnsureWorldUi, so the match is case-sensitive and a scene named
        /// "gamescene" does not count as gameplay.
        /// </summary>
        private const string GameSceneName = "GameScene";

        /// <summary>
        /// Caps only the network message queue shown in the overlay; the console log has its own
        /// limit of 250 lines in WriteConsole.
        /// </summary>
        private const int MaxLogLines = 18;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy by the owning instance only; EnsureCreated reads
        /// it to decide whether to build a new object.
        /// </summary>
        private static RuntimeDeveloperUiController instance;

        /// <summary>
        /// Null until Initialize binds a port, so every method that reads it first checks for null
        /// or copies it to a local.
        /// </summary>
        private IDeveloperToolsPort developer;
        /// <summary>
        /// A queue, so trimming in OnNetworkStatus drops the oldest message first; the whole queue
        /// is joined into the overlay text on each refresh.
        /// </summary>
        private readonly Queue<string> networkLines = new Queue<string>();
        /// <summary>
        /// Holds one entry per displayed line, filled only by WriteConsole and emptied by the clear
        /// command.
        /// </summary>
        private readonly List<string> consoleLines = new List<string>();

        /// <summary>
        /// Bound to the console text field, which caps typed input at 512 characters.
        /// </summary>
        private string command = string.Empty;

        /// <summary>
        /// Returned by the router registration in Awake and disposed in OnDestroy.
        /// </summary>
        private UiLayerHandle consoleLayer;
        /// <summary>
        /// Changed only by SetConsoleVisible, the router callback, so the console opens and closes
        /// through the router rather than by direct key handling here.
        /// </summary>
        private bool consoleVisible;
        private bool diagnosticsVisible;
        /// <summary>
        /// One-shot request that DrawConsole consumes on its next pass by focusing the input field.
        /// </summary>
        private bool focusConsoleNextGui;
        /// <summary>
        /// Records which console control Tab focused last, so each Tab press moves focus to the
        /// other one.
        /// </summary>
        private bool focusConsoleSend;
        private Vector2 consoleScroll;
        /// <summary>
        /// Left null until EnsureStyles runs inside the first OnGUI call.
        /// </summary>
        private GUIStyle diagnosticsStyle;
        private GUIStyle consoleStyle;
        private GUIStyle titleStyle;

        /// <summary>
        /// Placeholder text for the overlay before the first snapshot is built.
        /// </summary>
        private string cachedDiagnosticsBody = "diagnostics=warming_up";
        /// <summary>
        /// Measured in unscaled time, so refreshes keep running while the game's time scale is
        /// zero.
        /// </summary>
        private float nextDiagnosticsRefreshAt;

        /// <summary>
        /// At 0.2 s the overlay text is rebuilt at most about five times a second while it is
        /// shown.
        /// </summary>
        private const float DiagnosticsRefreshIntervalSeconds = 0.2f;

        /// <summary>
        /// Creates the single persistent instance on first call; later calls only rebind the
        /// runtime port.
        /// </summary>
        public static RuntimeDeveloperUiController EnsureCreated(
            IDeveloperToolsPort developer)
        {
            // Unity's overloaded equality makes a destroyed instance compare equal to null, so a
            // new object is built in that case too.
            if (instance == null)
            {
                var gameObject = new GameObject(
                    "RuntimeDeveloperUiController");
                DontDestroyOnLoad(gameObject);
                // AddComponent runs Awake at once on the new active object, so the instance is set
                // and the console layer registered before Initialize below runs.
                instance = gameObject.AddComponent<
                    RuntimeDeveloperUiController>();
            }

            // Runs for an existing instance too, so passing a different port moves the event
            // subscriptions to it.
            instance.Initialize(developer);
            return instance;
        }

        /// <summary>
        /// Public so an instance placed in a scene can be bound as well as one built by
        /// EnsureCreated.
        /// </summary>
        public void Initialize(IDeveloperToolsPort value)
        {
            // Rebinding the same port is a no-op, which keeps event handlers from being attached
            // twice.
            if (ReferenceEquals(developer, value))
            {
                return;
            }

            // Must run before the field is replaced, because UnsubscribeRuntime reads the field to
            // find the old port.
            UnsubscribeRuntime();
            developer = value;
            SubscribeRuntime();
            // The new port may already report being in world, which can make EnsureWorldUi add the
            // pause menu right away.
            EnsureWorldUi();
        }

        private void Awake()
        {
            // A second copy placed in a scene destroys itself, leaving the first instance as the
            // only one.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // Claims the singleton slot so EnsureCreated and later duplicates find this object.
            instance = this;
            DontDestroyOnLoad(gameObject);
            // The console is a modal router layer that blocks gameplay input; the router calls
            // SetConsoleVisible to open and close it.
            consoleLayer = UiScreenRouter.Register(
                "game.console",
                new UiLayerOptions(
                    blockGameplayInput: true,
                    showCursor: true,
                    exclusive: false,
                    closeOnBack: true,
                    pauseGame: false),
                SetConsoleVisible);
            // Paired with the removal in OnDestroy so a destroyed controller stops reacting to
            // scene loads.
            SceneManager.sceneLoaded += OnSceneLoaded;
            // When built through EnsureCreated no port is bound yet, so this returns at once and
            // Initialize subscribes afterwards.
            SubscribeRuntime();
            EnsureWorldUi();
            WriteConsole(
                "Developer console ready. /help for commands.");
        }

        private void OnDestroy()
        {
            // Only the registered instance unhooks shared state; a duplicate destroyed in Awake
            // must not clear it.
            if (instance != this)
            {
                return;
            }

            // Removes the scene hook, the port handlers and the router layer before clearing the
            // singleton slot.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            UnsubscribeRuntime();
            consoleLayer?.Dispose();
            instance = null;
        }

        /// <summary>
        /// Runs after every scene load, single or additive.
        /// </summary>
        private void OnSceneLoaded(
            Scene scene,
            LoadSceneMode mode)
        {
            // Resubscribing is safe because SubscribeRuntime removes each handler before adding
            // it.
            SubscribeRuntime();
            EnsureWorldUi();
        }

        /// <summary>
        /// Polls input each frame rather than subscribing to key events, so a changed key binding
        /// applies on the next frame.
        /// </summary>
        private void Update()
        {
            // The overlay shows only while the hold key is down in gameplay context and the
            // console is closed.
            var active = !consoleVisible &&
                         DesktopInputContextState.Current ==
                         DesktopInputContext.Gameplay &&
                         IsDiagnosticsHoldPressed();
            // Calls the setter only on a change, so the immediate rebuild in SetDiagnosticsVisible
            // happens once per showing instead of every frame.
            if (active != diagnosticsVisible)
            {
                SetDiagnosticsVisible(active);
            }

            // The overlay text is rebuilt at most every 0.2 s rather than every frame, since it
            // scans entities and searches the scene.
            if (diagnosticsVisible &&
                Time.unscaledTime >= nextDiagnosticsRefreshAt)
            {
                RefreshDiagnosticsSnapshot();
            }
        }

        /// <summary>
        /// Reads the key bound to the diagnostics action in the gameplay profile; with no keyboard
        /// device present the overlay never opens.
        /// </summary>
        private static bool IsDiagnosticsHoldPressed()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return false;
            }

            var key = DesktopInputProfileStore.Get(
                DesktopInputContext.Gameplay,
                DesktopContextAction.HoldDiagnostics);
            // An unbound action (Key.None) never counts as pressed.
            return key != Key.None && keyboard[key].isPressed;
        }

        /// <summary>
        /// Hiding only clears the flag; the cached text is kept and replaced on the next showing.
        /// </summary>
        private void SetDiagnosticsVisible(bool visible)
        {
            diagnosticsVisible = visible;
            if (!visible)
            {
                return;
            }

            // Opening the overlay rebuilds at once so stale text from the last showing is not
            // drawn.
            nextDiagnosticsRefreshAt = 0f;
            RefreshDiagnosticsSnapshot();
        }

        /// <summary>
        /// Builds the whole overlay text into cachedDiagnosticsBody, which DrawDiagnostics then
        /// draws unchanged until the next rebuild.
        /// </summary>
        private void RefreshDiagnosticsSnapshot()
        {
            // The next deadline is set first, so the early return for a missing port also waits a
            // full interval before trying again.
            nextDiagnosticsRefreshAt =
                Time.unscaledTime + DiagnosticsRefreshIntervalSeconds;

            // Copied to a local so every section reads the same port for the whole rebuild.
            var developer = this.developer;
            var scene = SceneManager.GetActiveScene().name;
            if (developer == null)
            {
                cachedDiagnosticsBody = "scene=" + scene +
                                        "\nruntime=missing";
                return;
            }

            // Keeps the highest LastTick over all entities and stays 0 when there are none; ticks
            // 120, 135 and 128 give 135.
            var latestTick = 0UL;
            foreach (var entity in developer.Entities)
            {
                latestTick = Math.Max(latestTick, entity.LastTick);
            }

            var contentChecksum =
                developer.ZoneContentChecksum ?? string.Empty;
            // Long checksums are cut to 16 characters plus an ellipsis to keep the line short.
            if (contentChecksum.Length > 16)
            {
                contentChecksum = contentChecksum.Substring(0, 16) + "…";
            }

            // Searches the loaded scenes on every rebuild; with no loader found the geo section is
            // just "geo=missing".
            var terrainLoader =
                FindAnyObjectByType<GeoTerrainLoader>();
            string geoSection;
            if (terrainLoader == null)
            {
                geoSection = "geo=missing";
            }
            else
            {
                // Cut to 16 characters plus an ellipsis like the content checksum, so both stay on
                // one short line.
                var mapChecksum =
                    terrainLoader.CurrentManifestServerChecksum ?? string.Empty;
                if (mapChecksum.Length > 16)
                {
                    mapChecksum = mapChecksum.Substring(0, 16) + "…";
                }

                // IsLoaded takes precedence over IsLoading, and a loader that is neither is
                // reported as idle.
                var loadState = terrainLoader.IsLoaded
                    ? "loaded"
                    : terrainLoader.IsLoading ? "loading" : "idle";
                // Trailing slashes on the base URL are trimmed before "/locations/" is appended,
                // so a base ending in "/" does not give a doubled slash; the error line appears
                // only when LastError has visible text.
                geoSection =
                    "geo=" + loadState +
                    " location=" + terrainLoader.LocationId +
                    " manifest=" + terrainLoader.CurrentManifestVersion +
                    " map_checksum=" + mapChecksum +
                    "\ngeo_url=" + terrainLoader.GeoBaseUrl.TrimEnd('/') +
                    "/locations/" + terrainLoader.LocationId + "/manifest.json" +
                    (string.IsNullOrWhiteSpace(terrainLoader.LastError)
                        ? string.Empty
                        : "\ngeo_error=" + terrainLoader.LastError);
            }

            // Sections appear in a fixed order: scene, runtime state, auth, content, geo,
            // entities, cursor and input blocking, transport, movement, then recent network
            // messages, oldest first.
            cachedDiagnosticsBody =
                "scene=" + scene + "\n" +
                $"state={developer.State} in_world={developer.IsInWorld} active_entity={developer.ActiveEntityId}\n" +
                $"auth={developer.AuthEndpoint} stage={developer.NetworkStage}\n" +
                $"content_revision={developer.ZoneContentRevision} checksum={contentChecksum}\n" +
                geoSection + "\n" +
                $"replicated_entities={developer.ReplicatedEntityCount} latest_tick={latestTick}\n" +
                $"cursor={Cursor.lockState}/{Cursor.visible} ui_blocked={UiScreenRouter.IsGameplayInputBlocked}\n" +
                "transport: " + developer.TransportDiagnostics + "\n\n" +
                BuildMovementDiagnostics() + "\n\n" +
                "Recent network events:\n" +
                string.Join("\n", networkLines);
        }

        /// <summary>
        /// Called from Awake, Initialize and every scene load, so it must be repeatable without
        /// doubling handlers.
        /// </summary>
        private void SubscribeRuntime()
        {
            // Copied to a local so all four pairs of calls act on the same port.
            var value = developer;
            if (value == null)
            {
                return;
            }

            // Each handler is removed before it is added, so repeated calls leave exactly one
            // subscription.
            value.StatusChanged -= OnNetworkStatus;
            value.StatusChanged += OnNetworkStatus;
            value.DeveloperTeleportAccepted -= OnDeveloperTeleportAccepted;
            value.DeveloperTeleportAccepted += OnDeveloperTeleportAccepted;
            value.DeveloperConsoleCommandAccepted -=
                OnDeveloperConsoleCommandAccepted;
            value.DeveloperConsoleCommandAccepted +=
                OnDeveloperConsoleCommandAccepted;
            value.RequestRejected -= OnRequestRejected;
            value.RequestRejected += OnRequestRejected;
        }

        /// <summary>
        /// Removes the same four handlers that SubscribeRuntime adds; with no port bound it does
        /// nothing.
        /// </summary>
        private void UnsubscribeRuntime()
        {
            if (developer == null)
            {
                return;
            }

            developer.StatusChanged -= OnNetworkStatus;
            developer.DeveloperTeleportAccepted -=
                OnDeveloperTeleportAccepted;
            developer.DeveloperConsoleCommandAccepted -=
                OnDeveloperConsoleCommandAccepted;
            developer.RequestRejected -= OnRequestRejected;
        }

        /// <summary>
        /// Called from Awake, Initialize and every scene load, so a pause menu appears once any of
        /// these sees gameplay.
        /// </summary>
        private void EnsureWorldUi()
        {
            var scene = SceneManager.GetActiveScene().name;
            var inGameplay = string.Equals(
                scene,
                GameSceneName,
                StringComparison.Ordinal);
            // The comparison with true treats a missing port the same as not being in world.
            var inWorld = developer?.IsInWorld == true;
            // The pause menu is added only in the gameplay scene or while in world, and at most
            // once.
            if (!inGameplay && !inWorld)
            {
                return;
            }

            // Searches the loaded scenes for an existing menu, so repeated calls never add a
            // second one.
            if (FindAnyObjectByType<PauseMenuController>() != null)
            {
                return;
            }

            // The new object is created in the active scene; nothing here marks it to survive
            // scene loads.
            new GameObject(
                "PauseMenuController").AddComponent<PauseMenuController>();
        }

        /// <summary>
        /// Empty or whitespace-only messages are dropped before trimming, so the queue never holds
        /// a blank line.
        /// </summary>
        private void OnNetworkStatus(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var trimmed = message.Trim();

            // Keeps only the newest 18 network messages, dropping the oldest first.
            while (networkLines.Count >= MaxLogLines)
            {
                networkLines.Dequeue();
            }

            networkLines.Enqueue(trimmed);
        }

        /// <summary>
        /// Rejections of any other kind are still received here, because the handler stays
        /// subscribed for all of them.
        /// </summary>
        private void OnRequestRejected(
            AlterenRejection rejection)
        {
            // Only teleport rejections are echoed to the console; other rejected requests are
            // ignored here.
            if (rejection.Kind ==
                MessageKind.DeveloperTeleportRejected)
            {
                WriteConsole(
                    "tp REJECTED: " + rejection.Code +
                    " request=" + rejection.RequestId);
            }
        }

        /// <summary>
        /// Positions arrive in millimetres and are shown in metres with two decimals; 1500 mm is
        /// written as 1.50.
        /// </summary>
        private void OnDeveloperTeleportAccepted(
            DeveloperTeleportAccepted accepted)
        {
            WriteConsole(
                "tp OK -> " +
                $"x={accepted.XMillimeters / 1000f:F2} " +
                $"y={accepted.YMillimeters / 1000f:F2} " +
                $"z={accepted.ZMillimeters / 1000f:F2} " +
                $"tick={accepted.ZoneTick} (server-grounded)");
        }

        /// <summary>
        /// Called by the router, not by this class; any opening of the console also asks for input
        /// focus.
        /// </summary>
        private void SetConsoleVisible(bool visible)
        {
            consoleVisible = visible;
            // Input focus is requested on the next OnGUI pass, because focusing only works while
            // GUI controls are being drawn.
            focusConsoleNextGui = visible;
            focusConsoleSend = false;
            if (!visible)
            {
                // Closing discards any half-typed command.
                command = string.Empty;
                return;
            }
        }

        /// <summary>
        /// IMGUI calls OnGUI for layout, repaint and input events alike, so both panels are laid
        /// out again on every event while shown.
        /// </summary>
        private void OnGUI()
        {
            if (diagnosticsVisible)
            {
                DrawDiagnostics();
            }

            if (consoleVisible)
            {
                DrawConsole();
            }
        }

        /// <summary>
        /// Sizes the panel to at most 860 by 540, inset 16 px from the safe area; a safe area 800
        /// px wide gives a width of 768.
        /// </summary>
        private void DrawDiagnostics()
        {
            EnsureStyles();

            // Layout uses the screen's safe area so the panels stay clear of notches and rounded
            // corners.
            var safe = Screen.safeArea;
            var width = Mathf.Min(860f, safe.width - 32f);
            var height = Mathf.Min(540f, safe.height - 32f);
            var rect = new Rect(safe.x + 16f, safe.y + 16f, width, height);
            GUI.Box(rect, GUIContent.none);
            GUI.Label(
                new Rect(rect.x + 14f, rect.y + 10f, rect.width - 28f, 28f),
                "ALTEREN NETWORK DEBUG  [hold Tab]",
                titleStyle);
            GUI.Label(
                new Rect(
                    rect.x + 14f,
                    rect.y + 44f,
                    rect.width - 28f,
                    rect.height - 54f),
                cachedDiagnosticsBody,
                diagnosticsStyle);
        }

        /// <summary>
        /// Draws the log, input field and Send button, then handles Tab, pending focus and
        /// submission in that order within the same GUI event.
        /// </summary>
        private void DrawConsole()
        {
            EnsureStyles();

            var safe = Screen.safeArea;
            // A safe area 1920 by 1080 gives a panel 980 wide and 440 high; 800 by 600 gives 760
            // by 330.
            var width = Mathf.Min(980f, safe.width - 40f);
            // The console takes at most 55% of the safe area's height and sits 20 px above its
            // bottom edge, centered horizontally.
            var height = Mathf.Min(440f, safe.height * 0.55f);
            var rect = new Rect(
                safe.x + (safe.width - width) * 0.5f,
                safe.yMax - height - 20f,
                width,
                height);
            GUI.Box(rect, GUIContent.none);
            GUI.Label(
                new Rect(rect.x + 14f, rect.y + 8f, rect.width - 28f, 26f),
                "DEVELOPER CONSOLE  [Esc: close]",
                titleStyle);

            // The log area leaves 40 px above it for the title and 52 px below it for the input
            // row.
            var logRect = new Rect(
                rect.x + 14f,
                rect.y + 40f,
                rect.width - 28f,
                rect.height - 92f);
            // Content grows 22 px per line plus 8; with 30 lines it is 668 px, taller than the log
            // area, so the view scrolls; it is 20 px narrower than the view.
            var content = new Rect(
                0f,
                0f,
                logRect.width - 20f,
                Mathf.Max(
                    logRect.height,
                    consoleLines.Count * 22f + 8f));
            consoleScroll = GUI.BeginScrollView(
                logRect,
                consoleScroll,
                content);
            GUI.Label(
                new Rect(
                    4f,
                    2f,
                    content.width - 8f,
                    content.height - 4f),
                string.Join("\n", consoleLines),
                consoleStyle);
            GUI.EndScrollView();

            var currentEvent = Event.current;
            // Enter is read before the text field runs, since the field may consume the key event.
            var enterPressed = currentEvent.type == EventType.KeyDown &&
                (currentEvent.keyCode == KeyCode.Return ||
                 currentEvent.keyCode == KeyCode.KeypadEnter);

            // The name lets GUI.FocusControl target this text field; the Send button gets its own
            // name below for the same reason.
            GUI.SetNextControlName("AlterenDevConsoleInput");
            // The field's width leaves room for the 84 px Send button and an 8 px gap to its
            // right.
            var inputRect = new Rect(
                rect.x + 14f,
                rect.yMax - 42f,
                rect.width - 28f - 84f - 8f,
                30f);
            // The null fallback keeps the field from receiving null, and the returned string
            // becomes the new command.
            command = GUI.TextField(inputRect, command ?? string.Empty, 512);

            var sendRect = new Rect(
                inputRect.xMax + 8f,
                inputRect.y,
                84f,
                inputRect.height);
            GUI.SetNextControlName("AlterenDevConsoleSend");
            var sendPressed = GUI.Button(sendRect, "Send");

            // Tab toggles focus between the input and the Send button and is consumed so IMGUI's
            // own tab handling does not also move focus.
            if (currentEvent.type == EventType.KeyDown &&
                currentEvent.keyCode == KeyCode.Tab)
            {
                focusConsoleSend = !focusConsoleSend;
                GUI.FocusControl(focusConsoleSend
                    ? "AlterenDevConsoleSend"
                    : "AlterenDevConsoleInput");
                currentEvent.Use();
            }

            // Runs after the Tab handling, so a pending focus request from opening or submitting
            // wins over a Tab press in the same event.
            if (focusConsoleNextGui)
            {
                GUI.FocusControl("AlterenDevConsoleInput");
                focusConsoleSend = false;
                focusConsoleNextGui = false;
            }

            if (enterPressed || sendPressed)
            {
                // The field is cleared before Execute runs, so it is empty after submission even
                // when the command fails or returns early.
                var submitted = command;
                command = string.Empty;
                Execute(submitted);
                // The Enter event is consumed only if nothing else already used it.
                if (enterPressed &&
                    currentEvent.type != EventType.Used)
                {
                    currentEvent.Use();
                }
                // Focus returns to the input after each submit so commands can be typed back to
                // back.
                focusConsoleNextGui = true;
            }
        }

        /// <summary>
        /// Echoes the trimmed line, then dispatches on the first word; each case reports its result
        /// or usage text through WriteConsole and never throws past this method where a try block
        /// is present.
        /// </summary>
        private void Execute(string raw)
        {
            var line = (raw ?? string.Empty).Trim();
            if (line.Length == 0)
            {
                return;
            }

            WriteConsole("> " + line);
            // The leading slash is optional, and runs of spaces split into single arguments.
            var parts = line.TrimStart('/')
                .Split(
                    new[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return;
            }

            // Only the command name is lowercased; its arguments keep their case and each case
            // compares them as it needs.
            var root = parts[0].ToLowerInvariant();
            switch (root)
            {
                case "help":
                    WriteConsole(
                        "/help  /net  /terrain [verbose|logs|dump|watch on|off]  /camera  /where  /tp <x> <z> [yaw]  /tp center  /whoami  /permissions  " +
                        "/speed [10|x2|reset|debug]  /water  /effect  /access ...  /move diag on|off|status  /move test  /resync  /clear");
                    break;
                case "clear":
                    consoleLines.Clear();
                    break;
                // Reports the port's state, network stage and entity count, followed by its
                // transport diagnostics on the next line.
                case "net":
                {
                    var value = developer;
                    if (value == null)
                    {
                        WriteConsole(
                            "LIOR runtime is missing.");
                        return;
                    }

                    WriteConsole(
                        $"state={value.State} stage={value.NetworkStage} entities={value.ReplicatedEntityCount}\n" +
                        value.TransportDiagnostics);
                    break;
                }
                // Any exception from the terrain diagnostics is caught and written to the console
                // instead of escaping the GUI pass.
                case "terrain":
                    try
                    {
                        if (parts.Length == 1)
                        {
                            WriteConsole(
                                TerrainRuntimeDiagnostics.BuildSummary(
                                    verbose: false));
                            break;
                        }

                        var action = parts[1].ToLowerInvariant();
                        if (action == "verbose")
                        {
                            WriteConsole(
                                TerrainRuntimeDiagnostics.BuildSummary(
                                    verbose: true));
                        }
                        else if (action == "logs")
                        {
                            WriteConsole(
                                TerrainRuntimeDiagnostics.BuildRecentLogs());
                        }
                        else if (action == "dump")
                        {
                            WriteConsole(
                                "terrain dump: " +
                                TerrainRuntimeDiagnostics.DumpToFile());
                        }
                        else if (action == "watch")
                        {
                            // The watch action needs a third word of on or off in any case;
                            // anything else, or nothing, prints the usage line.
                            if (parts.Length < 3 ||
                                (!string.Equals(parts[2], "on",
                                     StringComparison.OrdinalIgnoreCase) &&
                                 !string.Equals(parts[2], "off",
                                     StringComparison.OrdinalIgnoreCase)))
                            {
                                WriteConsole(
                                    "Usage: /terrain watch on|off");
                            }
                            else
                            {
                                var enabled = string.Equals(
                                    parts[2],
                                    "on",
                                    StringComparison.OrdinalIgnoreCase);
                                TerrainRuntimeDiagnostics.SetWatch(enabled);
                                WriteConsole(
                                    "terrain watch=" +
                                    (enabled ? "on" : "off"));
                            }
                        }
                        else
                        {
                            WriteConsole(
                                "Usage: /terrain [verbose|logs|dump|watch on|off]");
                        }
                    }
                    catch (Exception exception)
                    {
                        WriteConsole(
                            "terrain diagnostics ERROR: " +
                            exception.Message);
                    }
                    break;
                case "camera":
                    try
                    {
                        WriteConsole(
                            TerrainRuntimeDiagnostics.BuildCameraSummary());
                    }
                    catch (Exception exception)
                    {
                        WriteConsole(
                            "camera diagnostics ERROR: " +
                            exception.Message);
                    }
                    break;
                case "where":
                {
                    // Reads the local player's position from the scene object, so it works even
                    // without a bound port.
                    var bridge = FindAnyObjectByType<LocalPlayerInputBridge>();
                    if (bridge == null)
                    {
                        WriteConsole(
                            "Local player is not materialized.");
                        return;
                    }

                    var position = bridge.transform.position;
                    // Coordinates are formatted with the invariant culture so the decimal
                    // separator is a dot; yaw is the transform's Y Euler angle in degrees.
                    WriteConsole(
                        $"x={position.x.ToString("F2", CultureInfo.InvariantCulture)} " +
                        $"y={position.y.ToString("F2", CultureInfo.InvariantCulture)} " +
                        $"z={position.z.ToString("F2", CultureInfo.InvariantCulture)} yaw={bridge.transform.eulerAngles.y:F1}");
                    break;
                }
                // These commands are not handled here; they need a bound port whose character is
                // in world.
                case "speed":
                case "water":
                case "whoami":
                case "effect":
                case "access":
                case "permissions":
                {
                    var value = developer;
                    if (value == null ||
                        !value.IsInWorld)
                    {
                        WriteConsole(
                            "server console: character is not active.");
                        return;
                    }

                    // The whole argument list, command name included, is forwarded to the server;
                    // its reply arrives later through OnDeveloperConsoleCommandAccepted.
                    try
                    {
                        // The returned request id is echoed so the later server reply can be
                        // matched to this request.
                        var request =
                            value.RequestDeveloperConsoleCommand(
                                string.Join(" ", parts));
                        WriteConsole(
                            $"server command requested: request={request}");
                    }
                    catch (Exception exception)
                    {
                        WriteConsole(
                            "server command ERROR: " +
                            exception.Message);
                    }
                    break;
                }
                // The whole handler is wrapped in a try block, so a parse or port failure prints
                // an error line instead of escaping OnGUI.
                case "tp":
                {
                    try
                    {
                        var value = developer;
                        if (value == null || !value.IsInWorld)
                        {
                            WriteConsole("tp: character is not active.");
                            return;
                        }

                        float x;
                        float z;
                        // Yaw defaults to 0 degrees when the optional fourth word is left out.
                        var yaw = 0f;
                        if (parts.Length == 2 &&
                            string.Equals(
                                parts[1],
                                "center",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // The center option needs a mounted native map, since its edge length
                            // gives the target position.
                            if (!NativeInstalledMap.IsMounted)
                            {
                                WriteConsole(
                                    "tp center: native map is not mounted.");
                                return;
                            }

                            // Center is half the world edge on both axes, e.g. an edge of 4096 m
                            // gives x = z = 2048.
                            x = NativeInstalledMap.WorldEdgeMeters * 0.5f;
                            z = NativeInstalledMap.WorldEdgeMeters * 0.5f;
                        }
                        else if ((parts.Length == 3 || parts.Length == 4) &&
                                 TryFloat(parts[1], out x) &&
                                 TryFloat(parts[2], out z) &&
                                 (parts.Length != 4 ||
                                  TryFloat(parts[3], out yaw)))
                        {
                        }
                        else
                        {
                            WriteConsole(
                                "Usage: tp <x> <z> [yawDegrees] | tp center");
                            return;
                        }

                        // Yaw is typed in degrees and sent in radians; Y is sent as 0 because the
                        // server sets the height.
                        var yawRadians = yaw * Mathf.Deg2Rad;
                        var correlation =
                            value.RequestDeveloperTeleport(
                                x,
                                0f,
                                z,
                                yawRadians);
                        WriteConsole(
                            $"tp requested: x={x:F2} z={z:F2} yaw={yaw:F1} " +
                            $"request={correlation} (Y resolved by server)");
                    }
                    catch (Exception exception)
                    {
                        WriteConsole("tp ERROR: " +
                                     exception.Message);
                    }
                    break;
                }
                // Handles diagnostics switching and the automated movement test on the local
                // player's input bridge; every path ends with a return.
                case "move":
                {
                    var bridge = FindAnyObjectByType<LocalPlayerInputBridge>();
                    if (bridge == null)
                    {
                        WriteConsole(
                            "Local player movement bridge is missing.");
                        return;
                    }

                    // On and off change the setting and then print the diagnostics text; status
                    // prints it without changing anything.
                    if (parts.Length >= 3 &&
                        string.Equals(parts[1], "diag",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        var action = parts[2].ToLowerInvariant();
                        if (action == "on")
                        {
                            bridge.SetMovementDiagnostics(true);
                        }
                        else if (action == "off")
                        {
                            bridge.SetMovementDiagnostics(false);
                        }
                        else if (action != "status")
                        {
                            WriteConsole(
                                "Usage: move diag on|off|status");
                            return;
                        }

                        WriteConsole(
                            bridge.GetMovementDiagnosticsText());
                        return;
                    }

                    // "move test" starts the probe, while "move test status" only reports whether
                    // it is running and its last output path.
                    if (parts.Length >= 2 &&
                        string.Equals(parts[1], "test",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 3 &&
                            string.Equals(parts[2], "status",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            WriteConsole(
                                "movement test=" +
                                (bridge.MovementTestRunning ? "RUNNING" : "IDLE") +
                                " last='" + bridge.LastMovementTestPath + "'\n" +
                                bridge.GetMovementDiagnosticsText());
                            return;
                        }

                        // A false return means the probe did not start, for the reasons the
                        // message below gives.
                        if (!bridge.StartAutomatedMovementTest())
                        {
                            WriteConsole(
                                "Movement test could not start: test already running or player/runtime is not ready.");
                            return;
                        }

                        WriteConsole(
                            "Automated movement probe started. Do not press WASD. " +
                            "It will send STOP/FORWARD/RIGHT/BACK phases and request a replication resync. " +
                            "Use 'move test status' to see the output path.");
                        return;
                    }

                    WriteConsole(
                        "Usage: move diag on|off|status | move test | move test status");
                    return;
                }
                case "resync":
                    try
                    {
                        // The null-conditional call skips the request when no port is bound.
                        developer?.RequestFullReplicationResync();
                        WriteConsole("Replication resync requested.");
                    }
                    catch (Exception exception)
                    {
                        WriteConsole("ERROR: " + exception.Message);
                    }
                    break;
                default:
                    WriteConsole("Unknown command. Use /help.");
                    break;
            }
        }

        /// <summary>
        /// Server replies with empty or whitespace-only output are replaced by a fixed completion
        /// line.
        /// </summary>
        private void OnDeveloperConsoleCommandAccepted(
            DeveloperConsoleCommandAccepted accepted)
        {
            WriteConsole(
                string.IsNullOrWhiteSpace(accepted.Output)
                    ? "server command completed (no output)."
                    : accepted.Output);
        }

        /// <summary>
        /// AllowThousands also accepts commas as group separators, so "1,000" parses as 1000.
        /// </summary>
        private static bool TryFloat(
            string value,
            out float result)
        {
            // Parsing uses the invariant culture so a dot is always the decimal separator,
            // whatever the system locale.
            return float.TryParse(
                value,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out result);
        }

        /// <summary>
        /// Used by the overlay rebuild; it reports a missing bridge instead of failing when no
        /// local player exists.
        /// </summary>
        private static string BuildMovementDiagnostics()
        {
            var bridge = FindAnyObjectByType<LocalPlayerInputBridge>();
            return bridge == null
                ? "MOVE DEBUG bridge=missing"
                : bridge.GetMovementDiagnosticsText();
        }

        /// <summary>
        /// Whitespace-only text is ignored as a whole, but blank lines inside multi-line text are
        /// kept as empty entries.
        /// </summary>
        private void WriteConsole(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Multi-line text becomes separate log lines, with carriage returns removed.
            var lines = text.Replace("\r", string.Empty)
                .Split(
                    new[] { '\n' },
                    StringSplitOptions.None);
            foreach (var line in lines)
            {
                consoleLines.Add(line);
            }

            // The console keeps only the newest 250 lines.
            if (consoleLines.Count > 250)
            {
                // The oldest lines are removed first; with 260 lines the first 10 are dropped.
                consoleLines.RemoveRange(0, consoleLines.Count - 250);
            }

            // Scrolling to float.MaxValue pins the view to the newest line; the scroll view clamps
            // the value when drawing.
            consoleScroll.y = float.MaxValue;
        }

        /// <summary>
        /// Each style is created once and reused on every later GUI pass.
        /// </summary>
        private void EnsureStyles()
        {
            // Styles are created lazily inside OnGUI because GUI.skin can only be read during GUI
            // calls.
            if (diagnosticsStyle == null)
            {
                diagnosticsStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    wordWrap = true,
                    alignment = TextAnchor.UpperLeft,
                    padding = new RectOffset(4, 4, 2, 2)
                };
            }

            if (consoleStyle == null)
            {
                consoleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    wordWrap = true,
                    alignment = TextAnchor.UpperLeft
                };
            }

            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 17,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft
                };
            }
        }
    }
}
