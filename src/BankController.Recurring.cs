/*
 * Handles recurring transfers between the current user's sub-accounts. BuildRecurringModal builds
 * a hidden modal with two pages. On the add page, the arrow buttons call CycleRecurringTo or
 * CycleRecurringUnit and the add button calls OnRecurringAddClicked. The list page has a scroll
 * view whose content rows are placed by RebuildRecurringList. TickRecurring runs apart from the
 * UI: at most every 5 seconds it reloads _recurringSchedules and carries out each due schedule
 * against _subAccounts, changing balances and writing a transaction for each side. It saves the
 * accounts only when money moved and the schedules whenever a due one was advanced.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds the recurring-transfer modal once and leaves it hidden. OnRecurringClicked fills
        /// it for the viewed account and shows it; page 0 adds a schedule, page 1 lists them.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildRecurringModal(Transform parent)
        {
            // The modal spans 22% to 78% of the parent's width and 10% to 90% of its height.
            _recurringModal = CreateBox(parent, new Vector2(0.22f, 0.10f), new Vector2(0.78f, 0.90f));
            _recurringModal.name = "RecurringModal";
            ApplyModernModalShell(_recurringModal);

            var title = CreateText(_recurringModal.transform, "RECURRING TRANSFERS", 20, FontStyle.Bold, TextAnchor.UpperCenter,
                new Color(1f, 0.72f, 0.36f));
            title.rectTransform.anchorMin = new Vector2(0, 1); title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.sizeDelta = new Vector2(0, 44); title.rectTransform.anchoredPosition = new Vector2(0, -8);

            // The close button is 40x40 with an 8-unit inset from the top-right corner. Its red
            // tint applies only when the button carries an Image.
            var closeBtn = UiBuilders.CreateButtonTopRight(_recurringModal.transform, "✕", 40, 40, new Vector2(-8, -8), new Action(() => CloseRecurringModal()), _font);
            var closeImg = closeBtn.GetComponent<Image>();
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            // Both pages fill the area under the tab bar, which BuildRecurringTabBar places at
            // 0.85-0.90.
            for (int i = 0; i < _recurringTabPages.Length; i++)
            {
                // One page is made for each slot of _recurringTabPages. The code below uses
                // indexes 0 and 1, so the array needs at least two slots.
                var page = new GameObject("RecurringPage_" + i);
                page.transform.SetParent(_recurringModal.transform, false);
                var pageRt = page.AddComponent<RectTransform>();
                pageRt.anchorMin = Vector2.zero; pageRt.anchorMax = new Vector2(1f, 0.84f);
                pageRt.offsetMin = Vector2.zero; pageRt.offsetMax = Vector2.zero;
                _recurringTabPages[i] = page;
            }

            // ---- ADD TRANSFER ----
            var add = _recurringTabPages[0].transform;
            // Starts empty, and sits at the top of the add page above the cards.
            _recurringError = CreateText(add, "", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
            _recurringError.rectTransform.anchorMin = new Vector2(0.06f, 0.90f); _recurringError.rectTransform.anchorMax = new Vector2(0.94f, 0.98f);
            _recurringError.rectTransform.offsetMin = Vector2.zero; _recurringError.rectTransform.offsetMax = Vector2.zero;

            // The source is always the viewed account, so only the target card has arrows.
            _recurringFromText = CreateRecurringCard(add, "FROM ACCOUNT", new Vector2(0.06f, 0.74f), new Vector2(0.94f, 0.88f));
            _recurringToText = CreateRecurringCard(add, "TO ACCOUNT", new Vector2(0.06f, 0.58f), new Vector2(0.94f, 0.72f));
            // CreateRecurringCard returns the value text, so its parent is the card box that the
            // arrows belong to.
            var toCard = _recurringToText.transform.parent;
            CreateRecurringArrow(toCard, "RecurringToLeft", "<", new Vector2(0.03f, 0.15f), new Vector2(0.13f, 0.60f), () => CycleRecurringTo(-1));
            CreateRecurringArrow(toCard, "RecurringToRight", ">", new Vector2(0.87f, 0.15f), new Vector2(0.97f, 0.60f), () => CycleRecurringTo(1));

            // DecimalNumber only limits what can be typed; turning the text into an amount is left
            // to the add handler.
            _recurringAmountInput = CreateModalInput(add, "AMOUNT", "e.g. 500", new Vector2(0.06f, 0.44f), new Vector2(0.94f, 0.56f));
            _recurringAmountInput.contentType = InputField.ContentType.DecimalNumber;
            EnsureInputReadable(_recurringAmountInput);

            _recurringEveryInput = CreateModalInput(add, "EVERY", "e.g. 7", new Vector2(0.06f, 0.30f), new Vector2(0.48f, 0.42f));
            _recurringEveryInput.contentType = InputField.ContentType.IntegerNumber;
            // The interval field starts at 7, so a schedule can be added without typing an
            // interval.
            _recurringEveryInput.text = "7";
            EnsureInputReadable(_recurringEveryInput);

            _recurringUnitText = CreateRecurringCard(add, "UNIT", new Vector2(0.52f, 0.30f), new Vector2(0.94f, 0.42f));
            var unitCard = _recurringUnitText.transform.parent;
            CreateRecurringArrow(unitCard, "RecurringUnitLeft", "<", new Vector2(0.03f, 0.15f), new Vector2(0.20f, 0.60f), () => CycleRecurringUnit(-1));
            CreateRecurringArrow(unitCard, "RecurringUnitRight", ">", new Vector2(0.80f, 0.15f), new Vector2(0.97f, 0.60f), () => CycleRecurringUnit(1));

            _recurringLabelInput = CreateModalInput(add, "LABEL", "e.g. Rent", new Vector2(0.06f, 0.16f), new Vector2(0.94f, 0.28f));
            EnsureInputReadable(_recurringLabelInput);

            // The object name is also the key StyleButtonInRoot uses below, so renaming it would
            // leave the button unstyled.
            var addGo = new GameObject("ADD SCHEDULE");
            addGo.transform.SetParent(add, false);
            var addRt = addGo.AddComponent<RectTransform>();
            addRt.anchorMin = new Vector2(0.30f, 0.03f); addRt.anchorMax = new Vector2(0.70f, 0.13f);
            addRt.offsetMin = Vector2.zero; addRt.offsetMax = Vector2.zero;
            var addImg = addGo.AddComponent<Image>(); addImg.color = new Color(1f, 0.72f, 0.36f);
            var addBtn = addGo.AddComponent<Button>(); addBtn.targetGraphic = addImg;
            var addProxy = addGo.AddComponent<ButtonActionProxy>();
            // The add button's click goes through the ButtonActionProxy registry by id, while the
            // arrow buttons attach their lambdas to onClick directly.
            addProxy.SetId(ButtonActionProxy.Register(() => OnRecurringAddClicked()));
            addBtn.onClick.AddListener(new Action(addProxy.Invoke));
            var addLbl = CreateText(addGo.transform, "ADD SCHEDULE", 15, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            addLbl.rectTransform.anchorMin = Vector2.zero; addLbl.rectTransform.anchorMax = Vector2.one;
            addLbl.rectTransform.offsetMin = Vector2.zero; addLbl.rectTransform.offsetMax = Vector2.zero;

            // ---- ACTIVE SCHEDULES ----
            // RebuildRecurringList places its rows by hand from the top of the content and sets
            // the content height, so the content has no layout group.
            var scrollGo = new GameObject("RecurringScrollView");
            scrollGo.transform.SetParent(_recurringTabPages[1].transform, false);
            var scrollRt = scrollGo.AddComponent<RectTransform>();
            scrollRt.anchorMin = new Vector2(0.05f, 0.04f); scrollRt.anchorMax = new Vector2(0.95f, 0.98f);
            scrollRt.offsetMin = Vector2.zero; scrollRt.offsetMax = Vector2.zero;
            var scroll = scrollGo.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollGo.transform, false);
            var viewportRt = viewport.AddComponent<RectTransform>();
            viewportRt.anchorMin = Vector2.zero; viewportRt.anchorMax = Vector2.one;
            viewportRt.offsetMin = Vector2.zero; viewportRt.offsetMax = Vector2.zero;
            // RectMask2D clips the rows to the viewport, so rows scrolled out of view are hidden.
            viewport.AddComponent<RectMask2D>();

            _recurringListContentGO = new GameObject("RecurringListContent");
            _recurringListContentGO.transform.SetParent(viewport.transform, false);
            _recurringListContentRT = _recurringListContentGO.AddComponent<RectTransform>();
            _recurringListContentRT.anchorMin = new Vector2(0f, 1f);
            _recurringListContentRT.anchorMax = new Vector2(1f, 1f);
            // The content stretches across the width and hangs from the top with a top pivot, so a
            // larger height extends it downward. It starts at 40 units high.
            _recurringListContentRT.pivot = new Vector2(0.5f, 1f);
            _recurringListContentRT.sizeDelta = new Vector2(0f, 40f);
            scroll.content = _recurringListContentRT;
            scroll.viewport = viewportRt;

            // The tab bar is built after the pages, so it comes later among the modal's children
            // and draws over them.
            BuildRecurringTabBar(_recurringModal.transform);

            // These lookups search the finished modal by object name, so they must run after every
            // named button exists and use the same names.
            StyleArrowButtonInRoot(_recurringModal, "RecurringToLeft");
            StyleArrowButtonInRoot(_recurringModal, "RecurringToRight");
            StyleArrowButtonInRoot(_recurringModal, "RecurringUnitLeft");
            StyleArrowButtonInRoot(_recurringModal, "RecurringUnitRight");
            StyleButtonInRoot(_recurringModal, "ADD SCHEDULE", true, false, true);

            // The add page stays visible as the default tab, and the whole modal starts hidden.
            _recurringTabPages[1].SetActive(false);
            _recurringModal.SetActive(false);
        }

        /// <summary>
        /// A card with a small caption at the top and a centred value text, which is returned.
        /// </summary>
        [HideFromIl2Cpp]
        private Text CreateRecurringCard(Transform parent, string caption, Vector2 anchorMin, Vector2 anchorMax)
        {
            var card = CreateBox(parent, anchorMin, anchorMax);
            // The name is the caption without spaces plus "Card", so "TO ACCOUNT" gives
            // "TOACCOUNTCard".
            card.name = caption.Replace(" ", "") + "Card";
            var cardImg = card.GetComponent<Image>();
            if (cardImg != null) cardImg.color = BankTheme.CardBg;

            // The caption fills the top third of the card.
            var cap = CreateText(card.transform, caption, 11, FontStyle.Bold, TextAnchor.UpperLeft, BankTheme.TextSecondary);
            cap.rectTransform.anchorMin = new Vector2(0.03f, 0.66f); cap.rectTransform.anchorMax = new Vector2(0.97f, 0.96f);
            cap.rectTransform.offsetMin = Vector2.zero; cap.rectTransform.offsetMax = Vector2.zero;

            var value = CreateText(card.transform, "", 13, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.72f, 0.36f));
            // The value keeps to 14%-86% of the width, which leaves the 3%-13% and 87%-97% strips
            // free for the target card's arrows.
            value.rectTransform.anchorMin = new Vector2(0.14f, 0.04f); value.rectTransform.anchorMax = new Vector2(0.86f, 0.68f);
            value.rectTransform.offsetMin = Vector2.zero; value.rectTransform.offsetMax = Vector2.zero;
            return value;
        }

        /// <summary>
        /// Builds a tinted button with a centred glyph, filling the given anchor rectangle inside
        /// the card and calling onClick directly when pressed.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateRecurringArrow(Transform parent, string name, string glyph, Vector2 anchorMin, Vector2 anchorMax, Action onClick)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>(); img.color = new Color(1f, 0.72f, 0.36f);
            var btn = go.AddComponent<Button>(); btn.targetGraphic = img;
            btn.onClick.AddListener(new Action(onClick));
            var lbl = CreateText(go.transform, glyph, 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            lbl.rectTransform.anchorMin = Vector2.zero; lbl.rectTransform.anchorMax = Vector2.one;
            lbl.rectTransform.offsetMin = Vector2.zero; lbl.rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Called every frame by Main. Every 5 seconds of game time it reloads the user's schedules
        /// and runs each enabled one whose NextRunUtc has passed: the amount moves between the two
        /// accounts, both legs are logged, and the next run moves one interval on. A schedule that
        /// cannot run (an account is gone, or the source is short) is logged as skipped and waits
        /// for its next run.
        /// </summary>
        public void TickRecurring()
        {
            // Time.time is game time, so the 5-second interval follows the game clock rather than
            // the wall clock.
            if (Time.time < _nextRecurringCheckTime) return;
            // The next check time is set before the user check, so a tick without a user also
            // waits 5 seconds.
            _nextRecurringCheckTime = Time.time + 5f;
            if (string.IsNullOrEmpty(_currentUser) || _subAccounts == null) return;

            // The schedules are reloaded every check, so any change to the saved schedules is seen
            // here within 5 seconds.
            LoadRecurringSchedules();
            var nowUtc = DateTime.UtcNow;
            bool changed = false, moved = false;
            foreach (var s in _recurringSchedules)
            {
                if (s == null || !s.Enabled) continue;
                // A NextRunUtc that cannot be parsed skips the schedule without logging, and it is
                // never advanced or saved here. RoundtripKind keeps the stored kind, so a trailing
                // Z stays UTC and ToUniversalTime leaves it unchanged.
                if (!DateTime.TryParse(s.NextRunUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime due)) continue;
                due = due.ToUniversalTime();
                if (due > nowUtc) continue;

                // Accounts are matched by number, and Find takes the first match.
                var from = _subAccounts.Find(a => a.AccountNumber == s.FromAccountNumber);
                var to = _subAccounts.Find(a => a.AccountNumber == s.ToAccountNumber);
                if (from == null || to == null)
                    DabLogger.RecurringSkipped(s.FromAccountNumber, s.ToAccountNumber, "Account not found");
                else if (from.Balance < s.Amount)
                    DabLogger.RecurringSkipped(s.FromAccountNumber, s.ToAccountNumber, $"Insufficient funds (${from.Balance:N2} < ${s.Amount:N2})");
                else
                {
                    // Only the in-memory balances change here; they are written out by
                    // SaveUserBankAccounts after the loop.
                    from.Balance -= s.Amount;
                    to.Balance += s.Amount;
                    string lbl = string.IsNullOrEmpty(s.Label) ? "Recurring transfer" : s.Label;
                    // Each side gets its own entry: a negative amount on the source and a positive
                    // one on the target, each with that account's new balance. With label Rent and
                    // target Last4 1234, the source entry reads "Rent to ****1234".
                    TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, from.AccountNumber,
                        "Recurring Transfer", -s.Amount, from.Balance, lbl + " to ****" + to.Last4,
                        to.AccountNumber, "", "", "", 0, "");
                    TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, to.AccountNumber,
                        "Recurring Transfer", s.Amount, to.Balance, lbl + " from ****" + from.Last4,
                        from.AccountNumber, "", "", "", 0, "");
                    // LastRunUtc is only set when money moved; the "o" format round-trips through
                    // the parse above.
                    s.LastRunUtc = nowUtc.ToString("o");
                    BankContact.NotifyRecurringTransfer(s.Amount, from.FriendlyName, to.FriendlyName);
                    DabLogger.RecurringExecuted(from.AccountNumber, to.AccountNumber, s.Amount);
                    moved = true;
                }

                // Runs missed while the game was closed are not made up: a next run still in the
                // past restarts one interval from now.
                var interval = GetRecurringInterval(s.EveryValue, (int)s.EveryUnit);
                // Every due schedule moves on, including skipped ones, so a skipped schedule waits
                // a full interval. If a 7-day schedule was due at 10:00 and the tick runs at
                // 10:05, the next run is 7 days after 10:00. If it was due 20 days ago, due plus 7
                // days is still past, so the next run is 7 days from now, and the schedule runs
                // only once.
                var next = due + interval;
                if (next <= nowUtc) next = nowUtc + interval;
                s.NextRunUtc = next.ToString("o");
                // Set for every due schedule, whether it ran or was skipped.
                changed = true;
            }

            // Balances are saved and the accounts list is rebuilt only when money moved, while the
            // advanced run times are saved whenever any due schedule was handled.
            if (moved)
            {
                SaveUserBankAccounts();
                RebuildAccountsList();
            }
            if (changed) SaveRecurringSchedules();
        }
    }
}
