using UnityEngine;

namespace Garrovan.Game.Client
{
    /// <summary>
    /// Keeps a centred panel at its preferred size while the parent has room for it plus the
    /// margin on each side, and shrinks it toward the minimum size when it has not.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RuntimeResponsivePanel : MonoBehaviour
    {
        private Vector2 preferredSize;
        private Vector2 minimumSize;
        private float margin;
        private Vector2 lastParentSize = new Vector2(-1f, -1f);

        public void Configure(Vector2 preferred, Vector2 minimum, float screenMargin)
        {
            preferredSize = preferred;
            minimumSize = Vector2.Min(minimum, preferred);
            margin = Mathf.Max(0f, screenMargin);
            lastParentSize = new Vector2(-1f, -1f);
            Refresh();
        }

        private void OnEnable()
        {
            Refresh();
        }

        private void LateUpdate()
        {
            Refresh();
        }

        private void Refresh()
        {
            var rect = transform as RectTransform;
            var parent = transform.parent as RectTransform;
            if (rect == null || preferredSize == Vector2.zero)
            {
                return;
            }

            Vector2 parentSize = parent != null ? parent.rect.size : Vector2.zero;
            if (parentSize == lastParentSize)
            {
                return;
            }

            lastParentSize = parentSize;
            // A parent that has no size yet (not laid out) leaves the preferred size in place.
            if (parentSize.x <= 0f || parentSize.y <= 0f)
            {
                rect.sizeDelta = preferredSize;
                return;
            }

            rect.sizeDelta = new Vector2(
                Mathf.Max(minimumSize.x, Mathf.Min(preferredSize.x, parentSize.x - 2f * margin)),
                Mathf.Max(minimumSize.y, Mathf.Min(preferredSize.y, parentSize.y - 2f * margin)));
        }
    }
}
