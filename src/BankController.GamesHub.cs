/*
 * Builds the Games hub inside the shared dim layer: a title, a close button, a balance bar with
 * the Game Funds balance, pending winnings and CASH OUT, three category tabs, and a vertical
 * scroll list. ShowGamesModal destroys any earlier hub and builds everything again. It then calls
 * SwitchGamesCategory with the stored category, which restyles the three tabs and hands the list
 * to PopulateGameCategory. The tab buttons, text fields and scroll content are kept in fields so
 * the category switch and later balance updates can reach them after the build. Closing hides the
 * hub and goes back to the bank settings modal.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Opens the Games hub. It is rebuilt on every call, so the balances are current and a
        /// CASH OUT button spent by OnCashOutToGameFunds is fresh again; every game's exit callback
        /// comes back here. The tab last chosen stays selected.
        /// </summary>
        [HideFromIl2Cpp]
        private void ShowGamesModal()
        {
            // Runs before any UI is built, so the balance read for the bar is taken after the Game
            // Funds account has been ensured.
            EnsureGameFundsAccount();
            // The old hub is destroyed rather than reused, which is what makes every call a full
            // rebuild; the field then points at the new box.
            if (_gamesModal != null) Destroy(_gamesModal);

            // Anchors are fractions of the dim layer: the hub spans 0.20 to 0.80 of the width
            // (60%) and 0.08 to 0.92 of the height (84%).
            _gamesModal = CreateBox(_modalDim.transform, new Vector2(0.20f, 0.08f), new Vector2(0.80f, 0.92f));
            _gamesModal.name = "GamesModal";
            ApplyModernModalShell(_gamesModal);

            var title = CreateText(_gamesModal.transform, "GAMES", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            // The title stretches across the top edge with a top pivot, 44 pixels tall and 8
            // pixels below the hub's top.
            title.rectTransform.anchorMin = new Vector2(0, 1); title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.sizeDelta = new Vector2(0, 44); title.rectTransform.anchoredPosition = new Vector2(0, -8);

            // Closing only hides the hub; the next ShowGamesModal call destroys it and builds it
            // again.
            var closeBtn = UiBuilders.CreateButtonTopRight(_gamesModal.transform, "✕", 40, 40, new Vector2(-8, -8), new Action(() =>
            {
                _gamesModal.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }), _font);
            var closeImg = closeBtn.GetComponent<Image>();
            // The tint is applied only when the button actually has an Image component.
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            // Balance bar: the Game Funds account balance that bets are taken from, the pending
            // winnings, and CASH OUT, which moves pending into the account.
            var bar = CreateBox(_gamesModal.transform, new Vector2(0.04f, 0.80f), new Vector2(0.96f, 0.88f));
            bar.name = "GamesBalanceBar";
            var barImg = bar.GetComponent<Image>();
            if (barImg != null) barImg.color = BankTheme.CardBg;

            // Two sources: this text shows GetGameFundsBalance, and the one below shows the
            // _gameFundsBalance field. N0 rounds with thousands separators and no decimals, so
            // 12345.6 shows as $12,346.
            _gameBalanceText = CreateText(bar.transform, $"${GetGameFundsBalance():N0}", 14, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.4f, 0.9f, 0.4f));
            // Value and label share one rect: the value is centred vertically and the label pinned
            // to the top, so the label sits above it within 3% to 35% of the bar's width.
            SetGamesHubRect(_gameBalanceText.rectTransform, 0.03f, 0.35f);
            var balLbl = CreateText(bar.transform, "GAME BALANCE", 9, FontStyle.Normal, TextAnchor.UpperLeft, BankTheme.TextDim);
            SetGamesHubRect(balLbl.rectTransform, 0.03f, 0.35f);

            _gameFundsText = CreateText(bar.transform, $"${_gameFundsBalance:N0}", 14, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.8f, 0.3f));
            SetGamesHubRect(_gameFundsText.rectTransform, 0.37f, 0.66f);
            var pendLbl = CreateText(bar.transform, "PENDING WINNINGS", 9, FontStyle.Normal, TextAnchor.UpperLeft, BankTheme.TextDim);
            SetGamesHubRect(pendLbl.rectTransform, 0.37f, 0.66f);

            // Built by hand instead of with a builder helper so its image, button and proxy can be
            // set up together; the rect spans 68% to 97% of the bar's width and 15% to 85% of its
            // height.
            _cashOutButton = new GameObject("CashOutBtn");
            _cashOutButton.transform.SetParent(bar.transform, false);
            UiBuilders.Fill(_cashOutButton.AddComponent<RectTransform>(), new Vector2(0.68f, 0.15f), new Vector2(0.97f, 0.85f));
            var coImg = _cashOutButton.AddComponent<Image>();
            coImg.color = new Color(0.2f, 0.55f, 0.25f);
            var coBtn = _cashOutButton.AddComponent<Button>();
            coBtn.targetGraphic = coImg;
            // As with the tabs below, the click is registered as a lambda under an id in
            // ButtonActionProxy, and onClick calls the proxy's Invoke rather than the lambda
            // itself.
            var coProxy = _cashOutButton.AddComponent<ButtonActionProxy>();
            coProxy.SetId(ButtonActionProxy.Register(() => OnCashOutToGameFunds()));
            coBtn.onClick.AddListener(new Action(coProxy.Invoke));
            var coTxt = CreateText(_cashOutButton.transform, "CASH OUT", 13, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetGamesHubRect(coTxt.rectTransform, 0f, 1f);

            // Category tabs
            _gamesCategoryContainer = new GameObject("GamesCategoryTabs");
            _gamesCategoryContainer.transform.SetParent(_gamesModal.transform, false);
            UiBuilders.Fill(_gamesCategoryContainer.AddComponent<RectTransform>(), new Vector2(0.04f, 0.72f), new Vector2(0.96f, 0.78f));
            // The order fixes the category numbers: 0 is PLAY & WIN, 1 DAILY GAMES, 2 GAMBLING.
            string[] labels = { "PLAY & WIN", "DAILY GAMES", "GAMBLING" };
            var buttons = new Button[3];
            var images = new Image[3];
            for (int i = 0; i < labels.Length; i++)
            {
                // The loop variable is copied so each registered lambda keeps its own tab number;
                // a C# for variable is shared, so capturing i would give every tab 3.
                int idx = i;
                var tabGo = new GameObject("GamesTab_" + labels[i]);
                tabGo.transform.SetParent(_gamesCategoryContainer.transform, false);
                var tabRt = tabGo.AddComponent<RectTransform>();
                // Each tab takes a third of the row: tab i spans i/3 to (i+1)/3, so tab 1 covers
                // 0.333 to 0.667. The 3-pixel insets on each side leave a 6-pixel gap between
                // neighbours.
                tabRt.anchorMin = new Vector2(i / 3f, 0f); tabRt.anchorMax = new Vector2((i + 1) / 3f, 1f);
                tabRt.offsetMin = new Vector2(3, 0); tabRt.offsetMax = new Vector2(-3, 0);
                images[i] = tabGo.AddComponent<Image>();
                buttons[i] = tabGo.AddComponent<Button>();
                buttons[i].targetGraphic = images[i];
                var tabProxy = tabGo.AddComponent<ButtonActionProxy>();
                tabProxy.SetId(ButtonActionProxy.Register(() => SwitchGamesCategory(idx)));
                buttons[i].onClick.AddListener(new Action(tabProxy.Invoke));
                var tabLbl = CreateText(tabGo.transform, labels[i], 12, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
                SetGamesHubRect(tabLbl.rectTransform, 0f, 1f);
            }
            // SwitchGamesCategory compares its category argument with these same indices.
            _freeTabBtn = buttons[0]; _dailyTabBtn = buttons[1]; _payTabBtn = buttons[2];
            _freeTabImg = images[0]; _dailyTabImg = images[1]; _payTabImg = images[2];

            // The list: PopulateGameCategory places its rows from the top of this content and
            // sets its height.
            var scrollGo = new GameObject("GamesScrollView");
            scrollGo.transform.SetParent(_gamesModal.transform, false);
            UiBuilders.Fill(scrollGo.AddComponent<RectTransform>(), new Vector2(0.04f, 0.03f), new Vector2(0.96f, 0.70f));
            var scroll = scrollGo.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollGo.transform, false);
            var viewportRt = viewport.AddComponent<RectTransform>();
            UiBuilders.Fill(viewportRt, Vector2.zero, Vector2.one);
            // RectMask2D clips rows that scroll outside the viewport.
            viewport.AddComponent<RectMask2D>();
            _gamesScrollContent = new GameObject("GamesScrollContent");
            _gamesScrollContent.transform.SetParent(viewport.transform, false);
            var contentRt = _gamesScrollContent.AddComponent<RectTransform>();
            // Content is anchored across the top edge with a top pivot, so any extra height grows
            // downward. The 100 height lasts only until PopulateGameCategory sets the real one.
            contentRt.anchorMin = new Vector2(0f, 1f); contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.sizeDelta = new Vector2(0f, 100f);
            scroll.content = contentRt;
            scroll.viewport = viewportRt;

            // Restores the tab chosen before the last close and fills the list. This has to come
            // after the tab fields and _gamesScrollContent are assigned, because both are used.
            SwitchGamesCategory(_currentGameCategory);
            UpdateUrl("/settings/games");
            _gamesModal.SetActive(true);
        }

        /// <summary>
        /// Stores the choice so the next rebuild opens on it, then styles as active only the tab
        /// whose index equals category and refills the list. The tab fields must already be set by
        /// ShowGamesModal. A value outside 0 to 2 leaves no tab highlighted and is passed to
        /// PopulateGameCategory unchanged.
        /// </summary>
        [HideFromIl2Cpp]
        private void SwitchGamesCategory(int category)
        {
            _currentGameCategory = category;
            // Passing true to GetComponentInChildren also searches inactive children, so the label
            // created under each tab is found.
            ApplyTabButtonVisual(_freeTabBtn, _freeTabImg, _freeTabBtn.GetComponentInChildren<Text>(true), category == 0);
            ApplyTabButtonVisual(_dailyTabBtn, _dailyTabImg, _dailyTabBtn.GetComponentInChildren<Text>(true), category == 1);
            ApplyTabButtonVisual(_payTabBtn, _payTabImg, _payTabBtn.GetComponentInChildren<Text>(true), category == 2);
            PopulateGameCategory(category);
        }

        /// <summary>
        /// The horizontal span comes from the arguments; the vertical span is fixed at 0.05 to 0.95
        /// of the parent, leaving a 5% margin top and bottom.
        /// </summary>
        private static void SetGamesHubRect(RectTransform rt, float minX, float maxX)
        {
            UiBuilders.Fill(rt, new Vector2(minX, 0.05f), new Vector2(maxX, 0.95f));
        }
    }
}
