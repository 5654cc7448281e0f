// Part of the engine stand-in: immediate-mode GUI. Draw calls are recorded as text lines for the
// host's screen output; a button or text field answers what the host queued for the next pass.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType { KeyDown = 4, Repaint = 7, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();

        /// <summary>
        /// Always empty and read-only in this stub, while Unity's GUIContent text can be set.
        /// </summary>
        public string text { get; } = string.Empty;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.white };
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; } = new GUIStyle { alignment = TextAnchor.UpperLeft, wordWrap = true };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public static class GUI
    {
        private static GUISkin skinValue;
        private static string nextControlName = string.Empty;
        private static readonly List<string> drawn = new List<string>();
        private static readonly HashSet<string> queuedClicks = new HashSet<string>();
        private static readonly Dictionary<string, string> queuedText = new Dictionary<string, string>();
        private static HashSet<string> passClicks = new HashSet<string>();
        private static Dictionary<string, string> passText = new Dictionary<string, string>();

        public static GUISkin skin => skinValue != null ? skinValue : skinValue = ScriptableObject.CreateInstance<GUISkin>();
        public static Color backgroundColor { get; set; } = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) => Record("label " + Quote(text));

        public static void Box(Rect position, GUIContent content) => Record("box " + Quote(content?.text));
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Box(position, content);

        public static bool Button(Rect position, string text)
        {
            Record("button " + Quote(text) + ControlSuffix());
            return passClicks.Remove(text ?? string.Empty);
        }

        public static string TextField(Rect position, string text, int maxLength)
        {
            var name = nextControlName;
            if (passText.Remove(name, out var typed))
            {
                text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            }
            Record("textfield " + Quote(text) + ControlSuffix(name));
            return text;
        }

        public static void SetNextControlName(string name) => nextControlName = name ?? string.Empty;

        /// <summary>
        /// Nothing takes keyboard focus here; the name is only kept for the host, while in Unity
        /// the named control gets focus.
        /// </summary>
        public static void FocusControl(string name) => FocusedControl = name ?? string.Empty;

        // The view is clamped to the content, so float.MaxValue scrolls to the end.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var maxX = Mathf.Max(0f, viewRect.width - position.width);
            var maxY = Mathf.Max(0f, viewRect.height - position.height);
            return new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
        }

        public static void EndScrollView() { }

        // Host side: the name given to GUI.FocusControl, what the last pass drew, and clicks or text
        // queued for the next pass (dropped if that pass does not draw the control).
        public static string FocusedControl { get; private set; } = string.Empty;
        public static IReadOnlyList<string> LastPass => drawn;
        public static void QueueButtonClick(string label) => queuedClicks.Add(label ?? string.Empty);
        public static void QueueTextFieldText(string controlName, string text) => queuedText[controlName ?? string.Empty] = text ?? string.Empty;

        // Each frame's pass gets a KeyDown event for Enter or Tab pressed this frame, else Repaint.
#pragma warning disable CA2255 // the stand-in joins the engine loop when its assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
#pragma warning restore CA2255
        {
            EngineHost.BeforeOnGUI += () => BeginPass(FrameEvent());
            Engine.Resetting += () =>
            {
                drawn.Clear();
                queuedClicks.Clear();
                queuedText.Clear();
                passClicks.Clear();
                passText.Clear();
                Event.current = null;
                FocusedControl = string.Empty;
            };
        }

        /// <summary>
        /// Each frame's OnGUI pass sees only this one event, while Unity calls OnGUI once per
        /// event, with Layout passes, and can call it several times per frame.
        /// </summary>
        private static Event FrameEvent()
        {
            var keyboard = Keyboard.current;
            if (keyboard[Key.Enter].wasPressedThisFrame) return new Event { type = EventType.KeyDown, keyCode = KeyCode.Return };
            if (keyboard[Key.NumpadEnter].wasPressedThisFrame) return new Event { type = EventType.KeyDown, keyCode = KeyCode.KeypadEnter };
            if (keyboard[Key.Tab].wasPressedThisFrame) return new Event { type = EventType.KeyDown, keyCode = KeyCode.Tab };
            return new Event { type = EventType.Repaint };
        }

        private static void BeginPass(Event current)
        {
            drawn.Clear();
            nextControlName = string.Empty;
            passClicks = new HashSet<string>(queuedClicks);
            passText = new Dictionary<string, string>(queuedText);
            queuedClicks.Clear();
            queuedText.Clear();
            Event.current = current;
        }

        private static void Record(string line)
        {
            drawn.Add(line);
            nextControlName = string.Empty;
        }

        private static string ControlSuffix() => ControlSuffix(nextControlName);
        private static string ControlSuffix(string name) => name.Length == 0 ? string.Empty : " [" + name + "]";

        private static string Quote(string text) => "\"" + (text ?? string.Empty).Replace("\n", "\\n") + "\"";
    }
}
