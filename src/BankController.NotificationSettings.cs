/*
 * Builds and runs the bank phone app's security and notification settings screens.
 * OnSecuritySettingsSave checks the two-factor PIN and threshold inputs, writes them into the
 * current user's account file and refreshes the stored hash of that file.
 * BuildNotificationSettingsPage creates a hidden, scrolling page of rows through
 * CreateNotificationSectionHeader and CreateNotificationToggle, which share a vertical cursor
 * passed by ref and keep each returned toggle in a field. OnNotificationSettingsClicked copies the
 * Notify* preference values into those toggles and shows the page, and OnNotificationSettingsSave
 * copies them back, persists them and returns to the settings modal, so the page must be built
 * before either handler runs. CreateVaultHotkeySettingRow builds a similar row whose button
 * switches into a key-capture waiting state.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using FishNet;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Demo.AdditiveScenes;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Managing.Timing;
using Il2CppFishNet.Object;
using Il2CppFishNet.Object.Helping;
using Il2CppFishNet.Object.Synchronizing;
using Il2CppFishNet.Object.Synchronizing.Internal;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Serializing.Helping;
using Il2CppFishNet.Transporting;
using Il2CppFishNet.Transporting.FishyUnityTransport;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Crafting;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.MoneyLaundering;
using Il2CppScheduleOne;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Systems;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.VoiceOver;
using Il2CppGameKit.Utilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone.ItemScreen;
using Object = UnityEngine.Object;
using ObjectArt = UnityEngine.Object;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppTMPro;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.StationFramework;
using UnityEngine.TextCore;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // SETTINGS CHANGED
        private void OnSecuritySettingsSave()
        {
            // Clears any earlier message so a stale error does not stay on screen after a good
            // save. While the 2FA toggle is on, each check below returns early with a single
            // message and leaves the account file untouched; with the toggle off, no input is
            // checked at all.
            _bankSettingsError.text = "";

            // Validate if 2FA is enabled
            if (_bank2FAToggle.isOn)
            {
                // The null-conditional chain turns a missing input field and missing text alike
                // into an empty string, so the emptiness test below handles both cases instead of
                // throwing.
                string pin = _bankPinInput?.text?.Trim() ?? "";

                // Empty input is caught first so the user gets the plainer prompt rather than the
                // format error.
                if (string.IsNullOrEmpty(pin))
                {
                    _bankSettingsError.text = "Please enter a 4-digit PIN.";
                    return;
                }

                // Both tests must pass: "12a4" has length 4 but fails the anchored pattern, and
                // "12345" fails the length test. In .NET, \d matches any Unicode decimal digit,
                // not only 0 to 9.
                if (pin.Length != 4 || !System.Text.RegularExpressions.Regex.IsMatch(pin, @"^\d{4}$"))
                {
                    _bankSettingsError.text = "PIN must be exactly 4 digits.";
                    return;
                }

                // The threshold is read with the same null-to-empty handling as the PIN, so a
                // missing field counts as empty input.
                string thresholdText = _bank2FAThresholdInput?.text?.Trim() ?? "";
                if (string.IsNullOrEmpty(thresholdText))
                {
                    _bankSettingsError.text = "Please enter a transaction threshold amount.";
                    return;
                }

                // NumberStyles.Any with the invariant culture accepts group separators and
                // exponents, so "1,500.5" parses to 1500.5 and "1e3" to 1000. The second test
                // rejects zero and negative values such as "-20".
                if (!float.TryParse(thresholdText, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out float threshold) || threshold <= 0)
                {
                    _bankSettingsError.text = "Threshold must be a positive number.";
                    return;
                }
            }

            // Valid - save the settings
            BankAccountData? account = LoadAccount(GetAccountPath(_currentUser));
            // When LoadAccount gives back null, nothing is written and the message area stays
            // blank, because it was cleared at the start.
            if (account != null)
            {
                // The PIN is cleared to an empty string when 2FA is switched off, so an old PIN is
                // not kept in the file.
                account.TwoFactorEnabled = _bank2FAToggle.isOn;
                // The input is read and trimmed again because the validated local variable went
                // out of scope with the validation block. The text is the same text that passed
                // the checks above.
                account.TwoFactorPIN = _bank2FAToggle.isOn ? (_bankPinInput?.text ?? "").Trim() : "";
                
                // Parse and save threshold, default to 1000 if not specified or invalid
                if (_bank2FAToggle.isOn)
                {
                    // With the toggle on, this parses the same trimmed text that already passed
                    // validation, so a stored value such as "250" becomes 250f here.
                    if (float.TryParse(_bank2FAThresholdInput?.text?.Trim() ?? "1000", 
                        System.Globalization.NumberStyles.Any, 
                        System.Globalization.CultureInfo.InvariantCulture, 
                        out float threshold))
                    {
                        account.TwoFactorThreshold = threshold;
                    }
                    else
                    {
                        account.TwoFactorThreshold = 1000f;
                    }
                }
                else
                {
                    account.TwoFactorThreshold = 1000f; // Default when 2FA is disabled
                }

                // The path comes from _currentUser in the same way as for loading, so the account
                // is written back to the file it was read from.
                string saveFile = GetAccountPath(_currentUser);
                SaveAccount(saveFile, account);
                // Hashes the file's new contents into _lastAccountFileHash so that field matches
                // what was just saved. A read or hashing error is swallowed, which leaves the old
                // hash in place while the success message below still appears.
                try { if (File.Exists(saveFile)) _lastAccountFileHash = ComputeQuickHash(File.ReadAllText(saveFile)); } catch {}
                // The rich-text color tag makes the success message look different from the
                // plain-text error messages above.
                _bankSettingsError.text = "<color=green>Settings saved successfully!</color>";
            }
        }

        // ==================== NOTIFICATION SETTINGS PAGE ====================
        private void BuildNotificationSettingsPage(Transform parent)
        {
            // Builds the notification preferences page once. Anchors of 0.15 to 0.85 across and
            // 0.08 to 0.92 down make the page take up the central 70% of the parent's width and
            // 84% of its height, and it scales with the parent.
            _notificationSettingsPage = CreateBox(parent, new Vector2(0.15f, 0.08f), new Vector2(0.85f, 0.92f));
            _notificationSettingsPage.name = "NotificationSettingsPage";
            // The background is themed only when CreateBox supplied an Image, so a box without one
            // is left as it is.
            var notifyBg = _notificationSettingsPage.GetComponent<Image>();
            if (notifyBg != null)
            {
                notifyBg.color = BankTheme.PanelBg;
            }

            // Header title on top
            Text titleText = CreateText(_notificationSettingsPage.transform, "NOTIFICATIONS", 24, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            // Both anchors sit on the top edge and span the full width, with a top-center pivot.
            // This gives a full-width band 50 units tall that starts 10 units below the page's
            // top.
            titleText.rectTransform.anchorMin = new Vector2(0, 1);
            titleText.rectTransform.anchorMax = new Vector2(1, 1);
            titleText.rectTransform.pivot = new Vector2(0.5f, 1);
            titleText.rectTransform.sizeDelta = new Vector2(0, 50);
            titleText.rectTransform.anchoredPosition = new Vector2(0, -10);

            // Sub-header
            Text subtitleText = CreateText(_notificationSettingsPage.transform, "Manage your phone banking notifications", 12, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.6f, 0.6f, 0.6f));
            // Uses the same top-anchored layout as the title: a band 25 units tall whose top is 42
            // units below the page's top edge.
            subtitleText.rectTransform.anchorMin = new Vector2(0, 1);
            subtitleText.rectTransform.anchorMax = new Vector2(1, 1);
            subtitleText.rectTransform.pivot = new Vector2(0.5f, 1);
            subtitleText.rectTransform.sizeDelta = new Vector2(0, 25);
            subtitleText.rectTransform.anchoredPosition = new Vector2(0, -42);

            // X button on top right
            var closeButtonImage = UiBuilders.CreateButtonTopRight(_notificationSettingsPage.transform, "X", 40f, 40f, new Vector2(-10, -10), () =>
            {
                // Closing hides the page and goes back to the settings modal without copying any
                // toggle into a preference field. Unsaved changes are therefore dropped, and the
                // next open resyncs the toggles from the stored values.
                _notificationSettingsPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }, _font).GetComponent<Image>();
            // The tint is applied only if the created button has an Image component.
            if (closeButtonImage != null)
            {
                closeButtonImage.color = new Color(0.8f, 0.2f, 0.2f);
            }

            // Create scroll view container for notification options
            var scrollViewContainer = new GameObject("NotificationScrollView");
            // worldPositionStays is false so the anchors set below are read relative to the page
            // and are not shifted to keep a world position.
            scrollViewContainer.transform.SetParent(_notificationSettingsPage.transform, false);
            RectTransform scrollViewRect = scrollViewContainer.AddComponent<RectTransform>();
            // The scroll area covers 3% to 97% of the width and 12% to 88% of the height. This
            // leaves the bottom strip free for the save button and the top strip for the title and
            // subtitle. Zero offsets put its edges exactly on those anchors.
            scrollViewRect.anchorMin = new Vector2(0.03f, 0.12f);
            scrollViewRect.anchorMax = new Vector2(0.97f, 0.88f);
            scrollViewRect.offsetMin = Vector2.zero;
            scrollViewRect.offsetMax = Vector2.zero;

            // Scrolling is vertical only. Clamped movement stops the content at its ends with no
            // elastic overshoot, and the sensitivity sets how far one wheel step moves.
            ScrollRect scrollRect = scrollViewContainer.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 40;

            // Create Viewport
            var viewportGo = new GameObject("Viewport");
            viewportGo.transform.SetParent(scrollViewContainer.transform, false);
            RectTransform viewportRect = viewportGo.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            viewportRect.offsetMax = Vector2.zero;

            // A Mask needs a Graphic on the same object to define its clipping shape, so a nearly
            // transparent Image is added. showMaskGraphic false hides that Image anyway. Rows
            // outside the viewport are clipped.
            viewportGo.AddComponent<Mask>().showMaskGraphic = false;
            viewportGo.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);

            // Create Content container
            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(viewportGo.transform, false);
            RectTransform contentRect = contentGo.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            // The fixed height equals the space the rows use: 33 toggle rows of 50 units (1650),
            // plus 8 headers of 30 (240), plus 7 section gaps of 15 (105), plus the starting 5,
            // which is 2000. Each new toggle row needs this height raised by 50, or the bottom
            // rows cannot be scrolled into view.
            contentRect.sizeDelta = new Vector2(0, 2000); // Sized to accommodate all notification settings and section headers

            // The ScrollRect moves content inside viewport, and both must be assigned for dragging
            // and clipping to work.
            scrollRect.viewport = viewportRect;
            scrollRect.content = contentRect;

            // This running cursor is in content-local units and is negative going down from the
            // top edge. Each helper places its row at the current value and then subtracts its own
            // height through the ref parameter.
            float notifyYStart = -5f;
            float notifyOptionHeight = 50f;
            // This spacing is subtracted by hand between sections and is separate from the per-row
            // and per-header steps inside the helpers.
            float notifySectionSpacing = 15f;

            // ACCOUNT ACTIVITY SECTION
            CreateNotificationSectionHeader(contentGo.transform, "ACCOUNT ACTIVITY", ref notifyYStart);
            // Every returned toggle is stored in a field that OnNotificationSettingsClicked and
            // OnNotificationSettingsSave read and write by name. Adding a row means adding a field
            // and a line in both handlers, and the on-screen order is independent of the order in
            // those handlers.
            _notifyDepositsToggle = CreateNotificationToggle(contentGo.transform, "Deposits", "Notify when money is deposited", "<color=#00FF88>+$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyWithdrawalsToggle = CreateNotificationToggle(contentGo.transform, "Withdrawals", "Notify when money is withdrawn", "<color=#FF6B6B>-$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyTransfersToggle = CreateNotificationToggle(contentGo.transform, "Transfers", "Notify about manual transfers", "<color=#4ECDC4>?</color>", ref notifyYStart, notifyOptionHeight);
            _notifyRecurringTransfersToggle = CreateNotificationToggle(contentGo.transform, "Recurring Transfers", "Notify when scheduled transfers execute", "<color=#9B59B6>?</color>", ref notifyYStart, notifyOptionHeight);
            _notifyInterestToggle = CreateNotificationToggle(contentGo.transform, "Interest Earned", "Notify when interest is credited", "<color=#FFD93D>%</color>", ref notifyYStart, notifyOptionHeight);
            // The $100 in the description is only label text; no threshold is set here.
            _notifyLowBalanceToggle = CreateNotificationToggle(contentGo.transform, "Low Balance Alerts", "Warning when balance falls below $100", "<color=#FF4757>!</color>", ref notifyYStart, notifyOptionHeight);
            _notifyNewAccountToggle = CreateNotificationToggle(contentGo.transform, "New Account Opened", "Notify when a new account is created", "<color=#3498DB>+</color>", ref notifyYStart, notifyOptionHeight);

            // Worked cursor: it starts at -5, the header takes it to -35, seven rows take it to
            // -385, and this gap leaves it at -400 for the next header.
            notifyYStart -= notifySectionSpacing;

            // CRYPTO & TRADING SECTION
            CreateNotificationSectionHeader(contentGo.transform, "CRYPTO & TRADING", ref notifyYStart);
            _notifyCryptoBuySellToggle = CreateNotificationToggle(contentGo.transform, "Crypto Buy/Sell", "Notify when crypto is bought or sold", "<color=#F7931A>?</color>", ref notifyYStart, notifyOptionHeight);
            _notifyCryptoPriceAlertsToggle = CreateNotificationToggle(contentGo.transform, "Price Alerts", "Notify on significant price changes (±5%)", "<color=#E74C3C>?$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyPortfolioChangesToggle = CreateNotificationToggle(contentGo.transform, "Portfolio Changes", "Daily summary of portfolio gains/losses", "<color=#2ECC71>?$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyPredictionsToggle = CreateNotificationToggle(contentGo.transform, "Prediction Results", "Notify when predictions win or lose", "<color=#9B59B6>?!</color>", ref notifyYStart, notifyOptionHeight);

            notifyYStart -= notifySectionSpacing;

            // GOALS & ACHIEVEMENTS SECTION
            CreateNotificationSectionHeader(contentGo.transform, "GOALS & ACHIEVEMENTS", ref notifyYStart);
            _notifyGoalsProgressToggle = CreateNotificationToggle(contentGo.transform, "Goal Progress", "Notify on goal milestones (25%, 50%, 75%)", "<color=#00D4FF>?</color>", ref notifyYStart, notifyOptionHeight);
            _notifyGoalsReachedToggle = CreateNotificationToggle(contentGo.transform, "Goals Reached", "Celebrate when you reach a savings goal", "<color=#FFD700>??</color>", ref notifyYStart, notifyOptionHeight);
            _notifyNewGoalToggle = CreateNotificationToggle(contentGo.transform, "New Goal Created", "Confirm when a new goal is set", "<color=#1ABC9C>+?</color>", ref notifyYStart, notifyOptionHeight);
            _notifyAchievementsToggle = CreateNotificationToggle(contentGo.transform, "Achievements", "Notify when achievements are unlocked", "<color=#FFD700>?</color>", ref notifyYStart, notifyOptionHeight);

            notifyYStart -= notifySectionSpacing;

            // LOANS & CREDIT SECTION
            CreateNotificationSectionHeader(contentGo.transform, "LOANS & CREDIT", ref notifyYStart);
            _notifyLoansToggle = CreateNotificationToggle(contentGo.transform, "Loan Payments", "Notify when loan payments are made", "<color=#A855F7>$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyLoanRemindersToggle = CreateNotificationToggle(contentGo.transform, "Payment Reminders", "3 reminders before loan payment is due", "<color=#E74C3C>!!</color>", ref notifyYStart, notifyOptionHeight);
            _notifyCreditScoreToggle = CreateNotificationToggle(contentGo.transform, "Credit Score Changes", "Notify when your credit score changes", "<color=#3498DB>CS</color>", ref notifyYStart, notifyOptionHeight);

            notifyYStart -= notifySectionSpacing;

            // PURCHASES & SHOPS SECTION
            CreateNotificationSectionHeader(contentGo.transform, "PURCHASES & SHOPS", ref notifyYStart);
            _notifyPurchasesToggle = CreateNotificationToggle(contentGo.transform, "Purchase Receipts", "Notify when purchases are made from shops", "<color=#E67E22>$$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyPurchaseAlertsToggle = CreateNotificationToggle(contentGo.transform, "Purchase Alerts", "Blocked purchases and insufficient funds warnings", "<color=#FF4757>?$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyDealerCollectionsToggle = CreateNotificationToggle(contentGo.transform, "Dealer Collections", "Notify when cash is collected from dealers", "<color=#FFB84D>D$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyDealerUpgradesToggle = CreateNotificationToggle(contentGo.transform, "Dealer Upgrades", "Notify when dealer inventory is upgraded", "<color=#40CCEF>⬆</color>", ref notifyYStart, notifyOptionHeight);
            _notifyPaymentSettingsToggle = CreateNotificationToggle(contentGo.transform, "Payment Settings", "Notify when payment settings are changed", "<color=#95A5A6>=</color>", ref notifyYStart, notifyOptionHeight);

            notifyYStart -= notifySectionSpacing;

            // STORAGE VAULT SECTION
            CreateNotificationSectionHeader(contentGo.transform, "STORAGE VAULT", ref notifyYStart);
            _notifyVaultUpgradesToggle = CreateNotificationToggle(contentGo.transform, "Vault Upgrades", "Notify when vault storage is upgraded", "<color=#E8A849>??</color>", ref notifyYStart, notifyOptionHeight);
            _notifyOnlineVaultToggle = CreateNotificationToggle(contentGo.transform, "Online Vault", "Notify when items are deposited/withdrawn from online vault", "<color=#5BB8AE>?</color>", ref notifyYStart, notifyOptionHeight);
            _notifyMiscSalesToggle = CreateNotificationToggle(contentGo.transform, "Misc Item Sales", "Notify when misc items are sold from vault", "<color=#4CAF7D>???</color>", ref notifyYStart, notifyOptionHeight);
            // This row controls the WeightAffectsSpeed setting, not a notification, but it is
            // stored and saved by the same two handlers as the other toggles.
            _weightAffectsSpeedToggle = CreateNotificationToggle(contentGo.transform, "Weight Affects Speed", "Slow movement when vault inventory is heavy", "<color=#E8A849>??</color>", ref notifyYStart, notifyOptionHeight);

            notifyYStart -= notifySectionSpacing;

            // EMPLOYEE MANAGEMENT SECTION
            CreateNotificationSectionHeader(contentGo.transform, "EMPLOYEE MANAGEMENT", ref notifyYStart);
            _notifyEmployeeUpgradesToggle = CreateNotificationToggle(contentGo.transform, "Employee Upgrades", "Notify when employee upgrades are purchased", "<color=#40CCEF>?</color>", ref notifyYStart, notifyOptionHeight);
            _notifyAutopayFailedToggle = CreateNotificationToggle(contentGo.transform, "Autopay Failures", "Notify when autopay fails due to insufficient funds", "<color=#D4726A>!$</color>", ref notifyYStart, notifyOptionHeight);
            _notifyWagePaymentsToggle = CreateNotificationToggle(contentGo.transform, "Wage Payments", "Notify when employee wages are paid", "<color=#4CAF7D>$W</color>", ref notifyYStart, notifyOptionHeight);
            _notifyStuckRecoveryToggle = CreateNotificationToggle(contentGo.transform, "Stuck Recovery", "Notify when employees are recovered from stuck states", "<color=#F1C40F>?</color>", ref notifyYStart, notifyOptionHeight);
            _notifyTaskSpeedToggle = CreateNotificationToggle(contentGo.transform, "Task Speed", "Notify when employee tasks are force-completed", "<color=#40CCEF>?</color>", ref notifyYStart, notifyOptionHeight);

            notifyYStart -= notifySectionSpacing;

            // PERIODIC UPDATES SECTION
            CreateNotificationSectionHeader(contentGo.transform, "PERIODIC UPDATES", ref notifyYStart);
            // After this final row the cursor reaches -2000, exactly the content height set above.
            _notifyBalanceSummaryToggle = CreateNotificationToggle(contentGo.transform, "Balance Summary", "Send total balance every 10 minutes", "<color=#95A5A6>S$</color>", ref notifyYStart, notifyOptionHeight);

            // Save button at bottom
            var saveButtonImage = UiBuilders.CreateButton(_notificationSettingsPage.transform, "SAVE PREFERENCES", 0, 260, 45, OnNotificationSettingsSave, _font);
            RectTransform saveButtonRect = saveButtonImage.GetComponent<RectTransform>();
            // Anchored and pivoted at bottom center and raised 12 units, the button sits in the
            // strip below the scroll view.
            saveButtonRect.anchorMin = new Vector2(0.5f, 0f);
            saveButtonRect.anchorMax = new Vector2(0.5f, 0f);
            saveButtonRect.pivot = new Vector2(0.5f, 0f);
            saveButtonRect.anchoredPosition = new Vector2(0, 12);

            // The page starts hidden and is shown only through OnNotificationSettingsClicked,
            // after its toggles have been synced.
            _notificationSettingsPage.SetActive(false);
        }

        /// <summary>
        /// Adds a section title row at the cursor and moves the cursor down 30. HideFromIl2Cpp
        /// keeps Il2CppInterop from registering this method on the injected type, so its ref float
        /// parameter does not need marshalling.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateNotificationSectionHeader(Transform parent, string text, ref float yPos)
        {
            // The object name is the header text plus "Header"; names are not checked for
            // uniqueness.
            var headerGo = new GameObject(text + "Header");
            headerGo.transform.SetParent(parent, false);
            RectTransform headerRect = headerGo.AddComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0, 1);
            headerRect.anchorMax = new Vector2(1, 1);
            headerRect.pivot = new Vector2(0.5f, 1);
            // The row's top edge is placed at the cursor. A sizeDelta x of -20 across full-width
            // anchors makes the row 20 units narrower than the content, that is 10 units inset on
            // each side, since the pivot is centered.
            headerRect.anchoredPosition = new Vector2(0, yPos);
            headerRect.sizeDelta = new Vector2(-20, 28);

            var headerText = CreateText(headerGo.transform, text, 12, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.72f, 0.36f, 0.8f));
            headerText.rectTransform.anchorMin = Vector2.zero;
            headerText.rectTransform.anchorMax = Vector2.one;
            // Gives the label 10 units of left padding inside the header row.
            headerText.rectTransform.offsetMin = new Vector2(10, 0);
            headerText.rectTransform.offsetMax = Vector2.zero;

            // The cursor moves 30 units for a 28-unit header, which leaves a 2-unit gap before the
            // first row.
            yPos -= 30f;
        }

        /// <summary>
        /// Builds one preference row at the cursor and returns its toggle for the caller to keep.
        /// The icon takes the left 12% of the row, the title and description share the 14% to 75%
        /// band in top and bottom halves, and the switch takes 78% to 98%.
        /// </summary>
        [HideFromIl2Cpp]
        private Toggle CreateNotificationToggle(Transform parent, string title, string description, string icon, ref float yPos, float height)
        {
            var container = new GameObject(title + "Container");
            container.transform.SetParent(parent, false);
            RectTransform containerRect = container.AddComponent<RectTransform>();
            containerRect.anchorMin = new Vector2(0, 1);
            containerRect.anchorMax = new Vector2(1, 1);
            containerRect.pivot = new Vector2(0.5f, 1);
            containerRect.anchoredPosition = new Vector2(0, yPos);
            // The box is 5 units shorter than the step the cursor moves, so with a height of 50
            // each row is 45 tall with a 5-unit gap below it.
            containerRect.sizeDelta = new Vector2(-20, height - 5);

            var containerBg = container.AddComponent<Image>();
            containerBg.color = new Color(0.18f, 0.18f, 0.22f, 1f);

            var iconText = CreateText(container.transform, icon, 22, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            iconText.rectTransform.anchorMin = new Vector2(0f, 0);
            iconText.rectTransform.anchorMax = new Vector2(0.12f, 1);
            iconText.rectTransform.offsetMin = Vector2.zero;
            iconText.rectTransform.offsetMax = Vector2.zero;
            // Rich text is turned on so the color tags in the icon strings are rendered and not
            // shown as literal markup.
            iconText.supportRichText = true;

            var titleText = CreateText(container.transform, title, 15, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f));
            titleText.rectTransform.anchorMin = new Vector2(0.14f, 0.5f);
            titleText.rectTransform.anchorMax = new Vector2(0.75f, 1f);
            titleText.rectTransform.offsetMin = Vector2.zero;
            titleText.rectTransform.offsetMax = Vector2.zero;

            var descText = CreateText(container.transform, description, 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            descText.rectTransform.anchorMin = new Vector2(0.14f, 0f);
            descText.rectTransform.anchorMax = new Vector2(0.75f, 0.5f);
            descText.rectTransform.offsetMin = Vector2.zero;
            descText.rectTransform.offsetMax = Vector2.zero;

            // The toggle gets an empty label because the title and description texts already
            // describe it.
            var toggle = CreateToggle(container.transform, "", new Vector2(0.78f, 0.15f), new Vector2(0.98f, 0.85f));
            // Starts on, but OnNotificationSettingsClicked overwrites it from the stored
            // preference each time the page is opened.
            toggle.isOn = true;

            // The cursor moves by the full height, which includes the 5-unit gap left under the
            // box.
            yPos -= height;
            return toggle;
        }

        /// <summary>
        /// Builds a row like CreateNotificationToggle, but the text band is narrowed to 14% to 50%
        /// to make room for a key button at 52% to 75%. It keeps the button label and on/off toggle
        /// in fields instead of returning them, and moves the cursor by height.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateVaultHotkeySettingRow(Transform parent, ref float yPos, float height)
        {
            var container = new GameObject("VaultHotkeyContainer");
            container.transform.SetParent(parent, false);
            RectTransform containerRect = container.AddComponent<RectTransform>();
            containerRect.anchorMin = new Vector2(0, 1);
            containerRect.anchorMax = new Vector2(1, 1);
            containerRect.pivot = new Vector2(0.5f, 1);
            containerRect.anchoredPosition = new Vector2(0, yPos);
            containerRect.sizeDelta = new Vector2(-20, height - 5);

            var containerBg = container.AddComponent<Image>();
            containerBg.color = new Color(0.18f, 0.18f, 0.22f, 1f);

            // The icon uses the same placement and rich-text setting as the icons in the
            // notification rows.
            var iconText = CreateText(container.transform, "<color=#9B59B6>??</color>", 22, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            iconText.rectTransform.anchorMin = new Vector2(0f, 0);
            iconText.rectTransform.anchorMax = new Vector2(0.12f, 1);
            iconText.rectTransform.offsetMin = Vector2.zero;
            iconText.rectTransform.offsetMax = Vector2.zero;
            iconText.supportRichText = true;

            var titleText = CreateText(container.transform, "Vault Quick Access", 15, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            titleText.rectTransform.anchorMin = new Vector2(0.14f, 0.5f);
            titleText.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            titleText.rectTransform.offsetMin = Vector2.zero;
            titleText.rectTransform.offsetMax = Vector2.zero;

            var descText = CreateText(container.transform, "Press hotkey to open vault directly", 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            descText.rectTransform.anchorMin = new Vector2(0.14f, 0f);
            descText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            descText.rectTransform.offsetMin = Vector2.zero;
            descText.rectTransform.offsetMax = Vector2.zero;

            // "Change Key" button - wider to fit "Press key..." text
            var keyBtnObj = new GameObject("KeyBtn");
            keyBtnObj.transform.SetParent(container.transform, false);
            RectTransform keyBtnRect = keyBtnObj.AddComponent<RectTransform>();
            keyBtnRect.anchorMin = new Vector2(0.52f, 0.15f);
            keyBtnRect.anchorMax = new Vector2(0.75f, 0.85f);
            keyBtnRect.offsetMin = Vector2.zero;
            keyBtnRect.offsetMax = Vector2.zero;

            Image keyBtnImg = keyBtnObj.AddComponent<Image>();
            keyBtnImg.color = new Color(0.12f, 0.12f, 0.15f, 1f);

            // Green outline
            var outline = keyBtnObj.AddComponent<UnityEngine.UI.Outline>();
            // An effect distance of (1, -1) draws the outline 1 unit to the right and 1 unit down,
            // which gives the button a green edge on those sides.
            outline.effectColor = new Color(0.6f, 0.9f, 0.7f, 1f);
            outline.effectDistance = new Vector2(1, -1);

            Button keyButton = keyBtnObj.AddComponent<Button>();
            // The image is set as the button's target graphic so it reacts to hover and press
            // states.
            keyButton.targetGraphic = keyBtnImg;

            // The label starts with the name of the current VaultHotkeyKey. It is kept in a field
            // so its text can be changed after this method returns, as the click handler below
            // does.
            _vaultHotkeyButtonText = CreateText(keyBtnObj.transform, VaultHotkeyKey.ToString(), 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.9f, 0.7f, 1f));
            _vaultHotkeyButtonText.rectTransform.anchorMin = Vector2.zero;
            _vaultHotkeyButtonText.rectTransform.anchorMax = Vector2.one;
            _vaultHotkeyButtonText.rectTransform.offsetMin = Vector2.zero;
            _vaultHotkeyButtonText.rectTransform.offsetMax = Vector2.zero;

            // onClick on the Il2Cpp side takes an Il2Cpp UnityAction, so the managed lambda is
            // wrapped with DelegateSupport.ConvertDelegate before being added as a listener.
            keyButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(() =>
            {
                // A click while already waiting does nothing. The handler only sets the waiting
                // flag and shows an amber "Press key..." prompt; it does not read the new key
                // itself.
                if (!_isWaitingForVaultHotkey)
                {
                    _isWaitingForVaultHotkey = true;
                    _vaultHotkeyButtonText.text = "Press key...";
                    _vaultHotkeyButtonText.color = new Color(1f, 0.8f, 0.3f);
                }
            })));

            // Toggle - on/off only, pinned to the right
            _vaultHotkeyToggle = CreateToggle(container.transform, "", new Vector2(0.78f, 0.15f), new Vector2(0.98f, 0.85f));
            // The toggle shows VaultHotkeyEnabled as it is when the row is built, and no listener
            // is added here to write changes back.
            _vaultHotkeyToggle.isOn = VaultHotkeyEnabled;

            // Moves the cursor by the full height, the same step as a notification row.
            yPos -= height;
        }

        // Called when notification settings button is clicked
        private void OnNotificationSettingsClicked()
        {
            // Opens the notification page. The route is updated before the toggles are synced and
            // the page is shown.
            UpdateUrl("/settings/notifications");

            // Sync toggle states
            _notifyDepositsToggle.isOn = NotifyDeposits;
            // Each stored preference is pushed into its matching toggle, so the page always shows
            // the saved state and not edits left behind by closing with the X button.
            _notifyWithdrawalsToggle.isOn = NotifyWithdrawals;
            _notifyTransfersToggle.isOn = NotifyTransfers;
            _notifyRecurringTransfersToggle.isOn = NotifyRecurringTransfers;
            _notifyInterestToggle.isOn = NotifyInterest;
            _notifyLowBalanceToggle.isOn = NotifyLowBalance;
            _notifyNewAccountToggle.isOn = NotifyNewAccount;
            _notifyCryptoBuySellToggle.isOn = NotifyCryptoBuySell;
            _notifyCryptoPriceAlertsToggle.isOn = NotifyCryptoPriceAlerts;
            _notifyPortfolioChangesToggle.isOn = NotifyPortfolioChanges;
            _notifyPredictionsToggle.isOn = NotifyPredictions;
            _notifyGoalsProgressToggle.isOn = NotifyGoalsProgress;
            _notifyGoalsReachedToggle.isOn = NotifyGoalsReached;
            _notifyNewGoalToggle.isOn = NotifyNewGoal;
            _notifyAchievementsToggle.isOn = NotifyAchievements;
            _notifyLoansToggle.isOn = NotifyLoans;
            _notifyLoanRemindersToggle.isOn = NotifyLoanReminders;
            _notifyCreditScoreToggle.isOn = NotifyCreditScore;
            _notifyBalanceSummaryToggle.isOn = NotifyBalanceSummary;
            _notifyDealerCollectionsToggle.isOn = NotifyDealerCollections;
            _notifyPurchasesToggle.isOn = NotifyPurchases;
            _notifyPurchaseAlertsToggle.isOn = NotifyPurchaseAlerts;
            _notifyPaymentSettingsToggle.isOn = NotifyPaymentSettings;
            _notifyVaultUpgradesToggle.isOn = NotifyVaultUpgrades;
            _notifyOnlineVaultToggle.isOn = NotifyOnlineVault;
            _notifyDealerUpgradesToggle.isOn = NotifyDealerUpgrades;
            _notifyEmployeeUpgradesToggle.isOn = NotifyEmployeeUpgrades;
            _notifyAutopayFailedToggle.isOn = NotifyAutopayFailed;
            _notifyWagePaymentsToggle.isOn = NotifyWagePayments;
            _notifyStuckRecoveryToggle.isOn = NotifyStuckRecovery;
            _notifyTaskSpeedToggle.isOn = NotifyTaskSpeed;
            _notifyMiscSalesToggle.isOn = NotifyMiscSales;
            _weightAffectsSpeedToggle.isOn = WeightAffectsSpeed;

            // The page is made visible only after every toggle holds its stored value.
            _notificationSettingsPage.SetActive(true);
        }

        // Called when notification settings are saved
        private void OnNotificationSettingsSave()
        {
            // Copies every toggle back into its preference field, mirroring the opening handler
            // pair for pair. A pair missing from either list would let that field and its toggle
            // drift apart.
            NotifyDeposits = _notifyDepositsToggle.isOn;
            NotifyWithdrawals = _notifyWithdrawalsToggle.isOn;
            NotifyTransfers = _notifyTransfersToggle.isOn;
            NotifyRecurringTransfers = _notifyRecurringTransfersToggle.isOn;
            NotifyInterest = _notifyInterestToggle.isOn;
            NotifyLowBalance = _notifyLowBalanceToggle.isOn;
            NotifyNewAccount = _notifyNewAccountToggle.isOn;
            NotifyCryptoBuySell = _notifyCryptoBuySellToggle.isOn;
            NotifyCryptoPriceAlerts = _notifyCryptoPriceAlertsToggle.isOn;
            NotifyPortfolioChanges = _notifyPortfolioChangesToggle.isOn;
            NotifyPredictions = _notifyPredictionsToggle.isOn;
            NotifyGoalsProgress = _notifyGoalsProgressToggle.isOn;
            NotifyGoalsReached = _notifyGoalsReachedToggle.isOn;
            NotifyNewGoal = _notifyNewGoalToggle.isOn;
            NotifyAchievements = _notifyAchievementsToggle.isOn;
            NotifyLoans = _notifyLoansToggle.isOn;
            NotifyLoanReminders = _notifyLoanRemindersToggle.isOn;
            NotifyCreditScore = _notifyCreditScoreToggle.isOn;
            NotifyBalanceSummary = _notifyBalanceSummaryToggle.isOn;
            NotifyDealerCollections = _notifyDealerCollectionsToggle.isOn;
            NotifyPurchases = _notifyPurchasesToggle.isOn;
            NotifyPurchaseAlerts = _notifyPurchaseAlertsToggle.isOn;
            NotifyPaymentSettings = _notifyPaymentSettingsToggle.isOn;
            NotifyVaultUpgrades = _notifyVaultUpgradesToggle.isOn;
            NotifyOnlineVault = _notifyOnlineVaultToggle.isOn;
            NotifyDealerUpgrades = _notifyDealerUpgradesToggle.isOn;
            NotifyEmployeeUpgrades = _notifyEmployeeUpgradesToggle.isOn;
            NotifyAutopayFailed = _notifyAutopayFailedToggle.isOn;
            NotifyWagePayments = _notifyWagePaymentsToggle.isOn;
            NotifyStuckRecovery = _notifyStuckRecoveryToggle.isOn;
            NotifyTaskSpeed = _notifyTaskSpeedToggle.isOn;
            NotifyMiscSales = _notifyMiscSalesToggle.isOn;
            WeightAffectsSpeed = _weightAffectsSpeedToggle.isOn;

            // Runs after all the assignments so SaveNotificationPreferences persists the full new
            // set of values.
            SaveNotificationPreferences();
            // Goes back to the settings modal and its route, just as the close button does, but
            // only after the values have been saved.
            _notificationSettingsPage.SetActive(false);
            _bankSettingsModal.SetActive(true);
            UpdateUrl("/settings");
        }
    }
}
