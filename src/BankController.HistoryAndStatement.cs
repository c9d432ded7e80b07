/*
 * Builds and drives two modal panels of the bank UI: a transaction history list with text search
 * and IN/OUT filtering, and an account statement view with date-range tabs. Both panels are built
 * once, start hidden, and are opened from the account detail modal through OnViewHistoryClicked
 * and OnStatementClicked. Both depend on _currentViewedAccount being set. History rows are rebuilt
 * from TransactionStorage whenever the search text or the filter changes, and the previous rows
 * are destroyed first. The statement is one large rich-text Text filled by GenerateStatement and
 * then measured, so the scroll content can be sized to fit it.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Attributes;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text;
using System.Collections.Concurrent;
using Il2CppFishNet;
using UnityEngine.EventSystems;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.UI.Phone.ATM;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.DrugDeal;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Quests;
using System.Net.Http;

namespace DradeNor;

public partial class BankController : MonoBehaviour
{
    // ---------------- 交易历史系统 ----------------
    private void BuildHistoryModal(Transform parent)
    {
        // The anchors make the modal span 70% of the parent's width and 80% of its height, centred
        // in the parent.
        _historyModal = CreateBox(parent, new Vector2(0.15f, 0.1f), new Vector2(0.85f, 0.9f));
        _historyModal.name = "TransactionHistoryModal";
        ApplyModernModalShell(_historyModal);

        // Title
        var titleTxt = CreateText(_historyModal.transform, "TRANSACTION HISTORY", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
        titleTxt.rectTransform.anchorMin = new Vector2(0f, 1f);
        titleTxt.rectTransform.anchorMax = new Vector2(1f, 1f);
        titleTxt.rectTransform.pivot = new Vector2(0.5f, 1f);
        titleTxt.rectTransform.sizeDelta = new Vector2(0f, 40f);
        titleTxt.rectTransform.anchoredPosition = new Vector2(0f, -10f);

        // This strip runs from 86% to 92% of the modal height. The search input fills its left
        // 70%, and the filter toggles fill the right 28%.
        var searchBarGO = new GameObject("HistorySearchBar");
        searchBarGO.transform.SetParent(_historyModal.transform, false);
        var searchBarRT = searchBarGO.AddComponent<RectTransform>();
        searchBarRT.anchorMin = new Vector2(0.05f, 0.86f);
        searchBarRT.anchorMax = new Vector2(0.95f, 0.92f);
        searchBarRT.offsetMin = Vector2.zero;
        searchBarRT.offsetMax = Vector2.zero;

        _historySearchInput = CreateInlineSearchInput(
            searchBarGO.transform,
            "Search history...",
            new Vector2(0f, 0f),
            new Vector2(0.70f, 1f));
        // Every keystroke triggers a full rebuild. The lambda ignores its argument because
        // RebuildTransactionHistory reads _historySearchInput.text itself.
        _historySearchInput.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(new System.Action<string>(_ => RebuildTransactionHistory())));

        var filterGroupGO = new GameObject("HistoryFilterGroup");
        filterGroupGO.transform.SetParent(searchBarGO.transform, false);
        var filterGroupRT = filterGroupGO.AddComponent<RectTransform>();
        filterGroupRT.anchorMin = new Vector2(0.72f, 0f);
        filterGroupRT.anchorMax = new Vector2(1f, 1f);
        filterGroupRT.offsetMin = Vector2.zero;
        filterGroupRT.offsetMax = Vector2.zero;
        // The ToggleGroup keeps the three filter toggles mutually exclusive, so at most one of
        // them is on at a time.
        var toggleGroup = filterGroupGO.AddComponent<ToggleGroup>();

        _historyFilterAll = CreateTabToggle(filterGroupGO.transform, "ALL", new Vector2(0f, 0.1f), new Vector2(0.32f, 0.9f), toggleGroup);
        _historyFilterIn = CreateTabToggle(filterGroupGO.transform, "IN", new Vector2(0.34f, 0.1f), new Vector2(0.66f, 0.9f), toggleGroup);
        _historyFilterOut = CreateTabToggle(filterGroupGO.transform, "OUT", new Vector2(0.68f, 0.1f), new Vector2(1f, 0.9f), toggleGroup);

        // ALL is switched on before any listener is attached, so this initial change does not
        // trigger a rebuild. _historyFilterMode is set by hand to match it.
        _historyFilterAll.isOn = true;
        _historyFilterMode = 0;
        // When the group turns one toggle off, that toggle fires a false event, which each
        // listener ignores. Only the newly selected toggle sets the mode and rebuilds, so each
        // switch causes one rebuild. Mode 0 shows all rows, mode 1 positive amounts, and mode 2
        // negative amounts.
        _historyFilterAll.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(new System.Action<bool>((bool v) =>
        {
            if (!v) return;
            _historyFilterMode = 0;
            RebuildTransactionHistory();
        })));
        _historyFilterIn.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(new System.Action<bool>((bool v) =>
        {
            if (!v) return;
            _historyFilterMode = 1;
            RebuildTransactionHistory();
        })));
        _historyFilterOut.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(new System.Action<bool>((bool v) =>
        {
            if (!v) return;
            _historyFilterMode = 2;
            RebuildTransactionHistory();
        })));

        // Scroll View for transactions
        _historyScrollGO = new GameObject("TransactionScroll");
        _historyScrollGO.transform.SetParent(_historyModal.transform, false);
        var sr = _historyScrollGO.AddComponent<ScrollRect>();
        var sRT = _historyScrollGO.GetComponent<RectTransform>();
        // The viewport spans 20% to 84% of the modal height, which leaves the band below it for
        // the clear button at 8% to 16%.
        sRT.anchorMin = new Vector2(0.05f, 0.2f);
        sRT.anchorMax = new Vector2(0.95f, 0.84f);
        sRT.offsetMin = Vector2.zero;
        sRT.offsetMax = Vector2.zero;
        _historyScrollGO.AddComponent<Image>().color = BankTheme.ScrollBg;
        // The Mask clips rows that scroll outside the viewport, and showMaskGraphic keeps the
        // ScrollBg colour visible behind them.
        _historyScrollGO.AddComponent<Mask>().showMaskGraphic = true;

        // Transaction Content
        _historyContent = new GameObject("HistoryContent");
        _historyContent.transform.SetParent(_historyScrollGO.transform, false);
        var crt = _historyContent.AddComponent<RectTransform>();
        // The content is anchored and pivoted at the top, so raising sizeDelta.y makes it grow
        // downward. The 800 is only an initial height; every rebuild replaces it.
        crt.anchorMin = new Vector2(0f, 1f);
        crt.anchorMax = new Vector2(1f, 1f);
        crt.pivot = new Vector2(0.5f, 1f);
        crt.sizeDelta = new Vector2(0f, 800f);

        // Add vertical layout for transactions
        var vlg = _historyContent.AddComponent<VerticalLayoutGroup>();
        // The layout group controls row width only. Each row's height comes from its
        // LayoutElement, and those heights must equal the ones summed in
        // RebuildTransactionHistory.
        vlg.childControlHeight = false;
        vlg.childControlWidth = true;
        vlg.childForceExpandHeight = false;
        vlg.childForceExpandWidth = true;
        vlg.spacing = 5f;
        vlg.padding = new RectOffset(10, 10, 10, 10);

        sr.content = crt;
        sr.horizontal = false;
        sr.vertical = true;
        sr.scrollSensitivity = 25f;
        // Clamped movement stops the content from being dragged past its top or bottom edge.
        // Horizontal scrolling is switched off.
        sr.movementType = ScrollRect.MovementType.Clamped;

        // Clear History button
        var clearBtn = new GameObject("ClearHistoryButton");
        clearBtn.transform.SetParent(_historyModal.transform, false);
        var btnRT = clearBtn.AddComponent<RectTransform>();
        btnRT.anchorMin = new Vector2(0.3f, 0.08f);
        btnRT.anchorMax = new Vector2(0.7f, 0.16f);
        btnRT.offsetMin = Vector2.zero;
        btnRT.offsetMax = Vector2.zero;

        var btnImg = clearBtn.AddComponent<Image>();
        btnImg.color = new Color(0.8f, 0.3f, 0.3f);
        var btn = clearBtn.AddComponent<Button>();
        btn.targetGraphic = btnImg;
        // Clicking deletes the stored transactions of the viewed account straight away; there is
        // no confirmation step.
        btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new System.Action(OnClearHistoryClicked)));

        var btnText = CreateText(clearBtn.transform, "CLEAR HISTORY", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
        btnText.rectTransform.anchorMin = Vector2.zero;
        btnText.rectTransform.anchorMax = Vector2.one;
        btnText.rectTransform.offsetMin = Vector2.zero;
        btnText.rectTransform.offsetMax = Vector2.zero;
        // The same name given to the button GameObject above is passed here, so the two strings
        // must stay in step.
        StyleButtonInRoot(_historyModal, "ClearHistoryButton", false, true, true);

        // Close button
        var closeBtn = UiBuilders.CreateButtonTopRight(_historyModal.transform, "✕", 40, 40, new Vector2(-10, -10), new System.Action(CloseHistoryModal), _font);
        var cImg = closeBtn.GetComponent<Image>();
        if (cImg != null)
        {
            cImg.color = new Color(0.8f, 0.2f, 0.2f);
        }

        // The modal is built hidden. OnViewHistoryClicked fills it and shows it.
        _historyModal.SetActive(false);
    }

    private void CloseHistoryModal()
    {
        if (_historyModal != null) _historyModal.SetActive(false);
        // It returns to the account detail view only when both an account and the detail modal
        // exist. Otherwise it falls back to the dashboard and removes the dim overlay.
        if (_currentViewedAccount != null && _accountDetailModal != null)
        {
            if (_modalDim != null) _modalDim.SetActive(true);
            _accountDetailModal.SetActive(true);
            UpdateUrl("/account/" + _currentViewedAccount.Last4);
        }
        else
        {
            if (_modalDim != null) _modalDim.SetActive(false);
            UpdateUrl("/dashboard");
        }
    }

    private void OnViewHistoryClicked()
    {
        // The null check comes before any other step, so with no account selected the detail modal
        // stays open and nothing changes.
        if (_currentViewedAccount == null) return;
        _accountDetailModal.SetActive(false);
        UpdateUrl("/account/" + _currentViewedAccount.Last4 + "/history");
        // The list is rebuilt before the modal is shown, so it opens with current storage contents
        // and the current search and filter.
        RebuildTransactionHistory();
        _historyModal.SetActive(true);
    }

    private void RebuildTransactionHistory()
    {
        // Without the content object or a viewed account there is nothing to build, and the old
        // rows are left in place.
        if (_historyContent == null || _currentViewedAccount == null) return;

        // Clear old rows
        for (int i = _historyContent.transform.childCount - 1; i >= 0; i--)
        {
            var child = _historyContent.transform.GetChild(i);
            if (child != null) UnityEngine.Object.Destroy(child.gameObject);
        }

        var historyRT = _historyContent.GetComponent<RectTransform>();
        // The full list is reloaded from storage on each rebuild, keyed by accounts path, current
        // user and account number.
        var txList = TransactionStorage.LoadTransactions(Main.AccountsPath, _currentUser, _currentViewedAccount.AccountNumber);
        // The search text is trimmed and lowercased. A missing input yields an empty string, which
        // turns text filtering off.
        string search = (_historySearchInput != null ? _historySearchInput.text : "")?.Trim().ToLowerInvariant() ?? "";
        int mode = _historyFilterMode;
        var filtered = new List<Transaction>();
        foreach (var tx in txList)
        {
            // A zero amount fails both the IN and OUT tests, so it appears only under ALL.
            if (mode == 1 && tx.Amount <= 0f) continue;
            if (mode == 2 && tx.Amount >= 0f) continue;
            if (!string.IsNullOrEmpty(search))
            {
                // Null fields become empty strings when concatenated. Amount uses the invariant
                // culture so a decimal point always matches. The test is a substring test, so
                // searching "12" also matches an amount of 112.5.
                string haystack = (tx.Type + " " + tx.Description + " " + tx.Timestamp + " " + tx.ShopName + " " + tx.ItemsList + " " + tx.PaymentMethod + " " + tx.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToLowerInvariant();
                if (!haystack.Contains(search)) continue;
            }
            filtered.Add(tx);
        }

        if (filtered.Count == 0)
        {
            // The message tells apart an account with no transactions from one whose transactions
            // are all hidden by the search or filter.
            string msg = txList.Count == 0 ? "No transactions yet." : "No matching transactions.";
            var noTxTxt = CreateText(_historyContent.transform, msg, 16, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            noTxTxt.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 100f);

            // Set proper content height for empty state
            if (historyRT != null)
            {
                // The empty state gets a fixed 120 height, enough for the 100-high message plus
                // padding.
                historyRT.sizeDelta = new Vector2(0f, 120f);
            }
            return;
        }

        // Calculate total content height needed
        float totalHeight = 0f;
        // These heights must match CreateTransactionRow: 85 when a shop or items list is present,
        // 60 otherwise.
        foreach (var tx in filtered)
        {
            bool hasPOS = !string.IsNullOrEmpty(tx.ShopName) || !string.IsNullOrEmpty(tx.ItemsList);
            totalHeight += hasPOS ? 85f : 60f; // match row heights
        }
        // Worked example: two POS rows and one plain row give 20 (10 top plus 10 bottom padding) +
        // 85 + 85 + 60, plus 2 × 5 spacing, which is 260. A single plain row gives 80, which the
        // next line raises to the 200 minimum.
        float contentHeight = 20f + totalHeight + ((filtered.Count - 1) * 5f); // padding + rows + spacing
        if (contentHeight < 200f) contentHeight = 200f;

        foreach (var tx in filtered)
        {
            CreateTransactionRow(_historyContent.transform, tx);
        }

        // Set scroll content height dynamically
        if (historyRT != null)
        {
            historyRT.sizeDelta = new Vector2(0f, contentHeight);
        }

        // Force layout update
        LayoutRebuilder.ForceRebuildLayoutImmediate(historyRT);
        Canvas.ForceUpdateCanvases();
    }

    [HideFromIl2Cpp]
    private void CreateTransactionRow(Transform parent, Transaction t)
    {
        var rowGO = new GameObject("TransactionRow");
        rowGO.transform.SetParent(parent, false);

        // This is the same POS test used when summing heights, so each row's height agrees with
        // the precomputed content height.
        bool hasPOS = !string.IsNullOrEmpty(t.ShopName) || !string.IsNullOrEmpty(t.ItemsList);
        float rowHeight = hasPOS ? 85f : 60f;
        var rowRT = rowGO.AddComponent<RectTransform>();
        // Width is left at 0 because the parent layout group controls width and stretches the row.
        rowRT.sizeDelta = new Vector2(0f, rowHeight);

        var layout = rowGO.AddComponent<LayoutElement>();
        layout.minHeight = rowHeight;
        layout.preferredHeight = rowHeight;

        rowGO.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);

        string timeStr = "Unknown Date";
        // DateTime.Parse uses the current culture. A null or unparseable timestamp throws, the
        // exception is swallowed, and "Unknown Date" remains. The format is month abbreviation,
        // two-digit day, four-digit year and 12-hour time with AM/PM.
        try { timeStr = DateTime.Parse(t.Timestamp).ToString("MMM dd, yyyy hh:mm tt"); } catch { }

        // Zero counts as incoming and is shown green with "+". Negative amounts get no sign text
        // because the amount is printed through Abs; only the red colour marks them. For example,
        // -25 shows as red 25 and +25 as green +25, both through GameBalances.Format.
        var amtColor = t.Amount >= 0f ? new Color(0.13f, 0.83f, 0.39f) : new Color(1f, 0.35f, 0.35f);
        string sign = t.Amount >= 0f ? "+" : "";

        // Build description based on transaction type
        var sb = new System.Text.StringBuilder();

        if (hasPOS)
        {
            // Only this POS branch falls back to "Transaction" for a null Type. The plain branch
            // below prints Type as it is.
            string headerText = t.Type ?? "Transaction";
            if (!string.IsNullOrEmpty(t.ShopName))
            {
                sb.Append($"<b>{headerText}</b>  <color=#4FC3F7><size=11>?? {t.ShopName}</size></color>");
            }
            else
            {
                sb.Append($"<b>{headerText}</b>");
            }

            // Items section
            if (!string.IsNullOrEmpty(t.ItemsList))
            {
                sb.Append("\n<size=10>");
                // Items are split on '|', and blank entries are skipped. For "a|b|c|d|e" the loop
                // appends a, b and c, and on reaching d it appends "+2 more" (5 − 3) and stops,
                // giving "a, b, c, +2 more".
                var items = t.ItemsList.Split('|');
                int shown = 0;
                foreach (var item in items)
                {
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    if (shown > 0) sb.Append(", ");
                    if (shown < 3)
                    {
                        sb.Append(item.Trim());
                        shown++;
                    }
                    else
                    {
                        sb.Append($"+{items.Length - 3} more");
                        break;
                    }
                }
                sb.Append("</size>");
            }
            else if (!string.IsNullOrEmpty(t.Description))
            {
                sb.Append($"\n<size=11>{t.Description}</size>");
            }

            // Item count tag
            if (t.TotalItems > 0)
            {
                sb.Append($"\n<size=9><color=#AAAAAA>{t.TotalItems} item(s)</color></size>");
            }
        }
        else
        {
            sb.Append($"<b>{t.Type}</b>\n<size=11>{t.Description}</size>");
        }

        // Description text (left side)
        var descTxt = CreateText(rowGO.transform, sb.ToString(), 13, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.92f, 0.92f, 0.92f));
        // The description takes the left 55% of the row, and the amount and date take the
        // remaining 45%.
        descTxt.rectTransform.anchorMin = new Vector2(0f, 0f);
        descTxt.rectTransform.anchorMax = new Vector2(0.55f, 1f);
        descTxt.rectTransform.offsetMin = new Vector2(10f, 5f);
        descTxt.rectTransform.offsetMax = new Vector2(-5f, -5f);

        // Amount and date (right side, narrower)
        var detailTxt = CreateText(rowGO.transform,
            $"<color=#{ColorUtility.ToHtmlStringRGB(amtColor)}><b>{sign}{GameBalances.Format(System.Math.Abs(t.Amount))}</b></color>\n<size=10>{timeStr}</size>",
            13, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.92f, 0.92f, 0.92f));
        detailTxt.rectTransform.anchorMin = new Vector2(0.55f, 0f);
        detailTxt.rectTransform.anchorMax = new Vector2(1f, 1f);
        detailTxt.rectTransform.offsetMin = new Vector2(5f, 5f);
        detailTxt.rectTransform.offsetMax = new Vector2(-10f, -5f);
    }

    private void OnClearHistoryClicked()
    {
        if (_currentViewedAccount == null) return;
        // Rebuilding after the clear refreshes the list immediately. It shows "No transactions
        // yet." whenever the reload comes back empty.
        TransactionStorage.ClearTransactions(Main.AccountsPath, _currentUser, _currentViewedAccount.AccountNumber);
        RebuildTransactionHistory();
    }

    // ------- 交易历史系统 End -------

    // ------- Statement 内部弹窗 -------
    [HideFromIl2Cpp]
    private void BuildStatementModal(Transform parent)
    {
        // The statement modal is larger than the history modal, spanning 76% of the width and 88%
        // of the height.
        _statementModal = CreateBox(parent, new Vector2(0.12f, 0.06f), new Vector2(0.88f, 0.94f));
        _statementModal.name = "StatementModal";
        ApplyModernModalShell(_statementModal);

        var titleTxt = CreateText(_statementModal.transform, "ACCOUNT STATEMENT", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
        titleTxt.rectTransform.anchorMin = new Vector2(0f, 1f);
        titleTxt.rectTransform.anchorMax = new Vector2(1f, 1f);
        titleTxt.rectTransform.pivot = new Vector2(0.5f, 1f);
        titleTxt.rectTransform.sizeDelta = new Vector2(0f, 40f);
        titleTxt.rectTransform.anchoredPosition = new Vector2(0f, -10f);

        var subtitle = CreateText(_statementModal.transform, "Filter by date range and review statement details.", 11, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextDim);
        subtitle.rectTransform.anchorMin = new Vector2(0.06f, 0.92f);
        subtitle.rectTransform.anchorMax = new Vector2(0.94f, 0.95f);
        subtitle.rectTransform.offsetMin = Vector2.zero;
        subtitle.rectTransform.offsetMax = Vector2.zero;

        var rangeBarGO = new GameObject("StatementRangeBar");
        rangeBarGO.transform.SetParent(_statementModal.transform, false);
        var rangeBarRT = rangeBarGO.AddComponent<RectTransform>();
        rangeBarRT.anchorMin = new Vector2(0.06f, 0.85f);
        rangeBarRT.anchorMax = new Vector2(0.64f, 0.90f);
        rangeBarRT.offsetMin = Vector2.zero;
        rangeBarRT.offsetMax = Vector2.zero;

        var barBg = rangeBarGO.AddComponent<Image>();
        // The bar colour is chosen from BankTheme.IsDark once, when the modal is built.
        barBg.color = BankTheme.IsDark ? new Color(0.12f, 0.12f, 0.16f, 0.95f) : new Color(0.90f, 0.90f, 0.94f, 0.95f);

        // Tab i corresponds to index i in _statementRangeIndex. The three parallel arrays must
        // each hold at least four slots.
        string[] ranges = { "ALL", "7D", "30D", "90D" };
        // Each tab takes a quarter of the bar width. For example, i = 1 spans 0.25 to 0.5.
        float segmentWidth = 1f / ranges.Length;
        for (int i = 0; i < ranges.Length; i++)
        {
            // The loop variable is copied into idx so that each lambda captures its own index
            // instead of sharing i.
            int idx = i;
            var tabGO = new GameObject("StatementRange_" + ranges[i]);
            tabGO.transform.SetParent(rangeBarGO.transform, false);
            var tabRT = tabGO.AddComponent<RectTransform>();
            tabRT.anchorMin = new Vector2(i * segmentWidth, 0f);
            tabRT.anchorMax = new Vector2((i + 1) * segmentWidth, 1f);
            tabRT.offsetMin = new Vector2(2f, 2f);
            tabRT.offsetMax = new Vector2(-2f, -2f);
            var tabImg = tabGO.AddComponent<Image>();
            _statementRangeButtonImages[i] = tabImg;
            var tabBtn = tabGO.AddComponent<Button>();
            _statementRangeButtons[i] = tabBtn;
            tabBtn.targetGraphic = tabImg;
            var proxy = tabGO.AddComponent<ButtonActionProxy>();
            // The managed lambda is registered with ButtonActionProxy to obtain an id. The proxy
            // component stores that id, and the button's listener calls proxy.Invoke.
            int proxyId = ButtonActionProxy.Register(new System.Action(() => SetStatementRange(idx)));
            proxy.SetId(proxyId);
            tabBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new System.Action(proxy.Invoke)));
            var tabTxt = CreateText(tabGO.transform, ranges[i], 12, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            tabTxt.rectTransform.anchorMin = Vector2.zero;
            tabTxt.rectTransform.anchorMax = Vector2.one;
            tabTxt.rectTransform.offsetMin = Vector2.zero;
            tabTxt.rectTransform.offsetMax = Vector2.zero;
            _statementRangeButtonTexts[i] = tabTxt;
        }

        // Scroll View (与 Transaction History 一样的结构)
        var statementScrollGO = new GameObject("StatementScroll");
        statementScrollGO.transform.SetParent(_statementModal.transform, false);
        var sr = statementScrollGO.AddComponent<ScrollRect>();
        var sRT = statementScrollGO.GetComponent<RectTransform>();
        sRT.anchorMin = new Vector2(0.03f, 0.04f);
        sRT.anchorMax = new Vector2(0.97f, 0.84f);
        sRT.offsetMin = Vector2.zero;
        sRT.offsetMax = Vector2.zero;
        statementScrollGO.AddComponent<Image>().color = BankTheme.ScrollBg;
        statementScrollGO.AddComponent<Mask>().showMaskGraphic = true;

        var statementContent = new GameObject("StatementContent");
        statementContent.transform.SetParent(statementScrollGO.transform, false);
        var crt = statementContent.AddComponent<RectTransform>();
        crt.anchorMin = new Vector2(0f, 1f);
        crt.anchorMax = new Vector2(1f, 1f);
        crt.pivot = new Vector2(0.5f, 1f);
        // The 800 is only a starting height; RefreshStatementModalContent resizes both this
        // content and the text to the measured statement height.
        crt.sizeDelta = new Vector2(0f, 800f);

        // 单个 Text 行：和交易历史的思路类似，用一个大 Text 展示整份对账单
        var textGO = new GameObject("StatementText");
        textGO.transform.SetParent(statementContent.transform, false);
        _statementText = textGO.AddComponent<Text>();
        _statementText.font = _font;
        _statementText.fontSize = 14;
        _statementText.color = new Color(0.90f, 0.90f, 0.90f); // 与其他界面一致的浅灰白
        _statementText.alignment = TextAnchor.UpperLeft;
        _statementText.horizontalOverflow = HorizontalWrapMode.Wrap;
        // The text wraps at the rect's width but may extend past its height, so long statements
        // are never cut off before they are measured.
        _statementText.verticalOverflow = VerticalWrapMode.Overflow;
        _statementText.supportRichText = true;

        var textRT = _statementText.rectTransform;
        textRT.anchorMin = new Vector2(0f, 1f);
        textRT.anchorMax = new Vector2(1f, 1f);
        textRT.pivot = new Vector2(0.5f, 1f);
        textRT.offsetMin = Vector2.zero;
        textRT.offsetMax = Vector2.zero;
        textRT.sizeDelta = new Vector2(-32f, 800f); // 左右各留 16px 边距

        sr.content = crt;
        sr.horizontal = false;
        sr.vertical = true;
        sr.scrollSensitivity = 30f;
        // Scrolling is vertical only and clamped at the edges, the same as in the history list.
        sr.movementType = ScrollRect.MovementType.Clamped;

        // 关闭按钮（回到 Account 详情）
        var closeBtn = UiBuilders.CreateButtonTopRight(_statementModal.transform, "✕", 40, 40, new Vector2(-10, -10), new System.Action(() =>
        {
            _statementModal.SetActive(false);
            _accountDetailModal.SetActive(true);
        }), _font);
        var cImg = closeBtn.GetComponent<Image>();
        if (cImg != null) cImg.color = new Color(0.8f, 0.2f, 0.2f);

        // The ALL tab is highlighted as the starting state, before any account is shown.
        _statementRangeIndex = 0;
        UpdateStatementRangeVisuals();
        _statementModal.SetActive(false);
    }

    [HideFromIl2Cpp]
    private void SetStatementRange(int index)
    {
        // Clamping keeps the index inside the button array. With four tabs, an index of 7 becomes
        // 3 and -1 becomes 0.
        _statementRangeIndex = Mathf.Clamp(index, 0, _statementRangeButtons.Length - 1);
        UpdateStatementRangeVisuals();
        RefreshStatementModalContent();
    }

    [HideFromIl2Cpp]
    private void UpdateStatementRangeVisuals()
    {
        // Only the tab whose index equals _statementRangeIndex is styled as active.
        for (int i = 0; i < _statementRangeButtons.Length; i++)
        {
            bool active = i == _statementRangeIndex;
            ApplyTabButtonVisual(_statementRangeButtons[i], _statementRangeButtonImages[i], _statementRangeButtonTexts[i], active);
        }
    }

    [HideFromIl2Cpp]
    private void RefreshStatementModalContent()
    {
        // Without the text component or a viewed account, the previous statement text is kept.
        if (_statementText == null || _currentViewedAccount == null) return;

        string content = GenerateStatement(_currentViewedAccount);
        _statementText.text = content;

        // The height is measured with the text's own generator and its current rect size, so
        // wrapping matches the real width. Forcing scaleFactor to 1 keeps the result in layout
        // units rather than canvas-scaled pixels.
        var gen = _statementText.cachedTextGenerator;
        var settings = _statementText.GetGenerationSettings(_statementText.rectTransform.rect.size);
        settings.scaleFactor = 1f;
        var preferred = gen.GetPreferredHeight(content, settings);

        // The measured height gets 32 of padding and has a floor of 400. For example, a preferred
        // height of 950 becomes 982, and 200 becomes 400.
        float contentHeight = Mathf.Max(preferred + 32f, 400f);
        // The parent is StatementContent, the ScrollRect's content, so resizing it sets how far
        // the view can scroll. The text is resized to the same height.
        var scrollRT = _statementText.rectTransform.parent.GetComponent<RectTransform>();
        if (scrollRT != null)
            scrollRT.sizeDelta = new Vector2(0f, contentHeight);
        _statementText.rectTransform.sizeDelta = new Vector2(-32f, contentHeight);
    }

    [HideFromIl2Cpp]
    private void OnStatementClicked()
    {
        if (_currentViewedAccount == null) return;

        UpdateUrl("/account/" + _currentViewedAccount.Last4 + "/statement");

        // Each opening resets the range to ALL, discarding the tab chosen during the previous
        // visit.
        _statementRangeIndex = 0;
        UpdateStatementRangeVisuals();
        // The content is refreshed before the swap, so the modal appears already filled for the
        // current account.
        RefreshStatementModalContent();

        _accountDetailModal.SetActive(false);
        _statementModal.SetActive(true);
    }

    // ------- Statement 内部视图 End -------
}
