/*
 * Builds and drives two parts of the bank's storage-vault screens: a weight-explanation overlay on
 * the storage vault page, and the online vault page with its header, vault selector bar, stats row
 * and scrolling item list. BuildWeightInfoModal assembles a fixed, initially hidden overlay from
 * sections that AddWeightInfoSection sizes by counting their text lines. OnOnlineVaultClicked
 * builds the online page under the modal dimmer on first use, swaps it in for the storage page,
 * refreshes it from current data and then starts a background server sync when a web API user is
 * known. BuildOnlineVaultPage can run again: it unhooks its OnlineVaultManager handlers, destroys
 * the old page and clears the cached widget references before rebuilding and rehooking.
 * RefreshOnlineVaultDisplay guards the internal refresh against reentry, a missing item list and
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds a full-size overlay parented to _storageVaultPage, so that page must already
        /// exist. The dimmer is added before the panel, so the panel is the later sibling and draws
        /// on top and catches clicks inside its area. Clicks outside the panel land on the dimmer,
        /// which closes the overlay. The panel covers 8–92% of the width and 10–90% of the height.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildWeightInfoModal()
        {
            // One accent colour is shared by the title, the panel outline, the close button
            // outline and the close button text.
            var goldAccent = new Color(0.75f, 0.55f, 0.75f); // Purple
            _vaultWeightInfoModal = new GameObject("WeightInfoModal");
            _vaultWeightInfoModal.transform.SetParent(_storageVaultPage.transform, false);
            var infoRect = _vaultWeightInfoModal.AddComponent<RectTransform>();
            infoRect.anchorMin = Vector2.zero; infoRect.anchorMax = Vector2.one; infoRect.offsetMin = Vector2.zero; infoRect.offsetMax = Vector2.zero;
            var dimmer = new GameObject("Dimmer");
            dimmer.transform.SetParent(_vaultWeightInfoModal.transform, false);
            var dimRect = dimmer.AddComponent<RectTransform>();
            dimRect.anchorMin = Vector2.zero; dimRect.anchorMax = Vector2.one; dimRect.offsetMin = Vector2.zero; dimRect.offsetMax = Vector2.zero;
            dimmer.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);
            // The lambda reads the field when the click happens, so it hides whatever object
            // _vaultWeightInfoModal holds at that moment.
            dimmer.AddComponent<Button>().onClick.AddListener(new Action(() => _vaultWeightInfoModal.SetActive(false)));
            var panel = new GameObject("Panel");
            panel.transform.SetParent(_vaultWeightInfoModal.transform, false);
            var panelRect = panel.AddComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.08f, 0.1f);
            panelRect.anchorMax = new Vector2(0.92f, 0.9f);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            panel.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.1f, 1f);
            var panelOutline = panel.AddComponent<Outline>();
            panelOutline.effectColor = goldAccent;
            // An effect distance of (2, -2) shifts the outline two units right and two units down.
            panelOutline.effectDistance = new Vector2(2f, -2f);
            var title = CreateText(panel.transform, "?? HOW WEIGHT WORKS", 16, FontStyle.Bold, TextAnchor.MiddleCenter, goldAccent);
            title.rectTransform.anchorMin = new Vector2(0.05f, 0.90f); title.rectTransform.anchorMax = new Vector2(0.95f, 0.98f); title.rectTransform.offsetMin = Vector2.zero; title.rectTransform.offsetMax = Vector2.zero;
            // The scroll area fills 3–97% of the panel width and 8–88% of its height. That leaves
            // room for the title band above (90–98%) and the close button below (1–7%).
            var scrollGo = new GameObject("Scroll");
            scrollGo.transform.SetParent(panel.transform, false);
            var scrollRect2 = scrollGo.AddComponent<RectTransform>();
            scrollRect2.anchorMin = new Vector2(0.03f, 0.08f); scrollRect2.anchorMax = new Vector2(0.97f, 0.88f); scrollRect2.offsetMin = Vector2.zero; scrollRect2.offsetMax = Vector2.zero;
            var scroll = scrollGo.AddComponent<ScrollRect>();
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollGo.transform, false);
            var vpRect = viewport.AddComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero; vpRect.anchorMax = Vector2.one;
            vpRect.offsetMin = Vector2.zero; vpRect.offsetMax = Vector2.zero;
            // A Mask needs a Graphic on the same object. The white image clips the content without
            // being drawn, because showMaskGraphic is false. Its raycastTarget lets drags on empty
            // viewport space scroll the list.
            var vpImg = viewport.AddComponent<Image>();
            vpImg.color = Color.white; vpImg.raycastTarget = true;
            var mask = viewport.AddComponent<Mask>();
            mask.showMaskGraphic = false;
            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(viewport.transform, false);
            var contentRect = contentGo.AddComponent<RectTransform>();
            // The content is anchored to the top edge with its pivot at the top, so it grows
            // downward from the top of the viewport. The starting height of 750 only applies until
            // the ContentSizeFitter replaces it during layout.
            contentRect.anchorMin = new Vector2(0, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = new Vector2(0, 750);
            var vLayout = contentGo.AddComponent<VerticalLayoutGroup>();
            vLayout.spacing = 8;
            // The padding is left 10, right 15, top 10 and bottom 10.
            vLayout.padding = new RectOffset(10, 15, 10, 10);
            vLayout.childForceExpandWidth = true;
            vLayout.childForceExpandHeight = false;
            // The fitter sets the content height to the layout group's preferred height: the sum
            // of the section heights plus spacing and padding. That keeps the scroll range matched
            // to the text.
            var csf = contentGo.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = contentRect;
            scroll.viewport = vpRect;
            scroll.vertical = true;
            scroll.horizontal = false;
            // Sections stack top to bottom in the order of these calls. All figures are literal
            // text and are not read from any weight calculation in this file.
            AddWeightInfoSection(contentGo.transform, "WEIGHT CALCULATION", Color.white,
                "Each item's weight is calculated based on THREE factors:");
            AddWeightInfoSection(contentGo.transform, "1. DRUG TYPE (Base Weight)", new Color(0.5f, 0.8f, 0.5f),
                "Different drugs have different base weights:\n\n" +
                "  ?? WEED: 0.40 lbs/unit\n       (Bulky dried plant material)\n\n" +
                "  ?? METH: 0.15 lbs/unit\n       (Light crystal structure)\n\n" +
                "  ?? COCAINE: 0.25 lbs/unit\n       (Dense powder form)\n\n" +
                "  ?? OTHER: 0.30 lbs/unit\n       (Default for misc items)");
            AddWeightInfoSection(contentGo.transform, "2. QUALITY (Weight Modifier)", new Color(0.9f, 0.75f, 0.4f),
                "Quality affects weight - lower quality has more filler:\n\n" +
                "  ?? TRASH: +15% weight\n       (Lots of impurities/filler)\n\n" +
                "  ?? POOR: +8% weight\n\n" +
                "  ? STANDARD: Base weight (no change)\n\n" +
                "  ? PREMIUM: -5% weight\n       (More refined product)\n\n" +
                "  ?? HEAVENLY: -10% weight\n       (Purest form, most compact)");
            AddWeightInfoSection(contentGo.transform, "3. PACKAGING (Added Weight)", new Color(0.6f, 0.7f, 0.9f),
                "Containers add weight to each unit:\n\n" +
                "  ??? Baggie/Wrap: +0.01 lbs\n       (Thin plastic)\n\n" +
                "  ?? Bag: +0.02 lbs\n       (Light plastic)\n\n" +
                "  ?? Tube: +0.05 lbs\n\n" +
                "  ?? Brick: +0.08 lbs\n       (Compressed packaging)\n\n" +
                "  ?? Container: +0.10 lbs\n\n" +
                "  ?? Box: +0.12 lbs\n\n" +
                "  ?? Jar: +0.15 lbs\n       (Glass is heavy!)");
            // Worked sizing for this section: the text splits into 13 lines on '\n', so
            // AddWeightInfoSection gives it a content height of 13 × 14 + 10 = 192 and a total
            // height of 22 + 192 = 214.
            AddWeightInfoSection(contentGo.transform, "EXAMPLES", new Color(0.8f, 0.6f, 0.8f),
                "Here's how it all adds up:\n\n" +
                "  Heavenly Weed in Jar:\n" +
                "  (0.40 × 0.90) + 0.15 = 0.51 lbs/unit\n\n" +
                "  Trash Weed in Baggie:\n" +
                "  (0.40 × 1.15) + 0.01 = 0.47 lbs/unit\n\n" +
                "  Standard Meth in Baggie:\n" +
                "  (0.15 × 1.00) + 0.01 = 0.16 lbs/unit\n\n" +
                "  Premium Cocaine in Brick:\n" +
                "  (0.25 × 0.95) + 0.08 = 0.32 lbs/unit");
            AddWeightInfoSection(contentGo.transform, "?? TIP", new Color(0.4f, 0.8f, 0.8f),
                "To maximize storage capacity:\n\n" +
                "• Store high-quality products (less weight)\n" +
                "• Use baggies instead of jars\n" +
                "• Meth takes up less weight than weed\n" +
                "• Upgrade your Weight Capacity!");
            // The close button is centred at 30–70% of the panel width, in the bottom 1–7% band.
            // Setting targetGraphic makes the button's colour transitions tint its background
            // image.
            var closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(panel.transform, false);
            var closeRect = closeBtn.AddComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(0.3f, 0.01f); closeRect.anchorMax = new Vector2(0.7f, 0.07f); closeRect.offsetMin = Vector2.zero; closeRect.offsetMax = Vector2.zero;
            var closeBg = closeBtn.AddComponent<Image>();
            closeBg.color = new Color(0.25f, 0.2f, 0.3f, 1f);
            var closeOutline = closeBtn.AddComponent<Outline>();
            closeOutline.effectColor = goldAccent; closeOutline.effectDistance = new Vector2(1f, -1f);
            var closeButton = closeBtn.AddComponent<Button>();
            closeButton.targetGraphic = closeBg;
            var closeTxt = CreateText(closeBtn.transform, "GOT IT!", 12, FontStyle.Bold, TextAnchor.MiddleCenter, goldAccent);
            closeTxt.rectTransform.anchorMin = Vector2.zero; closeTxt.rectTransform.anchorMax = Vector2.one; closeTxt.rectTransform.offsetMin = Vector2.zero; closeTxt.rectTransform.offsetMax = Vector2.zero;
            // This is the same hide action as the dimmer, so both ways of closing leave the
            // overlay in the same state.
            closeButton.onClick.AddListener(new Action(() => _vaultWeightInfoModal.SetActive(false)));
            // The overlay starts hidden, and nothing in this method shows it.
            _vaultWeightInfoModal.SetActive(false);
        }

        /// <summary>
        /// Adds one block to a vertical layout: a 22-high header row followed by a content text
        /// block. The heights are estimated from the number of lines rather than measured from
        /// rendered text. The section's starting height of 30 is overwritten at the end of the
        /// method, once the content height is known.
        /// </summary>
        [HideFromIl2Cpp]
        private void AddWeightInfoSection(Transform parent, string header, Color headerColor, string content)
        {
            var sectionGo = new GameObject(header + "_Section");
            sectionGo.transform.SetParent(parent, false);
            var sectionLayout = sectionGo.AddComponent<LayoutElement>();
            sectionLayout.minHeight = 30;
            sectionLayout.preferredHeight = 30;
            // childForceExpandHeight is off, so the header and content rows are not stretched to
            // fill extra height in the section.
            var sectionVLayout = sectionGo.AddComponent<VerticalLayoutGroup>();
            sectionVLayout.childForceExpandWidth = true;
            sectionVLayout.childForceExpandHeight = false;
            sectionVLayout.spacing = 2;
            var headerGo = new GameObject("Header");
            headerGo.transform.SetParent(sectionGo.transform, false);
            var headerLayout = headerGo.AddComponent<LayoutElement>();
            headerLayout.minHeight = 22;
            headerLayout.preferredHeight = 22;
            var headerText = CreateText(headerGo.transform, header, 12, FontStyle.Bold, TextAnchor.MiddleLeft, headerColor);
            headerText.rectTransform.anchorMin = Vector2.zero; headerText.rectTransform.anchorMax = Vector2.one;
            headerText.rectTransform.offsetMin = Vector2.zero; headerText.rectTransform.offsetMax = Vector2.zero;
            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(sectionGo.transform, false);
            var contentLayout = contentGo.AddComponent<LayoutElement>();
            // Split gives the newline count plus one, so each blank line made by "\n\n" counts as
            // a line. Lines that wrap because the panel is narrow are not counted.
            var lineCount = content.Split('\n').Length;
            // Each line is allowed 14 units at font size 10, plus 10 units of slack. For example,
            // the one-line "WEIGHT CALCULATION" text gets 1 × 14 + 10 = 24.
            var contentHeight = lineCount * 14 + 10;
            contentLayout.minHeight = contentHeight;
            contentLayout.preferredHeight = contentHeight;
            var contentText = CreateText(contentGo.transform, content, 10, FontStyle.Normal, TextAnchor.UpperLeft, BankTheme.TextSecondary);
            contentText.rectTransform.anchorMin = Vector2.zero; contentText.rectTransform.anchorMax = Vector2.one;
            // The text is inset 10 units on the left and 15 on the right, matching the left and
            // right padding of the scroll content.
            contentText.rectTransform.offsetMin = new Vector2(10, 0); contentText.rectTransform.offsetMax = new Vector2(-15, 0);
            // Set section total height
            var totalHeight = 22 + contentHeight;
            // The section height is the header's 22 plus the estimated content height. The
            // one-line example above gives 22 + 24 = 46.
            sectionLayout.minHeight = totalHeight;
            sectionLayout.preferredHeight = totalHeight;
        }

        /// <summary>
        /// The page is built only when the _onlineVaultPage field is null, so later clicks reuse
        /// it. On the first click, _modalDim must already exist. The page is refreshed from current
        /// data before any sync begins, so it has content right away. Nothing here waits for the
        /// sync task. Any UI change after the sync has to come through the OnlineVaultManager
        /// events that BuildOnlineVaultPage subscribes to.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnOnlineVaultClicked()
        {
            UpdateUrl("/settings/storage-vault/online");
            if (_onlineVaultPage == null)
            {
                BuildOnlineVaultPage(_modalDim.transform);
            }

            if (_storageVaultPage != null) _storageVaultPage.SetActive(false);
            _onlineVaultPage.SetActive(true);
            // Moving the page to the last sibling places it above the other children of the same
            // parent.
            _onlineVaultPage.transform.SetAsLastSibling();
            RefreshOnlineVaultDisplay();
            RefreshOnlineVaultSelector();

            // Sync in background then refresh UI
            if (_webApiAvailable && _webApiUserId > 0)
            {
                // The user id is copied into a local so the background lambda uses the value from
                // this click, not a later value of the field read from another thread.
                var uid = _webApiUserId;
                Task.Run(() =>
                {
                    // Any exception from the sync is caught and discarded. When that happens, the
                    // page keeps showing the data from the refresh just done.
                    try { OnlineVaultManager.SyncFromServer(uid); } catch { }
                });
            }
        }

        /// <summary>
        /// Safe to call more than once. Handlers are removed before anything is built and added
        /// again afterwards, so repeated builds do not stack subscriptions. Removing with a new
        /// delegate instance works because C# delegate equality compares the target and the method.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildOnlineVaultPage(Transform parent)
        {
            var teal = new Color(0.36f, 0.72f, 0.68f);
            var panelBg = new Color(0.1f, 0.16f, 0.18f);
            OnlineVaultManager.OnCacheUpdated -= new Action(RefreshOnlineVaultDisplay);
            OnlineVaultManager.OnVaultListUpdated -= new Action(RefreshOnlineVaultSelector);
            OnlineVaultManager.OnSyncCompleted -= new Action<string>(HandleOnlineVaultSyncCompleted);

            // Unity's Object.Destroy takes effect at the end of the frame, so the old page can
            // coexist with the new one until then.
            if (_onlineVaultPage != null)
            {
                UnityEngine.Object.Destroy(_onlineVaultPage);
                _onlineVaultPage = null;
            }

            // Every cached widget reference is cleared so the refresh code cannot write into
            // widgets from the destroyed page. The modal and upgrade widget references are cleared
            // too, though this method does not recreate them.
            _onlineVaultUpgradeModal = null;
            _onlineVaultWithdrawModal = null;
            _onlineVaultSelectorBar = null;
            _onlineVaultSelectorParent = null;
            _onlineVaultItemsContent = null;
            // The list is emptied in place; its rows belonged to the old item list.
            _onlineVaultItemRows.Clear();
            _onlineVaultSlotsText = null;
            _onlineVaultStackText = null;
            _onlineVaultSyncText = null;
            _onlineVaultStatusText = null;
            _onlineVaultUpgradeSlotsText = null;
            _onlineVaultUpgradeSlotsNextText = null;
            _onlineVaultUpgradeStackText = null;
            _onlineVaultUpgradeStackNextText = null;
            _onlineVaultUpgradeAccountText = null;
            _onlineVaultUpgradeSlotsBtn = null;
            _onlineVaultUpgradeStackBtn = null;
            _onlineVaultUpgradeAccountsParent = null;

            _onlineVaultPage = CreateBox(parent, new Vector2(0.03f, 0.05f), new Vector2(0.97f, 0.95f));
            _onlineVaultPage.name = "OnlineVaultPage";
            ApplyModernModalShell(_onlineVaultPage);
            _onlineVaultPage.GetComponent<Image>().color = new Color(0.03f, 0.05f, 0.07f, 1f);

            // Header
            var header = CreateBox(_onlineVaultPage.transform, new Vector2(0.02f, 0.91f), new Vector2(0.98f, 0.98f));
            header.GetComponent<Image>().color = panelBg;
            var headerOutline = header.AddComponent<Outline>();
            headerOutline.effectColor = new Color(0.2f, 0.4f, 0.38f, 1f);
            headerOutline.effectDistance = new Vector2(1f, -1f);

            var title = CreateText(header.transform, "? ONLINE VAULT", 18, FontStyle.Bold, TextAnchor.MiddleLeft, teal);
            title.rectTransform.anchorMin = new Vector2(0.03f, 0f); title.rectTransform.anchorMax = new Vector2(0.65f, 1f);
            title.rectTransform.offsetMin = Vector2.zero; title.rectTransform.offsetMax = Vector2.zero;

            // The back action reverses OnOnlineVaultClicked. It hides this page, shows the storage
            // page again on top and restores the storage-vault URL.
            CreateAccountDetailActionButton(header.transform, "CloseOnlineVaultBtn", "? BACK",
                new Vector2(0.82f, 0.1f), new Vector2(0.97f, 0.9f), delegate
                {
                    if (_onlineVaultPage != null) _onlineVaultPage.SetActive(false);
                    if (_storageVaultPage != null) { _storageVaultPage.SetActive(true); _storageVaultPage.transform.SetAsLastSibling(); }
                    UpdateUrl("/settings/storage-vault");
                });

            // Vault Selector Tab Bar
            _onlineVaultSelectorBar = CreateBox(_onlineVaultPage.transform, new Vector2(0.02f, 0.85f), new Vector2(0.98f, 0.9f));
            _onlineVaultSelectorBar.GetComponent<Image>().color = new Color(0.04f, 0.06f, 0.08f, 1f);
            var selectorBarOutline = _onlineVaultSelectorBar.AddComponent<Outline>();
            selectorBarOutline.effectColor = new Color(0.15f, 0.3f, 0.28f, 0.4f);
            selectorBarOutline.effectDistance = new Vector2(1f, -1f);

            var selectorLabel = CreateText(_onlineVaultSelectorBar.transform, "VAULT:", 8, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextDim);
            selectorLabel.rectTransform.anchorMin = new Vector2(0.01f, 0f); selectorLabel.rectTransform.anchorMax = new Vector2(0.08f, 1f);
            selectorLabel.rectTransform.offsetMin = Vector2.zero; selectorLabel.rectTransform.offsetMax = Vector2.zero;

            // This empty container spans 9–98% of the selector bar, to the right of the VAULT
            // label. It is stored in _onlineVaultSelectorParent for the selector refresh to use.
            _onlineVaultSelectorParent = new GameObject("VaultSelectorBtns");
            _onlineVaultSelectorParent.transform.SetParent(_onlineVaultSelectorBar.transform, false);
            var selectorParentRect = _onlineVaultSelectorParent.AddComponent<RectTransform>();
            selectorParentRect.anchorMin = new Vector2(0.09f, 0.05f);
            selectorParentRect.anchorMax = new Vector2(0.98f, 0.95f);
            selectorParentRect.offsetMin = Vector2.zero;
            selectorParentRect.offsetMax = Vector2.zero;

            OnlineVaultManager.OnVaultListUpdated += new Action(RefreshOnlineVaultSelector);

            // Stats Panel
            var statsPanel = CreateBox(_onlineVaultPage.transform, new Vector2(0.02f, 0.79f), new Vector2(0.98f, 0.84f));
            statsPanel.GetComponent<Image>().color = new Color(0.05f, 0.07f, 0.09f, 1f);

            // The stats texts start as literal placeholder strings and are stored in fields so the
            // refresh methods can rewrite them.
            _onlineVaultSlotsText = CreateText(statsPanel.transform, "Slots: 0/10", 10, FontStyle.Bold, TextAnchor.MiddleLeft, teal);
            _onlineVaultSlotsText.rectTransform.anchorMin = new Vector2(0.02f, 0f); _onlineVaultSlotsText.rectTransform.anchorMax = new Vector2(0.20f, 1f);
            _onlineVaultSlotsText.rectTransform.offsetMin = Vector2.zero; _onlineVaultSlotsText.rectTransform.offsetMax = Vector2.zero;

            _onlineVaultStackText = CreateText(statsPanel.transform, "Stack: 20 max", 10, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.55f, 0.75f, 0.95f));
            _onlineVaultStackText.rectTransform.anchorMin = new Vector2(0.21f, 0f); _onlineVaultStackText.rectTransform.anchorMax = new Vector2(0.42f, 1f);
            _onlineVaultStackText.rectTransform.offsetMin = Vector2.zero; _onlineVaultStackText.rectTransform.offsetMax = Vector2.zero;

            _onlineVaultSyncText = CreateText(statsPanel.transform, "Synced", 8, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            _onlineVaultSyncText.rectTransform.anchorMin = new Vector2(0.43f, 0f); _onlineVaultSyncText.rectTransform.anchorMax = new Vector2(0.56f, 1f);
            _onlineVaultSyncText.rectTransform.offsetMin = Vector2.zero; _onlineVaultSyncText.rectTransform.offsetMax = Vector2.zero;

            CreateAccountDetailActionButton(statsPanel.transform, "OnlineVaultUpgradeBtn", "UPGRADES", new Vector2(0.57f, 0.1f), new Vector2(0.72f, 0.9f), delegate
            {
                ShowOnlineVaultUpgradeModal();
            }, true);

            // The sync button acts only when the web API is available and the user id is positive;
            // otherwise a click does nothing. The "Syncing..." label is set before the task
            // starts, and the user id is copied for the same reason as in OnOnlineVaultClicked.
            CreateAccountDetailActionButton(statsPanel.transform, "RefreshOnlineBtn", "? SYNC", new Vector2(0.73f, 0.1f), new Vector2(0.88f, 0.9f), delegate
            {
                if (_webApiAvailable && _webApiUserId > 0)
                {
                    if (_onlineVaultSyncText != null) _onlineVaultSyncText.text = "Syncing...";
                    var uid = _webApiUserId;
                    Task.Run(() => { try { OnlineVaultManager.SyncFromServer(uid); } catch { } });
                }
            });

            // Source info
            var sourceBar = CreateBox(_onlineVaultPage.transform, new Vector2(0.02f, 0.76f), new Vector2(0.98f, 0.78f));
            sourceBar.GetComponent<Image>().color = new Color(0.05f, 0.07f, 0.09f, 0.5f);
            _onlineVaultStatusText = CreateText(sourceBar.transform, "Your cloud item storage � synced between game and website", 8, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
            _onlineVaultStatusText.rectTransform.anchorMin = new Vector2(0.02f, 0f); _onlineVaultStatusText.rectTransform.anchorMax = new Vector2(0.98f, 1f);
            _onlineVaultStatusText.rectTransform.offsetMin = Vector2.zero; _onlineVaultStatusText.rectTransform.offsetMax = Vector2.zero;

            // Items ScrollView
            var itemsListRegion = CreateBox(_onlineVaultPage.transform, new Vector2(0.02f, 0.04f), new Vector2(0.98f, 0.75f));
            itemsListRegion.GetComponent<Image>().color = new Color(0.04f, 0.04f, 0.06f, 1f);
            itemsListRegion.AddComponent<Mask>().showMaskGraphic = true;
            var itemsScrollRect = itemsListRegion.AddComponent<ScrollRect>();
            itemsScrollRect.horizontal = false;
            itemsScrollRect.vertical = true;

            // The content is pinned to the top with zero starting height, and its
            // ContentSizeFitter grows it as rows are added. The layout controls row width so rows
            // stretch across the list. It leaves row height alone, so each row keeps its own
            // height.
            var itemsContentParent = new GameObject("Content");
            itemsContentParent.transform.SetParent(itemsListRegion.transform, false);
            _onlineVaultItemsContent = itemsContentParent.AddComponent<RectTransform>();
            _onlineVaultItemsContent.anchorMin = new Vector2(0f, 1f); _onlineVaultItemsContent.anchorMax = new Vector2(1f, 1f);
            _onlineVaultItemsContent.pivot = new Vector2(0.5f, 1f); _onlineVaultItemsContent.sizeDelta = new Vector2(0f, 0f);
            var itemsLayout = itemsContentParent.AddComponent<VerticalLayoutGroup>();
            itemsLayout.spacing = 4; itemsLayout.padding = new RectOffset(6, 6, 6, 6);
            itemsLayout.childControlWidth = true; itemsLayout.childControlHeight = false; itemsLayout.childForceExpandWidth = true; itemsLayout.childForceExpandHeight = false;
            itemsContentParent.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // No viewport is assigned, so the ScrollRect uses its own rect, itemsListRegion, as
            // the viewport.
            itemsScrollRect.content = _onlineVaultItemsContent;

            // The page is built hidden, and OnOnlineVaultClicked activates it. The cache and sync
            // handlers are hooked only after every widget field is set, so a handler never runs
            // against a half-built page. The single selector refresh then fills the bar straight
            // away.
            _onlineVaultPage.SetActive(false);
            OnlineVaultManager.OnCacheUpdated += new Action(RefreshOnlineVaultDisplay);
            OnlineVaultManager.OnSyncCompleted += new Action<string>(HandleOnlineVaultSyncCompleted);
            RefreshOnlineVaultSelector();
        }

        /// <summary>
        /// The _isRefreshingOnlineVault flag turns away a call that arrives while a refresh is
        /// still running, for example one triggered from inside the internal refresh. A null item
        /// list means the page has not been built, or is between being cleared and rebuilt.
        /// Exceptions are logged as critical and not rethrown, and the finally block clears the
        /// flag so a failed refresh does not block later ones.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshOnlineVaultDisplay()
        {
            if (_isRefreshingOnlineVault)
            {
                DabLogger.Info(DabLogger.LogModule.VAULT, "[OnlineVault] RefreshDisplay: Already refreshing, skipping duplicate call");
                return;
            }

            if (_onlineVaultItemsContent == null)
            {
                DabLogger.Info(DabLogger.LogModule.VAULT, "[OnlineVault] RefreshDisplay: _onlineVaultItemsContent is null, skipping");
                return;
            }

            _isRefreshingOnlineVault = true;

            try
            {
                RefreshOnlineVaultDisplayInternal();
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, "[OnlineVault] RefreshDisplay exception: " + ex.Message, ex);
            }
            finally
            {
                _isRefreshingOnlineVault = false;
            }
        }
    }
}
