/*
 * Builds and runs a modal settings panel in Unity UI. It has a sidebar of page tabs, a header with
 * the active page's localized title and description, a vertically scrolling content area, and a
 * footer with reset, back and apply buttons. Every page edits a cloned working copy of the stored
 * settings and reports changes through a callback that marks the panel dirty. Apply saves that
 * copy and applies the stored result. Show clones the copy again, so unapplied edits are dropped
 * on reopen. Changing tabs destroys the previous page object and builds the new one from the
 * working copy, then resets the scroll position and tab highlights.
 */
using Garrovan.Game.Client;
using System;
using System.Collections.Generic;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// Declares no base class, so it is not a component. It keeps references to the objects it
    /// creates under the given parent, and its owner drives it through Show, Hide and Apply.
    /// </summary>
    public sealed class SettingsMenuController
    {
        /// <summary>
        /// The backdrop image's GameObject. It starts inactive, and its activeSelf is what
        /// IsVisible reports.
        /// </summary>
        private readonly GameObject root;
        private readonly RectTransform contentRoot;
        private readonly ScrollRect contentScroll;
        private readonly Text pageTitle;
        private readonly Text pageDescription;
        private readonly Text dirtyIndicator;
        /// <summary>
        /// The list order fixes the tab order, and index 0 is the page opened on first Show. Tab
        /// lookups are keyed by page Id, so a repeated Id would replace the earlier page's
        /// dictionary entries.
        /// </summary>
        private readonly List<ISettingsPage> pages = new List<ISettingsPage>();
        private readonly Dictionary<string, Button> tabButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, Image> tabIndicators = new Dictionary<string, Image>();
        private readonly Action closeRequested;
        /// <summary>
        /// Cloned from the store at construction and on every Show. Pages write into it, and only
        /// Apply persists it.
        /// </summary>
        private GameSettingsData workingCopy;
        /// <summary>
        /// Kept across Hide and Show, so reopening the panel returns to the last tab viewed.
        /// </summary>
        private string activePageId;
        /// <summary>
        /// Root of the currently built page under contentRoot. It is replaced on every ShowPage.
        /// </summary>
        private GameObject activePageObject;
        private bool dirty;
        /// <summary>
        /// The language current when Show ran or when Apply last ran. Hide restores it if it
        /// changed without an Apply.
        /// </summary>
        private string languageAtOpen;
        private bool appliedSinceOpen;

        public SettingsMenuController(Transform parent, Action closeRequested)
        {
            this.closeRequested = closeRequested;
            // Cloning keeps edits out of GameSettingsStore.Current until Apply saves them.
            workingCopy = GameSettingsStore.Current.Clone();

            Image backdrop = SettingsUiFactory.CreateImage(parent, "SettingsBackdrop", SettingsUiFactory.BackgroundColor);
            root = backdrop.gameObject;
            // The panel stays hidden until Show is called.
            root.SetActive(false);
            RectTransform panelRect = backdrop.rectTransform;
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = UiPlatformProfile.SettingsMenuSize;
            panelRect.anchoredPosition = Vector2.zero;
            root.AddComponent<RuntimeResponsivePanel>().Configure(
                UiPlatformProfile.SettingsMenuSize,
                UiPlatformProfile.IsMobile ? new Vector2(760f, 560f) : new Vector2(920f, 620f),
                UiPlatformProfile.ModalMargin);

            Outline outline = root.AddComponent<Outline>();
            outline.effectColor = new Color(0.12f, 0.24f, 0.38f, 0.95f);
            outline.effectDistance = new Vector2(1f, -1f);

            // The sidebar starts 18 in from the left and is 256 wide, so it spans x 18 to 274. The
            // header, scroll area and footer all start at 292, which leaves an 18-unit gap beside
            // the sidebar.
            RectTransform sidebar = CreateSidebarArea(root.transform, "Sidebar", 18f, 18f, 256f, new Color(0.022f, 0.034f, 0.052f, 1f));
            VerticalLayoutGroup sidebarLayout = sidebar.gameObject.AddComponent<VerticalLayoutGroup>();
            sidebarLayout.padding = new RectOffset(16, 16, 20, 20);
            sidebarLayout.spacing = 10f;
            sidebarLayout.childAlignment = TextAnchor.UpperCenter;
            sidebarLayout.childControlWidth = true;
            sidebarLayout.childControlHeight = false;
            sidebarLayout.childForceExpandWidth = true;
            sidebarLayout.childForceExpandHeight = false;

            Text mark = SettingsUiFactory.AddHeader(sidebar, "GARROVAN", 25);
            mark.alignment = TextAnchor.MiddleCenter;
            mark.color = SettingsUiFactory.AccentColor;
            Text subtitle = SettingsUiFactory.AddDescription(sidebar, "settings.title");
            subtitle.alignment = TextAnchor.MiddleCenter;
            subtitle.fontSize = 13;
            SettingsUiFactory.SetHeight(subtitle.gameObject, 30f);
            SettingsUiFactory.AddSpacer(sidebar, 8f);
            // Mobile swaps in its own graphics and controls pages. Gameplay and Language are
            // appended on both platforms, so either branch yields five pages.
            if (UiPlatformProfile.IsMobile)
            {
                pages.Add(new MobileGraphicsSettingsPage());
                pages.Add(new AudioSettingsPage());
                pages.Add(new MobileControlsSettingsPage());
            }
            else
            {
                pages.Add(new GraphicsSettingsPage());
                pages.Add(new AudioSettingsPage());
                pages.Add(new ControlsSettingsPage());
            }
            pages.Add(new GameplaySettingsPage());
            pages.Add(new LanguageSettingsPage());
            // Tabs are created in list order, so the sidebar order matches the pages list.
            foreach (ISettingsPage page in pages)
            {
                AddNavigationButton(sidebar, page);
            }
            // This flexible-height spacer takes the leftover sidebar height, which pushes the
            // saved/unsaved indicator to the bottom.
            GameObject sidebarSpacer = new GameObject("SidebarSpacer", typeof(RectTransform), typeof(LayoutElement));
            sidebarSpacer.transform.SetParent(sidebar, false);
            sidebarSpacer.GetComponent<LayoutElement>().flexibleHeight = 1f;
            dirtyIndicator = SettingsUiFactory.AddDescription(sidebar, "settings.saved");
            dirtyIndicator.alignment = TextAnchor.MiddleCenter;
            dirtyIndicator.fontSize = 13;
            dirtyIndicator.color = new Color(0.45f, 0.78f, 0.6f, 1f);

            // The header sits 18 below the top and is 108 tall. The scroll area's top inset of 142
            // equals 18 + 108 + 16, leaving a 16-unit gap under the header.
            RectTransform header = CreateTopArea(root.transform, "Header", 292f, 18f, 18f, 108f, new Color(0.018f, 0.028f, 0.043f, 1f));
            Outline headerOutline = header.gameObject.AddComponent<Outline>();
            headerOutline.effectColor = new Color(0.1f, 0.18f, 0.28f, 0.9f);
            headerOutline.effectDistance = new Vector2(1f, -1f);
            // These initial keys are only placeholders; ShowPage rebinds both labels to the active
            // page.
            pageTitle = SettingsUiFactory.CreateText(header, "settings.graphics.title", 28, TextAnchor.MiddleLeft, FontStyle.Bold);
            RectTransform pageTitleRect = pageTitle.rectTransform;
            pageTitleRect.anchorMin = new Vector2(0f, 0.5f);
            pageTitleRect.anchorMax = new Vector2(1f, 1f);
            pageTitleRect.offsetMin = new Vector2(26f, 0f);
            pageTitleRect.offsetMax = new Vector2(-26f, -12f);
            pageDescription = SettingsUiFactory.CreateText(header, "settings.description", 14, TextAnchor.MiddleLeft, FontStyle.Normal);
            pageDescription.color = SettingsUiFactory.TextSecondary;
            RectTransform descRect = pageDescription.rectTransform;
            descRect.anchorMin = new Vector2(0f, 0f);
            descRect.anchorMax = new Vector2(1f, 0.5f);
            descRect.offsetMin = new Vector2(26f, 12f);
            descRect.offsetMax = new Vector2(-26f, 0f);

            // The insets are derived from the neighbouring areas. The bottom inset of 104 equals
            // the footer's 18 margin plus its 70 height plus a 16 gap, and the left inset of 292
            // matches the header and footer.
            RectTransform scrollArea = CreateCenterArea(root.transform, "SettingsScrollArea", 292f, 18f, 142f, 104f, new Color(0.012f, 0.02f, 0.032f, 0.97f));
            contentScroll = scrollArea.gameObject.AddComponent<ScrollRect>();
            contentScroll.horizontal = false;
            contentScroll.vertical = true;
            contentScroll.movementType = ScrollRect.MovementType.Clamped;
            contentScroll.scrollSensitivity = 46f;
            contentScroll.inertia = true;
            contentScroll.decelerationRate = 0.14f;

            // RectMask2D clips the page content to the viewport rectangle, so rows scrolled out of
            // view are not drawn over the header or footer.
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewport.transform.SetParent(scrollArea, false);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(12f, 12f);
            viewportRect.offsetMax = new Vector2(-34f, -12f);
            viewport.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.001f);

            GameObject content = new GameObject("ScrollableContent",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            content.transform.SetParent(viewportRect, false);
            contentRoot = content.GetComponent<RectTransform>();
            // The content is anchored to the top edge with a top pivot and full width. The fitter
            // sets its height to the layout's preferred height, so it grows downward and the
            // scroll range equals whatever height exceeds the viewport.
            contentRoot.anchorMin = new Vector2(0f, 1f);
            contentRoot.anchorMax = new Vector2(1f, 1f);
            contentRoot.pivot = new Vector2(0.5f, 1f);
            contentRoot.anchoredPosition = Vector2.zero;
            contentRoot.sizeDelta = Vector2.zero;

            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 8, 18);
            layout.spacing = 12f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // With AutoHideAndExpandViewport, the scrollbar is hidden when the page fits the
            // viewport and shown only when there is something to scroll.
            Scrollbar scrollbar = CreateScrollbar(scrollArea);
            contentScroll.viewport = viewportRect;
            contentScroll.content = contentRoot;
            contentScroll.verticalScrollbar = scrollbar;
            contentScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            contentScroll.verticalScrollbarSpacing = 6f;

            RectTransform footer = CreateBottomArea(root.transform, "Footer", 292f, 18f, 18f, 70f, new Color(0.026f, 0.04f, 0.061f, 1f));
            HorizontalLayoutGroup footerLayout = footer.gameObject.AddComponent<HorizontalLayoutGroup>();
            footerLayout.padding = new RectOffset(12, 12, 10, 10);
            footerLayout.spacing = 10f;
            footerLayout.childAlignment = TextAnchor.MiddleRight;
            footerLayout.childControlWidth = false;
            footerLayout.childControlHeight = true;
            footerLayout.childForceExpandWidth = false;
            footerLayout.childForceExpandHeight = true;
            // This spacer absorbs all spare footer width, so the buttons sit at the right edge in
            // the order reset, back, apply.
            GameObject footerSpacer = new GameObject("FooterSpacer", typeof(RectTransform), typeof(LayoutElement));
            footerSpacer.transform.SetParent(footer, false);
            footerSpacer.GetComponent<LayoutElement>().flexibleWidth = 1f;
            SettingsUiFactory.SetWidth(SettingsUiFactory.AddButton(footer, "common.reset", ResetCurrentPage, 46f).gameObject, 140f);
            SettingsUiFactory.SetWidth(SettingsUiFactory.AddButton(footer, "common.back", Close, 46f).gameObject, 130f);
            SettingsUiFactory.SetWidth(SettingsUiFactory.AddPrimaryButton(footer, "common.apply", Apply, 46f).gameObject, 160f);
            // Runs after the tabs, scrollbar and footer buttons exist, so all of them lose
            // automatic navigation. Page controls are built later, and ShowPage handles those.
            DisableKeyboardNavigation(root);

            // No page is built here. Setting the id is enough for the first Show to build
            // pages[0].
            activePageId = pages[0].Id;
        }

        public bool IsVisible
        {
            // Checks root for null as well, so the property can be read without an exception.
            get { return root != null && root.activeSelf; }
        }

        public void Show()
        {
            // Re-cloning discards any edits left from an earlier opening that was closed without
            // Apply.
            workingCopy = GameSettingsStore.Current.Clone();
            languageAtOpen = GameLocalization.CurrentLanguage;
            appliedSinceOpen = false;
            // Falls back to the first page if the stored id is blank. ShowPage rebuilds the page
            // against the fresh working copy.
            ShowPage(string.IsNullOrWhiteSpace(activePageId) ? pages[0].Id : activePageId);
            // Called after the page is built. If a page fires its change callback while building
            // its controls, the panel still opens marked as saved.
            SetDirty(false);
            root.SetActive(true);
            // Clearing the selection keeps any button from showing as focused when the panel
            // appears.
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        public void Hide()
        {
            // Reverts the language only when it changed during this opening and no Apply followed.
            // Example: open in language A, pick B on the language page, press Back, and Hide sets
            // A again. After an Apply, languageAtOpen already equals B, so nothing changes.
            if (!appliedSinceOpen &&
                !string.IsNullOrEmpty(languageAtOpen) &&
                GameLocalization.CurrentLanguage != languageAtOpen)
            {
                GameLocalization.SetLanguage(languageAtOpen);
            }
            if (root != null)
            {
                root.SetActive(false);
            }
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Save runs first so that GameSettingsStore.Current holds the new values before the
        /// applier reads it. The applier is given the store's Current, not workingCopy.
        /// </summary>
        public void Apply()
        {
            GameSettingsStore.Save(workingCopy);
            GameSettingsApplier.Apply(GameSettingsStore.Current, true);
            appliedSinceOpen = true;
            // Recording the language now means a later Hide treats the applied language as the
            // baseline and does not revert it.
            languageAtOpen = GameLocalization.CurrentLanguage;
            SetDirty(false);
        }

        /// <summary>
        /// Each tab is a 56-high row: a 4-wide indicator image on the left, then a button that
        /// takes the remaining width. Both are registered under the page Id for highlighting in
        /// ShowPage.
        /// </summary>
        private void AddNavigationButton(Transform sidebar, ISettingsPage page)
        {
            GameObject navRoot = new GameObject(page.Id + "Tab", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            navRoot.transform.SetParent(sidebar, false);
            SettingsUiFactory.SetHeight(navRoot, 56f);
            HorizontalLayoutGroup layout = navRoot.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 0f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;

            Image indicator = SettingsUiFactory.CreateImage(navRoot.transform, "Indicator", Color.clear);
            SettingsUiFactory.SetWidth(indicator.gameObject, 4f);

            ISettingsPage capturedPage = page;
            // The click handler calls ShowPage with this page's Id. The button label starts as the
            // page's Title value, the same value ShowPage binds to the header.
            Button button = SettingsUiFactory.AddButton(navRoot.transform, page.Title, delegate { ShowPage(capturedPage.Id); }, 56f);
            SettingsUiFactory.SetFlexible(button.gameObject, 1f);
            // Tab buttons opt out of automatic navigation, consistent with
            // DisableKeyboardNavigation.
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            Text label = button.GetComponentInChildren<Text>();
            // The label is looked up among the button's children, so any layout change is skipped
            // if the factory's button has no Text. When found, it is inset 18 on the left and 12
            // on the right.
            if (label != null)
            {
                label.alignment = TextAnchor.MiddleLeft;
                label.rectTransform.offsetMin = new Vector2(18f, 0f);
                label.rectTransform.offsetMax = new Vector2(-12f, 0f);
            }
            // Indexer assignment, so a repeated Id overwrites the earlier entry instead of
            // throwing.
            tabButtons[page.Id] = button;
            tabIndicators[page.Id] = indicator;
        }

        /// <summary>
        /// Hide runs before the owner's callback, so any language revert has already happened when
        /// the owner reacts.
        /// </summary>
        private void Close()
        {
            Hide();
            if (closeRequested != null)
            {
                closeRequested();
            }
        }

        /// <summary>
        /// An unknown id returns silently and leaves the current page, title and highlights
        /// unchanged.
        /// </summary>
        private void ShowPage(string pageId)
        {
            ISettingsPage page = pages.Find(delegate (ISettingsPage item) { return item.Id == pageId; });
            if (page == null)
            {
                return;
            }
            activePageId = pageId;
            // The header labels are bound to their keys, so they are rebound rather than set: a
            // set text would be rewritten by the binding on the next enable or language change.
            GameLocalizationUi.Bind(pageTitle, page.Title);
            GameLocalizationUi.Bind(pageDescription, GetDescription(page.Id));
            if (activePageObject != null)
            {
                // Destroying the old page on every switch means each page is rebuilt from the
                // working copy and shows its current values.
                UnityEngine.Object.Destroy(activePageObject);
                activePageObject = null;
            }
            // The page builds its controls under contentRoot and reads and writes workingCopy. Its
            // callback marks the panel dirty on any change.
            activePageObject = page.Build(contentRoot, workingCopy, delegate { SetDirty(true); });
            if (activePageObject == null)
            {
                throw new InvalidOperationException("Settings page '" + page.Id + "' returned no root object.");
            }
            RectTransform pageRect = activePageObject.GetComponent<RectTransform>();
            if (pageRect == null)
            {
                throw new InvalidOperationException("Settings page '" + page.Id + "' has no RectTransform.");
            }
            // Stretches the page across the content width from the top edge, keeping only the
            // height the page gave itself.
            pageRect.anchorMin = new Vector2(0f, 1f);
            pageRect.anchorMax = new Vector2(1f, 1f);
            pageRect.pivot = new Vector2(0.5f, 1f);
            pageRect.anchoredPosition = Vector2.zero;
            pageRect.sizeDelta = new Vector2(0f, pageRect.sizeDelta.y);
            // Adds a fitter if the page lacks one, so the page's height follows its preferred
            // layout height.
            ContentSizeFitter pageFitter = activePageObject.GetComponent<ContentSizeFitter>();
            if (pageFitter == null) pageFitter = activePageObject.AddComponent<ContentSizeFitter>();
            pageFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            pageFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Forces layout now, page first and then its container, so the content height is
            // correct before the scroll position is set in the same call.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(pageRect);
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRoot);
            contentScroll.StopMovement();
            // A normalized position of 1 is the top, so every newly shown page starts scrolled to
            // its first row.
            contentScroll.verticalNormalizedPosition = 1f;
            // The page's controls are new, so their navigation has to be disabled again here.
            DisableKeyboardNavigation(activePageObject);
            // Exactly one tab matches pageId. It gets the soft accent fill and a visible accent
            // indicator, and every other tab gets the plain button colour and a clear indicator.
            foreach (KeyValuePair<string, Button> pair in tabButtons)
            {
                bool active = pair.Key == pageId;
                Image tabImage = pair.Value.GetComponent<Image>();
                if (tabImage != null)
                {
                    tabImage.color = active ? SettingsUiFactory.AccentSoftColor : SettingsUiFactory.ButtonColor;
                }
                Image indicator;
                if (tabIndicators.TryGetValue(pair.Key, out indicator))
                {
                    indicator.color = active ? SettingsUiFactory.AccentColor : Color.clear;
                }
            }
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Resets only the active page's fields in the working copy and rebuilds that page so its
        /// controls show the defaults. Nothing is saved until Apply, so Back discards the reset.
        /// </summary>
        private void ResetCurrentPage()
        {
            ISettingsPage page = pages.Find(delegate (ISettingsPage item) { return item.Id == activePageId; });
            if (page == null)
            {
                return;
            }

            page.ResetToDefaults(workingCopy);
            SetDirty(true);
            ShowPage(activePageId);
        }

        /// <summary>
        /// Rebinds the indicator to a localization key instead of setting its text, so the label
        /// follows language changes. Unsaved is shown in amber and saved in green.
        /// </summary>
        private void SetDirty(bool value)
        {
            dirty = value;
            GameLocalizationUi.Bind(dirtyIndicator, value ? "settings.unsaved" : "settings.saved");
            dirtyIndicator.color = value ? new Color(1f, 0.7f, 0.28f, 1f) : new Color(0.45f, 0.78f, 0.6f, 1f);
        }

        /// <summary>
        /// Anchors the area to the left edge across the full height. Example: left 18, width 256
        /// and margin 18 give x 18 to 274, inset 18 from the top and bottom.
        /// </summary>
        private static RectTransform CreateSidebarArea(Transform parent, string name, float left, float verticalMargin, float width, Color color)
        {
            RectTransform rect = SettingsUiFactory.CreateImage(parent, name, color).rectTransform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.offsetMin = new Vector2(left, verticalMargin);
            rect.offsetMax = new Vector2(left + width, -verticalMargin);
            return rect;
        }

        /// <summary>
        /// Spans the parent width below the top edge. Example: top 18 and height 108 give offsets
        /// from -126 to -18, a 108-tall band 18 below the top.
        /// </summary>
        private static RectTransform CreateTopArea(Transform parent, string name, float left, float right, float top, float height, Color color)
        {
            RectTransform rect = SettingsUiFactory.CreateImage(parent, name, color).rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(left, -top - height);
            rect.offsetMax = new Vector2(-right, -top);
            return rect;
        }

        /// <summary>
        /// Mirrors CreateTopArea from the bottom edge. Bottom 18 and height 70 give a band from 18
        /// to 88 above the bottom.
        /// </summary>
        private static RectTransform CreateBottomArea(Transform parent, string name, float left, float right, float bottom, float height, Color color)
        {
            RectTransform rect = SettingsUiFactory.CreateImage(parent, name, color).rectTransform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, bottom + height);
            return rect;
        }

        /// <summary>
        /// Stretches on both axes and insets each side. Unlike the other helpers, the third and
        /// fourth arguments are top and bottom insets, not a height.
        /// </summary>
        private static RectTransform CreateCenterArea(Transform parent, string name, float left, float right, float top, float bottom, Color color)
        {
            RectTransform rect = SettingsUiFactory.CreateImage(parent, name, color).rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
            return rect;
        }

        /// <summary>
        /// Built from the standard UI defaults, then pinned to the right edge at 16 wide across the
        /// full height. BottomToTop matches the scroll rect's convention that 1 is the top.
        /// </summary>
        private static Scrollbar CreateScrollbar(Transform parent)
        {
            GameObject scrollbarObject = DefaultControls.CreateScrollbar(new DefaultControls.Resources());
            scrollbarObject.name = "VerticalScrollbar";
            scrollbarObject.transform.SetParent(parent, false);
            RectTransform rect = scrollbarObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(16f, 0f);
            rect.anchoredPosition = Vector2.zero;
            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            Image background = scrollbarObject.GetComponent<Image>();
            if (background != null)
            {
                background.color = new Color(0.02f, 0.035f, 0.055f, 1f);
            }
            Image handle = scrollbar.targetGraphic as Image;
            if (handle != null)
            {
                handle.color = SettingsUiFactory.AccentSoftColor;
            }
            scrollbar.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            return scrollbar;
        }

        /// <summary>
        /// Passing true includes inactive children, so controls that are hidden when this runs also
        /// lose automatic navigation.
        /// </summary>
        private static void DisableKeyboardNavigation(GameObject scope)
        {
            if (scope == null)
            {
                return;
            }

            Selectable[] selectables = scope.GetComponentsInChildren<Selectable>(true);
            for (int i = 0; i < selectables.Length; i++)
            {
                selectables[i].navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            }
        }

        /// <summary>
        /// Maps the five listed page ids to their description keys. Any other id, including any
        /// page whose Id is not one of these strings, gets the generic description key.
        /// </summary>
        private static string GetDescription(string pageId)
        {
            switch (pageId)
            {
                case "graphics":
                    return "settings.graphics.description";
                case "audio":
                    return "settings.audio.description";
                case "controls":
                    return "settings.controls.description";
                case "gameplay":
                    return "settings.gameplay.description";
                case "language":
                    return "settings.language.description";
                default:
                    return "settings.generic.description";
            }
        }
    }
}
