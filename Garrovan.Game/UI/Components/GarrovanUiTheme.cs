/*
 * Shared sizes and colors used by the UI controls. Heights rise from CompactHeight (38, tabs) to
 * ControlHeight (48, buttons and fields) to RowHeight (52, table rows). Colors are static readonly
 * rather than const because a Color cannot be a constant. Their RGBA components run from 0 to 1.
 */
using UnityEngine;

namespace Garrovan.Game.UI.Components
{
    /// <summary>Единые оттенки, размеры и метрики для всех контролов UI.</summary>
    public static class GarrovanUiTheme
    {
        public const float CornerPadding = 14f;
        public const float CompactHeight = 38f;
        public const float ControlHeight = 48f;
        public const float RowHeight = 52f;

        /// <summary>
        /// The alpha of 0.92 leaves the overlay slightly see-through, so the content underneath
        /// stays faintly visible.
        /// </summary>
        public static readonly Color Overlay = new Color(0.015f, 0.025f, 0.045f, 0.92f);
        public static readonly Color Panel = new Color(0.045f, 0.075f, 0.12f, 0.99f);
        public static readonly Color Surface = new Color(0.025f, 0.045f, 0.075f, 1f);
        public static readonly Color SurfaceRaised = new Color(0.065f, 0.10f, 0.15f, 1f);
        /// <summary>
        /// GarrovanTableRow uses Primary as the header row background and Surface or SurfaceRaised
        /// for alternating body rows.
        /// </summary>
        public static readonly Color Primary = new Color(0.12f, 0.34f, 0.58f, 1f);
        public static readonly Color PrimaryHover = new Color(0.17f, 0.43f, 0.72f, 1f);
        public static readonly Color Disabled = new Color(0.22f, 0.25f, 0.30f, 0.72f);
        public static readonly Color Text = Color.white;
        public static readonly Color MutedText = new Color(0.70f, 0.80f, 0.90f, 1f);
        public static readonly Color Success = new Color(0.35f, 0.78f, 0.48f, 1f);
        public static readonly Color Warning = new Color(1f, 0.72f, 0.25f, 1f);
        public static readonly Color Error = new Color(1f, 0.38f, 0.36f, 1f);
    }
}
