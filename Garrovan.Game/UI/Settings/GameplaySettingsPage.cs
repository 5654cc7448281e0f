/*
 * Builds a gameplay settings page that only displays values: a status card, three yes/no rows
 * taken from the working copy, and a plan card. The strings passed to the factory are key-style
 * identifiers, with "common.yes" or "common.no" chosen for each flag. The page has no controls, so
 * nothing here changes the working copy except ResetToDefaults, which copies three flags from
 * freshly created defaults.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Localization;

namespace Garrovan.Game.UI.Settings
{
    internal sealed class GameplaySettingsPage : ISettingsPage
    {
        public string Id => "gameplay";
        public string Title => "settings.gameplay.title";

        /// <summary>
        /// The changed callback is never invoked. Row values are fixed at build time, so a page
        /// built before a reset keeps showing the old values.
        /// </summary>
        public GameObject Build(Transform parent, GameSettingsData workingCopy, Action changed)
        {
            GameObject root = SettingsUiFactory.CreateVerticalContainer(parent, "GameplayPage", 0, 0, 0, 0, 12f);
            AddPlaceholderCard(root.transform, "settings.section_status", "settings.gameplay.placeholder");
            AddInfoRow(root.transform, "settings.gameplay.show_fps", workingCopy.Gameplay.ShowFps ? "common.yes" : "common.no");
            AddInfoRow(root.transform, "settings.gameplay.show_debug_overlay", workingCopy.Gameplay.ShowDeveloperOverlay ? "common.yes" : "common.no");
            AddInfoRow(root.transform, "settings.gameplay.interaction_hints", workingCopy.Gameplay.ShowInteractionHints ? "common.yes" : "common.no");
            AddPlaceholderCard(root.transform, "settings.integration_plan", "settings.gameplay.plan");
            return root;
        }

        public void ResetToDefaults(GameSettingsData workingCopy)
        {
            // Resets only the three flags shown here; the language, kept in the same section,
            // belongs to the language page.
            GameplaySettingsData defaults = GameSettingsData.CreateDefaults().Gameplay;
            workingCopy.Gameplay.ShowFps = defaults.ShowFps;
            workingCopy.Gameplay.ShowDeveloperOverlay = defaults.ShowDeveloperOverlay;
            workingCopy.Gameplay.ShowInteractionHints = defaults.ShowInteractionHints;
        }

        /// <summary>
        /// The object name is built from the label plus "Row". The label is flexible and takes the
        /// remaining width, while the value sits right-aligned in a fixed 320-unit column.
        /// </summary>
        private static void AddInfoRow(Transform parent, string label, string value)
        {
            GameObject row = SettingsUiFactory.CreateSettingRow(parent, label + "Row", 58f);
            Text labelText = SettingsUiFactory.CreateText(row.transform, label, 16, TextAnchor.MiddleLeft, FontStyle.Bold);
            labelText.color = SettingsUiFactory.TextPrimary;
            SettingsUiFactory.SetFlexible(labelText.gameObject, 1f);
            Text valueText = SettingsUiFactory.CreateText(row.transform, value, 15, TextAnchor.MiddleRight, FontStyle.Normal);
            valueText.color = SettingsUiFactory.AccentColor;
            SettingsUiFactory.SetWidth(valueText.gameObject, 320f);
        }

        /// <summary>
        /// Spaces are stripped only for the object name, so "settings.section_status" yields
        /// "settings.section_statusCard". The header's size is overridden to 18 after the factory
        /// creates it.
        /// </summary>
        private static void AddPlaceholderCard(Transform parent, string title, string description)
        {
            GameObject card = SettingsUiFactory.CreateSectionCard(parent, title.Replace(" ", string.Empty) + "Card");
            Text header = SettingsUiFactory.AddSectionTitle(card.transform, title);
            header.fontSize = 18;
            SettingsUiFactory.AddDescription(card.transform, description);
        }
    }
}
