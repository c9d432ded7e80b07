/*
 * Builds the bank app's security settings page, reusable on/off settings cards and the popups
 * behind the enforce-laundering switch. Each settings card keeps its own on/off value in a
 * captured local and reports every flip through an Action<bool>. The enforce-laundering flow keeps
 * _enforceLaunderingValue, the _enforceLaunderingBadge text and DealerSettingsUI in step. Turning
 * enforcement on takes effect at once and may then offer to move wallet cash into a sub-account's
 * unlaundered balance. Turning it off while dirty funds remain waits for a popup choice.
 * BuildSecuritySettingsPage must run before OnSecuritySettingsClicked, which fills the page's
 * fields from the saved account.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds one clickable settings row under parent and makes a click flip its value. The
        /// value lives only in the captured currentValue local, so each card starts from
        /// initialValue and never reads any setting again. onToggle receives the new value after
        /// each flip, and the ON/OFF label is then rewritten to match.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void CreateSettingsToggleCard(Transform parent, string title, string description, string icon, Color accentColor, int tabIndex, bool initialValue, Action<bool> onToggle)
        {
            // Captured by the click closure below, so a flip made there carries over to every
            // later click on this card.
            bool currentValue = initialValue;

            GameObject cardObj = new GameObject(title + "ToggleCard");
            cardObj.transform.SetParent(parent, false);
            RectTransform cardRt = cardObj.AddComponent<RectTransform>();
            // The height is fixed at 72 both here and in the LayoutElement, so a parent layout
            // cannot shrink the card. A width of 0 leaves the width to the parent.
            cardRt.sizeDelta = new Vector2(0, 72f);

            LayoutElement cardLayout = cardObj.AddComponent<LayoutElement>();
            cardLayout.preferredHeight = 72f;
            cardLayout.minHeight = 72f;

            Image cardBg = cardObj.AddComponent<Image>();
            cardBg.color = BankTheme.CardBg;

            // Left accent bar
            GameObject accentBar = new GameObject("AccentBar");
            accentBar.transform.SetParent(cardObj.transform, false);
            Image accentImg = accentBar.AddComponent<Image>();
            accentImg.color = accentColor;
            RectTransform accentRt = accentBar.GetComponent<RectTransform>();
            // The bar is anchored to the left edge from 10% to 90% of the card's height and is 4
            // units wide, so it stays a thin strip that stretches with the card.
            accentRt.anchorMin = new Vector2(0f, 0.1f);
            accentRt.anchorMax = new Vector2(0f, 0.9f);
            accentRt.pivot = new Vector2(0f, 0.5f);
            accentRt.sizeDelta = new Vector2(4f, 0f);
            accentRt.anchoredPosition = Vector2.zero;

            // Icon
            Text iconTxt = CreateText(cardObj.transform, icon, 24, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
            // Anchors are fractions of the card. The icon takes 2% to 12% of the width, the title
            // and description share 14% to 82%, and the ON/OFF label sits at 84% to 98%, so the
            // columns never overlap.
            iconTxt.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            iconTxt.rectTransform.anchorMax = new Vector2(0.12f, 1f);
            iconTxt.rectTransform.offsetMin = Vector2.zero;
            iconTxt.rectTransform.offsetMax = Vector2.zero;
            // Rich text is on so an icon string that carries color or size tags renders styled
            // rather than as raw tags.
            iconTxt.supportRichText = true;

            // Title
            Text titleTxt = CreateText(cardObj.transform, title, 16, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.72f, 0.36f));
            // The title fills the top band (52% to 95% of the height) and the description the
            // bottom band (8% to 50%), with a small gap between them.
            titleTxt.rectTransform.anchorMin = new Vector2(0.14f, 0.52f);
            titleTxt.rectTransform.anchorMax = new Vector2(0.82f, 0.95f);
            titleTxt.rectTransform.offsetMin = Vector2.zero;
            titleTxt.rectTransform.offsetMax = Vector2.zero;

            // Description
            Text descTxt = CreateText(cardObj.transform, description, 12, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            descTxt.rectTransform.anchorMin = new Vector2(0.14f, 0.08f);
            descTxt.rectTransform.anchorMax = new Vector2(0.82f, 0.5f);
            descTxt.rectTransform.offsetMin = Vector2.zero;
            descTxt.rectTransform.offsetMax = Vector2.zero;

            // Toggle Label (ON/OFF)
            Text toggleLabel = CreateText(cardObj.transform, initialValue ? "<color=#21d463><b>ON</b></color>" : "<color=#aa5555><b>OFF</b></color>", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            // The ON/OFF strings embed color and bold tags, so supportRichText must stay true or
            // the tags show as literal text.
            toggleLabel.supportRichText = true;
            toggleLabel.rectTransform.anchorMin = new Vector2(0.84f, 0f);
            toggleLabel.rectTransform.anchorMax = new Vector2(0.98f, 1f);
            toggleLabel.rectTransform.offsetMin = Vector2.zero;
            toggleLabel.rectTransform.offsetMax = Vector2.zero;

            // Interactivity
            Button btn = cardObj.AddComponent<Button>();
            // The card background is the button's target graphic, so hover and press tint the
            // whole card. normalColor is set to CardBg so the idle look matches the image color.
            // The hover and press shades follow BankTheme.IsDark only at the time the card is
            // built.
            btn.targetGraphic = cardBg;
            ColorBlock colors = btn.colors;
            colors.normalColor = BankTheme.CardBg;
            colors.highlightedColor = BankTheme.IsDark ? new Color(0.24f, 0.24f, 0.3f, 1f) : new Color(0.8f, 0.8f, 0.84f, 1f);
            colors.pressedColor = BankTheme.IsDark ? new Color(0.14f, 0.14f, 0.18f, 1f) : new Color(0.75f, 0.75f, 0.78f, 1f);
            btn.colors = colors;

            // The closure writes through this reference and null-checks it first, because a
            // destroyed Unity object compares equal to null.
            Text badgeRef = toggleLabel;

            // The click goes through a ButtonActionProxy component. The closure is registered, the
            // returned id is handed to the proxy, and onClick is bound to proxy.Invoke after
            // conversion to a UnityAction with DelegateSupport.ConvertDelegate.
            var proxy = cardObj.AddComponent<ButtonActionProxy>();
            int id = ButtonActionProxy.Register(() => {
                // The flip happens before onToggle, so the callback gets the new value. A card
                // built with initialValue false passes true on the first click and false on the
                // second. The badge is updated after the callback in every case.
                currentValue = !currentValue;
                onToggle?.Invoke(currentValue);
                if (badgeRef != null)
                {
                    badgeRef.text = currentValue ? "<color=#21d463><b>ON</b></color>" : "<color=#aa5555><b>OFF</b></color>";
                }
            });
            proxy.SetId(id);
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(proxy.Invoke)));

            // The card is appended to _allSettingsCards as a tuple of the object, the title and
            // description joined by a space, and tabIndex. For a title "Alerts" and description
            // "Notify on deposits", the stored text is "Alerts Notify on deposits".
            string combined = title + " " + description;
            _allSettingsCards.Add((cardObj, combined, tabIndex));
        }

        /// <summary>
        /// Copies DealerSettingsUI.IsLaunderingEnforced into the field and the badge, replacing any
        /// local state. The badge is optional and is skipped when null.
        /// </summary>
        private void RefreshEnforceLaunderingToggle()
        {
            _enforceLaunderingValue = DealerSettingsUI.IsLaunderingEnforced;
            if (_enforceLaunderingBadge != null)
            {
                _enforceLaunderingBadge.text = _enforceLaunderingValue ? "<color=#21d463><b>ON</b></color>" : "<color=#aa5555><b>OFF</b></color>";
            }
        }

        /// <summary>
        /// Handles a flip of the enforce-laundering switch. Enabling is committed at once and only
        /// then checks wallet cash. Disabling is committed at once only when the sub-accounts
        /// together hold 0.01 or less unlaundered. Otherwise enforcement stays on until the player
        /// picks an option in the disable popup.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void OnEnforceLaunderingToggled(bool newValue)
        {
            if (newValue)
            {
                _enforceLaunderingValue = true;
                // The setting is on before the wallet is checked, so declining the sweep later
                // leaves enforcement enabled.
                DealerSettingsUI.SetLaunderingEnforced(true, this);
                if (_enforceLaunderingBadge != null)
                {
                    _enforceLaunderingBadge.text = "<color=#21d463><b>ON</b></color>";
                }

                // Check current cash balance in game wallet
                float cashAmount = 0f;
                // Any exception from the balance lookup is swallowed so enabling still finishes.
                // The second out value is discarded.
                try
                {
                    GameBalances.TryGet(out cashAmount, out _);
                }
                catch { }

                // Cash of 1 or less is ignored. A wallet holding 0.75 gets no popup, while 250
                // opens the sweep offer for the full 250.
                if (cashAmount > 1f)
                {
                    ShowEnforceLaunderingSweepPopup(cashAmount);
                }
            }
            else
            {
                // Check if any unlaundered funds exist
                float totalUnlaundered = 0f;
                // Adds up the unlaundered balances of every sub-account. Accounts holding 40 and
                // 0.005 give 40.005, which passes the 0.01 check and opens the popup. A total of
                // 0.01 or less turns the setting off without asking.
                foreach (var acct in _subAccounts)
                {
                    totalUnlaundered += acct.UnlaunderedBalance;
                }

                if (totalUnlaundered > 0.01f)
                {
                    ShowEnforceLaunderingDisablePopup(totalUnlaundered);
                }
                else
                {
                    _enforceLaunderingValue = false;
                    DealerSettingsUI.SetLaunderingEnforced(false, this);
                    if (_enforceLaunderingBadge != null)
                    {
                        _enforceLaunderingBadge.text = "<color=#aa5555><b>OFF</b></color>";
                    }
                }
            }
        }

        /// <summary>
        /// Shows a modal over _modalDim that offers to move cashAmount from the wallet into a
        /// sub-account's unlaundered balance. Both buttons destroy the popup. Only the sweep button
        /// changes balances, and neither button touches the enforcement setting.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void ShowEnforceLaunderingSweepPopup(float cashAmount)
        {
            // Anchors of 0.30 to 0.70 across and 0.35 to 0.65 down center the box, so it covers
            // 40% by 30% of the dim overlay.
            GameObject popup = CreateBox(_modalDim.transform, new Vector2(0.30f, 0.35f), new Vector2(0.70f, 0.65f));
            popup.name = "EnforceSweepPopup";
            var popupImg = popup.GetComponent<Image>();
            if (popupImg != null)
            {
                popupImg.color = BankTheme.PanelBg;
            }
            var outline = popup.AddComponent<Outline>();
            outline.effectColor = BankTheme.Accent;
            outline.effectDistance = new Vector2(1f, -1f);

            Text title = CreateText(popup.transform, "ENFORCE LAUNDERING ENABLED", 16, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
            title.rectTransform.anchorMin = new Vector2(0.05f, 0.75f);
            title.rectTransform.anchorMax = new Vector2(0.95f, 0.95f);
            title.rectTransform.offsetMin = Vector2.zero;
            title.rectTransform.offsetMax = Vector2.zero;

            // cashAmount is formatted with N0, so 2500.6 shows as 2,501 in a culture that groups
            // with commas. The button shows the same rounded figure, but the full unrounded value
            // is what gets moved.
            Text msg = CreateText(popup.transform, $"You have <color=#21d463>${cashAmount:N0}</color> cash in your wallet.\nSweep it into unlaundered holding?", 13, FontStyle.Normal, TextAnchor.MiddleCenter, BankTheme.TextPrimary);
            msg.rectTransform.anchorMin = new Vector2(0.05f, 0.42f);
            msg.rectTransform.anchorMax = new Vector2(0.95f, 0.75f);
            msg.rectTransform.offsetMin = Vector2.zero;
            msg.rectTransform.offsetMax = Vector2.zero;
            msg.supportRichText = true;

            Button sweepBtn = UiBuilders.CreateButton(popup.transform, $"Yes, Sweep ${cashAmount:N0}", 0f, 160f, 34f, () =>
            {
                // Takes the first sub-account in list order that has a non-empty FriendlyName and
                // is not excluded. An account is excluded if its name contains "paper" in any
                // case, if its name is "game funds" in any case, or if it has the fixed paper
                // account number. Accounts with empty names are skipped entirely.
                BankSubAccount target = null;
                foreach (var acct in _subAccounts)
                {
                    if (!string.IsNullOrEmpty(acct.FriendlyName))
                    {
                        string nLower = acct.FriendlyName.ToLowerInvariant();
                        if (nLower.Contains("paper") || nLower == "game funds" || acct.AccountNumber == "PAPER00000000")
                        {
                            continue;
                        }
                        target = acct;
                        break;
                    }
                }

                // With no eligible account, nothing is spent and the popup just closes. Otherwise
                // the wallet is debited through TrySpend first, and the unlaundered balance is
                // credited only when that call succeeds. A failed spend leaves both sides
                // unchanged.
                if (target != null)
                {
                    if (GameBalances.TrySpend(cashAmount, FundingSource.Cash, "Enforce Laundering sweep"))
                    {
                        target.UnlaunderedBalance += cashAmount;
                        // After a successful sweep, the accounts are saved and the accounts list,
                        // dashboard header and balance HUD are redrawn so the new unlaundered
                        // amount shows everywhere.
                        SaveUserBankAccounts();
                        RebuildAccountsList();
                        RefreshDashboardHeader();
                        BankBalanceHUD.ForceRefresh();
                    }
                }
                UnityEngine.Object.Destroy(popup);
            }, _font);
            // The position arguments given to CreateButton are replaced by stretching the button
            // across 8% to 48% of the width and 8% to 35% of the height. The No button mirrors
            // this at 52% to 92%.
            RectTransform swRt = sweepBtn.GetComponent<RectTransform>();
            swRt.anchorMin = new Vector2(0.08f, 0.08f);
            swRt.anchorMax = new Vector2(0.48f, 0.35f);
            swRt.offsetMin = Vector2.zero;
            swRt.offsetMax = Vector2.zero;
            Image swImg = sweepBtn.GetComponent<Image>();
            if (swImg != null) swImg.color = new Color(0.13f, 0.52f, 0.26f);

            // Declining leaves the cash in the wallet and enforcement on.
            Button noBtn = UiBuilders.CreateButton(popup.transform, "No, Keep Cash", 0f, 160f, 34f, () => { UnityEngine.Object.Destroy(popup); }, _font);
            RectTransform noRt = noBtn.GetComponent<RectTransform>();
            noRt.anchorMin = new Vector2(0.52f, 0.08f);
            noRt.anchorMax = new Vector2(0.92f, 0.35f);
            noRt.offsetMin = Vector2.zero;
            noRt.offsetMax = Vector2.zero;
            Image noImg = noBtn.GetComponent<Image>();
            if (noImg != null) noImg.color = BankTheme.CardBg;
        }

        /// <summary>
        /// Shows the choice popup for turning enforcement off while unlaundered funds exist, and
        /// each button sets the final state. Convert and Keep Pending both turn enforcement off and
        /// save, while Cancel leaves it on. Until a button is clicked, DealerSettingsUI still
        /// reports enforcement as on.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void ShowEnforceLaunderingDisablePopup(float totalUnlaundered)
        {
            GameObject popup = CreateBox(_modalDim.transform, new Vector2(0.28f, 0.30f), new Vector2(0.72f, 0.70f));
            popup.name = "EnforceDisablePopup";
            var popupImg = popup.GetComponent<Image>();
            if (popupImg != null)
            {
                popupImg.color = BankTheme.PanelBg;
            }
            var outline = popup.AddComponent<Outline>();
            outline.effectColor = new Color(0.8f, 0.25f, 0.25f);
            outline.effectDistance = new Vector2(1f, -1f);

            Text title = CreateText(popup.transform, "DISABLE ENFORCE LAUNDERING?", 16, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.9f, 0.4f, 0.4f));
            title.rectTransform.anchorMin = new Vector2(0.05f, 0.80f);
            title.rectTransform.anchorMax = new Vector2(0.95f, 0.95f);
            title.rectTransform.offsetMin = Vector2.zero;
            title.rectTransform.offsetMax = Vector2.zero;

            Text msg = CreateText(popup.transform, $"You have <color=#FFB347>${totalUnlaundered:N0}</color> in unlaundered funds.\nWhat would you like to do with it?", 13, FontStyle.Normal, TextAnchor.MiddleCenter, BankTheme.TextPrimary);
            msg.rectTransform.anchorMin = new Vector2(0.05f, 0.52f);
            msg.rectTransform.anchorMax = new Vector2(0.95f, 0.80f);
            msg.rectTransform.offsetMin = Vector2.zero;
            msg.rectTransform.offsetMax = Vector2.zero;
            msg.supportRichText = true;

            Button convertBtn = UiBuilders.CreateButton(popup.transform, "Convert to Clean", 0f, 140f, 34f, () =>
            {
                // Moves every positive unlaundered balance into the clean Balance and zeroes it.
                // An account with Balance 100 and UnlaunderedBalance 40 ends with 140 and 0.
                // Accounts whose unlaundered balance is zero or negative are left as they are.
                foreach (var acct in _subAccounts)
                {
                    if (acct.UnlaunderedBalance > 0)
                    {
                        acct.Balance += acct.UnlaunderedBalance;
                        acct.UnlaunderedBalance = 0f;
                    }
                }
                // Enforcement is turned off only after the balances are converted. Everything is
                // then saved and redrawn before the popup is destroyed.
                _enforceLaunderingValue = false;
                DealerSettingsUI.SetLaunderingEnforced(false, this);
                if (_enforceLaunderingBadge != null)
                {
                    _enforceLaunderingBadge.text = "<color=#aa5555><b>OFF</b></color>";
                }
                SaveUserBankAccounts();
                RebuildAccountsList();
                RefreshDashboardHeader();
                BankBalanceHUD.ForceRefresh();
                UnityEngine.Object.Destroy(popup);
            }, _font);
            RectTransform cvRt = convertBtn.GetComponent<RectTransform>();
            cvRt.anchorMin = new Vector2(0.05f, 0.28f);
            cvRt.anchorMax = new Vector2(0.35f, 0.48f);
            cvRt.offsetMin = Vector2.zero;
            cvRt.offsetMax = Vector2.zero;
            Image cvImg = convertBtn.GetComponent<Image>();
            if (cvImg != null) cvImg.color = new Color(0.13f, 0.52f, 0.26f);

            Button keepBtn = UiBuilders.CreateButton(popup.transform, "Keep Pending", 0f, 140f, 34f, () =>
            {
                // Turns enforcement off but leaves unlaundered balances as they are. The accounts
                // list and header are not rebuilt here, since no amount changed.
                _enforceLaunderingValue = false;
                DealerSettingsUI.SetLaunderingEnforced(false, this);
                if (_enforceLaunderingBadge != null)
                {
                    _enforceLaunderingBadge.text = "<color=#aa5555><b>OFF</b></color>";
                }
                SaveUserBankAccounts();
                UnityEngine.Object.Destroy(popup);
            }, _font);
            RectTransform kpRt = keepBtn.GetComponent<RectTransform>();
            kpRt.anchorMin = new Vector2(0.37f, 0.28f);
            kpRt.anchorMax = new Vector2(0.65f, 0.48f);
            kpRt.offsetMin = Vector2.zero;
            kpRt.offsetMax = Vector2.zero;
            Image kpImg = keepBtn.GetComponent<Image>();
            if (kpImg != null) kpImg.color = BankTheme.CardBg;

            Button cancelBtn = UiBuilders.CreateButton(popup.transform, "Cancel", 0f, 100f, 34f, () =>
            {
                // Cancel only sets the field and badge back to ON. DealerSettingsUI is not called,
                // because it was never set to off on this path.
                _enforceLaunderingValue = true;
                if (_enforceLaunderingBadge != null)
                {
                    _enforceLaunderingBadge.text = "<color=#21d463><b>ON</b></color>";
                }
                UnityEngine.Object.Destroy(popup);
            }, _font);
            RectTransform clRt = cancelBtn.GetComponent<RectTransform>();
            clRt.anchorMin = new Vector2(0.67f, 0.28f);
            clRt.anchorMax = new Vector2(0.95f, 0.48f);
            clRt.offsetMin = Vector2.zero;
            clRt.offsetMax = Vector2.zero;
            Image clImg = cancelBtn.GetComponent<Image>();
            if (clImg != null) clImg.color = new Color(0.55f, 0.2f, 0.2f);

            // Explains the two options in the bottom strip of the popup, from 2% to 26% of its
            // height, below the buttons.
            Text hintTxt = CreateText(popup.transform, "Convert: moves all unlaundered to clean balance\nKeep Pending: money stays dirty, launder manually later", 10, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            hintTxt.rectTransform.anchorMin = new Vector2(0.05f, 0.02f);
            hintTxt.rectTransform.anchorMax = new Vector2(0.95f, 0.26f);
            hintTxt.rectTransform.offsetMin = Vector2.zero;
            hintTxt.rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Builds the security settings page once under parent and keeps its controls in fields
        /// read by OnSecuritySettingsClicked and the save handler. The page is made inactive at the
        /// end, so it appears only when OnSecuritySettingsClicked shows it.
        /// </summary>
        private void BuildSecuritySettingsPage(Transform parent)
        {
            _securitySettingsPage = CreateBox(parent, new Vector2(0.23f, 0.16f), new Vector2(0.77f, 0.84f));
            _securitySettingsPage.name = "SecuritySettingsPage";
            ApplyModernModalShell(_securitySettingsPage);

            Text title = CreateText(_securitySettingsPage.transform, "SECURITY SETTINGS", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.pivot = new Vector2(0.5f, 1f);
            title.rectTransform.sizeDelta = new Vector2(0f, 48f);
            title.rectTransform.anchoredPosition = new Vector2(0f, -8f);

            // Subtitle
            Text subDesc = CreateText(_securitySettingsPage.transform, "Control PIN verification and large-transaction approval rules.", 11, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextDim);
            subDesc.rectTransform.anchorMin = new Vector2(0.08f, 0.84f);
            subDesc.rectTransform.anchorMax = new Vector2(0.92f, 0.88f);
            subDesc.rectTransform.offsetMin = Vector2.zero;
            subDesc.rectTransform.offsetMax = Vector2.zero;

            // The "?" button in the top right does the same as BACK: it hides this page, reopens
            // the bank settings modal and sets the address to /settings.
            var help2FABtn = UiBuilders.CreateButtonTopRight(_securitySettingsPage.transform, "?", 40f, 40f, new Vector2(-10f, -10f), () =>
            {
                _securitySettingsPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }, _font);
            var helpImg = help2FABtn.GetComponent<Image>();
            if (helpImg != null)
            {
                helpImg.color = new Color(0.8f, 0.2f, 0.2f);
            }

            // 2FA enable card
                GameObject card = CreateBox(_securitySettingsPage.transform, new Vector2(0.08f, 0.49f), new Vector2(0.92f, 0.75f));
                // The two cards are only backdrops. The labels, toggle and inputs below are
                // children of the page, not the cards, and line up with them only through matching
                // page anchors. For example, the 2FA card spans 0.49 to 0.75 of the height, and
                // its title, description and toggle fall inside at 0.50 to 0.70.
                card.name = "TwoFactorCard";
                var cardImg = card.GetComponent<Image>();
                if (cardImg != null)
                {
                    cardImg.color = BankTheme.CardBg;
                }
                var cardOutline = card.AddComponent<Outline>();
                // The outline shade follows BankTheme.IsDark at build time and matches the input
                // card's outline below.
                cardOutline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
                cardOutline.effectDistance = new Vector2(1f, -1f);

            // Input card
                GameObject innerCard = CreateBox(_securitySettingsPage.transform, new Vector2(0.08f, 0.24f), new Vector2(0.92f, 0.46f));
                innerCard.name = "SecurityInputCard";
                var innerImg = innerCard.GetComponent<Image>();
                if (innerImg != null)
                {
                    innerImg.color = BankTheme.CardBg;
                }
                var innerOutline = innerCard.AddComponent<Outline>();
                innerOutline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
                innerOutline.effectDistance = new Vector2(1f, -1f);

                Text cardTitle = CreateText(_securitySettingsPage.transform, "TWO-FACTOR AUTHENTICATION", 16, FontStyle.Bold, TextAnchor.UpperLeft, new Color(1f, 0.72f, 0.36f));
                cardTitle.rectTransform.anchorMin = new Vector2(0.10f, 0.64f);
                cardTitle.rectTransform.anchorMax = new Vector2(0.90f, 0.70f);
                cardTitle.rectTransform.pivot = new Vector2(0f, 0.5f);
                cardTitle.rectTransform.sizeDelta = new Vector2(0f, 30f);

                Text cardDesc = CreateText(_securitySettingsPage.transform, "Require 4-digit PIN for transactions over custom threshold", 13, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.70f, 0.70f, 0.70f));
                cardDesc.rectTransform.anchorMin = new Vector2(0.10f, 0.58f);
                cardDesc.rectTransform.anchorMax = new Vector2(0.90f, 0.63f);
                cardDesc.rectTransform.pivot = new Vector2(0f, 0.5f);
                cardDesc.rectTransform.sizeDelta = new Vector2(0f, 20f);

                // The toggle's state is filled in later from the saved account each time
                // OnSecuritySettingsClicked opens the page.
                _bank2FAToggle = CreateToggle(_securitySettingsPage.transform, "Enable Two-Factor Authentication", new Vector2(0.10f, 0.50f), new Vector2(0.90f, 0.57f));

                _bankPinInput = CreateModalInputCard(_securitySettingsPage.transform, "4-DIGIT PIN", "Enter PIN", new Vector2(0.10f, 0.27f), new Vector2(0.48f, 0.42f));
                // The Pin content type accepts digits only and masks them, and the limit of 4
                // drops any fifth character typed.
                _bankPinInput.contentType = InputField.ContentType.Pin;
                _bankPinInput.characterLimit = 4;

                _bank2FAThresholdInput = CreateModalInputCard(_securitySettingsPage.transform, "TRANSACTION THRESHOLD ($)", "e.g. 1000", new Vector2(0.52f, 0.27f), new Vector2(0.90f, 0.42f));
                // DecimalNumber accepts a fractional threshold such as 1000.50, but the page shows
                // the saved value rounded with F0 when it reopens.
                _bank2FAThresholdInput.contentType = InputField.ContentType.DecimalNumber;

            // Starts empty and is cleared again each time the page opens. Rich text lets messages
            // carry color tags.
            _bankSettingsError = CreateText(_securitySettingsPage.transform, "", 13, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.35f, 0.35f));
            _bankSettingsError.rectTransform.anchorMin = new Vector2(0.05f, 0.15f);
            _bankSettingsError.rectTransform.anchorMax = new Vector2(0.95f, 0.22f);
            _bankSettingsError.rectTransform.offsetMin = Vector2.zero;
            _bankSettingsError.rectTransform.offsetMax = Vector2.zero;
            _bankSettingsError.supportRichText = true;

                // SAVE CHANGES calls OnSecuritySettingsSave. BACK repeats the "?" button's return
                // to the settings modal and /settings.
                UiBuilders.CreateButtonSplit(_securitySettingsPage.transform, "SAVE CHANGES", "BACK", -190f, 200f, 48f,
                    () => OnSecuritySettingsSave(),
                    () =>
                    {
                        _securitySettingsPage.SetActive(false);
                        _bankSettingsModal.SetActive(true);
                        UpdateUrl("/settings");
                    }, _font);
            // The label strings here repeat those given to CreateButtonSplit above. The two calls
            // differ only in their second argument.
            StyleButtonInRoot(_securitySettingsPage, "SAVE CHANGES", true, false, true);
            StyleButtonInRoot(_securitySettingsPage, "BACK", false, false, true);
            _securitySettingsPage.SetActive(false);
        }

        /// <summary>
        /// Opens the bank settings modal over the dim overlay and sets the address to /settings.
        /// Moving to and from the security page toggles only the modal and the page, so the dim
        /// stays on.
        /// </summary>
        private void OnBankSettingsClicked()
        {
            UpdateUrl("/settings");
            _modalDim.SetActive(true);
            _bankSettingsModal.SetActive(true);
        }

        /// <summary>
        /// Switches from the settings modal to the security page and fills it from the saved
        /// account of _currentUser. BuildSecuritySettingsPage must have run first, since the error
        /// text and inputs are used without null checks.
        /// </summary>
        private void OnSecuritySettingsClicked()
        {
            _bankSettingsError.text = "";
            UpdateUrl("/settings/security");
            if (_bankSettingsModal != null) _bankSettingsModal.SetActive(false);

            var acct = LoadAccount(GetAccountPath(_currentUser));
            // If no account loads, the fields keep what they held since the page was last shown,
            // which may include unsaved edits. The threshold is shown with F0, so 1500.6 appears
            // as 1501.
            if (acct != null)
            {
                _bank2FAToggle.isOn = acct.TwoFactorEnabled;
                _bankPinInput.text = acct.TwoFactorPIN;
                _bank2FAThresholdInput.text = acct.TwoFactorThreshold.ToString("F0");
            }

            _securitySettingsPage.SetActive(true);
        }
    }
}
