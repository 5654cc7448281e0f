// Stands in for the engine's player host: loads the game assembly beside this program, starts the
// engine stand-in (hooks, the scene "GameScene"), then takes one command a line from standard input
// and runs frames; with no more input it keeps running frames until quit or Application.Quit.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using TMPro;

namespace UnityPlayer;

public static class Program
{
    public static int Main(string[] args)
    {
        var data = Path.Combine(Path.GetTempPath(), "garrovan-data");
        var mobile = false;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) data = Path.GetFullPath(args[++i]);
            else if (args[i] == "--mobile") mobile = true;
            else
            {
                Console.Error.WriteLine("usage: UnityPlayer [--data DIR] [--mobile]");
                return 2;
            }
        }

        // The engine log goes to standard output with its type; the engine's own echo to standard
        // error would repeat it.
        Console.SetError(TextWriter.Null);
        Application.logMessageReceived += (condition, stackTrace, type) =>
        {
            Console.Out.WriteLine("[" + (type == LogType.Log ? "log" : type.ToString().ToLowerInvariant()) + "] " + condition);
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.Out.WriteLine(stackTrace.TrimEnd());
        };

        var game = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Garrovan.Game.dll"));
        EngineHost.Start(game, data, mobile);
        HostCommands.RunFrames(1);

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        // Piped input runs command after command; at a terminal the game keeps running meanwhile.
        var clock = Stopwatch.StartNew();
        while (!HostCommands.QuitRequested)
        {
            if (Console.IsInputRedirected && !lines.IsCompleted ? lines.TryTake(out var line, Timeout.Infinite) : lines.TryTake(out line))
            {
                var output = HostCommands.Execute(line);
                if (output.Length > 0) Console.Out.WriteLine(output);
                clock.Restart();
                continue;
            }
            HostCommands.RunRealtimeFrame(clock);
        }
        return 0;
    }
}

// The commands of the host, also usable from tests once EngineHost.Start has run.
public static class HostCommands
{
    public const float FrameTime = 1f / 60f;
    private static readonly List<GameObject> hovered = new List<GameObject>();
    private static bool quit;

    public static bool QuitRequested => quit || EngineHost.QuitRequested;

    public static void RunFrames(int count)
    {
        for (var i = 0; i < count && !QuitRequested; i++) EngineHost.Frame(FrameTime);
    }

    // Sleeps to the next 1/60 s and runs one frame with the real time passed.
    public static void RunRealtimeFrame(Stopwatch clock)
    {
        var wait = FrameTime - (float)clock.Elapsed.TotalSeconds;
        if (wait > 0f) Thread.Sleep(TimeSpan.FromSeconds(wait));
        var dt = (float)clock.Elapsed.TotalSeconds;
        clock.Restart();
        EngineHost.Frame(dt);
    }

    public static string Execute(string line)
    {
        var parts = (line ?? string.Empty).Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return string.Empty;
        var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        try
        {
            switch (parts[0])
            {
                case "frames":
                    RunFrames(int.Parse(rest, CultureInfo.InvariantCulture));
                    return string.Empty;
                case "wait":
                    var clock = Stopwatch.StartNew();
                    var frameClock = Stopwatch.StartNew();
                    var seconds = double.Parse(rest, CultureInfo.InvariantCulture);
                    while (clock.Elapsed.TotalSeconds < seconds && !QuitRequested) RunRealtimeFrame(frameClock);
                    return string.Empty;
                case "key": return KeyCommand(rest);
                case "mouse": return MouseCommand(rest);
                case "click": return Click(rest);
                case "drag": return Drag(rest);
                case "type": return TypeCommand(rest);
                case "screen": return ScreenPrinter.Screen();
                case "find": return ScreenPrinter.Find(rest);
                case "quit":
                    quit = true;
                    return string.Empty;
                default:
                    return "unknown command: " + parts[0];
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
        {
            return "bad arguments: " + line.Trim() + " (" + e.Message + ")";
        }
    }

    // key K down|up|press; press is down for one frame, then up.
    private static string KeyCommand(string args)
    {
        var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !Enum.TryParse<Key>(parts[0], true, out var key) || key == Key.None) return "usage: key K down|up|press (K a Key name)";
        return Press(Keyboard.current[key], parts[1]) ? string.Empty : "usage: key K down|up|press";
    }

    // mouse left|right|middle down|up|press, or mouse at X Y.
    private static string MouseCommand(string args)
    {
        var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var mouse = Mouse.current;
        if (parts.Length == 3 && parts[0] == "at")
        {
            mouse.position.QueueValue(new Vector2(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture)));
            RunFrames(1);
            return string.Empty;
        }
        var button = parts.Length != 2 ? null : parts[0] switch { "left" => mouse.leftButton, "right" => mouse.rightButton, "middle" => mouse.middleButton, _ => null };
        return button != null && Press(button, parts[1]) ? string.Empty : "usage: mouse left|right|middle down|up|press, mouse at X Y";
    }

