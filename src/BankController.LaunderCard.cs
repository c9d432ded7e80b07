/*
 * Builds one card in the laundering screen for a single business. It shows the business's
 * capacity, speed and the state of each running operation, and, when laundering is possible,
 * controls to start a new one. The method reads the business's figures defensively, sizes the card
 * from the number of rows it will draw, and lays out each row by stacking a running y offset.
 * Labels, fills and per-operation texts go into shared field lists. The chosen destination account
 * for each business code is kept in two dictionaries, read again by the launder click. Each button
 * click goes through a ButtonActionProxy, whose registered lambda calls back into
 * CycleLaunderDestAccount, ShowLaunderUpgradePopup or the laundering logic, which debits the
 * source account and hands the amount to LaunderingSystem.StartOperation.
 */
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money; // ADDED: Required for Money.MoneyManager
using Il2CppScheduleOne.ObjectScripts;
using System.Text.Json;
using System.Text.RegularExpressions; // ADDED: Required for input formatting
using System.Net.Http; // CRYPTO API
using Il2CppScheduleOne.PlayerScripts; // ADDED: Required for player data
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.ItemFramework;
using System.Collections.Generic;
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Diagnostics; // For FileVersionInfo
using System.Linq;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // 1. ADD NEW: Method to Create a Single Business Launder Card
        [HideFromIl2CppAttribute]
        private void BuildBusinessLaunderCard(UnityEngine.Transform parent, Il2CppScheduleOne.Property.Business biz, BankSubAccount sourceAccount, List<BankSubAccount> allAccounts)
        {
            // Defaults used when a business property read throws; each read is wrapped on its own,
            // so one failing property leaves the others intact.
            string code = "";
            string name = "Business";
            float capacity = 0, usedAmount = 0, remaining = 0;

            try { code = biz.PropertyCode ?? ""; } catch { }
            // Name falls back from PropertyName to the object name and then to the literal
            // "Business"; a thrown read keeps the initial "Business".
            try { name = biz.PropertyName ?? biz.name ?? "Business"; } catch { }
            try { capacity = biz.LaunderCapacity; } catch { }
            try { usedAmount = biz.appliedLaunderLimit; } catch { }
            // Remaining is derived rather than read, e.g. capacity 10000 and appliedLaunderLimit
            // 3000 give remaining 7000.
            remaining = capacity - usedAmount;

            // Fraction of capacity still free, clamped to 0..1; a zero or negative capacity gives
            // 0 instead of dividing by zero. With the numbers above, capPct is 0.7.
            float capPct = capacity > 0 ? Mathf.Clamp01(remaining / capacity) : 0f;

            // Get active operations
            int opCount = 0;
            // Operation count only drives the card height; the rows themselves are drawn later
            // from a second read of the same list.
            try {
                var ops = biz.LaunderingOperations;
                if (ops != null) opCount = ops.Count;
            } catch { }

            // Check upgrade potential
            float capMult = LaunderingSystem.GetCapacityMultiplier(code);
            // Multiplier and speed are looked up by property code; with an empty code (failed
            // read) whatever LaunderingSystem returns for "" is shown.
            int speedMin = LaunderingSystem.GetSpeedMinutes(code);

            // Can we launder? Need both a launder slot AND money
            bool canLaunder = usedAmount >= 10f && sourceAccount != null && sourceAccount.UnlaunderedBalance >= 10f;

            // Dynamic card height based on content
            float opRows = opCount * 20f;
            // The interactive section adds height only when canLaunder is true, which needs at
            // least 10 in appliedLaunderLimit, a non-null source account and at least 10
            // unlaundered in it.
            float progressSection = canLaunder ? 22f : 0f;
            float cryptoRow = canLaunder ? CRYPTO_REFRESH_INTERVAL : 0f;
            float infoRow = 16f;
            // Fixed header height is 24 + 22 + 16 + 16 = 78 before operation rows and the
            // interactive section are added.
            float headerH = 24f + 22f + 16f + infoRow;
            // Total height in layout units, e.g. two operations and no launder section gives 78 +
            // 40 = 118. Every row below uses it to convert pixel offsets into anchor fractions.
            float totalH = headerH + opRows + progressSection + cryptoRow;

            // The GameObject name includes the business code, so cards for different businesses
            // get distinct names when codes differ.
            var card = new UnityEngine.GameObject("Biz_" + code);
            card.transform.SetParent(parent, false);
            // LayoutElement preferred height lets the parent's layout group give this card exactly
            // totalH.
            card.AddComponent<UnityEngine.UI.LayoutElement>().preferredHeight = totalH;
            var cardImg = card.AddComponent<UnityEngine.UI.Image>();
            cardImg.color = BankTheme.CardBg;

            // y is the running distance from the top of the card in layout units; each row
            // advances it by its own height after placing itself.
            float y = 0f, rowH = 20f;

            // === ROW 1: Business Name + UPGRADE BUTTON ===
            var nameText = CreateText(card.transform, $"<color=#4FC3F7>■</color>  {name}", 13, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            // Anchors are top-down fractions: 1 - (y + h) / totalH for the bottom and 1 - y /
            // totalH for the top. With y = 0, h = 20 and totalH = 118 the name spans from about
            // 0.83 to 1.0 of the card height.
            nameText.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.03f, 1f - (y + rowH) / totalH);
            nameText.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.70f, 1f - y / totalH);
            nameText.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            nameText.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            nameText.supportRichText = true;

            // UPGRADE button (top-right)
            var upgBtn = new UnityEngine.GameObject("UpgBtn");
            // SetParent with worldPositionStays false keeps the new object's local layout values
            // instead of preserving its world position.
            upgBtn.transform.SetParent(card.transform, false);
            var upgImg = upgBtn.AddComponent<UnityEngine.UI.Image>();
            upgImg.color = new Color(0.18f, 0.14f, 0.08f, 1f);
            var upgRT = upgBtn.GetComponent<RectTransform>();
            upgRT.anchorMin = new UnityEngine.Vector2(0.72f, 1f - (y + rowH) / totalH);
            upgRT.anchorMax = new UnityEngine.Vector2(0.97f, 1f - y / totalH);
            upgRT.offsetMin = UnityEngine.Vector2.zero;
            upgRT.offsetMax = UnityEngine.Vector2.zero;
            // The label fills the whole button by stretching anchors 0..1 with zero offsets, the
            // same pattern used for every inner label on this card.
            var upgText = CreateText(upgBtn.transform, "⬆ UPGRADE", 9, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
            upgText.GetComponent<RectTransform>().anchorMin = UnityEngine.Vector2.zero;
            upgText.GetComponent<RectTransform>().anchorMax = UnityEngine.Vector2.one;
            upgText.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            upgText.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            var upgBtnComp = upgBtn.AddComponent<UnityEngine.UI.Button>();
            var upgColors = upgBtnComp.colors;
            upgColors.normalColor = new Color(0.18f, 0.14f, 0.08f, 1f);
            upgColors.highlightedColor = new Color(0.25f, 0.20f, 0.12f, 1f);
            upgColors.pressedColor = new Color(0.14f, 0.1f, 0.06f, 1f);
            upgBtnComp.colors = upgColors;
            upgBtnComp.targetGraphic = upgImg;
            // Code and name are copied into locals dedicated to this lambda so the click captures
            // the values for this card.
            string cBizCodeForUpg = code;
            string cBizNameForUpg = name;
            var upgProxy = upgBtn.AddComponent<ButtonActionProxy>();
            // The lambda is registered with ButtonActionProxy and the returned id is stored on the
            // proxy; the button then calls the proxy's Invoke.
            upgProxy.SetId(ButtonActionProxy.Register(() => ShowLaunderUpgradePopup(cBizCodeForUpg, cBizNameForUpg)));
            // DelegateSupport.ConvertDelegate turns the managed Action into an Il2Cpp UnityAction,
            // which onClick.AddListener requires under Il2CppInterop.
            upgBtnComp.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((Action)upgProxy.Invoke));
            y += rowH;

            // === ROW 2: Capacity + Speed + Upgrade indicators ===
            string capLabel = capMult > 1f ? $"Cap {capMult:F1}x" : "Cap 1x";
            // Speeds under a full day are shown in whole hours, e.g. 720 minutes gives "Speed
            // 12h"; 1440 minutes or more always shows "Speed 24h".
            string spdLabel = speedMin < 1440 ? $"Speed {speedMin / 60f:F0}h" : "Speed 24h";
            // Rich-text color tags are embedded in the string, so supportRichText must be enabled
            // below for them to render instead of appearing literally.
            var infoText = CreateText(card.transform, $"<color=#FFB347>{capLabel}</color>  |  <color=#FFB347>{spdLabel}</color>", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            infoText.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.04f, 1f - (y + infoRow) / totalH);
            infoText.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.70f, 1f - y / totalH);
            infoText.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            infoText.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            infoText.supportRichText = true;

            // Capacity text on right
            var capText = CreateText(card.transform, $"${remaining:N0} / ${capacity:N0}", 10, FontStyle.Normal, TextAnchor.MiddleRight, BankTheme.TextDim);
            // The capacity text overlaps the info row horizontally (0.55 to 0.97 against 0.04 to
            // 0.70); the two are told apart by alignment, left versus right.
            capText.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.55f, 1f - (y + infoRow) / totalH);
            capText.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.97f, 1f - y / totalH);
            capText.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            capText.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            // Kept in a field list that every call to this method appends to, so one entry is
            // added per card built.
            _launderCapTexts.Add(capText);
            y += infoRow;

            // === ROW 3: Capacity Progress Bar ===
            float barH = 10f;
            // Background of the capacity bar, 10 units high; the fill is a child so its anchors
            // are relative to this background rather than the card.
            var barBg = new UnityEngine.GameObject("BarBg");
            barBg.transform.SetParent(card.transform, false);
            var barBgImg = barBg.AddComponent<UnityEngine.UI.Image>();
            barBgImg.color = new Color(0.10f, 0.10f, 0.13f, 1f);
            var barBgRT = barBg.GetComponent<RectTransform>();
            barBgRT.anchorMin = new UnityEngine.Vector2(0.03f, 1f - (y + barH) / totalH);
            barBgRT.anchorMax = new UnityEngine.Vector2(0.97f, 1f - y / totalH);
            barBgRT.offsetMin = UnityEngine.Vector2.zero;
            barBgRT.offsetMax = UnityEngine.Vector2.zero;
            var barFill = new UnityEngine.GameObject("Fill");
            barFill.transform.SetParent(barBg.transform, false);
            Color barClr;
            // Bar color is chosen from the free fraction: below 0.6 green, below 0.9 amber,
            // otherwise red. capPct 0.7 from the earlier example gives amber.
            if (capPct < 0.6f) barClr = new Color(0.26f, 0.63f, 0.28f);
            else if (capPct < 0.9f) barClr = new Color(0.91f, 0.66f, 0.22f);
            else barClr = new Color(0.8f, 0.25f, 0.25f);
            var barFillImg = barFill.AddComponent<UnityEngine.UI.Image>();
            barFillImg.color = barClr;
            var barFillRT = barFill.GetComponent<RectTransform>();
            barFillRT.anchorMin = UnityEngine.Vector2.zero;
            // Fill width is set by the right anchor alone, so capPct 0.7 fills 70 percent of the
            // background.
            barFillRT.anchorMax = new UnityEngine.Vector2(capPct, 1f);
            barFillRT.offsetMin = UnityEngine.Vector2.zero;
            barFillRT.offsetMax = UnityEngine.Vector2.zero;
            _launderCapFills.Add(barFillImg);
            // Percentage label is drawn over the bar, rounded to a whole number, e.g. 0.7 shows
            // "70%".
            var barInner = CreateText(barBg.transform, $"{Mathf.RoundToInt(capPct * 100)}%", 8, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            barInner.GetComponent<RectTransform>().anchorMin = UnityEngine.Vector2.zero;
            barInner.GetComponent<RectTransform>().anchorMax = UnityEngine.Vector2.one;
            barInner.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            barInner.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            // Advances past the bar plus a 2-unit gap before the operation rows.
            y += barH + 2f;

            // === ACTIVE OPERATIONS (with per-operation completion %) ===
            try {
                // The list is read again here; each operation is wrapped in its own try so one
                // unreadable entry skips only its row.
                var opsList = biz.LaunderingOperations;
                if (opsList != null) {
                    for (int o = 0; o < opsList.Count; o++) {
                        try {
                            var op = opsList[o];
                            // Null entries are skipped without advancing y, so they take no
                            // vertical space, though the height computed earlier still counted
                            // them.
                            if (op == null) continue;
                            float amt = op.amount;
                            int elapsed = op.minutesSinceStarted;
                            int total = op.completionTime_Minutes;
                            // Progress is elapsed over total minutes, clamped to 0..1; a
                            // non-positive total shows 0 percent.
                            float pct = total > 0 ? Mathf.Clamp01((float)elapsed / (float)total) : 0f;
                            // Remaining minutes never go below zero even when elapsed passes the
                            // completion time.
                            int remainingMin = Math.Max(0, total - elapsed);
                            // Minutes of 60 or more are split into hours and minutes, e.g. 135
                            // gives "2h 15m"; below that, e.g. 45 gives "45m".
                            string eta = remainingMin >= 60 ? $"{remainingMin / 60}h {remainingMin % 60}m" : $"{remainingMin}m";
                            int pctInt = Mathf.RoundToInt(pct * 100);
                            // Operations are matched to tracked ones by business code and amount,
                            // so two operations with the same amount at one business match the
                            // same tracking entry.
                            bool isTracked = LaunderingSystem.IsTrackedOperation(code, amt);
                            string trackedTag = isTracked ? " <color=#FFB347>[BANK]</color>" : "";
                            string destTag = "";
                            if (isTracked) {
                                string trackedAcct = LaunderingSystem.GetTrackedAccountNumber(code, amt);
                                // Only the last four characters of the tracked account are shown,
                                // and only when the account string has at least four characters.
                                if (!string.IsNullOrEmpty(trackedAcct) && trackedAcct.Length >= 4)
                                    destTag = " <color=#777>→ ****" + trackedAcct.Substring(trackedAcct.Length - 4) + "</color>";
                            }
                            float opH = 20f;
                            // Row text combines amount, percent, ETA and the optional tracking and
                            // destination tags, e.g. "$2,000 — 40% (2h 15m)".
                            var opText = CreateText(card.transform, $"  <color=#4FC3F7>▸</color> ${amt:N0} — {pctInt}% ({eta}){trackedTag}{destTag}", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
                            opText.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.04f, 1f - (y + opH) / totalH);
                            opText.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.96f, 1f - y / totalH);
                            opText.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
                            opText.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
                            opText.supportRichText = true;
                            // Each operation row is added to a field list shared by all cards, one
                            // entry per drawn operation.
                            _launderOpTexts.Add(opText);
                            y += opH;
                        } catch { }
                    }
                }
            } catch { }

            // Available balance row
            float balH = 16f;
            // The "Available" figure shows appliedLaunderLimit, and the FULL tag appears when it
            // is below 10, the same threshold that disables the interactive section.
            string availText = $"Available: <color=#4CAF50>${usedAmount:N0}</color>" + (usedAmount < 10f ? "  <color=#CF8B8B>FULL</color>" : "");
            var availTextComp = CreateText(card.transform, availText, 10, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            availTextComp.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.03f, 1f - (y + balH) / totalH);
            availTextComp.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.50f, 1f - y / totalH);
            availTextComp.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            availTextComp.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            availTextComp.supportRichText = true;
            // Kept alongside the capacity texts so every card contributes one available-balance
            // label.
            _launderAvailTexts.Add(availTextComp);
            y += balH;

            // === INTERACTIVE SECTION -- only if can launder ===
            if (!canLaunder) return;

            // Small gap between the balance row and the destination selector.
            y += 2f;

            // === ONE-CLICK DESTINATION SELECTOR: [◄] AccountName (last4) [►] ===
            float destH = 20f;
            // Regular named accounts only — exclude PAPER aliases, reserved system accounts and the source account
            string srcAcctNumber = sourceAccount != null ? sourceAccount.AccountNumber : null;
            // An empty string stands for "no source", so the exclusion test below keeps every
            // account in that case.
            if (srcAcctNumber == null) srcAcctNumber = "";
            var destAccounts = new List<BankSubAccount>();
            foreach (BankSubAccount acc in allAccounts)
            {
                // Candidates must be non-null, not paper, not a game-funds or online-game-balance
                // account, and have a friendly name.
                if (acc != null && !IsPaperAccount(acc) && !IsGameFundsAccount(acc) && !IsOnlineGameBalanceAccount(acc) && !string.IsNullOrEmpty(acc.FriendlyName))
                {
                    // The source account itself is left out by comparing account numbers, so money
                    // is not sent back to where it came from.
                    if (string.IsNullOrEmpty(srcAcctNumber) || acc.AccountNumber != srcAcctNumber)
                        destAccounts.Add(acc);
                }
            }
            // The selected index is remembered per business code across rebuilds; the arrow
            // buttons change it through CycleLaunderDestAccount.
            int destIdx = 0;
            if (_launderBizDestIndex.ContainsKey(code))
                destIdx = _launderBizDestIndex[code];
            // An index past the end resets to the first account, e.g. a stored 3 with only 2
            // candidates becomes 0; with no candidates it is also 0.
            if (destIdx >= destAccounts.Count) destIdx = 0; // wrap if out of bounds
            // The corrected index is written back so the next rebuild starts from a valid value.
            _launderBizDestIndex[code] = destIdx;
            // With an empty candidate list there is no current destination and the selector shows
            // "No accounts".
            BankSubAccount curDest = destAccounts.Count > 0 ? destAccounts[destIdx] : null;

            // Store the current destination account number in the dictionary for one-click deposit
            if (curDest != null)
                _launderBizDestAcct[code] = curDest.AccountNumber;

            // Dark strip that holds the label, both arrows and the account name, all anchored as
            // fractions of this strip's width.
            var destRow = new UnityEngine.GameObject("DestRow");
            destRow.transform.SetParent(card.transform, false);
            destRow.AddComponent<UnityEngine.UI.Image>().color = new Color(0.10f, 0.10f, 0.13f, 1f);
            var destRT = destRow.GetComponent<RectTransform>();
            destRT.anchorMin = new UnityEngine.Vector2(0.03f, 1f - (y + destH) / totalH);
            destRT.anchorMax = new UnityEngine.Vector2(0.97f, 1f - y / totalH);
            destRT.offsetMin = UnityEngine.Vector2.zero;
            destRT.offsetMax = UnityEngine.Vector2.zero;

            // "Deposit to:" label
            var destLabel = CreateText(destRow.transform, "Deposit to:", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            // Label takes the left 1 to 22 percent of the row; the previous arrow starts where it
            // ends.
            destLabel.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.01f, 0f);
            destLabel.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.22f, 1f);
            destLabel.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            destLabel.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;

            // PREV button
            var previousObj = new UnityEngine.GameObject("DPrev");
            previousObj.transform.SetParent(destRow.transform, false);
            // The RectTransform is added explicitly; adding it before the Image makes it this
            // object's transform, and the Image then uses it.
            var previousRT = previousObj.AddComponent<RectTransform>();
            previousRT.anchorMin = new UnityEngine.Vector2(0.22f, 0f);
            previousRT.anchorMax = new UnityEngine.Vector2(0.30f, 1f);
            previousRT.offsetMin = UnityEngine.Vector2.zero;
            previousRT.offsetMax = UnityEngine.Vector2.zero;
            var previousImg = previousObj.AddComponent<UnityEngine.UI.Image>();
            // Same color expression as the next button so both arrows match.
            previousImg.color = new Color(DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME, 0.18f, 1f);
            var previousBtn = previousObj.AddComponent<UnityEngine.UI.Button>();
            previousBtn.targetGraphic = previousImg;
            var previousTxt = CreateText(previousObj.transform, "◄", 10, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
            previousTxt.GetComponent<RectTransform>().anchorMin = UnityEngine.Vector2.zero;
            previousTxt.GetComponent<RectTransform>().anchorMax = UnityEngine.Vector2.one;
            previousTxt.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            previousTxt.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            string cBizCodeForDP = code;
            var previousProxy = previousObj.AddComponent<ButtonActionProxy>();
            // Clicking moves the stored destination index one step back for this business code.
            previousProxy.SetId(ButtonActionProxy.Register(() => CycleLaunderDestAccount(cBizCodeForDP, -1)));
            previousBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((Action)previousProxy.Invoke));

            // Account name display (center)
            string destName = curDest != null ? $"{curDest.FriendlyName} (****{curDest.Last4})" : "No accounts";
            // Destination shown as friendly name plus the last four digits, in a green tint to set
            // it apart from the dim labels.
            var destNameText = CreateText(destRow.transform, destName, 9, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 1f, 0.6f));
            destNameText.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.30f, 0f);
            destNameText.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.92f, 1f);
            destNameText.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            destNameText.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;

            // NEXT button
            var nextObj = new UnityEngine.GameObject("DNext");
            nextObj.transform.SetParent(destRow.transform, false);
            var nextRT = nextObj.AddComponent<RectTransform>();
            // Next arrow fills the last 8 percent of the row, right after the name area that ends
            // at 0.92.
            nextRT.anchorMin = new UnityEngine.Vector2(0.92f, 0f);
            nextRT.anchorMax = new UnityEngine.Vector2(1f, 1f);
            nextRT.offsetMin = UnityEngine.Vector2.zero;
            nextRT.offsetMax = UnityEngine.Vector2.zero;
            var nextImg = nextObj.AddComponent<UnityEngine.UI.Image>();
            nextImg.color = new Color(DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME, 0.18f, 1f);
            var nextBtn = nextObj.AddComponent<UnityEngine.UI.Button>();
            nextBtn.targetGraphic = nextImg;
            var nextTxt = CreateText(nextObj.transform, "►", 10, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
            nextTxt.GetComponent<RectTransform>().anchorMin = UnityEngine.Vector2.zero;
            nextTxt.GetComponent<RectTransform>().anchorMax = UnityEngine.Vector2.one;
            nextTxt.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            nextTxt.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            string cBizCodeForDN = code;
            var nextProxy = nextObj.AddComponent<ButtonActionProxy>();
            // Clicking moves the stored destination index one step forward for this business code.
            nextProxy.SetId(ButtonActionProxy.Register(() => CycleLaunderDestAccount(cBizCodeForDN, 1)));
            nextBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((Action)nextProxy.Invoke));
            // Advances past the selector plus a 3-unit gap before the quantity controls.
            y += destH + 3f;

            // Quantity slider + input + LAUNDER button
            float qtyH = 24f;
            // The largest amount the slider allows is the smaller of the limit and the source's
            // unlaundered balance. Both are at least 10 here, so the range 10..maxQty is never
            // empty; e.g. limit 2000 and balance 5000 give 2000.
            float maxQty = System.Math.Min(usedAmount, sourceAccount.UnlaunderedBalance);

            // Slider background
            var slBg = new UnityEngine.GameObject("SlBg");
            slBg.transform.SetParent(card.transform, false);
            slBg.AddComponent<UnityEngine.UI.Image>().color = BankTheme.InputBg;
            var slBgRT = slBg.GetComponent<RectTransform>();
            slBgRT.anchorMin = new UnityEngine.Vector2(0.03f, 1f - (y + qtyH) / totalH);
            slBgRT.anchorMax = new UnityEngine.Vector2(0.55f, 1f - y / totalH);
            slBgRT.offsetMin = UnityEngine.Vector2.zero;
            slBgRT.offsetMax = UnityEngine.Vector2.zero;

            var slObj = new UnityEngine.GameObject("Sl");
            slObj.transform.SetParent(card.transform, false);
            var slRT = slObj.AddComponent<RectTransform>();
            slRT.anchorMin = new UnityEngine.Vector2(0.03f, 1f - (y + qtyH) / totalH);
            slRT.anchorMax = new UnityEngine.Vector2(0.55f, 1f - y / totalH);
            slRT.offsetMin = UnityEngine.Vector2.zero;
            slRT.offsetMax = UnityEngine.Vector2.zero;

            // Fill area is the middle 40 percent of the slider height, giving a thin track.
            var faObj = new UnityEngine.GameObject("FA");
            faObj.transform.SetParent(slObj.transform, false);
            var faRT = faObj.AddComponent<RectTransform>();
            faRT.anchorMin = new UnityEngine.Vector2(0f, 0.3f);
            faRT.anchorMax = new UnityEngine.Vector2(1f, 0.7f);
            faRT.offsetMin = UnityEngine.Vector2.zero;
            faRT.offsetMax = UnityEngine.Vector2.zero;

            var fillArea = new UnityEngine.GameObject("F");
            fillArea.transform.SetParent(faObj.transform, false);
            var fillRT = fillArea.AddComponent<RectTransform>();
            fillRT.anchorMin = UnityEngine.Vector2.zero;
            // Fill starts with zero width; the Slider component resizes it from its value once
            // fillRect is assigned.
            fillRT.anchorMax = new UnityEngine.Vector2(0f, 1f);
            fillRT.offsetMin = UnityEngine.Vector2.zero;
            fillRT.offsetMax = UnityEngine.Vector2.zero;
            fillArea.AddComponent<UnityEngine.UI.Image>().color = BankTheme.Accent;

            // Handle area is inset 6 units on each side so the 14-unit handle stays inside the
            // track at both ends.
            var faHandleArea = new UnityEngine.GameObject("HA");
            faHandleArea.transform.SetParent(slObj.transform, false);
            var faHandleRT = faHandleArea.AddComponent<RectTransform>();
            faHandleRT.anchorMin = UnityEngine.Vector2.zero;
            faHandleRT.anchorMax = UnityEngine.Vector2.one;
            faHandleRT.offsetMin = new UnityEngine.Vector2(6f, 0f);
            faHandleRT.offsetMax = new UnityEngine.Vector2(-6f, 0f);

            var handle = new UnityEngine.GameObject("H");
            handle.transform.SetParent(faHandleArea.transform, false);
            var handleRT = handle.AddComponent<RectTransform>();
            handleRT.sizeDelta = new UnityEngine.Vector2(14f, 14f);
            var handleImg = handle.AddComponent<UnityEngine.UI.Image>();
            handleImg.color = BankTheme.Accent;

            // The Slider is added after its children exist so fillRect and handleRect can be
            // assigned right away.
            var slider = slObj.AddComponent<UnityEngine.UI.Slider>();
            slider.fillRect = fillRT;
            slider.handleRect = handleRT;
            slider.targetGraphic = handleImg;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            // The minimum of 10 matches the 10-unit threshold used in canLaunder and in the click
            // handler.
            slider.minValue = 10f;
            slider.maxValue = maxQty;
            // Whole numbers keep the slider and the integer input field in step.
            slider.wholeNumbers = true;
            // The slider starts at the maximum, so one click launders as much as allowed.
            slider.value = maxQty;

            // Input field (manual entry)
            var inputField = new UnityEngine.GameObject("In");
            inputField.transform.SetParent(card.transform, false);
            inputField.AddComponent<UnityEngine.UI.Image>().color = BankTheme.InputBg;
            var inputRT = inputField.GetComponent<RectTransform>();
            inputRT.anchorMin = new UnityEngine.Vector2(0.57f, 1f - (y + qtyH) / totalH);
            inputRT.anchorMax = new UnityEngine.Vector2(0.74f, 1f - y / totalH);
            inputRT.offsetMin = UnityEngine.Vector2.zero;
            inputRT.offsetMax = UnityEngine.Vector2.zero;

            // A plain Text child serves as the input field's text component; rich text is off so
            // typed characters are shown as entered.
            var inputText = new UnityEngine.GameObject("T");
            inputText.transform.SetParent(inputField.transform, false);
            var inputTextComp = inputText.AddComponent<UnityEngine.UI.Text>();
            inputTextComp.font = _font;
            inputTextComp.fontSize = 11;
            inputTextComp.alignment = TextAnchor.MiddleCenter;
            inputTextComp.color = BankTheme.TextPrimary;
            inputTextComp.supportRichText = false;
            var inputTextRT = inputText.GetComponent<RectTransform>();
            inputTextRT.anchorMin = new UnityEngine.Vector2(0.04f, 0f);
            inputTextRT.anchorMax = new UnityEngine.Vector2(0.96f, 1f);
            inputTextRT.offsetMin = UnityEngine.Vector2.zero;
            inputTextRT.offsetMax = UnityEngine.Vector2.zero;

            var inputFieldComp = inputField.AddComponent<UnityEngine.UI.InputField>();
            inputFieldComp.textComponent = inputTextComp;
            // IntegerNumber limits typing to integers, while the end-edit handler below still
            // parses with float.TryParse.
            inputFieldComp.contentType = UnityEngine.UI.InputField.ContentType.IntegerNumber;
            // The initial text matches the slider's starting value, rounded to an integer.
            inputFieldComp.text = Mathf.RoundToInt(maxQty).ToString();

            // Slider <-> Input bidirectional sync
            var cInp = inputFieldComp;
            // Slider moves write the rounded value into the field, except while the field is
            // focused, so text being typed is not replaced.
            slider.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<float>>((Action<float>)((v) => {
                if (cInp != null && !cInp.isFocused) cInp.text = Mathf.RoundToInt(v).ToString();
            })));
            var cSl = slider;
            float cMax = maxQty;
            // When editing ends, a parsable entry is clamped to 10..maxQty and pushed into the
            // slider, e.g. typing 50000 with maxQty 2000 sets 2000. Text that does not parse
            // leaves the slider as it was.
            inputFieldComp.onEndEdit.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>((Action<string>)((t) => {
                float parsed;
                if (float.TryParse(t, out parsed)) {
                    parsed = Mathf.Clamp(parsed, 10f, cMax);
                    if (cSl != null) cSl.value = parsed;
                }
            })));

            // LAUNDER button
            var launderBtn = new UnityEngine.GameObject("LBtn");
            launderBtn.transform.SetParent(card.transform, false);
            var launderImg = launderBtn.AddComponent<UnityEngine.UI.Image>();
            launderImg.color = new Color(0.13f, 0.52f, 0.26f, 0.95f);
            var launderRT = launderBtn.GetComponent<RectTransform>();
            launderRT.anchorMin = new UnityEngine.Vector2(0.76f, 1f - (y + qtyH) / totalH);
            launderRT.anchorMax = new UnityEngine.Vector2(0.97f, 1f - y / totalH);
            launderRT.offsetMin = UnityEngine.Vector2.zero;
            launderRT.offsetMax = UnityEngine.Vector2.zero;
            var launderText = CreateText(launderBtn.transform, "LAUNDER", 11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            launderText.GetComponent<RectTransform>().anchorMin = UnityEngine.Vector2.zero;
            launderText.GetComponent<RectTransform>().anchorMax = UnityEngine.Vector2.one;
            launderText.GetComponent<RectTransform>().offsetMin = UnityEngine.Vector2.zero;
            launderText.GetComponent<RectTransform>().offsetMax = UnityEngine.Vector2.zero;
            var launderBtnComp = launderBtn.AddComponent<UnityEngine.UI.Button>();
            var launderColors = launderBtnComp.colors;
            launderColors.normalColor = new Color(0.13f, 0.52f, 0.26f, 0.95f);
            launderColors.highlightedColor = new Color(0.16f, 0.62f, 0.32f, 1f);
            launderColors.pressedColor = new Color(0.10f, 0.42f, 0.20f, 1f);
            launderBtnComp.colors = launderColors;
            launderBtnComp.targetGraphic = launderImg;

            // Business, source account number and code are captured for the launder click; the
            // source account object is looked up again by number at click time.
            var cBiz = biz;
            string cSrcAcct = sourceAccount.AccountNumber;
            string cBizCode = code;

            // The click reads the slider, so the input field affects the amount only through the
            // end-edit sync.
            var cSlForBtn = slider;
            var launderProxy = launderBtn.AddComponent<ButtonActionProxy>();
            launderProxy.SetId(ButtonActionProxy.Register(() =>
            {
                try
                {
                    // The slider value is read at click time, and amounts under 10 are ignored.
                    float launderAmount = cSlForBtn != null ? cSlForBtn.value : 0f;
                    if (launderAmount < 10f) return;

                    // Re-fetching by number uses the account's current state at click time, and
                    // stops if it no longer exists or has dropped below 10 unlaundered.
                    BankSubAccount srcAcct = GetAccountByNumber(cSrcAcct);
                    if (srcAcct == null || srcAcct.UnlaunderedBalance < 10f) return;

                    // Cap to available balance
                    launderAmount = System.Math.Min(launderAmount, srcAcct.UnlaunderedBalance);

                    // Determine destination account for one-click deposit
                    // Use the selected destination, otherwise fall back to the source account
                    string depositAccount = cSrcAcct; // default fallback
                    // The destination stored for this business is used when present and non-empty;
                    // otherwise the money goes back to the source account.
                    if (_launderBizDestAcct.TryGetValue(cBizCode, out string destAcct) && !string.IsNullOrEmpty(destAcct))
                        depositAccount = destAcct;

                    // Cap amount to the business's available laundering limit
                    float capacity = 0f;
                    // A failed limit read aborts before any money is debited.
                    try { capacity = cBiz.appliedLaunderLimit; } catch { return; }
                    // The second cap is to the business's limit, e.g. 3000 against a limit of 2000
                    // gives 2000; a result below 10 aborts.
                    launderAmount = System.Math.Min(launderAmount, capacity);
                    if (launderAmount < 10f) return;

                    // Debit source account's unlaundered balance
                    srcAcct.UnlaunderedBalance -= launderAmount;
                    // Clamps the balance at zero after the debit so rounding in float subtraction
                    // cannot leave it negative.
                    if (srcAcct.UnlaunderedBalance < 0f) srcAcct.UnlaunderedBalance = 0f;

                    // The debit is made before starting the operation; if StartOperation returns
                    // false the same amount is added back below.
                    if (LaunderingSystem.StartOperation(cBiz, launderAmount, depositAccount))
                    {
                        // Accounts are saved right after a successful start, before logging and UI
                        // refreshes.
                        SaveUserBankAccounts();
                        // Log to main account transaction history so "Recent Transactions" works
                        string bizNameForLog = "";
                        // Business name for the log uses the same fallback chain as the card
                        // header.
                        try { bizNameForLog = cBiz.PropertyName ?? cBiz.name ?? "Business"; } catch { }
                        // The log records the debit as a negative amount with the source's
                        // Balance. Math.Max keeps Substring valid for destination numbers shorter
                        // than four characters, e.g. "12" is shown whole.
                        TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, cSrcAcct, "Laundering Started", -launderAmount, srcAcct.Balance, $"${launderAmount:N0} via {bizNameForLog} → ****{depositAccount.Substring(System.Math.Max(0, depositAccount.Length - 4))}");
                        // Refresh checking account text labels which show "Unlaundered: $X" etc.
                        RebuildAccountsList();
                        // Dashboard header and the balance HUD are refreshed along with the
                        // accounts list so every visible balance reflects the debit.
                        RefreshDashboardHeader();
                        BankBalanceHUD.ForceRefresh();
                    }
                    else
                    {
                        // Operation failed — refund the amount
                        srcAcct.UnlaunderedBalance += launderAmount;
                    }

                    // Saved again on both paths, so a refund after a failed start is also written.
                    SaveUserBankAccounts();
                    // Rebuilding the laundering modal redraws every card, including this one, with
                    // the new balances and operations.
                    RefreshLaunderingModal();
                }
                catch (System.Exception ex)
                {
                    // Any exception from the click is logged at critical level under the LAUNDER
                    // module instead of propagating into the UI event.
                    DabLogger.Critical(DabLogger.LogModule.LAUNDER, "Launder failed", ex);
                }
            }));
            // Hooks the launder click into the button through the same proxy and delegate
            // conversion used for the other buttons.
            launderBtnComp.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((Action)launderProxy.Invoke));
        }
    }
}
