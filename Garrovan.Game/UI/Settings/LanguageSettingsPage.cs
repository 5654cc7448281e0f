/*
 * Builds the language page of the settings screen as a single dropdown that maps index 0 to "ru"
 * and index 1 to "en". Picking an entry writes the code into the working copy, switches the live
 * localization at once and raises changed; reset restores "ru" the same way.
 */
using System;
using System.Collections.Generic;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Settings
{
    internal sealed class LanguageSettingsPage : ISettingsPage
    {
        public string Id => "language";
        public string Title => "settings.language.title";

        public GameObject Build(Transform parent, GameSettingsData workingCopy, Action changed)
        {
            var root = SettingsUiFactory.CreateVerticalContainer(parent, "LanguagePage", 0, 0, 0, 0, 12f);
            var card = SettingsUiFactory.CreateSectionCard(root.transform, "LanguageCard", 18, 10f);
            SettingsUiFactory.AddSectionTitle(card.transform, "language.interface", "language.applies_immediately");
            var dropdown = SettingsUiFactory.AddDropdown(card.transform, "language.interface", new List<string> { "language.russian", "language.english" });
            // Any stored code other than "en", including null or an unknown one, selects the first
            // entry, Russian.
            dropdown.value = workingCopy.Gameplay.LanguageCode == "en" ? 1 : 0;
            dropdown.RefreshShownValue();
            dropdown.onValueChanged.AddListener(index =>
            {
                var code = index == 1 ? "en" : "ru";
                workingCopy.Gameplay.LanguageCode = code;
                GameLocalization.SetLanguage(code);
                changed?.Invoke();
            });
            return root;
        }

        public void ResetToDefaults(GameSettingsData workingCopy)
        {
            // Unlike the dropdown handler, reset raises no change notification and does not move
            // the dropdown.
            workingCopy.Gameplay.LanguageCode = "ru";
            GameLocalization.SetLanguage("ru");
        }
    }
}
