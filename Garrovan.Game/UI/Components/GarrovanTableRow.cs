/*
 * Builds a horizontal table row whose text cells are created on demand and then reused. Awake
 * caches the row's Image, sets up the layout group and sets the row height from the theme.
 * SetColumns uses EnsureCells to grow and show or hide the cell pool, then fills each cell's text,
 * weight and width. The background is recolored on every SetColumns call, and the header color
 * takes priority over alternate striping. Awake must run first because it assigns background.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components
{
    /// <summary>Строка таблицы с согласованными колонками и цветами.</summary>
    [RequireComponent(typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup))]
    [RequireComponent(typeof(LayoutElement))]
    public sealed class GarrovanTableRow : MonoBehaviour
    {
        /// <summary>
        /// Replaced in Awake by the row's own Image, so any value assigned in the Inspector is
        /// discarded.
        /// </summary>
        [SerializeField] private Image background;
        /// <summary>
        /// Grows but never shrinks; cells left over from an earlier, wider call stay in the list as
        /// hidden objects.
        /// </summary>
        private readonly List<TMP_Text> cells = new List<TMP_Text>();

        /// <summary>Количество активных ячеек.</summary>
        public int CellCount => cells.Count;

        private void Awake()
        {
            background = GetComponent<Image>();
            HorizontalLayoutGroup layout = GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 4, 4);
            layout.spacing = 8f;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = true;
            // Child widths are not forced to expand, so each cell's LayoutElement alone decides
            // how wide it is.
            layout.childForceExpandWidth = false;
            GetComponent<LayoutElement>().preferredHeight = GarrovanUiTheme.RowHeight;
        }

        /// <summary>Заполняет ячейки.</summary>
        public void SetColumns(IReadOnlyList<string> values, IReadOnlyList<float> widths = null,
            bool header = false, bool alternate = false)
        {
            // A null values list gives a count of 0, which hides every existing cell.
            EnsureCells(values != null ? values.Count : 0);
            background.color = header ? GarrovanUiTheme.Primary : alternate ? GarrovanUiTheme.SurfaceRaised : GarrovanUiTheme.Surface;
            for (int index = 0; index < cells.Count; index++)
            {
                TMP_Text cell = cells[index];
                // Hidden cells also reach this loop and get empty text, because their index is
                // past values.Count.
                cell.text = values is null || index >= values.Count ? string.Empty : values[index] ?? string.Empty;
                cell.fontStyle = header ? FontStyles.Bold : FontStyles.Normal;
                LayoutElement element = cell.GetComponent<LayoutElement>();
                float width = widths is not null && index < widths.Count ? widths[index] : 1f;
                // Values above 8 are fixed pixel widths and smaller values are flexible weights.
                // For example, widths {120, 2} makes cell 0 exactly 120 wide and gives cell 1 a
                // flexible weight of 2.
                if (width > 8f)
                {
                    element.preferredWidth = width;
                    element.flexibleWidth = 0f;
                }
                else
                {
                    // Both properties are reset on every call because cells are reused and may
                    // still hold the previous call's mode.
                    element.preferredWidth = -1f;
                    // Zero or negative weights are clamped to 0.1, so the cell still receives a
                    // small share of the space.
                    element.flexibleWidth = Mathf.Max(0.1f, width);
                }
            }
        }

        private void EnsureCells(int count)
        {
            while (cells.Count < count)
            {
                // Cells are named from the current count, giving Cell0, Cell1 and so on in
                // creation order.
                var cellObject = new GameObject("Cell" + cells.Count,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(LayoutElement));
                cellObject.transform.SetParent(transform, false);
                TMP_Text text = cellObject.GetComponent<TMP_Text>();
                text.fontSize = 15f;
                text.color = GarrovanUiTheme.Text;
                text.alignment = TextAlignmentOptions.Left;
                text.overflowMode = TextOverflowModes.Ellipsis;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                // Text does not block raycasts, so clicks reach whatever lies under the row.
                text.raycastTarget = false;
                cells.Add(text);
            }
            for (int index = 0; index < cells.Count; index++) cells[index].gameObject.SetActive(index < count);
        }
    }
}
