/*
 * Builds and runs the recurring-transfer panel of the bank UI, and opens the crypto exchange
 * modal. Schedules are kept in _recurringSchedules, loaded per user from storage under
 * Main.AccountsPath and saved back after each add, toggle or delete; every change then redraws the
 * list rows from that in-memory list. The add form keeps its state as indices: _recurringToIndex
 * points into _subAccounts and _recurringUnitIndex runs 0–2 for minutes, hours and days, and
 * UpdateRecurringDisplays turns both into label text. The tab bar switches between the add page
 * and the list page, and redraws the list whenever the list page is shown. The crypto entry point
 * builds its modal on first use, loads the portfolio, fetches prices when they are missing or more
 * than a minute old, and then shows the modal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using MelonLoader;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.UI;
using Il2CppFishNet.Managing;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Creates a strip across 5%–95% of the parent's width and 85%–90% of its height, split
        /// into two equal tabs. Each tab's image, button and label are stored at index i in
        /// _recurringTabBtnImages, _recurringTabButtons and _recurringTabBtnTexts, so those arrays
        /// must already have at least two slots. Clicks go through a ButtonActionProxy id, not a
        /// direct lambda. Only tab 0 gets the active look here; page visibility is set by
        /// SwitchRecurringTab.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildRecurringTabBar(Transform parent)
        {
            _recurringTabBar = new GameObject("RecurringTabBar");
            _recurringTabBar.transform.SetParent(parent, false);
            var rt = _recurringTabBar.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.05f, 0.85f);
            rt.anchorMax = new Vector2(0.95f, 0.9f);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;

            var bg = _recurringTabBar.AddComponent<Image>();
            bg.color = BankTheme.IsDark
                ? new Color(0.12f, 0.12f, 0.16f, 0.95f)
                : new Color(0.90f, 0.90f, 0.94f, 0.95f);

            string[] labels = new string[] { "ADD TRANSFER", "ACTIVE SCHEDULES" };
            // With two labels segW is 0.5, so tab 0 spans anchors 0–0.5 and tab 1 spans 0.5–1.
            float segW = 1.0f / labels.Length;

            for (int i = 0; i < labels.Length; i++)
            {
                // A per-iteration copy for the closure. Capturing i instead would give every
                // lambda the loop's final value 2, which SwitchRecurringTab clamps to 1, so both
                // tabs would open the list page.
                int idx = i;

                var tabGo = new GameObject("RecurringTab_" + i);
                tabGo.transform.SetParent(_recurringTabBar.transform, false);
                var tabRt = tabGo.AddComponent<RectTransform>();
                tabRt.anchorMin = new Vector2(i * segW, 0.0f);
                tabRt.anchorMax = new Vector2((i + 1) * segW, 1.0f);
                // A 3-pixel inset on each side leaves a 6-pixel gap between neighbouring tabs.
                tabRt.offsetMin = new Vector2(3, 0);
                tabRt.offsetMax = new Vector2(-3, 0);

                var tabImg = tabGo.AddComponent<Image>();
                _recurringTabBtnImages[i] = tabImg;

                var btn = tabGo.AddComponent<Button>();
                btn.targetGraphic = tabImg;
                _recurringTabButtons[i] = btn;

                var tabProxy = tabGo.AddComponent<ButtonActionProxy>();
                // The closure is registered and its returned id is stored on the proxy component;
                // the button listener calls tabProxy.Invoke, which is bound to that id.
                int proxyId = ButtonActionProxy.Register(() => SwitchRecurringTab(idx));
                tabProxy.SetId(proxyId);
                btn.onClick.AddListener((System.Action)tabProxy.Invoke);

                var tabLabel = CreateText(tabGo.transform, labels[i], 12, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
                tabLabel.rectTransform.anchorMin = Vector2.zero; tabLabel.rectTransform.anchorMax = Vector2.one;
                tabLabel.rectTransform.offsetMin = Vector2.zero; tabLabel.rectTransform.offsetMax = Vector2.zero;
                _recurringTabBtnTexts[i] = tabLabel;

                ApplyTabButtonVisual(btn, tabImg, tabLabel, i == 0);
            }
        }

        [HideFromIl2Cpp]
        private void SwitchRecurringTab(int index)
        {
            // Pages, buttons, images and texts are all indexed by the same i, so the three button
            // arrays must be at least as long as _recurringTabPages. An out-of-range index is
            // clamped: with two pages, 5 becomes 1 and -2 becomes 0.
            if (_recurringTabPages == null || _recurringTabPages.Length == 0) return;
            _activeRecurringTab = Mathf.Clamp(index, 0, _recurringTabPages.Length - 1);
            for (int i = 0; i < _recurringTabPages.Length; i++)
            {
                bool active = (i == _activeRecurringTab);
                if (_recurringTabPages[i] != null) _recurringTabPages[i].SetActive(active);
                ApplyTabButtonVisual(_recurringTabButtons[i], _recurringTabBtnImages[i], _recurringTabBtnTexts[i], active);
            }
            // Page 1 is the active-schedules list, so it is rebuilt each time it is shown and
            // reflects the current in-memory schedules.
            if (_activeRecurringTab == 1)
                RebuildRecurringList();
            // _recurringTabBar stays visible on both tabs
        }

        private void CloseRecurringModal()
        {
            // After the modal is hidden, the account detail modal reopens if an account is being
            // viewed, and the URL is set to that account's last four digits; otherwise the view
            // returns to the dashboard URL.
            if (_recurringModal != null) _recurringModal.SetActive(false);
            if (_currentViewedAccount != null)
            {
                UpdateUrl("/account/" + _currentViewedAccount.Last4);
                _accountDetailModal.SetActive(true);
            }
            else
            {
                UpdateUrl("/dashboard");
            }
        }

        private void LoadRecurringSchedules()
        {
            // When there is no current user the list becomes empty rather than null, so later code
            // can iterate it without checks.
            if (string.IsNullOrEmpty(_currentUser)) { _recurringSchedules = new List<RecurringTransferSchedule>(); return; }
            _recurringSchedules = RecurringTransferStorage.Load(Main.AccountsPath, _currentUser);
        }

        private void SaveRecurringSchedules()
        {
            // Without a current user nothing is written, and in-memory changes exist only until
            // the next load.
            if (string.IsNullOrEmpty(_currentUser)) return;
            RecurringTransferStorage.Save(Main.AccountsPath, _currentUser, _recurringSchedules);
        }

        private void CycleRecurringTo(int dir)
        {
            // Cycling needs at least two accounts and a viewed account, because the viewed account
            // itself is never offered as a target.
            if (_subAccounts == null || _subAccounts.Count < 2) return;
            if (_currentViewedAccount == null) return;

            int tries = 0;
            do
            {
                // Steps with wraparound. Example with 3 accounts: index 2 and dir +1 give 3 % 3 =
                // 0; if account 0 is the viewed one, the loop steps once more to 1.
                _recurringToIndex = (_recurringToIndex + dir) % _subAccounts.Count;
                // C#'s % keeps the sign of the left operand, so 0 + -1 gives -1 % 3 = -1, which is
                // corrected to 2.
                if (_recurringToIndex < 0) _recurringToIndex += _subAccounts.Count;
                // The loop ends at the first index that is not the viewed account, or after 20
                // steps. If the viewed account is not in _subAccounts, the first step is accepted.
                tries++;
            } while (tries < 20 && _subAccounts[_recurringToIndex] == _currentViewedAccount);

            UpdateRecurringDisplays();
        }

        private void CycleRecurringUnit(int dir)
        {
            // Cycles 0 → 1 → 2 → 0 (MIN, HRS, DAYS); dir -1 from 0 gives -1, which is corrected to
            // 2.
            _recurringUnitIndex = (_recurringUnitIndex + dir) % 3;
            if (_recurringUnitIndex < 0) _recurringUnitIndex += 3;
            UpdateRecurringDisplays();
        }

        // Format account display with truncation and newline for last4
        [HideFromIl2Cpp]
        private string FormatRecurringAccountLabel(BankSubAccount account, int maxNameChars = 16)
        {
            // A null account gives an empty label, and an empty FriendlyName is shown as
            // "Account".
            if (account == null) return "";
            string name = string.IsNullOrEmpty(account.FriendlyName) ? "Account" : account.FriendlyName;
            // Names longer than the limit are cut so that the result, including "...", is exactly
            // maxNameChars long. With 16, a 20-character name keeps 13 characters plus "...".
            // maxNameChars must be at least 3 for the Substring length to be valid.
            if (name.Length > maxNameChars)
                name = name.Substring(0, maxNameChars - 3) + "...";
            return name + "\n(****" + account.Last4 + ")";
        }

        private void UpdateRecurringDisplays()
        {
            // The source side allows 18 name characters and the target side 14.
            if (_recurringFromText != null && _currentViewedAccount != null)
                _recurringFromText.text = FormatRecurringAccountLabel(_currentViewedAccount, 18);

            if (_recurringToText != null && _subAccounts != null && _subAccounts.Count > 0)
            {
                // An out-of-range target index leaves the previous target text unchanged.
                var to = (_recurringToIndex >= 0 && _recurringToIndex < _subAccounts.Count) ? _subAccounts[_recurringToIndex] : null;
                if (to != null)
                    _recurringToText.text = FormatRecurringAccountLabel(to, 14);
            }

            if (_recurringUnitText != null)
            {
                // Any index other than 0 or 1 shows DAYS, which matches GetRecurringInterval and
                // UnitFromIndex.
                if (_recurringUnitIndex == 0) _recurringUnitText.text = "MIN";
                else if (_recurringUnitIndex == 1) _recurringUnitText.text = "HRS";
                else _recurringUnitText.text = "DAYS";
            }
        }

        private TimeSpan GetRecurringInterval(int everyValue, int unitIndex)
        {
            // Values below 1 are raised to 1, so (0, unit 1) yields one hour. Any unit index other
            // than 0 or 1 means days.
            everyValue = Mathf.Max(1, everyValue);
            if (unitIndex == 0) return TimeSpan.FromMinutes(everyValue);
            if (unitIndex == 1) return TimeSpan.FromHours(everyValue);
            return TimeSpan.FromDays(everyValue);
        }

        private RecurrenceUnit UnitFromIndex(int unitIndex)
        {
            // Uses the same index mapping as GetRecurringInterval and the unit label, so what is
            // stored matches what the form showed.
            if (unitIndex == 0) return RecurrenceUnit.Minutes;
            if (unitIndex == 1) return RecurrenceUnit.Hours;
            return RecurrenceUnit.Days;
        }

        private void OnRecurringAddClicked()
        {
            // The error text is cleared first. Each check below writes its own message and
            // returns, so only the first failure is shown and nothing is saved.
            if (_currentViewedAccount == null) return;
            if (_recurringError != null) _recurringError.text = "";

            if (_subAccounts == null || _subAccounts.Count < 2)
            {
                if (_recurringError != null) _recurringError.text = "You need at least 2 accounts to create a schedule.";
                return;
            }

            // Resolve target account from index (not from UI text)
            if (_recurringToIndex < 0 || _recurringToIndex >= _subAccounts.Count)
            {
                if (_recurringError != null) _recurringError.text = "Invalid target account.";
                return;
            }
            // Example: with accounts [A, B] and index 1 the target is B; if B is also the viewed
            // account, the add is refused.
            BankSubAccount toAccount = _subAccounts[_recurringToIndex];
            if (toAccount == _currentViewedAccount)
            {
                if (_recurringError != null) _recurringError.text = "Cannot transfer to the same account.";
                return;
            }

            float amount = 0f;
            // Parsing with the invariant culture first accepts "12.50" in any locale. If that
            // fails, the current culture is tried, for example "12,50" under a comma-decimal
            // locale. If both fail, amount stays 0 and the check below rejects it.
            string amountStr = (_recurringAmountInput?.text ?? "").Trim();
            // Try both formats: culture-invariant first, then user's locale.
            if (!float.TryParse(amountStr, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out amount))
                float.TryParse(amountStr, out amount);
            if (amount <= 0f || float.IsNaN(amount))
            {
                if (_recurringError != null) _recurringError.text = "Enter a valid amount.";
                return;
            }

            int every = 0;
            string everyStr = (_recurringEveryInput?.text ?? "").Trim();
            // Only a positive whole number is accepted, so "7.5", "0" and an empty field are all
            // rejected.
            if (!int.TryParse(everyStr, out every) || every <= 0)
            {
                if (_recurringError != null) _recurringError.text = "Enter a valid interval (e.g. 7).";
                return;
            }

            string lbl = (_recurringLabelInput?.text ?? "").Trim();

            // Example: every 7 with unit index 2 gives 7 days, so NextRunUtc is now plus 7 days
            // and the first run falls one full interval after creation.
            var interval = GetRecurringInterval(every, _recurringUnitIndex);
            var nowUtc = DateTime.UtcNow;
            // The id is the first 8 hex characters of a new GUID. Timestamps use the round-trip
            // "o" format, and an empty LastRunUtc marks a schedule that has never run.
            var sched = new RecurringTransferSchedule
            {
                ScheduleId = Guid.NewGuid().ToString("N").Substring(0, 8),
                Label = lbl,
                FromAccountNumber = _currentViewedAccount.AccountNumber,
                ToAccountNumber = toAccount.AccountNumber,
                Amount = amount,
                EveryValue = every,
                EveryUnit = UnitFromIndex(_recurringUnitIndex),
                CreatedUtc = nowUtc.ToString("o"),
                NextRunUtc = (nowUtc + interval).ToString("o"),
                LastRunUtc = "",
                Enabled = true
            };

            if (_recurringSchedules == null) _recurringSchedules = new List<RecurringTransferSchedule>();
            // The newest schedule goes first. It is saved and then reloaded, so the list
            // afterwards holds what storage returns; with no current user the save is skipped and
            // the reload yields an empty list.
            _recurringSchedules.Insert(0, sched);
            DabLogger.Info(DabLogger.LogModule.TRANS, $"About to save schedules. Count in memory: {_recurringSchedules.Count}");
            SaveRecurringSchedules();
            DabLogger.Info(DabLogger.LogModule.TRANS, $"Saved. Now reloading from disk...");
            LoadRecurringSchedules();
            DabLogger.Info(DabLogger.LogModule.TRANS, $"Reloaded. Count after reload: {_recurringSchedules?.Count ?? -1}");
            DabLogger.Info(DabLogger.LogModule.TRANS, $"About to call RebuildRecurringList()...");
            RebuildRecurringList();
            DabLogger.Info(DabLogger.LogModule.TRANS, $"RebuildRecurringList() returned.");
            // Shows the active-schedules page.
            SwitchRecurringTab(1);

            // Only amount and label are cleared; the interval, unit and target keep their values.
            if (_recurringAmountInput != null) _recurringAmountInput.text = "";
            if (_recurringLabelInput != null) _recurringLabelInput.text = "";
            DabLogger.Info(DabLogger.LogModule.TRANS, $"Added recurring transfer schedule {sched.ScheduleId}");
        }

        /// <summary>
        /// Redraws the schedule rows from _recurringSchedules; it returns early if the list content
        /// object or its RectTransform has not been created.
        /// </summary>
        private void RebuildRecurringList()
        {
            DabLogger.Info(DabLogger.LogModule.TRANS, $"RebuildRecurringList() called!");
            if (_recurringListContentGO == null || _recurringListContentRT == null)
            {
                DabLogger.Minor(DabLogger.LogModule.TRANS, $"RebuildRecurringList ABORTED: _recurringListContentGO={(_recurringListContentGO != null)}, _recurringListContentRT={(_recurringListContentRT != null)}");
                return;
            }
            // The list is loaded on first use. Existing rows are then destroyed; Unity's
            // Object.Destroy takes effect at the end of the frame, so childCount stays the same
            // during the backward loop.
            if (_recurringSchedules == null) LoadRecurringSchedules();

            // Clear existing rows first
            for (int i = _recurringListContentGO.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_recurringListContentGO.transform.GetChild(i).gameObject);

            if (_recurringSchedules == null) _recurringSchedules = new List<RecurringTransferSchedule>();

            // Show only schedules sent from the current account
            var visible = _recurringSchedules.Where(s => s != null && _currentViewedAccount != null && s.FromAccountNumber == _currentViewedAccount.AccountNumber).ToList();
            // Null entries are skipped. With no viewed account nothing matches, and the
            // placeholder text is shown.
            DabLogger.Info(DabLogger.LogModule.TRANS, $"RebuildRecurringList: {_recurringSchedules.Count} total schedules, {visible.Count} for this account");

            if (visible.Count == 0)
            {
                var empty = CreateText(_recurringListContentGO.transform, "No recurring transfers yet.", 14, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.85f, 0.85f, 0.85f));
                empty.rectTransform.anchorMin = new Vector2(0.0f, 1.0f);
                empty.rectTransform.anchorMax = new Vector2(1.0f, 1.0f);
                empty.rectTransform.pivot = new Vector2(0.5f, 1.0f);
                empty.rectTransform.sizeDelta = new Vector2(0f, 30f);
                empty.rectTransform.anchoredPosition = new Vector2(0f, 0f);
                // With no rows, the content is sized to 40 pixels, just enough for the 30-pixel
                // placeholder.
                _recurringListContentRT.sizeDelta = new Vector2(0f, 40f);
                return;
            }

            float rowHeight = 84f;
            float y = 0f;
            DabLogger.Info(DabLogger.LogModule.TRANS, $"Creating {visible.Count} schedule row(s)");
            foreach (var sched in visible)
            {
                DabLogger.Info(DabLogger.LogModule.TRANS, $"Creating row for schedule {sched.ScheduleId}: {sched.Label}");
                var rowGo = new GameObject("ScheduleRow");
                rowGo.transform.SetParent(_recurringListContentGO.transform, false);
                var rowRt = rowGo.AddComponent<RectTransform>();
                rowRt.anchorMin = new Vector2(0.0f, 1.0f);
                rowRt.anchorMax = new Vector2(1.0f, 1.0f);
                rowRt.pivot = new Vector2(0.5f, 1.0f);
                rowRt.sizeDelta = new Vector2(0f, rowHeight);
                // Rows are anchored to the top and placed downward by -y, each 84 pixels tall with
                // a 10-pixel gap.
                rowRt.anchoredPosition = new Vector2(0f, -y);

                var rowBg = rowGo.AddComponent<Image>();
                rowBg.color = BankTheme.IsDark ? new Color(0.1f, 0.1f, 0.13f, 0.95f) : new Color(0.88f, 0.88f, 0.92f, 0.95f);

                var rowOutline = rowGo.AddComponent<Outline>();
                rowOutline.effectColor = BankTheme.IsDark ? new Color(0.3f, 0.3f, 0.36f, 1f) : new Color(0.7f, 0.7f, 0.76f, 1f);
                rowOutline.effectDistance = new Vector2(1, -1);

                string unitStr = (sched.EveryUnit == RecurrenceUnit.Minutes) ? "min" : (sched.EveryUnit == RecurrenceUnit.Hours ? "hrs" : "days");
                string nextRun = sched.NextRunUtc;
                // Only the last four characters of each account number are shown; null or shorter
                // numbers show "0000".
                string f4 = (sched.FromAccountNumber != null && sched.FromAccountNumber.Length >= 4) ? sched.FromAccountNumber.Substring(sched.FromAccountNumber.Length - 4) : "0000";
                string t4 = (sched.ToAccountNumber != null && sched.ToAccountNumber.Length >= 4) ? sched.ToAccountNumber.Substring(sched.ToAccountNumber.Length - 4) : "0000";
                string lbl = string.IsNullOrEmpty(sched.Label) ? "Recurring Transfer" : sched.Label;
                // Labels over 28 characters are cut to 25 plus "...", so the result is exactly 28.
                if (lbl.Length > 28) lbl = lbl.Substring(0, 25) + "...";

                try
                {
                    DateTime dt;
                    // If the stored time parses, it is shown as month/day hour:minute in local
                    // time; otherwise the raw NextRunUtc string is shown.
                    if (DateTime.TryParse(sched.NextRunUtc, out dt))
                        nextRun = dt.ToLocalTime().ToString("MM/dd HH:mm");
                }
                catch { }

                // Row label (name)
                var rowLbl = CreateText(rowGo.transform, lbl, 13, FontStyle.Bold, TextAnchor.UpperLeft, BankTheme.Accent);
                // The name takes the top left of the row, and the right 24% is left for the two
                // buttons.
                rowLbl.rectTransform.anchorMin = new Vector2(0.02f, 0.56f);
                rowLbl.rectTransform.anchorMax = new Vector2(0.74f, 0.95f);
                rowLbl.rectTransform.offsetMin = Vector2.zero;
                rowLbl.rectTransform.offsetMax = Vector2.zero;
                rowLbl.horizontalOverflow = HorizontalWrapMode.Wrap;
                rowLbl.verticalOverflow = VerticalWrapMode.Overflow;

                // Row details (amount, interval, accounts, next run)
                var rowDet = CreateText(rowGo.transform,
                    $"$ {sched.Amount:0.00}  |  every {sched.EveryValue} {unitStr}\n" +
                    $"{f4} -> {t4}  |  Next: {nextRun}",
                    11, FontStyle.Normal, TextAnchor.UpperLeft, BankTheme.TextPrimary);
                // The amount is shown with two decimals, for example 12.5 as "$ 12.50".
                rowDet.rectTransform.anchorMin = new Vector2(0.02f, 0.06f);
                rowDet.rectTransform.anchorMax = new Vector2(0.74f, 0.58f);
                rowDet.rectTransform.offsetMin = Vector2.zero;
                rowDet.rectTransform.offsetMax = Vector2.zero;
                rowDet.horizontalOverflow = HorizontalWrapMode.Wrap;
                rowDet.verticalOverflow = VerticalWrapMode.Truncate;

                // Enabled/Disabled toggle button
                var btnGo = new GameObject("EnableBtn");
                // The toggle is green with "ON" when the schedule is enabled and red with "OFF"
                // when it is disabled.
                btnGo.transform.SetParent(rowGo.transform, false);
                var btnRt = btnGo.AddComponent<RectTransform>();
                btnRt.anchorMin = new Vector2(0.76f, 0.54f);
                btnRt.anchorMax = new Vector2(0.98f, 0.95f);
                btnRt.offsetMin = Vector2.zero; btnRt.offsetMax = Vector2.zero;
                var btnImg = btnGo.AddComponent<Image>();
                btnImg.color = sched.Enabled ? new Color(0.2f, 0.8f, 0.2f) : new Color(0.8f, 0.2f, 0.2f);
                var btn = btnGo.AddComponent<Button>();
                btn.targetGraphic = btnImg;
                var btnLbl = CreateText(btnGo.transform, sched.Enabled ? "ON" : "OFF", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
                btnLbl.rectTransform.anchorMin = Vector2.zero; btnLbl.rectTransform.anchorMax = Vector2.one;
                btnLbl.rectTransform.offsetMin = Vector2.zero; btnLbl.rectTransform.offsetMax = Vector2.zero;
                ApplyAccountDetailButtonVisual(btnGo, true, sched.Enabled, !sched.Enabled);
                // Both buttons act by schedule id, which is looked up at click time, not by
                // position in the list.
                string sid = sched.ScheduleId;
                btn.onClick.AddListener((System.Action)(() => { ToggleRecurringSchedule(sid); }));

                // Delete button
                var delGo = new GameObject("DeleteBtn");
                // The remove button sits below the toggle in the same right-hand column.
                delGo.transform.SetParent(rowGo.transform, false);
                var delRt = delGo.AddComponent<RectTransform>();
                delRt.anchorMin = new Vector2(0.76f, 0.06f);
                delRt.anchorMax = new Vector2(0.98f, 0.47f);
                delRt.offsetMin = Vector2.zero; delRt.offsetMax = Vector2.zero;
                var delImg = delGo.AddComponent<Image>();
                delImg.color = new Color(0.8f, 0.2f, 0.2f);
                var delBtn = delGo.AddComponent<Button>();
                delBtn.targetGraphic = delImg;
                var delLbl = CreateText(delGo.transform, "REMOVE", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
                delLbl.rectTransform.anchorMin = Vector2.zero; delLbl.rectTransform.anchorMax = Vector2.one;
                delLbl.rectTransform.offsetMin = Vector2.zero; delLbl.rectTransform.offsetMax = Vector2.zero;
                ApplyAccountDetailButtonVisual(delGo, true, false, true);
                delBtn.onClick.AddListener((System.Action)(() => { DeleteRecurringSchedule(sid); }));

                y += rowHeight + 10f;
            }

            // Content height is the sum of the row steps plus 10; for 3 rows y is 282, so the
            // height is 292.
            _recurringListContentRT.sizeDelta = new Vector2(0f, y + 10f);
            // Layout is forced so the scroll view already sees the new height when it is moved
            // back to the top; a normalized position of 1 is the top.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_recurringListContentRT);
            Canvas.ForceUpdateCanvases();

            try
            {
                UnityEngine.UI.ScrollRect sr = (_recurringListContentGO != null) ? _recurringListContentGO.GetComponentInParent<UnityEngine.UI.ScrollRect>() : null;
                if (sr != null) sr.verticalNormalizedPosition = 1f;
            }
            catch { }
        }

        private void ToggleRecurringSchedule(string scheduleId)
        {
            if (string.IsNullOrEmpty(scheduleId) || _recurringSchedules == null) return;
            // The first schedule with this id has its Enabled flag flipped, and the change is
            // saved and redrawn; an unknown id does nothing.
            var s = _recurringSchedules.FirstOrDefault(x => x.ScheduleId == scheduleId);
            if (s == null) return;
            s.Enabled = !s.Enabled;
            SaveRecurringSchedules();
            RebuildRecurringList();
        }

        private void DeleteRecurringSchedule(string scheduleId)
        {
            if (string.IsNullOrEmpty(scheduleId) || _recurringSchedules == null) return;
            // Every entry with a matching id is removed, duplicates included, and the list is then
            // saved and redrawn.
            _recurringSchedules.RemoveAll(x => x != null && x.ScheduleId == scheduleId);
            SaveRecurringSchedules();
            RebuildRecurringList();
        }

        // --- CRYPTO EXCHANGE SYSTEM ---

        private void OnCryptoExchangeClicked()
        {
            // The modal is built once under _modalDim and reused on later clicks.
            if (_cryptoModal == null)
                BuildCryptoModal(_modalDim.transform);

            LoadCryptoPortfolio();
            
            // Fetch prices if stale or not loaded
            if (!CryptoAPI.HasPrices() || (DateTime.Now - CryptoAPI.LastUpdate()).TotalMinutes > 1)
            {
                // The fetch runs as a coroutine. Until it finishes, the list below is drawn with
                // the prices already held, and a successful fetch redraws it. Staleness is
                // measured against local time.
                MelonCoroutines.Start(CryptoAPI.FetchPrices((success) =>
                {
                    if (success)
                    {
                        UpdateAllPortfolioValues();
                        RebuildCryptoList();
                    }
                }));
            }
            else
            {
                UpdateAllPortfolioValues();
            }
            
            RebuildCryptoList();
            UpdateUrl("/crypto");
            _cryptoModal.SetActive(true);
        }

        private void UpdateAllPortfolioValues()
        {
            // A null portfolio does nothing; only holdings with a positive amount are sent to
            // CryptoAPI for revaluation.
            if (_cryptoPortfolio == null) return;
            foreach (var holding in _cryptoPortfolio)
            {
                if (holding != null && holding.Amount > 0)
                    CryptoAPI.UpdatePortfolioValue(holding.Symbol, holding.Amount);
            }
        }

    }

}
