/*
 * Keeps per-user notification preferences in static flags and saves them to a Key=Value text file.
 * It also builds the global chat page and keeps its four chat switches in step with the saved chat
 * settings. LoadNotificationPreferences sets the flags to defaults and then overrides them from
 * the user's file; SaveNotificationPreferences writes them back. BuildChatPage creates the page
 * hidden, with a header, a settings bar, a scrolling message area and an input bar.
 * OnChatSettingsClicked loads the chat settings, copies them into the switches without firing
 * listeners, and shows the page. After that, any switch change goes through AutoSaveChatSettings
 * into SaveChatPreferences.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Il2CppTMPro;
using UnityEngine.EventSystems;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // ========== NOTIFICATION PREFERENCES ==========
        public static bool NotifyMiscSales = false;
        /// <summary>
        /// These flags are static, so one set is shared by the whole process rather than held per
        /// instance. They stay false from these initializers until LoadNotificationPreferences
        /// assigns its defaults or values read from the file.
        /// </summary>
        public static bool NotifyDeposits = false;
        public static bool NotifyWithdrawals = false;
        public static bool NotifyTransfers = false;
        public static bool NotifyRecurringTransfers = false;
        public static bool NotifyInterest = false;
        public static bool NotifyLowBalance = false;
        public static bool NotifyCryptoBuySell = false;
        public static bool NotifyCryptoPriceAlerts = false;
        public static bool NotifyPortfolioChanges = false;
        public static bool NotifyAchievements = false;
        public static bool NotifyGoalsProgress = false;
        public static bool NotifyGoalsReached = false;
        public static bool NotifyNewGoal = false;
        public static bool NotifyLoans = false;
        public static bool NotifyLoanReminders = false;
        public static bool NotifyPredictions = false;
        public static bool NotifyCreditScore = false;
        public static bool NotifyNewAccount = false;
        public static bool NotifyBalanceSummary = false;
        public static bool NotifyDealerCollections = false;
        public static bool NotifyPurchases = false;
        public static bool NotifyPurchaseAlerts = false;
        public static bool NotifyPaymentSettings = false;
        public static bool NotifyVaultUpgrades = false;
        public static bool NotifyEmployeeUpgrades = false;
        public static bool NotifyAutopayFailed = false;
        public static bool NotifyWagePayments = false;
        public static bool NotifyStuckRecovery = false;
        public static bool NotifyTaskSpeed = false;
        public static bool NotifyDealerUpgrades = false;
        public static bool NotifyOnlineVault = false;
        /// <summary>
        /// Stored and loaded through the same file as the notification flags, under the key
        /// WeightAffectsSpeed. LoadNotificationPreferences defaults it to true.
        /// </summary>
        public static bool WeightAffectsSpeed = false;

        /// <summary>
        /// Writes one Key=Value line per flag. A bool concatenated into a string gives "True" or
        /// "False", and the loader accepts that because it compares in lower case. With no current
        /// user nothing is written. Any exception is logged as Critical and not rethrown.
        /// </summary>
        private void SaveNotificationPreferences()
        {
            try
            {
                // With no signed-in user there is no directory to write to, so the in-memory flags
                // are not persisted.
                if (string.IsNullOrEmpty(_currentUser)) return;
                string path = AccountPaths.NotificationPrefs(AccountPaths.UserDir(_currentUser));
                // Line order does not matter to the loader, which matches each line by key. Each
                // key text must equal a case label in LoadNotificationPreferences exactly, because
                // keys are compared case-sensitively.
                string[] lines = new[]
                {
                    "Deposits=" + NotifyDeposits,
                    "Withdrawals=" + NotifyWithdrawals,
                    "Transfers=" + NotifyTransfers,
                    "RecurringTransfers=" + NotifyRecurringTransfers,
                    "Interest=" + NotifyInterest,
                    "LowBalance=" + NotifyLowBalance,
                    "NewAccount=" + NotifyNewAccount,
                    "CryptoBuySell=" + NotifyCryptoBuySell,
                    "CryptoPriceAlerts=" + NotifyCryptoPriceAlerts,
                    "PortfolioChanges=" + NotifyPortfolioChanges,
                    "Predictions=" + NotifyPredictions,
                    "GoalsProgress=" + NotifyGoalsProgress,
                    "GoalsReached=" + NotifyGoalsReached,
                    "NewGoal=" + NotifyNewGoal,
                    "Achievements=" + NotifyAchievements,
                    "Loans=" + NotifyLoans,
                    "LoanReminders=" + NotifyLoanReminders,
                    "CreditScore=" + NotifyCreditScore,
                    "BalanceSummary=" + NotifyBalanceSummary,
                    "DealerCollections=" + NotifyDealerCollections,
                    "Purchases=" + NotifyPurchases,
                    "PurchaseAlerts=" + NotifyPurchaseAlerts,
                    "PaymentSettings=" + NotifyPaymentSettings,
                    "VaultUpgrades=" + NotifyVaultUpgrades,
                    "OnlineVault=" + NotifyOnlineVault,
                    "DealerUpgrades=" + NotifyDealerUpgrades,
                    "EmployeeUpgrades=" + NotifyEmployeeUpgrades,
                    "AutopayFailed=" + NotifyAutopayFailed,
                    "WagePayments=" + NotifyWagePayments,
                    "StuckRecovery=" + NotifyStuckRecovery,
                    "TaskSpeed=" + NotifyTaskSpeed,
                    "MiscSales=" + NotifyMiscSales,
                    "WeightAffectsSpeed=" + WeightAffectsSpeed
                };
                // This replaces the whole file. If the directory does not exist, the write throws,
                // the exception is caught below, and the old file (if any) is left as it was.
                File.WriteAllLines(path, lines);
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Notification preferences saved for {_currentUser}");
            }
            catch (Exception ex)
            {
                // Only the disk write failed here, so the static flags still hold the user's
                // current choices for this session.
                DabLogger.Critical(DabLogger.LogModule.SETTINGS, $"Failed to save notification preferences: {ex.Message}");
            }
        }

        /// <summary>
        /// Assigns defaults first and then overrides them from the file. A missing user, a missing
        /// file, a missing key or an exception partway through leaves the default for any value not
        /// yet read.
        /// </summary>
        private void LoadNotificationPreferences()
        {
            NotifyDeposits = true;
            NotifyWithdrawals = true;
            NotifyTransfers = true;
            NotifyRecurringTransfers = true;
            NotifyInterest = true;
            NotifyLowBalance = true;
            NotifyNewAccount = true;
            NotifyCryptoBuySell = true;
            NotifyCryptoPriceAlerts = true;
            NotifyPortfolioChanges = true;
            NotifyPredictions = true;
            NotifyGoalsProgress = true;
            NotifyGoalsReached = true;
            NotifyNewGoal = true;
            NotifyAchievements = true;
            NotifyLoans = true;
            NotifyLoanReminders = true;
            NotifyCreditScore = true;
            // BalanceSummary is the one flag in this default block that starts off rather than on.
            NotifyBalanceSummary = false;
            NotifyDealerCollections = true;
            NotifyPurchases = true;
            NotifyPurchaseAlerts = true;
            NotifyPaymentSettings = true;
            NotifyVaultUpgrades = true;
            NotifyOnlineVault = true;
            NotifyEmployeeUpgrades = true;
            NotifyAutopayFailed = true;
            NotifyWagePayments = true;
            NotifyStuckRecovery = true;
            NotifyTaskSpeed = true;
            NotifyMiscSales = true;
            WeightAffectsSpeed = true;

            try
            {
                // This return runs after the defaults, so with no user the defaults are in effect
                // but no file is read.
                if (string.IsNullOrEmpty(_currentUser)) return;

                string path = AccountPaths.NotificationPrefs(AccountPaths.UserDir(_currentUser));
                // When there is no file, the defaults set above stand and no load message is
                // logged.
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    foreach (string line in lines)
                    {
                        // Lines must hold exactly one '='. For example, "Deposits" (one part) and
                        // "a=b=c" (three parts) are both skipped. An empty line also splits into
                        // one part and is skipped.
                        string[] parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        string key = parts[0].Trim();
                        // Only the text "true", in any case and with surrounding spaces ignored,
                        // turns a flag on. So " True " gives true, while "yes", "1" or an empty
                        // value all give false.
                        bool val = parts[1].Trim().ToLower() == "true";
                        // Keys not listed here are ignored. If a key appears twice, the later line
                        // wins because each match simply reassigns the flag.
                        switch (key)
                        {
                            case "Deposits": NotifyDeposits = val; break;
                            case "Withdrawals": NotifyWithdrawals = val; break;
                            case "Transfers": NotifyTransfers = val; break;
                            case "RecurringTransfers": NotifyRecurringTransfers = val; break;
                            case "Interest": NotifyInterest = val; break;
                            case "LowBalance": NotifyLowBalance = val; break;
                            case "NewAccount": NotifyNewAccount = val; break;
                            case "CryptoBuySell": NotifyCryptoBuySell = val; break;
                            case "CryptoPriceAlerts": NotifyCryptoPriceAlerts = val; break;
                            case "PortfolioChanges": NotifyPortfolioChanges = val; break;
                            case "Predictions": NotifyPredictions = val; break;
                            case "GoalsProgress": NotifyGoalsProgress = val; break;
                            case "GoalsReached": NotifyGoalsReached = val; break;
                            case "NewGoal": NotifyNewGoal = val; break;
                            case "Achievements": NotifyAchievements = val; break;
                            case "Loans": NotifyLoans = val; break;
                            case "LoanReminders": NotifyLoanReminders = val; break;
                            case "CreditScore": NotifyCreditScore = val; break;
                            case "BalanceSummary": NotifyBalanceSummary = val; break;
                            case "DealerCollections": NotifyDealerCollections = val; break;
                            case "Purchases": NotifyPurchases = val; break;
                            case "PurchaseAlerts": NotifyPurchaseAlerts = val; break;
                            case "PaymentSettings": NotifyPaymentSettings = val; break;
                            case "VaultUpgrades": NotifyVaultUpgrades = val; break;
                            case "OnlineVault": NotifyOnlineVault = val; break;
                            case "DealerUpgrades": NotifyDealerUpgrades = val; break;
                            case "EmployeeUpgrades": NotifyEmployeeUpgrades = val; break;
                            case "AutopayFailed": NotifyAutopayFailed = val; break;
                            case "WagePayments": NotifyWagePayments = val; break;
                            case "StuckRecovery": NotifyStuckRecovery = val; break;
                            case "TaskSpeed": NotifyTaskSpeed = val; break;
                            case "MiscSales": NotifyMiscSales = val; break;
                            case "WeightAffectsSpeed": WeightAffectsSpeed = val; break;
                        }
                    }
                    DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Notification preferences loaded for {_currentUser}");
                }
            }
            catch (Exception ex)
            {
                // Flags assigned before the failure keep their file values and the rest keep their
                // defaults. The failure is logged at Minor level because the defaults remain
                // usable.
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to load notification preferences: {ex.Message}");
            }
        }
        
        /// <summary>
        /// HideFromIl2Cpp keeps this managed-only method out of Il2CppInterop's type injection. The
        /// page box covers 15–85% of the parent's width and 5–95% of its height. From the top down
        /// it stacks a 52px header, a 40px settings bar and the scrolling message area, with a 52px
        /// input bar pinned to the bottom. The finished page is left inactive.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildChatPage(Transform parent)
        {
            _chatSettingsPage = CreateBox(parent, new Vector2(0.15f, 0.05f), new Vector2(0.85f, 0.95f));
            _chatSettingsPage.name = "ChatPage";
            var pageImg = _chatSettingsPage.GetComponent<Image>();
            if (pageImg != null) pageImg.color = new Color(0.031f,0.063f,0.118f,0.96f);
            var pageOutline = _chatSettingsPage.AddComponent<Outline>();
            pageOutline.effectColor = new Color(0f,0.898f,1f,0.15f);
            pageOutline.effectDistance = new Vector2(1f,-1f);

            // Header bar
            GameObject header = new GameObject("HeaderBar");
            // Passing false for worldPositionStays makes the anchors and sizes set next apply
            // relative to the page rather than to world space.
            header.transform.SetParent(_chatSettingsPage.transform, false);
            RectTransform headerRect = header.AddComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0f,1f);
            headerRect.anchorMax = new Vector2(1f,1f);
            headerRect.pivot = new Vector2(0.5f,1f);
            headerRect.anchoredPosition = Vector2.zero;
            // With anchors spanning the full width, an x sizeDelta of 0 makes the bar exactly as
            // wide as the page; the y value fixes its height at 52px from the top pivot.
            headerRect.sizeDelta = new Vector2(0f,52f);
            header.AddComponent<Image>().color = new Color(0.02f,0.035f,0.075f,0.90f);

            // Header accent line
            GameObject accentLine = new GameObject("AccentLine");
            accentLine.transform.SetParent(header.transform, false);
            RectTransform aRect = accentLine.AddComponent<RectTransform>();
            aRect.anchorMin = new Vector2(0f,0f);
            aRect.anchorMax = new Vector2(1f,0f);
            aRect.pivot = new Vector2(0.5f,0f);
            aRect.anchoredPosition = Vector2.zero;
            // A 2px strip anchored to the header's bottom edge, spanning its full width.
            aRect.sizeDelta = new Vector2(0f,2f);
            accentLine.AddComponent<Image>().color = new Color(0.114f,0.914f,0.714f,0.25f);

            var titleText = CreateText(header.transform, "▬  GLOBAL CHAT", 16, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.114f,0.914f,0.714f));
            titleText.rectTransform.anchorMin = new Vector2(0f,0f);
            // The title fills the left 70% of the header, inset 16px from the left edge, leaving
            // the right side for the close button.
            titleText.rectTransform.anchorMax = new Vector2(0.7f,1f);
            titleText.rectTransform.offsetMin = new Vector2(16f,0f);
            titleText.rectTransform.offsetMax = Vector2.zero;

            // Closing hides the chat page, re-shows the bank settings modal and sets the URL back
            // to /settings, so navigation returns to the parent screen.
            var backBtn = UiBuilders.CreateButtonTopRight(header.transform, "✕", 36f, 36f,
                new Vector2(-8f,-8f), () => {
                    _chatSettingsPage.SetActive(false);
                    _bankSettingsModal.SetActive(true);
                    UpdateUrl("/settings");
                }, _font);
            var backImg = backBtn.GetComponent<Image>();
            // The button background is made fully transparent so only the ✕ glyph shows on the
            // header.
            if (backImg != null) backImg.color = Color.clear;
            var backTxt = backBtn.GetComponentInChildren<Text>();
            if (backTxt != null) {
                backTxt.color = new Color(0.33f,0.43f,0.48f);
            }

            // Settings bar
            GameObject settingsBar = new GameObject("SettingsBar");
            settingsBar.transform.SetParent(_chatSettingsPage.transform, false);
            RectTransform sbRect = settingsBar.AddComponent<RectTransform>();
            sbRect.anchorMin = new Vector2(0f,1f);
            sbRect.anchorMax = new Vector2(1f,1f);
            sbRect.pivot = new Vector2(0.5f,1f);
            // Both bars use a top pivot at the page's top edge, so an offset of -52 places this
            // bar directly under the 52px header.
            sbRect.anchoredPosition = new Vector2(0f,-52f);
            sbRect.sizeDelta = new Vector2(0f,40f);
            settingsBar.AddComponent<Image>().color = new Color(0.024f,0.043f,0.09f,0.85f);

            // Settings bar accent
            GameObject sbAccent = new GameObject("BarAccent");
            sbAccent.transform.SetParent(settingsBar.transform, false);
            RectTransform sbaRect = sbAccent.AddComponent<RectTransform>();
            sbaRect.anchorMin = new Vector2(0f,0f);
            sbaRect.anchorMax = new Vector2(1f,0f);
            sbaRect.pivot = new Vector2(0.5f,0f);
            sbaRect.anchoredPosition = Vector2.zero;
            sbaRect.sizeDelta = new Vector2(0f,1f);
            sbAccent.AddComponent<Image>().color = new Color(0f,0.898f,1f,0.08f);

            // 4 inline toggles - show toggle + label together
            float xPos = 0.01f;
            // Each switch takes 20% of the bar's width with a 0.5% gap between them. Starts are
            // 0.01, 0.215, 0.42 and 0.625, so the last switch ends at 0.825 and the right edge
            // stays free for the HUD position button.
            float tw = 0.20f;
            _chatEnabledToggle = CreateCompactInlineToggle(settingsBar.transform, "✉", "Chat", xPos, tw);
            xPos += tw + 0.005f;
            _chatTimestampsToggle = CreateCompactInlineToggle(settingsBar.transform, "⌚", "Time", xPos, tw);
            xPos += tw + 0.005f;
            _chatHudToggle = CreateCompactInlineToggle(settingsBar.transform, "▣", "HUD", xPos, tw);
            xPos += tw + 0.005f;
            _chatNotifyToggle = CreateCompactInlineToggle(settingsBar.transform, "♪", "Sound", xPos, tw);

            // Auto-save on toggle change
            UnityAction<bool> autoSave = DelegateSupport.ConvertDelegate<UnityAction<bool>>(new System.Action<bool>(_ => AutoSaveChatSettings()));
            _chatEnabledToggle.onValueChanged.AddListener(autoSave);
            _chatTimestampsToggle.onValueChanged.AddListener(autoSave);
            _chatHudToggle.onValueChanged.AddListener(autoSave);
            _chatNotifyToggle.onValueChanged.AddListener(autoSave);
            // HUD position button
            var hudPosBtn = UiBuilders.CreateButtonTopRight(settingsBar.transform, "✥", 34f, 34f,
                new Vector2(-4f,-3f), () => StartChatHudPositioning(), _font);
            // Tint and glyph styling for the button that calls StartChatHudPositioning.
            var hudPosImg = hudPosBtn.GetComponent<Image>();
            if (hudPosImg != null) hudPosImg.color = new Color(0.07f,0.35f,0.28f,0.7f);
            var hudPosTxt = hudPosBtn.GetComponentInChildren<Text>();
            if (hudPosTxt != null) { hudPosTxt.fontSize = 14; hudPosTxt.color = new Color(0.114f,0.914f,0.714f); }
            // Message area
            GameObject msgArea = new GameObject("MsgArea");
            msgArea.transform.SetParent(_chatSettingsPage.transform, false);
            RectTransform maRect = msgArea.AddComponent<RectTransform>();
            // The area spans 8%–92% of the page height. The top offset of -92 then lowers its top
            // by 92px, which equals the 52px header plus the 40px settings bar, so messages start
            // below both bars.
            maRect.anchorMin = new Vector2(0f,0.08f);
            maRect.anchorMax = new Vector2(1f,0.92f);
            maRect.offsetMin = new Vector2(0f,0f);
            maRect.offsetMax = new Vector2(0f,-92f);
            // Scrolling is vertical only and clamped, so the list cannot be dragged past its ends.
            _chatScrollRect = msgArea.AddComponent<ScrollRect>();
            _chatScrollRect.horizontal = false;
            _chatScrollRect.vertical = true;
            _chatScrollRect.movementType = ScrollRect.MovementType.Clamped;
            _chatScrollRect.scrollSensitivity = 40f;
            GameObject viewport = new GameObject("Viewport");
            viewport.transform.SetParent(msgArea.transform, false);
            RectTransform vpRect = viewport.AddComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero;
            vpRect.anchorMax = Vector2.one;
            // The viewport fills the message area with an 8px inset on each side.
            vpRect.offsetMin = new Vector2(8f,0f);
            vpRect.offsetMax = new Vector2(-8f,0f);
            // The Mask clips messages to the viewport. It needs a graphic, which the
            // near-transparent Image provides, and showMaskGraphic false keeps that Image from
            // being drawn.
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            viewport.AddComponent<Image>().color = new Color(1f,1f,1f,0.01f);
            GameObject content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            RectTransform cRect = content.AddComponent<RectTransform>();
            // The content is anchored to the top edge across the full width, with a top pivot, so
            // as it grows taller it extends downward from the top of the viewport.
            cRect.anchorMin = new Vector2(0f,1f);
            cRect.anchorMax = new Vector2(1f,1f);
            cRect.pivot = new Vector2(0.5f,1f);
            cRect.sizeDelta = new Vector2(0f,0f);
            // The layout group stacks rows top to bottom and sizes each one to its preferred
            // height. The ContentSizeFitter grows the content's height to fit all rows, which is
            // what gives the ScrollRect something to scroll.
            var vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 2f;
            vlg.padding = new RectOffset(4,4,6,6);
            var csf = content.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _chatScrollRect.viewport = vpRect;
            _chatScrollRect.content = cRect;
            // Keeps a reference to the content transform in _chatMessageContainer, the parent that
            // message rows are laid out under.
            _chatMessageContainer = content.transform;
            // Empty message
            GameObject emptyMsg = new GameObject("EmptyMsg");
            // The placeholder line is an ordinary child of the content, so it is laid out like a
            // message. Its 60px minimum height keeps it visible while no other rows exist.
            emptyMsg.transform.SetParent(content.transform, false);
            var emptyText = emptyMsg.AddComponent<Text>();
            emptyText.text = "No messages yet. Say hello!";
            emptyText.font = _font;
            emptyText.fontSize = 13;
            emptyText.fontStyle = FontStyle.Italic;
            emptyText.color = new Color(0.27f,0.35f,0.39f);
            emptyText.alignment = TextAnchor.MiddleCenter;
            var emptyLe = emptyMsg.AddComponent<LayoutElement>();
            emptyLe.minHeight = 60f;
            // Input bar
            GameObject inputBar = new GameObject("InputBar");
            inputBar.transform.SetParent(_chatSettingsPage.transform, false);
            RectTransform ibRect = inputBar.AddComponent<RectTransform>();
            ibRect.anchorMin = new Vector2(0f,0f);
            ibRect.anchorMax = new Vector2(1f,0f);
            ibRect.pivot = new Vector2(0.5f,0f);
            ibRect.anchoredPosition = Vector2.zero;
            // The input bar is pinned to the page bottom at full width and a fixed 52px height.
            ibRect.sizeDelta = new Vector2(0f,52f);
            inputBar.AddComponent<Image>().color = new Color(0.02f,0.035f,0.075f,0.85f);
            // Input bar border
            GameObject inputBorder = new GameObject("InputBorder");
            inputBorder.transform.SetParent(inputBar.transform, false);
            RectTransform ibrRect = inputBorder.AddComponent<RectTransform>();
            ibrRect.anchorMin = new Vector2(0f,1f);
            ibrRect.anchorMax = new Vector2(1f,1f);
            ibrRect.pivot = new Vector2(0.5f,1f);
            ibrRect.anchoredPosition = Vector2.zero;
            ibrRect.sizeDelta = new Vector2(0f,1f);
            inputBorder.AddComponent<Image>().color = new Color(0f,0.898f,1f,0.08f);
            GameObject inputFieldObj = new GameObject("ChatInput");
            inputFieldObj.transform.SetParent(inputBar.transform, false);
            RectTransform ifrRect = inputFieldObj.AddComponent<RectTransform>();
            ifrRect.anchorMin = new Vector2(0f,0f);
            // The field takes the left 78% of the bar and the send button the right 20% (from
            // 0.8), leaving a 2% gap between them.
            ifrRect.anchorMax = new Vector2(0.78f,1f);
            ifrRect.offsetMin = new Vector2(10f,8f);
            ifrRect.offsetMax = new Vector2(-4f,-8f);
            inputFieldObj.AddComponent<Image>().color = new Color(0.059f,0.098f,0.176f,0.9f);
            var inputOutline = inputFieldObj.AddComponent<Outline>();
            inputOutline.effectColor = new Color(0f,0.898f,1f,0.12f);
            inputOutline.effectDistance = new Vector2(1f,-1f);
            _chatInputField = inputFieldObj.AddComponent<InputField>();
            // Input is capped at 200 characters while typing.
            _chatInputField.characterLimit = 200;
            // Placeholder
            GameObject ph = new GameObject("Placeholder");
            ph.transform.SetParent(inputFieldObj.transform, false);
            RectTransform phRect = ph.AddComponent<RectTransform>();
            phRect.anchorMin = Vector2.zero;
            phRect.anchorMax = Vector2.one;
            phRect.offsetMin = new Vector2(12f,0f);
            phRect.offsetMax = new Vector2(-12f,0f);
            var phText = ph.AddComponent<Text>();
            phText.text = "Type a message...";
            phText.font = _font;
            phText.fontSize = 13;
            phText.fontStyle = FontStyle.Italic;
            phText.color = new Color(0.27f,0.35f,0.39f);
            phText.alignment = TextAnchor.MiddleLeft;
            // Text component
            GameObject txtObj = new GameObject("Text");
            txtObj.transform.SetParent(inputFieldObj.transform, false);
            RectTransform txtRect = txtObj.AddComponent<RectTransform>();
            txtRect.anchorMin = Vector2.zero;
            txtRect.anchorMax = Vector2.one;
            txtRect.offsetMin = new Vector2(12f,0f);
            txtRect.offsetMax = new Vector2(-12f,0f);
            var txtComp = txtObj.AddComponent<Text>();
            txtComp.font = _font;
            txtComp.fontSize = 13;
            txtComp.color = new Color(0.878f,0.878f,0.878f);
            txtComp.alignment = TextAnchor.MiddleLeft;
            // Rich text is off, so tags the user types appear literally in the field instead of
            // changing its formatting.
            txtComp.supportRichText = false;
            // The InputField only draws typed text and the hint once these two Text components are
            // assigned.
            _chatInputField.textComponent = txtComp;
            _chatInputField.placeholder = phText;
            // Send button
            GameObject sendBtnObj = new GameObject("SendBtn");
            sendBtnObj.transform.SetParent(inputBar.transform, false);
            RectTransform sbtnRect = sendBtnObj.AddComponent<RectTransform>();
            sbtnRect.anchorMin = new Vector2(0.8f,0f);
            sbtnRect.anchorMax = new Vector2(1f,1f);
            sbtnRect.offsetMin = new Vector2(0f,8f);
            sbtnRect.offsetMax = new Vector2(-10f,-8f);
            // The button is created inside the SendBtn holder and then stretched to fill it
            // exactly, so its size comes from the holder's anchors rather than the 36px height
            // passed here.
            var sendBtn = UiBuilders.CreateButton(sendBtnObj.transform, "SEND", 0f, 0f, 36f, () => SendChatMessageFromInput(), _font);
            var sbRectT = sendBtn.GetComponent<RectTransform>();
            if (sbRectT != null) { sbRectT.anchorMin = Vector2.zero; sbRectT.anchorMax = Vector2.one; sbRectT.offsetMin = Vector2.zero; sbRectT.offsetMax = Vector2.zero; }
            var sendBtnImg = sendBtn.GetComponent<Image>();
            if (sendBtnImg != null) sendBtnImg.color = new Color(0.114f,0.914f,0.714f);
            var sendColors = sendBtn.colors;
            sendColors.normalColor = Color.white;
            sendColors.highlightedColor = new Color(0.9f,0.9f,0.9f);
            sendBtn.colors = sendColors;
            var sendTxt = sendBtn.GetComponentInChildren<Text>();
            // Dark bold text on the bright button background.
            if (sendTxt != null) { sendTxt.color = new Color(0.02f,0.035f,0.075f); sendTxt.fontStyle = FontStyle.Bold; 
                sendTxt.fontSize = 12;
            }
            // onEndEdit also fires when the field loses focus. Checking for a Return or keypad
            // Enter press in that frame means clicking away does not send; only pressing Enter
            // does.
            _chatInputField.onEndEdit.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(new System.Action<string>((val) => {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    SendChatMessageFromInput();
            })));
            // The page is built hidden; OnChatSettingsClicked loads the settings and shows it.
            _chatSettingsPage.SetActive(false);
        }
        
        /// <summary>
        /// Builds one switch cell anchored from xStart to xStart+width across the parent, spanning
        /// 5–95% of its height with a 3px inset on each side. For example, xStart 0.215 and width
        /// 0.2 give a cell from 0.215 to 0.415. Inside the cell, the icon fills 0–18%, the label
        /// 20–58% and the switch 60–98%.
        /// </summary>
        [HideFromIl2Cpp]
        private Toggle CreateCompactInlineToggle(Transform parent, string icon, string label, float xStart, float width)
        {
            GameObject container = new GameObject(label + "Toggle");
            container.transform.SetParent(parent, false);
            RectTransform crt = container.AddComponent<RectTransform>();
            crt.anchorMin = new Vector2(xStart, 0.05f);
            crt.anchorMax = new Vector2(xStart + width, 0.95f);
            crt.offsetMin = new Vector2(3f, 0f);
            crt.offsetMax = new Vector2(-3f, 0f);
            // LEFT EDGE: icon
            Text iconText = CreateText(container.transform, icon, 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.114f,0.914f,0.714f));
            iconText.rectTransform.anchorMin = new Vector2(0f, 0f);
            iconText.rectTransform.anchorMax = new Vector2(0.18f, 1f);
            iconText.rectTransform.offsetMin = Vector2.zero;
            iconText.rectTransform.offsetMax = Vector2.zero;
            iconText.supportRichText = true;
            // MIDDLE: label
            Text labelText = CreateText(container.transform, label, 10, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.55f,0.6f,0.65f));
            labelText.rectTransform.anchorMin = new Vector2(0.20f, 0f);
            labelText.rectTransform.anchorMax = new Vector2(0.58f, 1f);
            labelText.rectTransform.offsetMin = Vector2.zero;
            labelText.rectTransform.offsetMax = Vector2.zero;
            // RIGHT EDGE: toggle
            var toggle = CreateToggle(container.transform, "", new Vector2(0.6f, 0.1f), new Vector2(0.98f, 0.9f));
            // The switch starts on. This is set before BuildChatPage attaches the auto-save
            // listener, so it does not trigger a save; OnChatSettingsClicked later overwrites it
            // with the stored value.
            toggle.isOn = true;
            return toggle;
        }
        
        [HideFromIl2Cpp]
        private void OnChatSettingsClicked()
        {
            // Sets the chat URL and loads the saved chat settings into _chatSettings.
            UpdateUrl("/settings/chat");
            LoadChatPreferences();
            // The switches are set without notifying onValueChanged, so AutoSaveChatSettings does
            // not run here and cannot rewrite the values just loaded. Load must come before these
            // assignments.
            if (_chatEnabledToggle != null) _chatEnabledToggle.SetIsOnWithoutNotify(_chatSettings.ChatEnabled);
            if (_chatTimestampsToggle != null) _chatTimestampsToggle.SetIsOnWithoutNotify(_chatSettings.ShowTimestamps);
            if (_chatHudToggle != null) _chatHudToggle.SetIsOnWithoutNotify(_chatSettings.HudOverlayEnabled);
            if (_chatNotifyToggle != null) _chatNotifyToggle.SetIsOnWithoutNotify(_chatSettings.NotifySoundEnabled);
            // The page is shown only after the switches hold the loaded values, so it never
            // appears with stale switch states.
            _chatSettingsPage.SetActive(true);
            // The poll timer is reset to zero each time the page opens.
            _chatPollTimer = 0f;
            // Scrolling runs after SetActive so the now-active layout shows the newest messages at
            // the bottom.
            ScrollChatToBottom();
        }

        [HideFromIl2Cpp]
        private void AutoSaveChatSettings()
        {
            if (_chatEnabledToggle == null) return;
            _chatSettings.ChatEnabled = _chatEnabledToggle.isOn;
            _chatSettings.ShowTimestamps = _chatTimestampsToggle.isOn;
            _chatSettings.HudOverlayEnabled = _chatHudToggle.isOn;
            _chatSettings.NotifySoundEnabled = _chatNotifyToggle.isOn;
            SaveChatPreferences();
        }
    }
}