    private static bool Press(ButtonControl control, string action)
    {
        switch (action)
        {
            case "down":
                control.QueueState(true);
                RunFrames(1);
                return true;
            case "up":
                control.QueueState(false);
                RunFrames(1);
                return true;
            case "press":
                control.QueueState(true);
                RunFrames(1);
                control.QueueState(false);
                RunFrames(1);
                return true;
            default:
                return false;
        }
    }

    // A uGUI object: pointer enter, down, up and click as the event system sends them; otherwise an
    // IMGUI button of that label, pressed in the next OnGUI pass.
    private static string Click(string name)
    {
        var target = FindTarget(name, typeof(IPointerClickHandler), typeof(IPointerDownHandler), typeof(IPointerUpHandler));
        if (target != null)
        {
            if (Blocked(target)) return "blocked: " + name + " (a canvas group does not take pointer input)";
            var selectable = target.GetComponent<Selectable>();
            if (selectable != null && !selectable.IsInteractable()) return "not interactable: " + name;
            // Only position, button and pointerId are set. Unity's input module also fills
            // pointerPress, pressPosition, clickCount and the raycast result, so handlers that
            // read those fields see defaults here.
            var data = NewPointer(Center(target), PointerEventData.InputButton.Left);
            Hover(target, data);
            var pressed = ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            var clickHandler = Handler<IPointerClickHandler>(target);
            pressed ??= clickHandler;
            // Unity's input module changes the selection before it sends pointer down. Here the
            // change comes after, so a down handler still sees the previous selection.
            Select(target);
            RunFrames(1);
            if (pressed != null) Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            if (pressed != null && pressed == clickHandler) Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
            RunFrames(1);
            return "clicked " + ScreenPrinter.PathOf(target);
        }
        if (GUI.LastPass.Any(d => d.StartsWith("button \"" + name + "\"", StringComparison.Ordinal)))
        {
            GUI.QueueButtonClick(name);
            RunFrames(1);
            return "clicked IMGUI button " + name;
        }
        return "not found: " + name;
    }

    // drag NAME TARGET: down on NAME, begin drag, drag in steps to TARGET (an object or x,y), drop,
    // end drag and up.
    private static string Drag(string args)
    {
        var parts = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return "usage: drag NAME TARGET (TARGET an object name or x,y)";
        var source = FindTarget(parts[0], typeof(IBeginDragHandler), typeof(IDragHandler), typeof(IPointerDownHandler));
        if (source == null) return "not found: " + parts[0];
        if (Blocked(source)) return "blocked: " + parts[0] + " (a canvas group does not take pointer input)";

        Vector2 end;
        GameObject over;
        var xy = parts[1].Split(',');
        if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            end = new Vector2(x, y);
            over = Raycast(end);
        }
        else
        {
            over = FindTarget(parts[1], typeof(IDropHandler), typeof(IPointerEnterHandler));
            if (over == null) return "not found: " + parts[1];
            end = Center(over);
        }

