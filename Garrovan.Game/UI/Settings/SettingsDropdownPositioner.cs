using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// The settings dropdowns open their list below the control; when that list would leave the
    /// canvas at the bottom, this moves it above the control instead.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class SettingsDropdownPositioner : MonoBehaviour
    {
        private Dropdown dropdown;
        private RectTransform positionedList;

        public void Initialize(Dropdown target)
        {
            dropdown = target;
        }

        private void LateUpdate()
        {
            if (dropdown == null)
            {
                return;
            }

            // The dropdown creates its open list as a child named "Dropdown List".
            var list = transform.Find("Dropdown List") as RectTransform;
            if (list == null || list == positionedList)
            {
                return;
            }

            positionedList = list;
            Canvas canvas = GetComponentInParent<Canvas>();
            var canvasRect = canvas != null ? canvas.transform as RectTransform : null;
            if (canvasRect == null)
            {
                return;
            }

            var corners = new Vector3[4];
            list.GetWorldCorners(corners);
            Vector3 bottom = canvasRect.InverseTransformPoint(corners[0]);
            if (bottom.y >= canvasRect.rect.yMin)
            {
                return;
            }

            list.anchorMin = new Vector2(0f, 1f);
            list.anchorMax = new Vector2(1f, 1f);
            list.pivot = new Vector2(0.5f, 0f);
            list.anchoredPosition = new Vector2(0f, 4f);
        }
    }
}
