/*
 * Builds the achievements and news panels that open over the crypto screen, and refreshes crypto
 * prices on a timer. Both panels hide the crypto modal, build a scrollable list under _modalDim,
 * and on close destroy themselves and show the crypto modal again. The achievements panel first
 * computes trade, holding and portfolio figures so CryptoAPI can unlock anything newly earned
 * before the list is drawn. Cashing out an achievement credits a bank sub-account, saves the
 * accounts and the game, records the ID in the user profile, then rebuilds the panel so the card
 * shows as claimed. TickCrypto does work at most once per 60 seconds of unscaled time and starts a
 * price-fetch coroutine whose success callback updates holding values and the open crypto list.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Object = UnityEngine.Object;
using Action = System.Action;
using Component = UnityEngine.Component;
using HarmonyMethod = HarmonyLib.HarmonyMethod;
using HarmonyPostfix = HarmonyLib.HarmonyPostfix;
using Sprite = UnityEngine.Sprite;
using Coroutine = UnityEngine.Coroutine;
using GameObject = UnityEngine.GameObject;
using AudioSource = UnityEngine.AudioSource;
using AudioClip = UnityEngine.AudioClip;
using MonoBehaviour = UnityEngine.MonoBehaviour;
using Text = UnityEngine.UI.Text;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using InputField = UnityEngine.UI.InputField;
using Canvas = UnityEngine.Canvas;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Gathers live stats, runs the unlock check, then draws one card per achievement with a
        /// reward, an optional progress bar and a cash-out, claimed or locked state.
        /// CashOutAchievement calls this again after destroying the old panel, so it must be able
        /// to rebuild from scratch each time.
        /// </summary>
        private void ShowAchievementsModal()
        {
            // The crypto modal is only hidden here, not destroyed; the close handler below
            // reactivates the same object.
            if (_cryptoModal != null) _cryptoModal.SetActive(false);
            
            var transactions = CryptoAPI.LoadTransactions(Main.AccountsPath, _currentUser);
            // A null transaction list counts as zero trades rather than failing.
            int currentTrades = transactions?.Count ?? 0;
            // Only holdings with a positive amount count, so emptied positions still stored in the
            // portfolio don't raise the holdings figure.
            int currentHoldings = _cryptoPortfolio?.Count(h => h.Amount > 0) ?? 0;
            
            float portfolioValue = 0f;
            if (_cryptoPortfolio != null)
            {
                foreach (var h in _cryptoPortfolio)
                {
                    // A price of zero or less is skipped, so a coin without a fetched price adds
                    // nothing instead of pulling the total down; e.g. 2 units at 150 plus 5 units
                    // with price 0 gives 300.
                    float price = CryptoAPI.GetPrice(h.Symbol);
                    if (price > 0) portfolioValue += h.Amount * price;
                }
            }
            
            // Runs before the unlocked set is read on the next lines, so achievements earned by
            // the figures just computed already appear unlocked in this panel.
            CryptoAPI.CheckAndUnlockAchievements(currentTrades, currentHoldings, portfolioValue, transactions);
            
            var achievements = CryptoAPI.GetAllAchievements();
            var unlocked = CryptoAPI.GetUnlockedAchievements();
            var profile = CryptoAPI.GetUserProfile();
            
            // Anchors span 10%–90% of the dim layer's width and 5%–95% of its height, so the panel
            // scales with the screen.
            var modal = CreateBox(_modalDim.transform, new Vector2(0.1f, 0.05f), new Vector2(0.9f, 0.95f));
            modal.name = "AchievementsModal";
            modal.GetComponent<Image>().color = new Color(0.08f, 0.08f, 0.08f, 1f);
            
            var title = CreateText(modal.transform, "üèÜ ACHIEVEMENTS", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.84f, 0f));
            ((Component)title).GetComponent<RectTransform>().anchorMin = new Vector2(0, 1);
            ((Component)title).GetComponent<RectTransform>().anchorMax = new Vector2(1, 1);
            ((Component)title).GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1);
            ((Component)title).GetComponent<RectTransform>().sizeDelta = new Vector2(0, 40);
            ((Component)title).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -10);
            
            var statsText = CreateText(modal.transform, $"Unlocked: {unlocked.Count} / {achievements.Count}", 14, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.7f, 0.7f, 0.7f));
            ((Component)statsText).GetComponent<RectTransform>().anchorMin = new Vector2(0, 1);
            ((Component)statsText).GetComponent<RectTransform>().anchorMax = new Vector2(1, 1);
            ((Component)statsText).GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1);
            ((Component)statsText).GetComponent<RectTransform>().sizeDelta = new Vector2(0, 25);
            ((Component)statsText).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -50);
            
            // Scroll area sits between the header text at the top and the close button at the
            // bottom of the panel.
            var scrollRoot = CreateBox(modal.transform, new Vector2(0.03f, 0.1f), new Vector2(0.97f, 0.88f));
            scrollRoot.GetComponent<Image>().color = new Color(0.05f, 0.05f, 0.05f, 0.5f);
            
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollRoot.transform, false);
            var viewportRT = viewport.AddComponent<RectTransform>();
            viewportRT.anchorMin = Vector2.zero;
            viewportRT.anchorMax = Vector2.one;
            // Offsets inset the viewport 5 units on every side of the scroll box.
            viewportRT.offsetMin = new Vector2(5, 5);
            viewportRT.offsetMax = new Vector2(-5, -5);
            // RectMask2D clips cards that extend past the viewport, so only the visible part of
            // the list is drawn.
            viewport.AddComponent<RectMask2D>();
            
            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            var contentRT = content.AddComponent<RectTransform>();
            // Content stretches across the width, with anchors and pivot at the top, so its height
            // grows downward and cards are placed at negative y from the top.
            contentRT.anchorMin = new Vector2(0, 1);
            contentRT.anchorMax = new Vector2(1, 1);
            contentRT.pivot = new Vector2(0.5f, 1);
            contentRT.anchoredPosition = Vector2.zero;
            
            // ScrollRect is added after viewport and content exist so both references can be set
            // at once; only vertical scrolling is enabled.
            var scrollComp = scrollRoot.AddComponent<ScrollRect>();
            scrollComp.viewport = viewportRT;
            scrollComp.content = contentRT;
            scrollComp.horizontal = false;
            scrollComp.vertical = true;
            scrollComp.scrollSensitivity = 25f;
            
            // yPos is the running top offset of the next card; each card takes itemHeight, e.g.
            // the third card starts at 160 units down.
            float yPos = 0;
            float itemHeight = 80f;
            
            foreach (var kvp in achievements)
            {
                var achievement = kvp.Value;
                // Unlock state, reward and cash-out state are all looked up by the dictionary key,
                // not by fields of the achievement object.
                bool isUnlocked = unlocked.Contains(kvp.Key);
                // The payout comes from the local switch table in GetAchievementReward, not from
                // the achievement data.
                int reward = GetAchievementReward(kvp.Key);
                // A profile with no cash-out list is treated as having claimed nothing.
                bool isCashedOut = profile.CashedOutAchievements != null && profile.CashedOutAchievements.Contains(kvp.Key);
                
                int progress = CryptoAPI.GetAchievementProgress(kvp.Key);
                int target = achievement.TargetValue;
                // The bar shows only for locked achievements that track progress and have a
                // positive target, which also keeps the division below from using a zero target.
                bool showProgress = achievement.HasProgress && !isUnlocked && target > 0;
                
                var card = CreateBox(content.transform, new Vector2(0, 1), new Vector2(1, 1));
                var cardRT = card.GetComponent<RectTransform>();
                cardRT.pivot = new Vector2(0.5f, 1);
                // Card height is itemHeight minus 5, leaving a 5-unit gap before the next card,
                // which starts a full itemHeight lower.
                cardRT.sizeDelta = new Vector2(0, itemHeight - 5);
                cardRT.anchoredPosition = new Vector2(0, -yPos);
                card.GetComponent<Image>().color = isUnlocked ? new Color(0.15f, 0.25f, 0.15f) : new Color(0.15f, 0.15f, 0.15f);
                
                var icon = CreateText(card.transform, achievement.Icon, 24, FontStyle.Normal, TextAnchor.MiddleCenter, isUnlocked ? Color.white : new Color(0.4f, 0.4f, 0.4f));
                ((Component)icon).GetComponent<RectTransform>().anchorMin = new Vector2(0.02f, 0.25f);
                ((Component)icon).GetComponent<RectTransform>().anchorMax = new Vector2(0.1f, 1);
                ((Component)icon).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                ((Component)icon).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                
                var name = CreateText(card.transform, achievement.Name, 12, FontStyle.Bold, TextAnchor.MiddleLeft, isUnlocked ? Color.white : new Color(0.5f, 0.5f, 0.5f));
                ((Component)name).GetComponent<RectTransform>().anchorMin = new Vector2(0.12f, 0.6f);
                ((Component)name).GetComponent<RectTransform>().anchorMax = new Vector2(0.55f, 1);
                ((Component)name).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                ((Component)name).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                
                var desc = CreateText(card.transform, achievement.Description, 9, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
                ((Component)desc).GetComponent<RectTransform>().anchorMin = new Vector2(0.12f, 0.35f);
                ((Component)desc).GetComponent<RectTransform>().anchorMax = new Vector2(0.55f, 0.6f);
                ((Component)desc).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                ((Component)desc).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                
                if (showProgress)
                {
                    var progressBg = CreateBox(card.transform, new Vector2(0.12f, 0.08f), new Vector2(0.55f, 0.28f));
                    progressBg.GetComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f);
                    
                    // Progress is a fraction of the target clamped to 0–1; e.g. 7 of 10 gives 0.7,
                    // and 15 of 10 is capped at 1 so the fill never overflows its background.
                    float pct = Mathf.Clamp01((float)progress / target);
                    // At zero progress no fill box is created; otherwise the fill's right anchor
                    // equals pct, so it covers that share of the bar's width.
                    if (pct > 0)
                    {
                        var fill = CreateBox(progressBg.transform, new Vector2(0, 0), new Vector2(pct, 1));
                        fill.GetComponent<Image>().color = new Color(0.3f, 0.6f, 0.3f);
                    }
                    
                    string progressText = target >= 1000 ? $"{progress}/{target}" : $"{progress}/{target}";
                    var pText = CreateText(progressBg.transform, progressText, 9, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
                    ((Component)pText).GetComponent<RectTransform>().anchorMin = Vector2.zero;
                    ((Component)pText).GetComponent<RectTransform>().anchorMax = Vector2.one;
                    ((Component)pText).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                    ((Component)pText).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                }
                
                // Three reward tiers by amount: 1000 and above, such as 2500, get the yellow
                // color; 500–999 grey; anything lower brown.
                Color rewardColor = reward >= 1000 ? new Color(1f, 0.84f, 0f) : reward >= 500 ? new Color(0.7f, 0.7f, 0.7f) : new Color(0.6f, 0.4f, 0.2f);
                var rew = CreateText(card.transform, $"${reward}", 14, FontStyle.Bold, TextAnchor.MiddleCenter, rewardColor);
                ((Component)rew).GetComponent<RectTransform>().anchorMin = new Vector2(0.56f, 0.25f);
                ((Component)rew).GetComponent<RectTransform>().anchorMax = new Vector2(0.68f, 1);
                ((Component)rew).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                ((Component)rew).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                
                // Three mutually exclusive states: unlocked and unclaimed gets a button, unlocked
                // and claimed gets a label, and every locked achievement gets a locked label.
                if (isUnlocked && !isCashedOut)
                {
                    var payBtn = CreateBox(card.transform, new Vector2(0.7f, 0.3f), new Vector2(0.98f, 0.85f));
                    payBtn.GetComponent<Image>().color = new Color(0.2f, 0.7f, 0.2f);
                    var btn = payBtn.AddComponent<Button>();
                    btn.targetGraphic = payBtn.GetComponent<Image>();
                    
                    var payLabel = CreateText(payBtn.transform, "CASH OUT", 11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
                    ((Component)payLabel).GetComponent<RectTransform>().anchorMin = Vector2.zero;
                    ((Component)payLabel).GetComponent<RectTransform>().anchorMax = Vector2.one;
                    ((Component)payLabel).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                    ((Component)payLabel).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                    
                    // Key and reward are copied into locals so the closure registered for this
                    // card's button keeps this card's values.
                    var achievementId = kvp.Key;
                    var rewardAmount = reward;
                    var cashOutProxy = payBtn.AddComponent<ButtonActionProxy>();
                    // The click action is registered with ButtonActionProxy and the returned id is
                    // stored on the proxy component; the button's onClick calls the proxy's
                    // Invoke, which is how the closure is reached.
                    cashOutProxy.SetId(ButtonActionProxy.Register(() => CashOutAchievement(achievementId, rewardAmount, modal)));
                    btn.onClick.AddListener(new Action(cashOutProxy.Invoke));
                }
                else if (isUnlocked && isCashedOut)
                {
                    var paidLabel = CreateText(card.transform, "‚úì CLAIMED", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 0.8f, 0.5f));
                    ((Component)paidLabel).GetComponent<RectTransform>().anchorMin = new Vector2(0.7f, 0.25f);
                    ((Component)paidLabel).GetComponent<RectTransform>().anchorMax = new Vector2(0.98f, 1);
                    ((Component)paidLabel).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                    ((Component)paidLabel).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                }
                else
                {
                    var lockedLabel = CreateText(card.transform, "üîí LOCKED", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.5f));
                    ((Component)lockedLabel).GetComponent<RectTransform>().anchorMin = new Vector2(0.7f, 0.25f);
                    ((Component)lockedLabel).GetComponent<RectTransform>().anchorMax = new Vector2(0.98f, 1);
                    ((Component)lockedLabel).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                    ((Component)lockedLabel).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                }
                
                yPos += itemHeight;
            }
            
            // Content height is the sum of card slots plus 10 units of padding; e.g. 3 cards give
            // 250, which is what the ScrollRect uses to decide how far the list can scroll.
            contentRT.sizeDelta = new Vector2(0, yPos + 10);
            
            var closeBtn = CreateBox(modal.transform, new Vector2(0.35f, 0.02f), new Vector2(0.65f, 0.08f));
            closeBtn.GetComponent<Image>().color = new Color(1f, 0.72f, 0.36f);
            var close = closeBtn.AddComponent<Button>();
            close.targetGraphic = closeBtn.GetComponent<Image>();
            
            var closeLabel = CreateText(closeBtn.transform, "CLOSE", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            ((Component)closeLabel).GetComponent<RectTransform>().anchorMin = Vector2.zero;
            ((Component)closeLabel).GetComponent<RectTransform>().anchorMax = Vector2.one;
            ((Component)closeLabel).GetComponent<RectTransform>().offsetMin = Vector2.zero;
            ((Component)closeLabel).GetComponent<RectTransform>().offsetMax = Vector2.zero;
            
            // Closing destroys this panel and shows the crypto modal that was hidden on entry; if
            // that modal no longer exists, only the panel is removed.
            var proxy = closeBtn.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(() => {
                Destroy(modal);
                if (_cryptoModal != null) _cryptoModal.SetActive(true);
            }));
            close.onClick.AddListener(new Action(proxy.Invoke));
        }
        
        /// <summary>
        /// Maps achievement IDs to cash payouts of 100, 500, 1000 or 2500; any ID not listed,
        /// including a null one, falls through to the default of 100.
        /// </summary>
        private int GetAchievementReward(string achievementId)
        {
            switch (achievementId)
            {
                case "first_trade": return 100;
                case "early_bird": return 100;
                case "night_owl": return 100;
                case "diversified": return 500;
                case "buy_the_dip": return 500;
                case "diamond_hands": return 1000;
                case "whale": return 1000;
                case "trader_10": return 500;
                case "trader_50": return 1000;
                case "trader_100": return 1000;
                case "profit_taker": return 500;
                case "cashout_1k": return 1000;
                case "paper_master": return 1000;
                case "prediction_first": return 100;
                case "predictor_5": return 500;
                case "predictor_10": return 500;
                case "predictor_25": return 1000;
                case "predictor_50": return 1000;
                case "prediction_win_first": return 100;
                case "fortune_teller": return 1000;
                case "prediction_lose_first": return 100;
                case "prediction_profit_1k": return 1000;
                case "prediction_profit_10k": return 2500;
                case "first_cashout": return 100;
                case "predictions_10": return 500;
                case "predictions_50": return 500;
                case "predictions_100": return 1000;
                default: return 100;
            }
        }
        
        /// <summary>
        /// Credits the reward to one of the user's bank sub-accounts and persists it, then marks
        /// the achievement as cashed out and rebuilds the achievements panel.
        /// </summary>
        private void CashOutAchievement(string achievementId, int rewardAmount, GameObject modal)
        {
            // Accounts are reloaded first so the reward is added to the stored balance rather than
            // to a value that may be out of date in memory.
            LoadUserBankAccounts();
            // With no sub-accounts the method logs and returns before anything is credited or
            // recorded, so the achievement stays unclaimed and the panel stays as it is.
            if (_subAccounts == null || _subAccounts.Count == 0)
            {
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Cannot cash out achievement - no accounts available");
                return;
            }
            
            // Prefers the first account with an account number; if none has one, falls back to the
            // first account, which exists because the list was checked as non-empty.
            BankSubAccount targetAccount = _subAccounts.Find(a => !string.IsNullOrEmpty(a.AccountNumber));
            if (targetAccount == null)
            {
                targetAccount = _subAccounts[0];
            }
            
            // The balance is changed and written through SaveUserBankAccounts and ForceGameSave
            // before the profile is updated.
            targetAccount.Balance += rewardAmount;
            SaveUserBankAccounts();
            ForceGameSave();
            
            var profile = CryptoAPI.GetUserProfile();
            // A missing cash-out list is created here, so the Contains check that follows never
            // runs on null.
            if (profile.CashedOutAchievements == null)
                profile.CashedOutAchievements = new List<string>();
            // The ID is added and the profile saved only if it isn't already in the list, so the
            // list holds each achievement once.
            if (!profile.CashedOutAchievements.Contains(achievementId))
            {
                profile.CashedOutAchievements.Add(achievementId);
                CryptoAPI.SaveUserProfile();
            }
            
            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Achievement cash out: ${rewardAmount} for {achievementId} to {targetAccount.FriendlyName}. New balance: ${targetAccount.Balance:N2}");
            // Refreshes the dashboard header so it reflects the new balance.
            RefreshDashboardHeader();
            
            // The old panel is destroyed and a new one built, so this card now shows as claimed;
            // the crypto modal stays hidden because the rebuild hides it again.
            Destroy(modal);
            ShowAchievementsModal();
        }

        /// <summary>
        /// Shows the crypto news feed with the same panel, scroll and close layout as the
        /// achievements panel, drawing one card per news item colored and iconed by its sentiment.
        /// </summary>
        private void ShowNewsFeedModal()
        {
            if (_cryptoModal != null) _cryptoModal.SetActive(false);
            
            var news = CryptoAPI.GetNewsFeed();
            
            var modal = CreateBox(_modalDim.transform, new Vector2(0.1f, 0.05f), new Vector2(0.9f, 0.95f));
            modal.name = "NewsModal";
            modal.GetComponent<Image>().color = new Color(0.08f, 0.08f, 0.08f, 1f);
            
            var title = CreateText(modal.transform, "üì∞ CRYPTO NEWS", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.4f, 0.6f, 0.9f));
            ((Component)title).GetComponent<RectTransform>().anchorMin = new Vector2(0, 1);
            ((Component)title).GetComponent<RectTransform>().anchorMax = new Vector2(1, 1);
            ((Component)title).GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1);
            ((Component)title).GetComponent<RectTransform>().sizeDelta = new Vector2(0, 40);
            ((Component)title).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -10);
            
            var infoText = CreateText(modal.transform, "Market sentiment can affect prices. Use this info wisely!", 12, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.6f, 0.6f, 0.6f));
            ((Component)infoText).GetComponent<RectTransform>().anchorMin = new Vector2(0, 1);
            ((Component)infoText).GetComponent<RectTransform>().anchorMax = new Vector2(1, 1);
            ((Component)infoText).GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1);
            ((Component)infoText).GetComponent<RectTransform>().sizeDelta = new Vector2(0, 20);
            ((Component)infoText).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -50);
            
            var scrollRoot = CreateBox(modal.transform, new Vector2(0.03f, 0.1f), new Vector2(0.97f, 0.88f));
            scrollRoot.GetComponent<Image>().color = new Color(0.05f, 0.05f, 0.05f, 0.5f);
            
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollRoot.transform, false);
            var viewportRT = viewport.AddComponent<RectTransform>();
            viewportRT.anchorMin = Vector2.zero;
            viewportRT.anchorMax = Vector2.one;
            viewportRT.offsetMin = new Vector2(5, 5);
            viewportRT.offsetMax = new Vector2(-5, -5);
            viewport.AddComponent<RectMask2D>();
            
            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            var contentRT = content.AddComponent<RectTransform>();
            contentRT.anchorMin = new Vector2(0, 1);
            contentRT.anchorMax = new Vector2(1, 1);
            contentRT.pivot = new Vector2(0.5f, 1);
            contentRT.anchoredPosition = Vector2.zero;
            
            var scrollComp = scrollRoot.AddComponent<ScrollRect>();
            scrollComp.viewport = viewportRT;
            scrollComp.content = contentRT;
            scrollComp.horizontal = false;
            scrollComp.vertical = true;
            scrollComp.scrollSensitivity = 25f;
            
            float yPos = 0;
            // News cards use 70-unit slots, so each card is 65 units high with a 5-unit gap.
            float itemHeight = 70f;
            
            // With an empty feed a single message is placed in the content and yPos is set to 60,
            // giving content a height of 70 after padding is added.
            if (news.Count == 0)
            {
                var noNews = CreateText(content.transform, "No news yet. Check back later!", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
                ((Component)noNews).GetComponent<RectTransform>().anchorMin = new Vector2(0, 0.5f);
                ((Component)noNews).GetComponent<RectTransform>().anchorMax = new Vector2(1, 0.5f);
                ((Component)noNews).GetComponent<RectTransform>().sizeDelta = new Vector2(0, 40);
                yPos = 60;
            }
            else
            {
                foreach (var item in news)
                {
                    // Sentiment is matched as the exact strings "BULLISH" and "BEARISH"; any other
                    // value, including different casing, gets the neutral card color and icon.
                    Color cardColor = item.Sentiment == "BULLISH" ? new Color(0.15f, 0.25f, 0.15f) : 
                                     item.Sentiment == "BEARISH" ? new Color(0.25f, 0.15f, 0.15f) : 
                                     new Color(0.15f, 0.15f, 0.15f);
                    
                    var card = CreateBox(content.transform, new Vector2(0, 1), new Vector2(1, 1));
                    var cardRT = card.GetComponent<RectTransform>();
                    cardRT.pivot = new Vector2(0.5f, 1);
                    cardRT.sizeDelta = new Vector2(0, itemHeight - 5);
                    cardRT.anchoredPosition = new Vector2(0, -yPos);
                    card.GetComponent<Image>().color = cardColor;
                    
                    string icon = item.Sentiment == "BULLISH" ? "üìà" : item.Sentiment == "BEARISH" ? "üìâ" : "üì∞";
                    var iconText = CreateText(card.transform, icon, 22, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
                    ((Component)iconText).GetComponent<RectTransform>().anchorMin = new Vector2(0.02f, 0);
                    ((Component)iconText).GetComponent<RectTransform>().anchorMax = new Vector2(0.1f, 1);
                    ((Component)iconText).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                    ((Component)iconText).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                    
                    var headline = CreateText(card.transform, item.Headline, 12, FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
                    ((Component)headline).GetComponent<RectTransform>().anchorMin = new Vector2(0.12f, 0.35f);
                    ((Component)headline).GetComponent<RectTransform>().anchorMax = new Vector2(0.98f, 1);
                    ((Component)headline).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                    ((Component)headline).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                    
                    // Age is local DateTime.Now minus the item's Timestamp in whole minutes; N0
                    // rounds, so 90.6 minutes shows as "91m ago".
                    var timeText = CreateText(card.transform, $"{item.Symbol} | {(DateTime.Now - item.Timestamp).TotalMinutes:N0}m ago", 10, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
                    ((Component)timeText).GetComponent<RectTransform>().anchorMin = new Vector2(0.12f, 0);
                    ((Component)timeText).GetComponent<RectTransform>().anchorMax = new Vector2(0.98f, 0.35f);
                    ((Component)timeText).GetComponent<RectTransform>().offsetMin = Vector2.zero;
                    ((Component)timeText).GetComponent<RectTransform>().offsetMax = Vector2.zero;
                    
                    yPos += itemHeight;
                }
            }
            
            // Content height follows the same rule as the achievements list: slots used plus 10
            // units.
            contentRT.sizeDelta = new Vector2(0, yPos + 10);
            
            var closeBtn = CreateBox(modal.transform, new Vector2(0.35f, 0.02f), new Vector2(0.65f, 0.08f));
            closeBtn.GetComponent<Image>().color = new Color(1f, 0.72f, 0.36f);
            var close = closeBtn.AddComponent<Button>();
            close.targetGraphic = closeBtn.GetComponent<Image>();
            
            var closeLabel = CreateText(closeBtn.transform, "CLOSE", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            ((Component)closeLabel).GetComponent<RectTransform>().anchorMin = Vector2.zero;
            ((Component)closeLabel).GetComponent<RectTransform>().anchorMax = Vector2.one;
            ((Component)closeLabel).GetComponent<RectTransform>().offsetMin = Vector2.zero;
            ((Component)closeLabel).GetComponent<RectTransform>().offsetMax = Vector2.zero;
            
            // Same close behaviour as the achievements panel: destroy this panel and show the
            // hidden crypto modal again.
            var proxy = closeBtn.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(() => {
                Destroy(modal);
                if (_cryptoModal != null) _cryptoModal.SetActive(true);
            }));
            close.onClick.AddListener(new Action(proxy.Invoke));
        }

        /// <summary>
        /// Intended to be called repeatedly; returns at once until the next update time and
        /// otherwise starts an asynchronous price fetch.
        /// </summary>
        public void TickCrypto()
        {
            if (Time.unscaledTime < _nextCryptoUpdate) return;
            // The next time is set before the fetch check, so if a fetch is already running this
            // call is skipped and the next attempt waits a further 60 seconds.
            _nextCryptoUpdate = Time.unscaledTime + 60f;
            
            // Avoids starting a second fetch coroutine while one is already in progress.
            if (CryptoAPI.IsFetching()) return;
            
            // The callback runs after the coroutine finishes; a failed fetch changes nothing and
            // leaves the previous prices in place.
            MelonCoroutines.Start(CryptoAPI.FetchPrices((success) =>
            {
                if (success)
                {
                    if (_cryptoPortfolio != null && _cryptoPortfolio.Count > 0)
                    {
                        // Each holding with a positive amount has its value recomputed from the
                        // freshly fetched prices; null and empty holdings are skipped.
                        foreach (var holding in _cryptoPortfolio)
                        {
                            if (holding != null && holding.Amount > 0f)
                                CryptoAPI.UpdatePortfolioValue(holding.Symbol, holding.Amount);
                        }
                    }
                    
                    // The crypto list is rebuilt only while the crypto modal exists and is active,
                    // so a hidden modal isn't redrawn until it is shown again.
                    if (_cryptoModal != null && _cryptoModal.activeSelf)
                    {
                        RebuildCryptoList();
                    }
                }
            }));
        }
    }
}