        var start = Center(source);
        var data = NewPointer(start, PointerEventData.InputButton.Left);
        Hover(source, data);
        var pressed = ExecuteHierarchy<IPointerDownHandler>(source, h => h.OnPointerDown(data));
        Select(source);
        RunFrames(1);
        var dragged = Handler<IDragHandler>(source);
        // Unity sends initialize-potential-drag on press and begins a drag only once the pointer
        // moves past the drag threshold. Here no initialize-potential-drag is sent, and begin drag
        // goes out right after the press frame.
        if (dragged != null) Execute<IBeginDragHandler>(dragged, h => h.OnBeginDrag(data));
        const int steps = 4;
        for (var i = 1; i <= steps; i++)
        {
            var position = Vector2.LerpUnclamped(start, end, (float)i / steps);
            data.delta = position - data.position;
            data.position = position;
            Mouse.current.position.QueueValue(position);
            if (i == steps) Hover(over, data);
            if (dragged != null) Execute<IDragHandler>(dragged, h => h.OnDrag(data));
            RunFrames(1);
        }
        data.delta = Vector2.zero;
        if (pressed != null) Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
        var dropped = over != null ? ExecuteHierarchy<IDropHandler>(over, h => h.OnDrop(data)) : null;
        if (dragged != null) Execute<IEndDragHandler>(dragged, h => h.OnEndDrag(data));
        RunFrames(1);
        return "dragged " + ScreenPrinter.PathOf(source) + " to " + (over != null ? ScreenPrinter.PathOf(over) : parts[1]) + (dropped != null ? ", dropped on " + ScreenPrinter.PathOf(dropped) : ", no drop target");
    }

    // type NAME TEXT: the input field NAME gets focus and the text (a slider NAME takes the value);
    // otherwise the IMGUI text field of that control name gets the text in the next OnGUI pass.
    private static string TypeCommand(string args)
    {
        var parts = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "usage: type NAME TEXT";
        var name = parts[0];
        var text = parts.Length > 1 ? parts[1] : string.Empty;
        var target = FindTarget(name, typeof(TMP_InputField), typeof(Slider));
        var field = target != null ? target.GetComponent<TMP_InputField>() : null;
        var slider = target != null ? target.GetComponent<Slider>() : null;
        if (field != null)
        {
            if (!field.IsActive() || !field.IsInteractable()) return "not interactable: " + name;
            Select(target);
            field.ActivateInputField();
            field.text = text;
            RunFrames(1);
            return "typed into " + ScreenPrinter.PathOf(target);
        }
        if (slider != null)
        {
            if (!slider.IsActive() || !slider.IsInteractable()) return "not interactable: " + name;
            slider.value = float.Parse(text, CultureInfo.InvariantCulture);
            RunFrames(1);
            return "set " + ScreenPrinter.PathOf(target) + " to " + slider.value.ToString(CultureInfo.InvariantCulture);
        }
        if (GUI.LastPass.Any(d => d.StartsWith("textfield ", StringComparison.Ordinal) && d.EndsWith(" [" + name + "]", StringComparison.Ordinal)))
        {
            GUI.QueueTextFieldText(name, text);
            RunFrames(1);
            return "typed into IMGUI field " + name;
        }
        return "not found: " + name;
    }

    // An active object of that name (or path ending) that handles one of the given events, the
    // topmost first; else a button or toggle whose label reads NAME.
    private static GameObject FindTarget(string name, params System.Type[] handlers)
    {
        var candidates = ScreenPrinter.DrawOrder().Where(g => g.name == name || ScreenPrinter.PathOf(g).EndsWith("/" + name, StringComparison.Ordinal)).Reverse().ToList();
        if (candidates.Count == 0)
        {
            candidates = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.activeInHierarchy && g.name == name).ToList();
        }
        var handled = candidates.FirstOrDefault(g => handlers.Any(h => Handler(g, h) != null));
        if (handled != null || candidates.Count > 0) return handled ?? candidates[0];
        return ScreenPrinter.DrawOrder().Reverse().FirstOrDefault(g =>
            (g.GetComponent<Button>() != null || g.GetComponent<Toggle>() != null) && ScreenPrinter.Label(g) == name);
    }

    // The topmost active graphic that takes raycasts at a screen point.
    private static GameObject Raycast(Vector2 point) =>
        ScreenPrinter.DrawOrder().Reverse().FirstOrDefault(g =>
        {
            var graphic = g.GetComponent<Graphic>();
            // Unlike Unity's GraphicRaycaster, the hit test uses only the rect's world corners.
            // Masks such as RectMask2D, raycast padding and canvas sorting play no part, and the
            // last object in draw order wins.
            if (graphic == null || !graphic.IsActive() || !graphic.raycastTarget || Blocked(g) || g.transform is not RectTransform rect) return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return point.x >= corners[0].x && point.x <= corners[2].x && point.y >= corners[0].y && point.y <= corners[2].y;
        });

    private static bool Blocked(GameObject target)
    {
        for (var t = target.transform; t != null; t = t.parent)
        {
            // Unity stops at a canvas group that ignores parent groups, but this walk checks the
            // groups on every ancestor.
            if (t.GetComponents<CanvasGroup>().Any(g => g.enabled && !g.blocksRaycasts)) return true;
        }
        return false;
    }

    private static Vector2 Center(GameObject target)
    {
        if (target.transform is not RectTransform rect) return Mouse.current.position.ReadValue();
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return (corners[0] + corners[2]) / 2f;
    }

    private static PointerEventData NewPointer(Vector2 position, PointerEventData.InputButton button)
    {
        Mouse.current.position.QueueValue(position);
        return new PointerEventData(EventSystem.current) { pointerId = -1, position = position, button = button };
    }

    // Exit for the objects the pointer leaves, enter for those it comes over (the target and its
    // parents), as the event system sends them.
    private static void Hover(GameObject target, PointerEventData data)
    {
        var chain = new List<GameObject>();
        for (var t = target != null ? target.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
        foreach (var left in hovered.Where(g => g != null && !chain.Contains(g)).ToList()) Execute<IPointerExitHandler>(left, h => h.OnPointerExit(data));
        // Unity sends pointer enter from the new target up through its parents, child first, while
        // this sends it from the topmost parent down to the target. Unlike Unity's module, this
        // fills neither data.pointerEnter nor data.hovered.
        foreach (var entered in chain.Where(g => !hovered.Contains(g)).Reverse().ToList()) Execute<IPointerEnterHandler>(entered, h => h.OnPointerEnter(data));
        hovered.Clear();
        hovered.AddRange(chain);
    }

    // A pointer down selects the selectable under it (or clears the selection).
    private static void Select(GameObject target)
    {
        var eventSystem = EventSystem.current;
        if (eventSystem == null) return;
        var selectable = target.GetComponentInParent<Selectable>();
        eventSystem.SetSelectedGameObject(selectable != null ? selectable.gameObject : null);
    }

    private static GameObject Handler<T>(GameObject target) where T : class => Handler(target, typeof(T));

    // The first object from target up its parents with an active, enabled handler of that type.
    private static GameObject Handler(GameObject target, System.Type handler)
    {
        for (var t = target.transform; t != null; t = t.parent)
        {
            if (t.gameObject.GetComponents<Component>().Any(c => handler.IsInstanceOfType(c) && (c is not Behaviour b || b.isActiveAndEnabled))) return t.gameObject;
        }
        return null;
    }

    private static GameObject ExecuteHierarchy<T>(GameObject target, Action<T> call) where T : class
    {
        var handler = Handler<T>(target);
        if (handler != null) Execute(handler, call);
        return handler;
    }

    // Each handler's exception is logged and the others still run.
    private static void Execute<T>(GameObject target, Action<T> call) where T : class
    {
        if (target == null) return;
        foreach (var handler in target.GetComponents<T>())
        {
            if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
            try
            {
                call(handler);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }
    }
}
