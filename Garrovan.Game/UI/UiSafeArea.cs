/*
 * Anchors a created RectTransform to the share of the screen that Screen.safeArea covers, and
 * re-anchors it in any frame where the safe area or the screen size has changed.
 */
using UnityEngine;

namespace Garrovan.Game.UI
{
    /// <summary>
    /// A full-size child that keeps to Screen.safeArea, so content stays clear of notches and
    /// rounded corners.
    /// </summary>
    public sealed class UiSafeArea : MonoBehaviour
    {
        private RectTransform rect;
        private Rect lastSafeArea;
        private Vector2Int lastScreenSize;

        public static RectTransform Create(Transform parent, string name)
        {
            var area = new GameObject(name, typeof(RectTransform));
            area.transform.SetParent(parent, false);
            // Forcing sets the anchors in the same frame the area is created, before any Update
            // runs.
            area.AddComponent<UiSafeArea>().Apply(true);
            return (RectTransform)area.transform;
        }

        private void Update() => Apply(false);

        private void Apply(bool force)
        {
            if (rect == null) rect = (RectTransform)transform;
            if (Screen.width <= 0 || Screen.height <= 0) return;
            Rect safeArea = Screen.safeArea;
            var screenSize = new Vector2Int(Screen.width, Screen.height);
            if (!force && safeArea == lastSafeArea && screenSize == lastScreenSize) return;
            lastSafeArea = safeArea;
            lastScreenSize = screenSize;
            // On a 1080x2400 screen, a safe area spanning y 96 to 2304 gives anchor y 0.04 to
            // 0.96, and the zero offsets then make the rect fill exactly that span.
            rect.anchorMin = new Vector2(safeArea.xMin / Screen.width, safeArea.yMin / Screen.height);
            rect.anchorMax = new Vector2(safeArea.xMax / Screen.width, safeArea.yMax / Screen.height);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
