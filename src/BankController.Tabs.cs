/*
 * Builds and drives two modal dialogs of the bank screen. The open-account form collects an
 * account type, a name, a deposit and a funding source, and its CREATE button runs
 * OnCreateAccountConfirm. That method validates the input, spends the deposit from GameBalances,
 * adds a BankSubAccount to _subAccounts, saves, and then refreshes the dependent UI. The
 * account-detail modal has an OVERVIEW page and an ACTIONS page that share one content rect.
 * BuildAccountDetailTabBar fills the button arrays, which SwitchAccountDetailTab then indexes
 * together with _accountDetailTabPages. So the tab bar must be built, and both pages assigned,
 * before any switch. Both modals are built hidden.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using MelonLoader;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime;
using TMPro;

namespace DradeNor;

public partial class BankController : MonoBehaviour
{
    private void BuildOpenAccountModal(Transform parent)
    {
        // Anchors are fractions of the parent, so the modal covers the middle 52% of the width
        // (0.24 to 0.76) and 60% of the height (0.2 to 0.8), and it scales with the screen.
        _openAccountModal = CreateBox(parent, new Vector2(0.24f, 0.2f), new Vector2(0.76f, 0.8f));
        _openAccountModal.name = "OpenAccountModal";
        ApplyModernModalShell(_openAccountModal);

        Text titleText = CreateText(_openAccountModal.transform, "OPEN NEW ACCOUNT", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f,0.72f,0.36f));
        // The title is pinned to the top edge across the full width, with a height of 44 px and
        // its top 8 px below the modal's top.
        titleText.rectTransform.anchorMin = new Vector2(0f,1f); titleText.rectTransform.anchorMax = new Vector2(1f,1f); titleText.rectTransform.pivot = new Vector2(0.5f,1f);
        titleText.rectTransform.sizeDelta = new Vector2(0f,44f); titleText.rectTransform.anchoredPosition = new Vector2(0f,-8f);

        Text subtitle = CreateText(_openAccountModal.transform, "Choose account type, set details, and pick a funding source.", 11, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextDim);
        subtitle.rectTransform.anchorMin = new Vector2(0.06f, 0.78f); subtitle.rectTransform.anchorMax = new Vector2(0.94f, 0.82f);
        subtitle.rectTransform.offsetMin = Vector2.zero; subtitle.rectTransform.offsetMax = Vector2.zero;

        // Starts empty and is the only place OnCreateAccountConfirm reports a failed check; rich
        // text is enabled so a message may carry markup.
        _openAccountError = CreateText(_openAccountModal.transform, "", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
        _openAccountError.rectTransform.anchorMin = new Vector2(0.06f, 0.74f); _openAccountError.rectTransform.anchorMax = new Vector2(0.94f, 0.78f);
        _openAccountError.rectTransform.offsetMin = Vector2.zero; _openAccountError.rectTransform.offsetMax = Vector2.zero;
        _openAccountError.supportRichText = true;

        // From top to bottom the sections stack without overlap: type card 0.62 to 0.74, name 0.48
        // to 0.62, deposit 0.32 to 0.48, funding card 0.16 to 0.30.
        GameObject typeCard = CreateBox(_openAccountModal.transform, new Vector2(0.08f, 0.62f), new Vector2(0.92f, 0.74f));
        typeCard.name = "OpenAccountTypeCard";
        Image typeCardImg = typeCard.GetComponent<Image>();
        if (typeCardImg != null)
            typeCardImg.color = BankTheme.CardBg;
        Outline typeCardOutline = typeCard.AddComponent<Outline>();
        typeCardOutline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
        typeCardOutline.effectDistance = new Vector2(1f, -1f);

        GameObject fundingCard = CreateBox(_openAccountModal.transform, new Vector2(0.08f, 0.16f), new Vector2(0.92f, 0.3f));
        fundingCard.name = "OpenAccountFundingCard";
        Image fundingCardImg = fundingCard.GetComponent<Image>();
        if (fundingCardImg != null)
            fundingCardImg.color = BankTheme.CardBg;
        Outline fundingCardOutline = fundingCard.AddComponent<Outline>();
        fundingCardOutline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
        fundingCardOutline.effectDistance = new Vector2(1f, -1f);

        // The ToggleGroup lives on its own full-stretch object rather than on the type card. The
        // toggles are still parented to the card for layout, yet this group keeps at most one
        // account type on.
        GameObject toggleGroupsUi = new GameObject("TypeToggleGroup");
        toggleGroupsUi.transform.SetParent(_openAccountModal.transform, false);
        RectTransform tgRt = toggleGroupsUi.AddComponent<RectTransform>();
        tgRt.anchorMin = Vector2.zero; tgRt.anchorMax = Vector2.one; tgRt.offsetMin = Vector2.zero; tgRt.offsetMax = Vector2.zero;
        ToggleGroup typeToggleGroup = toggleGroupsUi.AddComponent<ToggleGroup>();
        // The three type toggles split the card width as 0.03 to 0.34, 0.36 to 0.67 and 0.69 to
        // 0.98, with a 0.02 gap between neighbours.
        _toggleChecking = CreateTabToggle(typeCard.transform, "CHECKING", new Vector2(0.03f, 0.16f), new Vector2(0.34f, 0.9f), typeToggleGroup);
        _toggleSavings = CreateTabToggle(typeCard.transform, "SAVINGS", new Vector2(0.36f, 0.16f), new Vector2(0.67f, 0.9f), typeToggleGroup);
        _toggleInvestment = CreateTabToggle(typeCard.transform, "INVESTMENT", new Vector2(0.69f, 0.16f), new Vector2(0.98f, 0.9f), typeToggleGroup);

        _friendlyNameInput = CreateModalInputCard(_openAccountModal.transform, "FRIENDLY NAME", "e.g. Bills / Main Checking", new Vector2(0.08f, 0.48f), new Vector2(0.92f, 0.62f));
        ForceInputFieldVisualState(_friendlyNameInput);
        _depositInput = CreateModalInputCard(_openAccountModal.transform, "INITIAL DEPOSIT", "e.g. 1000", new Vector2(0.08f, 0.32f), new Vector2(0.92f, 0.48f));
        // IntegerNumber limits typing to digits and a leading minus sign, so a negative value can
        // still reach the confirm step, where it is rejected.
        _depositInput.contentType = InputField.ContentType.IntegerNumber;
        ForceInputFieldVisualState(_depositInput);

        GameObject fundingGroups = new GameObject("FundingToggleGroup");
        fundingGroups.transform.SetParent(_openAccountModal.transform, false);
        RectTransform fgRt = fundingGroups.AddComponent<RectTransform>();
        fgRt.anchorMin = Vector2.zero; fgRt.anchorMax = Vector2.one; fgRt.offsetMin = Vector2.zero; fgRt.offsetMax = Vector2.zero;
        // This is a second, separate group, so choosing a funding source never clears the chosen
        // account type.
        ToggleGroup fundingToggleGroup = fundingGroups.AddComponent<ToggleGroup>();
        Text fundingLabel = CreateText(fundingCard.transform, "FUNDING SOURCE", 14, FontStyle.Bold, TextAnchor.UpperLeft, new Color(0.8f,0.8f,0.8f));
        fundingLabel.rectTransform.anchorMin = new Vector2(0.03f, 0.6f); fundingLabel.rectTransform.anchorMax = new Vector2(0.97f, 0.95f);
        fundingLabel.rectTransform.offsetMin = Vector2.zero; fundingLabel.rectTransform.offsetMax = Vector2.zero;
        _fundCash = CreateTabToggle(fundingCard.transform, "CASH", new Vector2(0.03f, 0.1f), new Vector2(0.48f, 0.55f), fundingToggleGroup);
        _fundCard = CreateTabToggle(fundingCard.transform, "CARD", new Vector2(0.52f, 0.1f), new Vector2(0.97f, 0.55f), fundingToggleGroup);

        // The defaults preselect Checking and Cash, so a fresh form passes both selection checks
        // in OnCreateAccountConfirm.
        _toggleChecking.isOn = true;
        _fundCash.isOn = true;

        // CANCEL only hides this modal and the shared _modalDim overlay. It does not clear the
        // inputs or the error text.
        UiBuilders.CreateButtonSplit(_openAccountModal.transform, "CREATE", "CANCEL", -292f, 220f, 50f, OnCreateAccountConfirm, () => {
            _openAccountModal.SetActive(false); _modalDim.SetActive(false);
        }, _font);
        // These helpers receive the button labels, so renaming a button means changing the same
        // string in CreateButtonSplit and in all three calls.
        StyleButtonInRoot(_openAccountModal, "CREATE", true, false, true);
        StyleButtonInRoot(_openAccountModal, "CANCEL", false, false, true);
        PlaceSplitButtonsAtBottom(_openAccountModal, "CREATE", "CANCEL", 12f, 220f, 24f, 50f);

        _openAccountModal.SetActive(false);
    }

    private void OnCreateAccountConfirm()
    {
        // Every failed check below sets this message and returns before any money is spent.
        // Clearing it first stops a message from an earlier attempt lingering.
        _openAccountError.text = "";
        // A missing toggle counts as off, so a null reference ends in a validation message rather
        // than an exception.
        bool wantChecking = _toggleChecking != null && _toggleChecking.isOn;
        bool wantSavings = _toggleSavings != null && _toggleSavings.isOn;
        bool wantInvestment = _toggleInvestment != null && _toggleInvestment.isOn;
        if (!wantChecking && !wantSavings && !wantInvestment) { _openAccountError.text = "Select account type."; return; }
        bool wantCash = _fundCash != null && _fundCash.isOn;
        bool wantCard = _fundCard != null && _fundCard.isOn;
        if (!wantCash && !wantCard) { _openAccountError.text = "Select Cash or Card for funding."; return; }
        // A name shorter than 2 characters after trimming falls back to a type default. For
        // example, "A" with Savings on becomes "Savings Account". The precedence is Investment,
        // then Savings, then Checking.
        string friendly = (_friendlyNameInput?.text ?? "").Trim();
        if (friendly.Length < 2)
            friendly = wantInvestment ? "Investment Account" : (wantSavings ? "Savings Account" : "Checking Account");
        // The reserved-name checks run after the fallback and ignore case, so "game funds" is
        // rejected too, while the default names never match either reserved name.
        if (string.Equals(friendly, "Game Funds", StringComparison.OrdinalIgnoreCase)) {
            _openAccountError.text = "Reserved name. 'Game Funds' accounts are created automatically by games.";
            return;
        }
        if (string.Equals(friendly, "Paper Trading", StringComparison.OrdinalIgnoreCase)) {
             _openAccountError.text = "Reserved name. 'Paper Trading' accounts are created via crypto exchange.";
             return;
        }
        string depStr = (_depositInput?.text ?? "").Trim();
        // The invariant parse with NumberStyles.Any accepts forms such as "1,000" (giving 1000) or
        // a currency symbol. If that fails, the current-culture parse is tried. When both fail,
        // initialDeposit is left at 0 and the next check rejects it.
        if (!float.TryParse(depStr, NumberStyles.Any, CultureInfo.InvariantCulture, out float initialDeposit))
            float.TryParse(depStr, out initialDeposit);
        // This rejects zero, negatives and unparseable text in a single test.
        if (initialDeposit <= 0f) { _openAccountError.text = "Enter a valid initial deposit."; return; }
        FundingSource fundingSource = wantCash ? FundingSource.Cash : FundingSource.Card;
        // The deposit is taken from the game balance before the account exists, so a failed spend
        // leaves no account behind. Once the spend succeeds, none of the later steps returns
        // early.
        if (!GameBalances.TrySpend(initialDeposit, fundingSource, "Initial Deposit")) { _openAccountError.text = "Insufficient funds for that funding source."; return; }
        var sub = new BankSubAccount { FriendlyName = friendly };
        // The type follows the same Investment, Savings, Checking precedence as the default name
        // and the notification label.
        if (wantInvestment) sub.Type = BankSubAccountType.Investment;
        else if (wantSavings) sub.Type = BankSubAccountType.Savings;
        else sub.Type = BankSubAccountType.Checking;
        sub.RoutingNumber = GenerateRoutingNumber9();
        sub.AccountNumber = GenerateAccountNumber12();
        // With cash funding and laundering enforced, the whole deposit is held as unlaundered. For
        // example, 1000 in cash gives Balance 0 and UnlaunderedBalance 1000. Card funding, or
        // enforcement off, puts all 1000 into Balance.
        if (fundingSource == FundingSource.Cash && DealerSettingsUI.IsLaunderingEnforced) {
            sub.Balance = 0f;
            sub.UnlaunderedBalance = initialDeposit;
        } else {
            sub.Balance = initialDeposit;
        }
        // Investment accounts get a local-time timestamp in a fixed format. Other types leave
        // LastInvestmentUpdate unset here.
        if (wantInvestment) sub.LastInvestmentUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        _subAccounts.Add(sub);
        // The account list is persisted before the game save is forced and before the visible list
        // is rebuilt.
        SaveUserBankAccounts();
        // The game-purchase dropdown is refreshed only when both of its UI pieces exist, so the
        // new account appears there without reopening the shop.
        if (_gamePurchaseAccountDropdown != null && _gamePurchaseStatusText != null)
            ShopPaymentUI.RefreshAccountDropdown(_gamePurchaseAccountDropdown, _gamePurchaseStatusText, this);
        ForceGameSave();
        // The notification receives the type label and the freshly generated account number.
        BankContact.NotifyNewAccount(wantInvestment ? "Investment" : (wantSavings ? "Savings" : "Checking"), sub.AccountNumber);
        RebuildAccountsList();
        _openAccountModal.SetActive(false); _modalDim.SetActive(false);
    }

    private void BuildAccountDetailModal(Transform parent)
    {
        // The modal spans 0.23 to 0.77 of the width and 0.09 to 0.91 of the height, which is
        // taller than the open-account form.
        _accountDetailModal = CreateBox(parent, new Vector2(0.23f, 0.09f), new Vector2(0.77f, 0.91f));
        _accountDetailModal.name = "AccountDetailModal";
        Image accountDetailModalImg = _accountDetailModal.GetComponent<Image>();
        if (accountDetailModalImg != null)
            accountDetailModalImg.color = BankTheme.PanelBg;
        Outline accountDetailModalOutline = _accountDetailModal.AddComponent<Outline>();
        accountDetailModalOutline.effectColor = BankTheme.IsDark ? new Color(0.28f, 0.28f, 0.34f, 1f) : new Color(0.62f, 0.62f, 0.68f, 1f);
        accountDetailModalOutline.effectDistance = new Vector2(2f, -2f);
        ApplySoftShadow(_accountDetailModal, 0.28f, -3f);

        // The header band sits at 0.88 to 0.97 of the height and stops at 0.90 of the width,
        // leaving the top-right corner to the 40 px close button added below.
        GameObject accountDetailHeaderCard = new GameObject("AccountHeaderCard");
        accountDetailHeaderCard.transform.SetParent(_accountDetailModal.transform, false);
        RectTransform accountDetailHeaderRt = accountDetailHeaderCard.AddComponent<RectTransform>();
        accountDetailHeaderRt.anchorMin = new Vector2(0.04f, 0.88f);
        accountDetailHeaderRt.anchorMax = new Vector2(0.90f, 0.97f);
        accountDetailHeaderRt.offsetMin = Vector2.zero;
        accountDetailHeaderRt.offsetMax = Vector2.zero;
        Image accountDetailHeaderImage = accountDetailHeaderCard.AddComponent<Image>();
        accountDetailHeaderImage.color = BankTheme.CardBg;
        Outline accountDetailHeaderOutline = accountDetailHeaderCard.AddComponent<Outline>();
        accountDetailHeaderOutline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
        accountDetailHeaderOutline.effectDistance = new Vector2(1f, -1f);
        ApplySoftShadow(accountDetailHeaderCard, 0.14f, -1f);

        // With both anchor x values at 0 and a sizeDelta of 5, the bar is a fixed 5 px strip on
        // the header's left edge, spanning 12% to 88% of its height.
        GameObject accountDetailAccent = new GameObject("AccentBar");
        accountDetailAccent.transform.SetParent(accountDetailHeaderCard.transform, false);
        RectTransform accountDetailAccentRt = accountDetailAccent.AddComponent<RectTransform>();
        accountDetailAccentRt.anchorMin = new Vector2(0f, 0.12f);
        accountDetailAccentRt.anchorMax = new Vector2(0f, 0.88f);
        accountDetailAccentRt.pivot = new Vector2(0f, 0.5f);
        accountDetailAccentRt.sizeDelta = new Vector2(5f, 0f);
        accountDetailAccentRt.anchoredPosition = Vector2.zero;
        Image accountDetailAccentImage = accountDetailAccent.AddComponent<Image>();
        accountDetailAccentImage.color = BankTheme.Accent;

        Text header = CreateText(accountDetailHeaderCard.transform, "ACCOUNT DETAILS", 22, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.Accent);
        header.rectTransform.anchorMin = new Vector2(0.04f, 0.48f);
        header.rectTransform.anchorMax = new Vector2(0.96f, 0.98f);
        header.rectTransform.offsetMin = Vector2.zero;
        header.rectTransform.offsetMax = Vector2.zero;

        Text subtitle = CreateText(accountDetailHeaderCard.transform, "Overview and account actions", 12, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
        subtitle.rectTransform.anchorMin = new Vector2(0.04f, 0.05f);
        subtitle.rectTransform.anchorMax = new Vector2(0.96f, 0.48f);
        subtitle.rectTransform.offsetMin = Vector2.zero;
        subtitle.rectTransform.offsetMax = Vector2.zero;
        // The tab bar occupies 0.80 to 0.86 of the height, between the header (from 0.88) and the
        // content area (up to 0.79).
        BuildAccountDetailTabBar(_accountDetailModal.transform);

        GameObject detailContentArea = new GameObject("AccountDetailContentArea");
        detailContentArea.transform.SetParent(_accountDetailModal.transform, false);
        RectTransform detailContentRt = detailContentArea.AddComponent<RectTransform>();
        detailContentRt.anchorMin = new Vector2(0.04f, 0.10f);
        detailContentRt.anchorMax = new Vector2(0.96f, 0.79f);
        detailContentRt.offsetMin = Vector2.zero;
        detailContentRt.offsetMax = Vector2.zero;
        Image detailContentImage = detailContentArea.AddComponent<Image>();
        detailContentImage.color = BankTheme.IsDark ? new Color(0.11f, 0.11f, 0.14f, 0.85f) : new Color(0.90f, 0.90f, 0.94f, 0.85f);
        Outline detailContentOutline = detailContentArea.AddComponent<Outline>();
        detailContentOutline.effectColor = BankTheme.IsDark ? new Color(0.24f, 0.24f, 0.30f, 1f) : new Color(0.70f, 0.70f, 0.76f, 1f);
        detailContentOutline.effectDistance = new Vector2(1f, -1f);
        ApplySoftShadow(detailContentArea, 0.10f, -1f);

        // Both pages stretch over the same content rect, and only SwitchAccountDetailTab decides
        // which one is visible. Slot 0 has to match the first tab label, "OVERVIEW".
        GameObject detailsPage = new GameObject("AccountDetailTab_Overview");
        detailsPage.transform.SetParent(detailContentArea.transform, false);
        RectTransform detailsPageRt = detailsPage.AddComponent<RectTransform>();
        detailsPageRt.anchorMin = Vector2.zero;
        detailsPageRt.anchorMax = Vector2.one;
        detailsPageRt.offsetMin = Vector2.zero;
        detailsPageRt.offsetMax = Vector2.zero;
        _accountDetailTabPages[0] = detailsPage;

        GameObject detailsCard = new GameObject("AccountDetailsCard");
        detailsCard.transform.SetParent(detailsPage.transform, false);
        RectTransform detailsCardRt = detailsCard.AddComponent<RectTransform>();
        detailsCardRt.anchorMin = new Vector2(0.03f, 0.04f);
        detailsCardRt.anchorMax = new Vector2(0.97f, 0.96f);
        detailsCardRt.offsetMin = Vector2.zero;
        detailsCardRt.offsetMax = Vector2.zero;
        Image detailsCardImage = detailsCard.AddComponent<Image>();
        detailsCardImage.color = BankTheme.CardBg;
        Outline detailsCardOutline = detailsCard.AddComponent<Outline>();
        detailsCardOutline.effectColor = BankTheme.IsDark ? new Color(0.36f, 0.36f, 0.42f, 1f) : new Color(0.70f, 0.70f, 0.76f, 1f);
        detailsCardOutline.effectDistance = new Vector2(1f, -1f);
        ApplySoftShadow(detailsCard, 0.12f, -1f);
        // This text starts empty and holds the Overview page's body text.
        _accountDetailText = CreateText(detailsCard.transform, "", 16, FontStyle.Normal, TextAnchor.UpperLeft, BankTheme.TextPrimary);
        _accountDetailText.rectTransform.anchorMin = new Vector2(0.05f, 0.06f);
        _accountDetailText.rectTransform.anchorMax = new Vector2(0.95f, 0.94f);
        _accountDetailText.rectTransform.offsetMin = Vector2.zero;
        _accountDetailText.rectTransform.offsetMax = Vector2.zero;

        GameObject detailActionsPage = new GameObject("AccountDetailTab_Actions");
        detailActionsPage.transform.SetParent(detailContentArea.transform, false);
        RectTransform detailActionsPageRt = detailActionsPage.AddComponent<RectTransform>();
        detailActionsPageRt.anchorMin = Vector2.zero;
        detailActionsPageRt.anchorMax = Vector2.one;
        detailActionsPageRt.offsetMin = Vector2.zero;
        detailActionsPageRt.offsetMax = Vector2.zero;
        // Slot 1 matches the "ACTIONS" tab. The tab bar assigns indices in the order of its label
        // array.
        _accountDetailTabPages[1] = detailActionsPage;
        Text actionsHeader = CreateText(detailActionsPage.transform, "Quick account actions", 12, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
        actionsHeader.rectTransform.anchorMin = new Vector2(0.04f, 0.86f);
        actionsHeader.rectTransform.anchorMax = new Vector2(0.96f, 0.96f);
        actionsHeader.rectTransform.offsetMin = Vector2.zero;
        actionsHeader.rectTransform.offsetMax = Vector2.zero;
        // Each of the four rows is 14% of the page tall, with 2% gaps between rows: 0.70 to 0.84,
        // 0.54 to 0.68, 0.38 to 0.52 and 0.22 to 0.36. Every row pairs two primary-styled buttons.
        CreateAccountDetailActionRow(detailActionsPage.transform, "ButtonRow_TransferSettings", new Vector2(0.04f, 0.70f), new Vector2(0.96f, 0.84f), "TRANSFER", OnTransferClicked, true, "SETTINGS", OnSettingsClicked, true);
        CreateAccountDetailActionRow(detailActionsPage.transform, "ButtonRow_WithdrawDeposit", new Vector2(0.04f, 0.54f), new Vector2(0.96f, 0.68f), "WITHDRAW", OnWithdrawClicked, true, "DEPOSIT", OnDepositClicked, true);
        CreateAccountDetailActionRow(detailActionsPage.transform, "ButtonRow_HistoryGoal", new Vector2(0.04f, 0.38f), new Vector2(0.96f, 0.52f), "HISTORY", OnViewHistoryClicked, true, "SET GOAL", OnSetGoalClicked, true);
        CreateAccountDetailActionRow(detailActionsPage.transform, "ButtonRow_RecurringStatement", new Vector2(0.04f, 0.22f), new Vector2(0.96f, 0.36f), "RECURRING", OnRecurringClicked, true, "STATEMENT", OnStatementClicked, true);

        GameObject closeRow = new GameObject("ButtonRow_CloseAccount");
        closeRow.transform.SetParent(detailActionsPage.transform, false);
        RectTransform closeRowRt = closeRow.AddComponent<RectTransform>();
        closeRowRt.anchorMin = new Vector2(0.04f, 0.05f);
        closeRowRt.anchorMax = new Vector2(0.96f, 0.17f);
        closeRowRt.offsetMin = Vector2.zero;
        closeRowRt.offsetMax = Vector2.zero;
        // The close-account button is centred at 0.20 to 0.80 of its row's width. It passes false
        // and true as the last two flags, whereas the row buttons pass their primary flag and
        // false.
        CreateAccountDetailActionButton(closeRow.transform, "CLOSE ACCOUNT", "CLOSE ACCOUNT", new Vector2(0.20f, 0f), new Vector2(0.80f, 1f), () => ShowCloseAccountModal(), false, true);

        // The close button resets the viewed account to null, hides the modal and the dim overlay,
        // and moves the URL back to "/dashboard".
        Image accountCloseX = UiBuilders.CreateButtonTopRight(_accountDetailModal.transform, "✕", 40f, 40f, new Vector2(-10f, -10f), () => {
            _currentViewedAccount = null;
            _accountDetailModal.SetActive(false);
            _modalDim.SetActive(false);
            UpdateUrl("/dashboard");
        }, _font).GetComponent<Image>();
        if (accountCloseX != null) accountCloseX.color = new Color(0.8f, 0.2f, 0.2f);
        // Selecting tab 0 before hiding the modal hides the Actions page and highlights the
        // OVERVIEW button, which is the state the modal first opens in.
        SwitchAccountDetailTab(0);
        _accountDetailModal.SetActive(false);
    }


    /// <summary>
    /// The attribute keeps this method out of the members Il2CppInterop exposes to the Il2Cpp
    /// runtime. The other helpers below carry it too.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
    private void BuildAccountDetailTabBar(Transform parent)
    {
        _accountDetailTabBar = new GameObject("AccountDetailTabBar");
        _accountDetailTabBar.transform.SetParent(parent, false);
        RectTransform tabBarRt = _accountDetailTabBar.AddComponent<RectTransform>();
        tabBarRt.anchorMin = new Vector2(0.04f, 0.80f);
        tabBarRt.anchorMax = new Vector2(0.96f, 0.86f);
        tabBarRt.offsetMin = Vector2.zero;
        tabBarRt.offsetMax = Vector2.zero;
        Image tabBarImage = _accountDetailTabBar.AddComponent<Image>();
        tabBarImage.color = BankTheme.IsDark ? new Color(0.12f, 0.12f, 0.15f, 0.95f) : new Color(0.90f, 0.90f, 0.94f, 0.95f);

        string[] tabNames = { "OVERVIEW", "ACTIONS" };
        // With two labels, tabWidth is 0.5, so tab 0 spans 0 to 0.5 and tab 1 spans 0.5 to 1. The
        // offsets then inset each tab by 3 px on the sides and 2 px at the top and bottom.
        float tabWidth = 1f / tabNames.Length;
        for (int i = 0; i < tabNames.Length; i++)
        {
            // The copy matters because a for loop shares one variable across iterations. Capturing
            // i directly would leave both click handlers seeing its final value, 2, which is
            // clamped to the last page.
            int tabIndex = i;
            GameObject tabButton = new GameObject("AccountTab_" + tabNames[i]);
            tabButton.transform.SetParent(_accountDetailTabBar.transform, false);
            RectTransform tabButtonRt = tabButton.AddComponent<RectTransform>();
            tabButtonRt.anchorMin = new Vector2(tabIndex * tabWidth, 0f);
            tabButtonRt.anchorMax = new Vector2((tabIndex + 1) * tabWidth, 1f);
            tabButtonRt.offsetMin = new Vector2(3f, 2f);
            tabButtonRt.offsetMax = new Vector2(-3f, -2f);

            Image tabImage = tabButton.AddComponent<Image>();
            // The image, button and label of each tab are stored under the same index as its page,
            // because SwitchAccountDetailTab walks all these arrays with one index.
            _accountDetailTabBtnImages[tabIndex] = tabImage;
            Button tabButtonComponent = tabButton.AddComponent<Button>();
            tabButtonComponent.targetGraphic = tabImage;
            _accountDetailTabButtons[tabIndex] = tabButtonComponent;

            // The click closure is registered with ButtonActionProxy and the returned id is stored
            // on the proxy. The button then calls the proxy's Invoke, converted to the UnityAction
            // type that the Il2Cpp onClick event takes.
            var proxy = tabButton.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(() => SwitchAccountDetailTab(tabIndex)));
            tabButtonComponent.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(proxy.Invoke)));

            Text tabLabel = CreateText(tabButton.transform, tabNames[i], 13, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            tabLabel.rectTransform.anchorMin = Vector2.zero;
            tabLabel.rectTransform.anchorMax = Vector2.one;
            tabLabel.rectTransform.offsetMin = Vector2.zero;
            tabLabel.rectTransform.offsetMax = Vector2.zero;
            _accountDetailTabBtnTexts[tabIndex] = tabLabel;
            // Only tab 0 starts with the active look. The final state is set again when
            // BuildAccountDetailModal calls SwitchAccountDetailTab(0).
            ApplyTabButtonVisual(tabButtonComponent, tabImage, tabLabel, tabIndex == 0);
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
    private void SwitchAccountDetailTab(int index)
    {
        // Out-of-range requests are clamped rather than ignored. With two pages, 5 becomes 1 and
        // -1 becomes 0.
        _activeAccountDetailTab = Mathf.Clamp(index, 0, _accountDetailTabPages.Length - 1);
        for (int i = 0; i < _accountDetailTabPages.Length; i++)
        {
            bool isActive = i == _activeAccountDetailTab;
            // Pages are null-checked, but the three button arrays are read at the same index
            // without a check, so they must be at least as long as the page array.
            if (_accountDetailTabPages[i] != null)
                _accountDetailTabPages[i].SetActive(isActive);
            ApplyTabButtonVisual(_accountDetailTabButtons[i], _accountDetailTabBtnImages[i], _accountDetailTabBtnTexts[i], isActive);
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
    private void CreateAccountDetailActionRow(Transform parent, string rowName, Vector2 anchorMin, Vector2 anchorMax, string leftLabel, Action leftAction, bool leftPrimary, string rightLabel, Action rightAction, bool rightPrimary)
    {
        GameObject row = new GameObject(rowName);
        row.transform.SetParent(parent, false);
        RectTransform rowRt = row.AddComponent<RectTransform>();
        rowRt.anchorMin = anchorMin;
        rowRt.anchorMax = anchorMax;
        rowRt.offsetMin = Vector2.zero;
        rowRt.offsetMax = Vector2.zero;
        // The left button spans 0 to 0.485 and the right one 0.515 to 1, which leaves a 3% gap in
        // the middle. Each label string also serves as the first argument to the button helper.
        CreateAccountDetailActionButton(row.transform, leftLabel, leftLabel, new Vector2(0f, 0f), new Vector2(0.485f, 1f), leftAction, leftPrimary, false);
        CreateAccountDetailActionButton(row.transform, rightLabel, rightLabel, new Vector2(0.515f, 0f), new Vector2(1f, 1f), rightAction, rightPrimary, false);
    }
}
