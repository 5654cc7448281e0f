// Part of the engine stand-in: canvases, canvas groups, fonts and the small value types of the UI
// (anchors, wrap modes, offsets) and screen-to-rectangle conversion. Nothing is rendered.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public enum FontStyle { Normal = 0, Bold = 1 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public enum HorizontalWrapMode { Wrap = 0 }

    public enum VerticalWrapMode { Overflow = 1 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; }

        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class Font : Object { }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public static class RectTransformUtility
    {
        // Screen-space rectangles have no rotation or scale, so the local point is the offset from
        // the pivot's screen position.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var r = rect.rect;
            var pivot = new Vector2(corners[0].x - r.xMin, corners[0].y - r.yMin);
            localPoint = screenPoint - pivot;
            return true;
        }
    }
}
