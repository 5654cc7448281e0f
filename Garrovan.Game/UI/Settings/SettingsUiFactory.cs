/*
 * Builds the Unity uGUI pieces of a settings screen in code: panels, vertical containers, section
 * cards, text, buttons and labelled rows holding a slider, dropdown or toggle. Every element is
 * parented with SetParent(parent, false) and colored from the palette at the end of the class. Its
 * size is fixed through a LayoutElement (SetHeight, SetWidth, SetMinimumWidth, SetFlexible), so
 * the layout group of its parent places it. Controls come from DefaultControls and are then
 * recolored by the private Style helpers. All visible strings pass through CreateText, which
 * translates them. The only shared state is the read-only colors, so calls can come in any order;
 * each one needs a parent that already exists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// Переиспользуемые элементы панели настроек.
    /// </summary>
    internal static class SettingsUiFactory
    {
        /// <summary>
        /// Создает панель настроек с тенью.
        /// </summary>
        public static GameObject CreatePanel(Transform parent, string name)
        {
            // The card gets a soft drop shadow 8 units below it. ResetForLayout then pins it to
            // the parent's top-left corner with zero size. It has no visible extent until a parent
            // layout or the caller sets its size.
            var image = CreateImage(parent, name, CardColor);
            AddShadow(image.gameObject, 0.52f, new Vector2(0f, -8f));
            ResetForLayout(image.rectTransform);
            return image.gameObject;
        }

        /// <summary>
        /// Создает вертикальный контейнер с единым отступом дочерних элементов.
        /// </summary>
        public static GameObject CreateVerticalContainer(
            Transform parent,
            string name,
            int left = 24,
            int right = 24,
            int top = 20,
            int bottom = 20,
            float spacing = 12f)
        {
            // The container has no Image, so it is invisible and only arranges its children.
            var container = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup));
            container.transform.SetParent(parent, false);

            var layout = container.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(left, right, top, bottom);
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.UpperCenter;
            // Children are stretched to the inner width. For example, a 600-wide container with
            // the default 24/24 padding gives each child 552.
            layout.childControlWidth = true;
            // Each child is given its preferred height, which SetHeight fixes in its LayoutElement,
            // while width is stretched to the container. This is why every helper here sets a
            // fixed height.
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            // Spare vertical space is left empty below the children instead of being shared out,
            // so each child keeps the exact height from SetHeight.
            layout.childForceExpandHeight = false;
            // If this container is itself the child of a layout group, that group sizes it.
            // Otherwise it stays zero-sized at the top-left corner.
            ResetForLayout(container.GetComponent<RectTransform>());
            return container;
        }

        /// <summary>
        /// Создает логическую карточку настроек с авто-раскрытием высоты.
        /// </summary>
        public static GameObject CreateSectionCard(
            Transform parent,
            string name,
            int padding = 18,
            float spacing = 8f)
        {
            var card = CreateImage(
                parent,
                name,
                new Color(0.026f, 0.04f, 0.061f, 1f));
            // The 1-unit outline, offset right and down, gives the card a thin border.
            var outline = card.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.12f, 0.18f, 0.26f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            var layout = card.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(padding, padding, padding, padding);
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // The card's height follows its content: padding + children + spacing. For example,
            // children of 28, 44 and 66 with the defaults give 18+28+8+44+8+66+18 = 190.
            var fitter = card.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return card.gameObject;
        }

        /// <summary>
        /// Создает крупный заголовок панели.
        /// </summary>
        public static Text AddHeader(Transform parent, string text, int fontSize = 30)
        {
            var label = CreateText(parent, text, fontSize, TextAnchor.MiddleLeft, FontStyle.Bold);
            label.color = TextPrimary;
            // The header's height is fixed at 46 whatever the font size, so a larger fontSize can
            // overflow that box.
            SetHeight(label.gameObject, 46f);
            return label;
        }

        /// <summary>
        /// Создает заголовок логического раздела и необязательное описание.
        /// </summary>
        public static Text AddSectionTitle(Transform parent, string text, string description = null)
        {
            var label = CreateText(parent, text, 19, TextAnchor.MiddleLeft, FontStyle.Bold);
            label.color = TextPrimary;
            SetHeight(label.gameObject, 28f);

            // A null or whitespace description adds nothing. Otherwise the note is added under the
            // same parent, directly after the title.
            if (!string.IsNullOrWhiteSpace(description))
            {
                var note = AddDescription(parent, description);
                // These values override the 15-point size and 44-unit height that AddDescription
                // has just set. Only the title Text is returned, so the note can't be reached
                // through the return value.
                note.fontSize = 14;
                SetHeight(note.gameObject, 36f);
            }

            return label;
        }

        /// <summary>
        /// Создает многострочное описание настройки.
        /// </summary>
        public static Text AddDescription(Transform parent, string text)
        {
            var label = CreateText(parent, text, 15, TextAnchor.UpperLeft, FontStyle.Normal);
            label.color = TextSecondary;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The LayoutElement pins the height at 44. Text longer than that keeps drawing past
            // the bottom edge and does not enlarge the element.
            label.verticalOverflow = VerticalWrapMode.Overflow;
            SetHeight(label.gameObject, 44f);
            return label;
        }

        /// <summary>
        /// Создает кнопку панели.
        /// </summary>
        public static Button AddButton(Transform parent, string text, UnityEngine.Events.UnityAction action, float height = 52f)
        {
            // The object name uses the raw key, not the translated text.
            var image = CreateImage(parent, text + "Button", ButtonColor);
            SetHeight(image.gameObject, height);
            AddOutline(image.gameObject, new Color(0.12f, 0.20f, 0.30f, 0.8f));
            var button = image.gameObject.AddComponent<Button>();
            // ColorBlock is a struct, so this is a copy. The edits below only take effect when it
            // is assigned back to button.colors.
            var colors = button.colors;
            colors.normalColor = Color.white;
            // Tints multiply the Image color. A value above 1 brightens it: for example,
            // ButtonColor red 0.055 × 1.16 ≈ 0.064 on hover.
            colors.highlightedColor = new Color(1.16f, 1.16f, 1.16f, 1f);
            colors.pressedColor = new Color(0.78f, 0.84f, 0.92f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(0.35f, 0.35f, 0.35f, 0.6f);
            button.colors = colors;
            // A null action is allowed; listeners can be added to onClick later.
            if (action is not null)
            {
                button.onClick.AddListener(action);
            }

            // The label is the button image's child and covers it fully. The button itself has no
            // layout group, so Stretch alone decides the label's size.
            var label = CreateText(image.transform, text, 17, TextAnchor.MiddleCenter, FontStyle.Bold);
            label.color = TextPrimary;
            Stretch(label.rectTransform);
            return button;
        }

        /// <summary>
        /// Создает главную акцентную кнопку панели.
        /// </summary>
        public static Button AddPrimaryButton(Transform parent, string text, UnityEngine.Events.UnityAction action, float height = 52f)
        {
            var button = AddButton(parent, text, action, height);
            // The accent color becomes the base that the white/highlight/pressed tints from
            // AddButton multiply.
            button.GetComponent<UnityEngine.UI.Image>().color = AccentSoftColor;
            // AddButton already attached an Outline via AddOutline, so this recolors that outline
            // rather than adding a new one.
            var outline = button.GetComponent<Outline>();
            if (outline != null)
            {
                outline.effectColor = new Color(0.14f, 0.62f, 1f, 0.95f);
            }

            return button;
        }

        /// <summary>
        /// Создает слайдер с фиксированным индикатором значения.
        /// </summary>
        public static Slider AddSlider(
            Transform parent,
            string label,
            float minimum,
            float maximum,
            out Text valueText)
        {
            // The row is laid out as [label block, flexible, min 290][slider 310][value badge 84].
            // On a 900-wide row the label block gets 900 − 36 padding − 32 spacing − 394 = 438.
            var row = CreateSettingRow(parent, label + "Row", 68f);
            // The row forces children to its inner height (68 − 8 − 8 = 52). The block is
            // stretched to that height and lays out the 24-unit name text inside it.
            var blockObject = new GameObject("LabelBlock", typeof(RectTransform), typeof(VerticalLayoutGroup));
            blockObject.transform.SetParent(row.transform, false);
            var block = blockObject.GetComponent<VerticalLayoutGroup>();
            block.spacing = 2f;
            block.childControlWidth = true;
            block.childControlHeight = true;
            block.childForceExpandWidth = true;
            block.childForceExpandHeight = false;
            SetFlexible(blockObject, 1f);
            SetMinimumWidth(blockObject, 290f);

            var nameText = CreateText(blockObject.transform, label, 16, TextAnchor.MiddleLeft, FontStyle.Bold);
            nameText.color = TextPrimary;
            SetHeight(nameText.gameObject, 24f);

            // Empty Resources produce the stock slider hierarchy without sprites. StyleSlider
            // colors it afterwards.
            var sliderObject = DefaultControls.CreateSlider(new DefaultControls.Resources());
            sliderObject.name = label + "Slider";
            sliderObject.transform.SetParent(row.transform, false);
            var slider = sliderObject.GetComponent<Slider>();
            // Only the range is set here; the slider's value is not assigned.
            slider.minValue = minimum;
            slider.maxValue = maximum;
            SetWidth(sliderObject, 310f);
            StyleSlider(slider);

            var valueBadge = CreateImage(row.transform, label + "ValueBadge", new Color(0.035f, 0.08f, 0.13f, 1f));
            // The badge and its text ignore raycasts, so clicks on them don't hit any UI element.
            valueBadge.raycastTarget = false;
            SetWidth(valueBadge.gameObject, 84f);
            // The badge text is handed back through valueText for the caller to fill. Because it
            // starts empty, CreateText leaves it unbound.
            valueText = CreateText(valueBadge.transform, string.Empty, 15, TextAnchor.MiddleCenter, FontStyle.Bold);
            valueText.color = AccentColor;
            valueText.raycastTarget = false;
            Stretch(valueText.rectTransform);
            return slider;
        }

        /// <summary>
        /// Создает выпадающий список.
        /// </summary>
        public static Dropdown AddDropdown(Transform parent, string label, IReadOnlyList<string> options)
        {
            var row = CreateSettingRow(parent, label + "Row", 66f);
            var labelText = CreateText(row.transform, label, 16, TextAnchor.MiddleLeft, FontStyle.Bold);
            labelText.color = TextPrimary;
            SetFlexible(labelText.gameObject, 1f);
            SetMinimumWidth(labelText.gameObject, 290f);

            var dropdownObject = DefaultControls.CreateDropdown(new DefaultControls.Resources());
            dropdownObject.name = label + "Dropdown";
            dropdownObject.transform.SetParent(row.transform, false);
            var dropdown = dropdownObject.GetComponent<Dropdown>();
            // This removes the placeholder options that the stock dropdown is created with.
            dropdown.ClearOptions();
            // options holds localization keys. Translated entries keep the same order, so dropdown
            // index i always matches options[i]. An empty list yields a dropdown with no entries.
            var localized = new List<string>(options.Count);
            for (int i = 0; i < options.Count; i++)
            {
                localized.Add(Game.Localization.GameLocalization.Get(options[i]));
            }

            dropdown.AddOptions(localized);
            // Bind is given the untranslated keys together with the dropdown.
            Game.Localization.GameLocalizationUi.Bind(dropdown, options);
            SetWidth(dropdownObject, 350f);
            StyleDropdown(dropdown);
            // The positioner is added last, after StyleDropdown has set the template's anchors and
            // size.
            dropdownObject.AddComponent<SettingsDropdownPositioner>().Initialize(dropdown);
            return dropdown;
        }

        /// <summary>
        /// Создает переключатель.
        /// </summary>
        public static Toggle AddToggle(Transform parent, string label)
        {
            var row = CreateSettingRow(parent, label + "Row", 60f);
            var labelText = CreateText(row.transform, label, 16, TextAnchor.MiddleLeft, FontStyle.Bold);
            labelText.color = TextPrimary;
            SetFlexible(labelText.gameObject, 1f);
            // Toggle rows reserve 360 for the label, wider than the 290 used in slider and
            // dropdown rows.
            SetMinimumWidth(labelText.gameObject, 360f);

            var toggleObject = DefaultControls.CreateToggle(new DefaultControls.Resources());
            toggleObject.name = label + "Toggle";
            toggleObject.transform.SetParent(row.transform, false);
            var toggle = toggleObject.GetComponent<Toggle>();
            // The stock toggle comes with its own caption Text. That caption is blanked because
            // the row's label already shows the name.
            var checkText = toggleObject.GetComponentInChildren<Text>();
            if (checkText != null)
            {
                checkText.text = string.Empty;
            }

            toggleObject.GetComponent<RectTransform>().sizeDelta = new Vector2(52f, 30f);
            // Inside the row, layout gives the toggle a width of 58 and stretches it to the inner
            // height of 44 (60 − 8 − 8).
            SetWidth(toggleObject, 58f);
            StyleToggle(toggle);
            return toggle;
        }

        /// <summary>
        /// Создает декоративный разделитель.
        /// </summary>
        public static GameObject AddSeparator(Transform parent)
        {
            var line = CreateImage(
                parent,
                "Separator",
                new Color(0.12f, 0.18f, 0.26f, 0.72f));
            // The separator is 1 unit high; its width comes from the parent layout.
            SetHeight(line.gameObject, 1f);
            return line.gameObject;
        }

        /// <summary>
        /// Создает фиксированную вертикальную дистанцию.
        /// </summary>
        public static GameObject AddSpacer(Transform parent, float height)
        {
            // The LayoutElement is created with the object, and SetHeight reuses it. Having no
            // Image, the spacer is invisible.
            var spacer = new GameObject(
                "Spacer",
                typeof(RectTransform),
                typeof(LayoutElement));
            spacer.transform.SetParent(parent, false);
            SetHeight(spacer, height);
            return spacer;
        }

        /// <summary>
        /// Создает горизонтальную строку управления.
        /// </summary>
        public static GameObject CreateRow(Transform parent, string name, float height)
        {
            // Unlike CreateSettingRow, this row has no background or outline. Each child keeps its
            // own preferred or fixed width instead of being stretched, and the group is centered.
            var row = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);

            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(4, 4, 2, 2);
            layout.spacing = 18f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            // Every child is stretched to the row's inner height (height − 4).
            layout.childForceExpandHeight = true;
            SetHeight(row, height);
            return row;
        }

        /// <summary>
        /// Создает горизонтальную строку элемента настроек.
        /// </summary>
        public static GameObject CreateSettingRow(Transform parent, string name, float height)
        {
            // This is the background strip for one setting. Its HorizontalLayoutGroup gives every
            // control the inner height (height − 16), and free width goes only to children marked
            // with SetFlexible.
            var row = CreateImage(parent, name, new Color(0.028f, 0.044f, 0.066f, 1f));
            AddOutline(row.gameObject, new Color(0.085f, 0.13f, 0.19f, 0.75f));
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(18, 18, 8, 8);
            layout.spacing = 16f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
            SetHeight(row.gameObject, height);
            return row.gameObject;
        }

        /// <summary>
        /// Создает текст на встроенном LegacyRuntime шрифте.
        /// </summary>
        public static Text CreateText(
            Transform parent,
            string value,
            int size,
            TextAnchor alignment,
            FontStyle style)
        {
            // Every text object is named "Text"; callers that need a distinct name must rename it.
            var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(parent, false);
            var text = textObject.GetComponent<Text>();
            // This is Unity's built-in legacy font, so no font asset has to be supplied.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // value is a localization key. It is translated here and bound so the text updates
            // when the language changes. Object names elsewhere use the raw key. An empty value
            // (a slider's value badge, a status line) is left unbound, so the text its owner sets
            // later is not blanked by the binding on the next enable.
            text.text = Game.Localization.GameLocalization.Get(value);
            if (!string.IsNullOrEmpty(value))
            {
                Game.Localization.GameLocalizationUi.Bind(text, value);
            }
            text.fontSize = size;
            text.alignment = alignment;
            text.fontStyle = style;
            // Every text starts in the primary color; most callers recolor it afterwards.
            text.color = TextPrimary;
            // The font size stays fixed, so text that does not fit is clipped or overflows instead
            // of shrinking.
            text.resizeTextForBestFit = false;
            return text;
        }

        /// <summary>
        /// Создает простую UI-плашку.
        /// </summary>
        public static Image CreateImage(Transform parent, string name, Color color)
        {
            var imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            // With worldPositionStays false, the new object keeps default local values and sits at
            // the parent's origin.
            imageObject.transform.SetParent(parent, false);
            var image = imageObject.GetComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// Растягивает RectTransform по родительскому контейнеру.
        /// </summary>
        public static void Stretch(RectTransform rect)
        {
            // Both anchors span the full parent and the offsets are zero, so the rect matches the
            // parent at any size.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Фиксирует предпочтительную высоту элемента layout.
        /// </summary>
        public static void SetHeight(GameObject target, float value)
        {
            // An existing LayoutElement is reused. Setting min and preferred height equal means
            // the parent can neither shrink nor grow the element while it does not force
            // expansion.
            var layout = target.GetComponent<LayoutElement>();
            if (layout == null) layout = target.AddComponent<LayoutElement>();
            layout.preferredHeight = value;
            layout.minHeight = value;
        }

        /// <summary>
        /// Фиксирует предпочтительную ширину элемента layout.
        /// </summary>
        public static void SetWidth(GameObject target, float value)
        {
            var layout = target.GetComponent<LayoutElement>();
            if (layout == null) layout = target.AddComponent<LayoutElement>();
            layout.preferredWidth = value;
            layout.minWidth = value;
            // Zeroing flexibleWidth cancels an earlier SetFlexible call. If SetFlexible is called
            // after this, the element can grow again.
            layout.flexibleWidth = 0f;
        }

        /// <summary>
        /// Задает минимальную ширину элемента layout.
        /// </summary>
        public static void SetMinimumWidth(GameObject target, float value)
        {
            var layout = target.GetComponent<LayoutElement>();
            if (layout == null) layout = target.AddComponent<LayoutElement>();
            // Only the lower bound is set; the preferred width still comes from the content.
            layout.minWidth = value;
        }

        /// <summary>
        /// Разрешает элементу расширяться в свободную ширину строки.
        /// </summary>
        public static void SetFlexible(GameObject target, float value)
        {
            var layout = target.GetComponent<LayoutElement>();
            if (layout == null) layout = target.AddComponent<LayoutElement>();
            // This is a flex weight. When it is the only flexible child in a row, the element
            // takes all of the leftover width.
            layout.flexibleWidth = value;
        }

        private static void ResetForLayout(RectTransform rect)
        {
            // Both anchors sit at the parent's top-left, with a centered pivot and zero position
            // and size. A driving layout group overwrites these values.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        private static void StyleDropdown(Dropdown dropdown)
        {
            // Each part of the stock hierarchy is null-checked. A missing piece is skipped and
            // does not throw.
            var image = dropdown.GetComponent<Image>();
            if (image != null)
            {
                image.color = ControlColor;
            }

            AddOutline(dropdown.gameObject, new Color(0.12f, 0.20f, 0.30f, 0.85f));
            if (dropdown.captionText != null)
            {
                dropdown.captionText.color = TextPrimary;
                dropdown.captionText.fontSize = 15;
                dropdown.captionText.alignment = TextAnchor.MiddleLeft;
            }

            if (dropdown.itemText != null)
            {
                dropdown.itemText.color = TextPrimary;
                dropdown.itemText.fontSize = 15;
                dropdown.itemText.alignment = TextAnchor.MiddleLeft;
            }

            var template = dropdown.template;
            if (template != null)
            {
                // The list is anchored to the dropdown's bottom edge with its pivot at the top, so
                // it opens downward 4 units below the dropdown. Its width equals the dropdown's
                // and its height is 260.
                template.anchorMin = new Vector2(0f, 0f);
                template.anchorMax = new Vector2(1f, 0f);
                template.pivot = new Vector2(0.5f, 1f);
                template.anchoredPosition = new Vector2(0f, -4f);
                template.sizeDelta = new Vector2(0f, 260f);
                var templateImage = template.GetComponent<Image>();
                if (templateImage != null)
                {
                    templateImage.color = new Color(0.025f, 0.045f, 0.07f, 1f);
                }

                // The viewport is found by its child name. If it were renamed, it would keep its
                // stock color.
                var viewport = template.Find("Viewport");
                if (viewport != null)
                {
                    var viewportImage = viewport.GetComponent<Image>();
                    if (viewportImage != null)
                    {
                        viewportImage.color = new Color(0.025f, 0.045f, 0.07f, 1f);
                    }
                }

                if (dropdown.itemText != null)
                {
                    // The item text's parent is the template's item row. It is made 42 high, and
                    // the text is inset 14 on the left and 10 on the right.
                    var itemRow = dropdown.itemText.transform.parent as RectTransform;
                    if (itemRow != null)
                    {
                        itemRow.sizeDelta = new Vector2(itemRow.sizeDelta.x, 42f);
                        dropdown.itemText.rectTransform.offsetMin = new Vector2(14f, 0f);
                        dropdown.itemText.rectTransform.offsetMax = new Vector2(-10f, 0f);
                    }
                }
            }
        }

        private static void StyleSlider(Slider slider)
        {
            // The track is looked up by the stock child name "Background". Fill and handle come
            // from the slider's own rect references.
            var background = slider.transform.Find("Background")?.GetComponent<Image>();
            if (background != null)
            {
                background.color = TrackColor;
            }

            var fill = slider.fillRect?.GetComponent<Image>();
            if (fill != null)
            {
                fill.color = AccentColor;
            }

            var handle = slider.handleRect?.GetComponent<Image>();
            if (handle != null)
            {
                handle.color = TextPrimary;
                AddShadow(handle.gameObject, 0.5f, new Vector2(0f, -2f));
            }

            if (slider.handleRect != null)
            {
                // The handle's size is set whether or not its Image was found.
                slider.handleRect.sizeDelta = new Vector2(18f, 30f);
            }
        }

        private static void StyleToggle(Toggle toggle)
        {
            if (toggle.targetGraphic != null)
            {
                // targetGraphic is the box that gets tinted; graphic is the checkmark that shows
                // when the toggle is on.
                toggle.targetGraphic.color = ControlColor;
            }

            if (toggle.graphic != null)
            {
                toggle.graphic.color = AccentColor;
            }

            AddOutline(toggle.gameObject, new Color(0.12f, 0.20f, 0.30f, 0.85f));
        }

        private static void AddOutline(GameObject target, Color color)
        {
            // An existing Outline is reused, so a second call recolors it instead of stacking
            // another one.
            var outline = target.GetComponent<Outline>();
            if (outline == null) outline = target.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(1f, -1f);
            // The effect's alpha is multiplied by the graphic's alpha, so the outline fades along
            // with the element.
            outline.useGraphicAlpha = true;
        }

        private static void AddShadow(GameObject target, float alpha, Vector2 distance)
        {
            // Outline derives from Shadow. On an object that already has an Outline, this lookup
            // returns that outline and restyles it instead of adding a shadow.
            var shadow = target.GetComponent<Shadow>();
            if (shadow == null) shadow = target.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, alpha);
            shadow.effectDistance = distance;
            shadow.useGraphicAlpha = true;
        }

        /// <summary>
        /// The shared palette is stored as RGBA in the 0–1 range. An alpha of 0.985 lets whatever
        /// is behind the element show through very faintly.
        /// </summary>
        internal static readonly Color BackgroundColor =
            new Color(0.018f, 0.026f, 0.040f, 0.985f);
        internal static readonly Color CardColor =
            new Color(0.032f, 0.047f, 0.070f, 0.985f);
        internal static readonly Color CardHoverColor =
            new Color(0.045f, 0.070f, 0.105f, 1f);
        internal static readonly Color AccentColor =
            new Color(0.16f, 0.64f, 1f, 1f);
        internal static readonly Color AccentSoftColor =
            new Color(0.09f, 0.28f, 0.46f, 1f);
        internal static readonly Color TextPrimary =
            new Color(0.94f, 0.97f, 1f, 1f);
        internal static readonly Color TextSecondary =
            new Color(0.58f, 0.66f, 0.76f, 1f);
        internal static readonly Color ButtonColor =
            new Color(0.055f, 0.095f, 0.145f, 1f);
        /// <summary>
        /// These two colors are used only by the Style helpers: the dropdown and toggle face and
        /// the slider track.
        /// </summary>
        private static readonly Color ControlColor =
            new Color(0.025f, 0.045f, 0.072f, 1f);
        private static readonly Color TrackColor =
            new Color(0.012f, 0.022f, 0.036f, 1f);
    }
}
