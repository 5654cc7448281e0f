// Part of the player host stand-in: prints the screen (active canvases' widgets and the last OnGUI
// pass) and single objects as text.
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace UnityPlayer;

public static class ScreenPrinter
{
    // Active objects under the root canvases, back to front: canvases by sorting order, then
    // hierarchy order.
    public static IEnumerable<GameObject> DrawOrder() => RootCanvases().SelectMany(c => Subtree(c.transform));

    public static string Screen()
    {
        var text = new StringBuilder();
        // A canvas with no graphic showing draws nothing (a hidden overlay's own canvas).
        foreach (var canvas in RootCanvases().Where(c => c.GetComponentsInChildren<Graphic>().Any(g => g.enabled)))
        {
            text.AppendLine("canvas " + canvas.name + " (order " + canvas.sortingOrder + ")");
            Describe(canvas.transform, text);
        }
        if (GUI.LastPass.Count > 0)
        {
            text.AppendLine("gui");
            foreach (var drawn in GUI.LastPass) text.AppendLine("  " + drawn);
            if (GUI.FocusedControl.Length > 0) text.AppendLine("  focus [" + GUI.FocusedControl + "]");
        }
        return text.Length == 0 ? "(nothing on screen)" : text.ToString().TrimEnd();
    }

    public static string Find(string name)
    {
        var matches = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name || PathOf(g).EndsWith("/" + name, StringComparison.Ordinal)).ToList();
        if (matches.Count == 0) return "not found: " + name;
        var text = new StringBuilder();
        foreach (var g in matches)
        {
            text.AppendLine(PathOf(g) + ": activeSelf=" + Bool(g.activeSelf) + " activeInHierarchy=" + Bool(g.activeInHierarchy) + " scene=" + g.scene.name);
            text.AppendLine("  position " + Vector(g.transform.position) + " rotation " + Vector(g.transform.eulerAngles));
            var components = g.GetComponents<Component>().Select(c => c.GetType().Name + (c is Behaviour b && !b.enabled ? " (disabled)" : string.Empty));
            text.AppendLine("  components " + string.Join(", ", components));
        }
        return text.ToString().TrimEnd();
    }

    public static string PathOf(GameObject g)
    {
        var path = g.name;
        for (var t = g.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
        return path;
    }

    // The first non-empty text below a widget.
    public static string Label(GameObject g) => Texts(g).FirstOrDefault() ?? string.Empty;

    // Every non-empty text below a widget, in order (a slot's label, then its quantity).
    private static IEnumerable<string> Texts(GameObject g) =>
        g.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled && t.text.Length > 0).Select(t => t.text)
            .Concat(g.GetComponentsInChildren<Text>().Where(t => t.enabled && t.text.Length > 0).Select(t => t.text));

    private static IEnumerable<Canvas> RootCanvases() =>
        UnityEngine.Object.FindObjectsByType<Canvas>()
            .Where(c => c.isActiveAndEnabled && (c.transform.parent == null || c.transform.parent.GetComponentInParent<Canvas>() == null))
            .OrderBy(c => c.sortingOrder)
            .ToList();

    private static IEnumerable<GameObject> Subtree(Transform root)
    {
        if (!root.gameObject.activeInHierarchy) yield break;
        yield return root.gameObject;
        foreach (Transform child in root)
        {
            foreach (var g in Subtree(child)) yield return g;
        }
    }

    // One line per widget or text; a widget's own children (labels, parts) are not listed again,
    // scrollbars are left out, and a canvas group at alpha 0 hides its part.
    private static void Describe(Transform t, StringBuilder text)
    {
        var g = t.gameObject;
        if (!g.activeInHierarchy || g.GetComponents<CanvasGroup>().Any(c => c.enabled && c.alpha <= 0f)) return;
        var widget = Widget(g);
        if (widget != null)
        {
            if (widget.Length > 0) text.AppendLine("  " + widget);
            return;
        }
        foreach (var tmp in g.GetComponents<TMP_Text>().Where(c => c.enabled && c.text.Length > 0)) text.AppendLine("  text " + Quote(tmp.text));
        foreach (var legacy in g.GetComponents<Text>().Where(c => c.enabled && c.text.Length > 0)) text.AppendLine("  text " + Quote(legacy.text));
        foreach (Transform child in t) Describe(child, text);
    }

    private static string Widget(GameObject g)
    {
        var selectable = g.GetComponents<Selectable>().FirstOrDefault(s => s.enabled);
        if (selectable == null) return null;
        var state = selectable.IsInteractable() ? string.Empty : " (disabled)";
        switch (selectable)
        {
            case Button:
                return "button " + g.name + " " + Quote(string.Join(" | ", Texts(g))) + state;
            case Toggle toggle:
                return "toggle " + g.name + " " + (toggle.isOn ? "on" : "off") + " " + Quote(Label(g)) + state;
            case Slider slider:
                return "slider " + g.name + " " + Number(slider.value) + " (" + Number(slider.minValue) + ".." + Number(slider.maxValue) + ")" + state;
            case Dropdown dropdown:
                var caption = dropdown.options.Count > 0 ? dropdown.options[Mathf.Clamp(dropdown.value, 0, dropdown.options.Count - 1)].text : string.Empty;
                return "dropdown " + g.name + " " + dropdown.value + " " + Quote(caption) + " [" + string.Join(" | ", dropdown.options.Select(o => o.text)) + "]" + state;
            case TMP_InputField field:
                var shown = field.textComponent != null ? field.textComponent.text : field.text;
                var placeholder = field.text.Length == 0 && field.placeholder is TMP_Text p ? " placeholder " + Quote(p.text) : string.Empty;
                return "field " + g.name + " " + Quote(shown) + placeholder + (field.isFocused ? " (focused)" : string.Empty) + state;
            case Scrollbar:
                return string.Empty;
            default:
                return selectable.GetType().Name.ToLowerInvariant() + " " + g.name + state;
        }
    }

    private static string Quote(string value) => "\"" + (value ?? string.Empty).Replace("\n", "\\n") + "\"";
    private static string Bool(bool value) => value ? "true" : "false";
    private static string Number(float value) => (value == 0f ? 0f : value).ToString("0.###", CultureInfo.InvariantCulture);
    private static string Vector(Vector3 v) => "(" + Number(v.x) + ", " + Number(v.y) + ", " + Number(v.z) + ")";
}
