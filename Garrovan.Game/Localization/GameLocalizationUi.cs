/*
 * Keeps the text of Unity UI Text, TextMeshPro text and Dropdown controls in the current game
 * language. Each static Bind overload reuses the matching component on the control's GameObject,
 * or adds one, and then calls Initialize with the key or keys. Initialize caches the control and
 * refreshes it at once. While enabled, each component listens to GameLocalization.LanguageChanged
 * and redraws its control through GameLocalization.Get, and it stops listening when disabled.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.Localization
{
    public static class GameLocalizationUi
    {
        public static void Bind(Text text, string key)
        {
            if (text == null)
            {
                return;
            }

            // Reusing an existing component means a second Bind on the same control replaces the
            // key instead of adding another listener.
            var bridge = text.GetComponent<LocalizedText>();
            if (bridge == null) bridge = text.gameObject.AddComponent<LocalizedText>();
            bridge.Initialize(key);
        }

        public static void Bind(TMP_Text text, string key)
        {
            if (text == null)
            {
                return;
            }

            var bridge = text.GetComponent<LocalizedTmpText>();
            if (bridge == null) bridge = text.gameObject.AddComponent<LocalizedTmpText>();
            bridge.Initialize(key);
        }

        public static void Bind(Dropdown dropdown, IReadOnlyList<string> optionKeys)
        {
            if (dropdown == null)
            {
                return;
            }

            var bridge = dropdown.GetComponent<LocalizedDropdown>();
            if (bridge == null) bridge = dropdown.gameObject.AddComponent<LocalizedDropdown>();
            bridge.Initialize(optionKeys);
        }
    }

    public sealed class LocalizedText : MonoBehaviour
    {
        [SerializeField]
        private string localizationKey;

        private Text target;

        public void Initialize(string key)
        {
            // A null key is stored as an empty string, so Refresh always has a string to pass to
            // GameLocalization.Get.
            localizationKey = key ?? string.Empty;
            target = GetComponent<Text>();
            Refresh();
        }

        private void OnEnable()
        {
            // AddComponent on an active object runs OnEnable before Initialize, so the target can
            // still be unset here and is looked up directly.
            if (target is null)
            {
                target = GetComponent<Text>();
            }

            // This subscription pairs with the removal in OnDisable, so a disabled component is
            // not redrawn on language changes.
            GameLocalization.LanguageChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            GameLocalization.LanguageChanged -= Refresh;
        }

        private void Refresh()
        {
            if (target != null)
            {
                target.text = GameLocalization.Get(localizationKey);
            }
        }
    }

    public sealed class LocalizedDropdown : MonoBehaviour
    {
        /// <summary>
        /// The keys are copied into this list, so later changes to the caller's list do not affect
        /// refreshes.
        /// </summary>
        private readonly List<string> optionKeys = new List<string>();

        private Dropdown target;

        public void Initialize(IReadOnlyList<string> keys)
        {
            optionKeys.Clear();
            if (keys != null)
            {
                for (var index = 0; index < keys.Count; index++)
                {
                    // A null entry becomes an empty key instead of being dropped, which keeps each
                    // key at the same index as its dropdown option.
                    optionKeys.Add(keys[index] ?? string.Empty);
                }
            }

            target = GetComponent<Dropdown>();
            Refresh();
        }

        private void OnEnable()
        {
            if (target is null)
            {
                target = GetComponent<Dropdown>();
            }

            GameLocalization.LanguageChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            GameLocalization.LanguageChanged -= Refresh;
        }

        private void Refresh()
        {
            // With no keys the dropdown's existing options are left untouched, and clamping
            // against a count of zero is never reached.
            if (target == null || optionKeys.Count == 0)
            {
                return;
            }

            // The selection is read before the options are rebuilt. With three keys and a value of
            // 5, it is clamped to 2.
            var selected = Mathf.Clamp(target.value, 0, optionKeys.Count - 1);
            var options = new List<string>(optionKeys.Count);
            for (var index = 0; index < optionKeys.Count; index++)
            {
                options.Add(GameLocalization.Get(optionKeys[index]));
            }

            target.ClearOptions();
            target.AddOptions(options);
            // Restoring the index without notifying keeps onValueChanged listeners from treating a
            // language switch as a user choice.
            target.SetValueWithoutNotify(selected);
            target.RefreshShownValue();
        }
    }

    public sealed class LocalizedTmpText : MonoBehaviour
    {
        [SerializeField]
        private string localizationKey;

        private TMP_Text target;

        public void Initialize(string key)
        {
            localizationKey = key ?? string.Empty;
            target = GetComponent<TMP_Text>();
            Refresh();
        }

        private void OnEnable()
        {
            if (target is null)
            {
                target = GetComponent<TMP_Text>();
            }

            GameLocalization.LanguageChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            GameLocalization.LanguageChanged -= Refresh;
        }

        /// <summary>
        /// This works like LocalizedText.Refresh but writes to a TextMeshPro component.
        /// </summary>
        private void Refresh()
        {
            if (target != null)
            {
                target.text = GameLocalization.Get(localizationKey);
            }
        }
    }
}
