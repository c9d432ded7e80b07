/*
 * Confirms crypto sales from the sell dialog, loads and saves the per-user portfolio, switches
 * paper trading, the watchlist and sort order, and builds a scrollable portfolio summary window. A
 * sale reads values the sell dialog left in shared fields (_sellAllMode, _cryptoCurrentHolding,
 * _cryptoCurrentPrice, _cryptoCurrentSymbol) and credits a bank sub-account. It then saves,
 * rebuilds the lists and closes the dialog. In paper mode the credit goes to the sub-account with
 * the fixed paper account number, and the quantity is tracked in CryptoAPI's paper holdings
 * instead of _cryptoPortfolio, with no transaction written. Portfolio load and save do nothing
 * until _currentUser is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DradeNor;

public partial class BankController : MonoBehaviour
{
    /// <summary>
    /// Every early return below comes before any balance or holding changes, so a rejected sale
    /// only logs and leaves the sell dialog open for another try.
    /// </summary>
    private void OnConfirmCryptoSell()
    {
        DabLogger.Info(DabLogger.LogModule.CRYPTO, "OnConfirmCryptoSell called");

        if (_cryptoSellModal == null)
        {
            DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Sell modal is null");
            return;
        }

        // The mode is read once, so the account check and the later choice between the paper and
        // real branches see the same value.
        bool isPaperMode = CryptoAPI.IsPaperTradingMode();

        // For paper mode, we don't need a selected account
        if (!isPaperMode && _cryptoSellSelectedAccount == null)
        {
            DabLogger.Minor(DabLogger.LogModule.CRYPTO, "No sell account selected");
            return;
        }

        // Every path below either assigns amount or returns, so the 0 is never sold.
        float amount = 0f;

        // If "Sell ALL" was clicked, use the exact holding amount (no validation or rounding needed)
        if (_sellAllMode)
        {
            // Sell ALL skips parsing and the tolerance checks, so the whole recorded holding is
            // sold exactly.
            amount = _cryptoCurrentHolding;
            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Sell ALL mode - using exact holding: {amount}");
        }
        else
        {
            // Normal sell - get amount from input field
            Transform inputFieldTransform = _cryptoSellModal.transform.Find("SellInput");
            // The input is found by the child name SellInput under the sell dialog; if that child
            // is renamed or removed, normal sells stop here.
            if (inputFieldTransform == null)
            {
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Sell input not found");
                return;
            }

            var inputField = inputFieldTransform.GetComponent<InputField>();
            if (inputField == null)
            {
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, "InputField component not found");
                return;
            }

            // Trimming lets input such as ' 0.5 ' parse.
            string amountStr = inputField.text.Trim();
            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Input text: '{amountStr}'");

            // Parse amount
            if (!float.TryParse(amountStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                // Reached when the text does not parse under the invariant culture, where a period
                // is the decimal point, or when the value is zero or negative.
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, $"Invalid amount: '{amountStr}'");
                return;
            }

            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Parsed amount: {amount}, Holding: {_cryptoCurrentHolding}");

            // Check if trying to sell more than available (with small tolerance for floating-point precision)
            float tolerance = _cryptoCurrentHolding * 0.0001f; // 0.01% tolerance
            // Worked example: a holding of 2.5 gives a tolerance of 0.00025, so inputs up to
            // 2.50025 pass. A holding of 0.00005 gives 0.000000005, which is raised to the
            // 0.00000001 floor.
            if (tolerance < 0.00000001f) tolerance = 0.00000001f; // Minimum tolerance for very small amounts
            if (amount > _cryptoCurrentHolding + tolerance)
            {
                // Anything beyond holding plus tolerance is rejected with no change.
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, $"Exceeds holdings (diff: {amount - _cryptoCurrentHolding}, tolerance: {tolerance})");
                return;
            }
            // If amount is within tolerance, just use the holding amount to avoid floating-point issues
            if (amount > _cryptoCurrentHolding)
            {
                // Inside the tolerance band the amount is clamped, so a typed 2.5002 against a 2.5
                // holding sells exactly 2.5 and cannot push the holding below zero.
                DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Clamping {amount} to holdings {_cryptoCurrentHolding}");
                amount = _cryptoCurrentHolding;
            }
        }

        // Calculate total
        float total = amount * _cryptoCurrentPrice;
        // The proceeds are rounded to the cent, as the dialog shows them. For example, 0.0001
        // units at 65,432.10 give 6.54321, which is credited as 6.54.
        total = Mathf.Round(total * 100f) / 100f;

        // Handle paper trading sell
        if (isPaperMode)
        {
            // The paper branch touches only the paper sub-account and CryptoAPI's paper holding;
            // _cryptoPortfolio, the transaction history and the achievement check are left as they
            // were.
            var paperAccount = GetPaperAccount();
            if (paperAccount == null)
            {
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Paper account not found");
                return;
            }

            // The balance is saved before the paper holding is changed.
            paperAccount.Balance += total;
            SaveUserBankAccounts();

            // Update internal paper holding value
            float currentPaperHolding = CryptoAPI.GetPaperHolding(_cryptoCurrentSymbol);
            // For example, a paper holding of 1.5 with 0.5 sold is stored as 1.0.
            float newPaperHolding = currentPaperHolding - amount;
            CryptoAPI.SetPaperHolding(_cryptoCurrentSymbol, newPaperHolding);

            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"PAPER: Sold {amount:F8} {_cryptoCurrentSymbol} for ${total:N2}. Paper balance: ${paperAccount.Balance:N2}");

            // Both lists are rebuilt before the dialog closes, so the new balance and holding show
            // at once.
            RebuildCryptoList();
            RebuildAccountsList();
            CloseCryptoSellModal();
            return;
        }

        // Real trading - find REAL target account
        var account = _subAccounts.Find(a => a.AccountNumber == _cryptoSellSelectedAccount.AccountNumber);
        // Matching by account number means the credit is made to the entry held in _subAccounts,
        // whatever object the dialog kept as the selection.
        if (account == null)
        {
            DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Could not find target account");
            return;
        }

        // Get current holding
        var currentHolding = _cryptoPortfolio.Find(h => h.Symbol == _cryptoCurrentSymbol);
        // avgBuyPrice stays 0 when the symbol has no portfolio entry, and that 0 is what
        // SaveTransaction receives.
        float avgBuyPrice = 0f;
        if (currentHolding != null)
        {
            avgBuyPrice = currentHolding.AvgBuyPrice;
        }

        // Execute sale
        account.Balance += total;

        // Save transaction
        var transaction = new CryptoTransaction
        {
            Symbol = _cryptoCurrentSymbol,
            Type = "SELL",
            Amount = amount,
            PricePerUnit = _cryptoCurrentPrice,
            TotalUSD = total,
            AccountNumber = account.AccountNumber
        };
        // The transaction is written before the holding is reduced, using the average buy price
        // captured above.
        CryptoAPI.SaveTransaction(transaction, Main.AccountsPath, _currentUser, avgBuyPrice);

        // Update portfolio
        if (currentHolding != null)
        {
            // The two checks below use the same 0.00000001 threshold on opposite sides, so exactly
            // one runs. Worked example: holding 1.0 and selling 0.4 leaves 0.6, so the API value
            // is updated and the entry kept; selling 1.0 leaves 0, so the entry is removed.
            currentHolding.Amount -= amount;
            // Only update API peak if we still have holdings
            if (currentHolding.Amount > 0.00000001f)
            {
                CryptoAPI.UpdatePortfolioValue(_cryptoCurrentSymbol, currentHolding.Amount);
            }
            if (currentHolding.Amount <= 0.00000001f)
            {
                _cryptoPortfolio.Remove(currentHolding);
            }
        }

        // Save everything
        SaveCryptoPortfolio();
        // The portfolio, accounts and game state are all saved before the statistics below are
        // gathered, so the transactions reloaded through LoadTransactions include this sale.
        SaveUserBankAccounts();
        ForceGameSave();

        // Get fresh stats for achievement checking AFTER all saves complete
        var allTransactions = CryptoAPI.LoadTransactions(Main.AccountsPath, _currentUser);
        // A null transaction list counts as zero trades.
        int totalTrades = allTransactions?.Count ?? 0;
        // Only entries with a positive amount count as owned assets.
        int assetsOwned = _cryptoPortfolio?.Count(h => h.Amount > 0) ?? 0;

        // The value sums amount times live price over the remaining holdings, and symbols priced
        // at 0 or below add nothing; for example, 0.6 units at 50,000 add 30,000.
        float totalPortfolioValue = 0;
        foreach (var holding in _cryptoPortfolio)
        {
            float livePrice = CryptoAPI.GetPrice(holding.Symbol);
            if (livePrice > 0)
                totalPortfolioValue += holding.Amount * livePrice;
        }

        // The achievement check gets the trade count, asset count, value and full transaction list
        // only after this sale is saved.
        CryptoAPI.CheckAndUnlockAchievements(totalTrades, assetsOwned, totalPortfolioValue, allTransactions);

        // Refresh
        RebuildCryptoList();
        RebuildAccountsList();

        DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Sold {amount:F8} {_cryptoCurrentSymbol} for ${total:N2} to {account.FriendlyName}");

        // Close modal
        CloseCryptoSellModal();
    }

    /// <summary>
    /// Hides the sell dialog and shows the main crypto dialog again, each only if it exists, so a
    /// sale or cancel returns to the crypto list.
    /// </summary>
    private void CloseCryptoSellModal()
    {
        if (_cryptoSellModal != null)
        {
            _cryptoSellModal.SetActive(false);
        }
        if (_cryptoModal != null)
        {
            _cryptoModal.SetActive(true);
        }
    }

    // ------------------------------------------------------------
    // CRYPTO PORTFOLIO
    // ------------------------------------------------------------
    private void LoadCryptoPortfolio()
    {
        // With no user set, _cryptoPortfolio keeps whatever it held before.
        if (string.IsNullOrEmpty(_currentUser)) return;
        _cryptoPortfolio = CryptoPortfolio.Load(Main.AccountsPath, _currentUser);
    }

    private void SaveCryptoPortfolio()
    {
        // Nothing is written when no user is set.
        if (string.IsNullOrEmpty(_currentUser)) return;
        CryptoPortfolio.Save(Main.AccountsPath, _currentUser, _cryptoPortfolio);
    }

    /// <summary>
    /// Hides the crypto dialog, its buy and sell children and the account detail window, then shows
    /// bank settings and sets the path to /settings.
    /// </summary>
    private void CloseCryptoModal()
    {
        if (_cryptoModal != null)
        {
            _cryptoModal.SetActive(false);
        }

        // Hide all child modals
        if (_cryptoSellModal != null)
        {
            _cryptoSellModal.SetActive(false);
        }
        if (_cryptoBuyModal != null)
        {
            _cryptoBuyModal.SetActive(false);
        }

        // Hide other modals
        if (_accountDetailModal != null)
        {
            _accountDetailModal.SetActive(false);
        }
        // Show bank settings
        if (_bankSettingsModal != null)
        {
            _bankSettingsModal.SetActive(true);
        }

        UpdateUrl("/settings");
    }

    // Paper trading toggle
    private void TogglePaperTrading()
    {
        // The new mode is the reverse of the stored one and is stored through CryptoAPI before the
        // paper account is checked.
        bool newMode = !CryptoAPI.IsPaperTradingMode();
        CryptoAPI.SetPaperTradingMode(newMode);

        // Create paper account if it doesn't exist
        if (newMode)
        {
            // The paper account is known only by this fixed account number, the same value
            // GetPaperAccount and IsPaperAccount test.
            var paperAccount = _subAccounts.Find(a => a.AccountNumber == "PAPER00000000");

            if (paperAccount == null)
            {
                // The account is created only on the first enable. Later enables reuse the
                // existing account and its balance, so the starting 10,000 is not topped up again.
                paperAccount = new BankSubAccount
                {
                    AccountNumber = "PAPER00000000",
                    FriendlyName = " Paper Trading",
                    Balance = 10000f, // Start with $10,000 virtual money
                    Type = BankSubAccountType.Checking,
                    HasSavingsGoal = false
                };
                _subAccounts.Add(paperAccount);
                SaveUserBankAccounts();
                DabLogger.Info(DabLogger.LogModule.CRYPTO, "Paper account created with $10,000");
            }

            DabLogger.Info(DabLogger.LogModule.CRYPTO, "Paper trading enabled.");
        }
        else
        {
            // Disabling leaves the paper account and its holdings in place.
            DabLogger.Info(DabLogger.LogModule.CRYPTO, "Paper trading disabled. Holdings preserved.");
        }

        // Refresh displays
        RebuildCryptoList();
        // The dashboard header is refreshed too, along with both lists.
        RebuildAccountsList();
        RefreshDashboardHeader();
    }

    private BankSubAccount GetPaperAccount()
    {
        return _subAccounts.Find(a => a.AccountNumber == "PAPER00000000");
    }

    private bool IsPaperAccount(BankSubAccount account)
    {
        return account != null && account.AccountNumber == "PAPER00000000";
    }

    // Watchlist toggle
    private void ToggleWatchlist(string symbol)
    {
        // Each call flips the symbol's watchlist membership, then rebuilds the list.
        if (CryptoAPI.IsInWatchlist(symbol))
        {
            CryptoAPI.RemoveFromWatchlist(symbol);
        }
        else
        {
            CryptoAPI.AddToWatchlist(symbol);
        }
        RebuildCryptoList();
    }

    // Cycle sort options
    private void CycleSortOption()
    {
        // The cycle runs alpha, price, change, holdings and back to alpha; any other stored value,
        // including none, restarts at alpha.
        string current = CryptoAPI.GetSortPreference();
        string next = "alpha";
        if (current == "alpha") next = "price";
        else if (current == "price") next = "change";
        else if (current == "change") next = "holdings";
        else next = "alpha";

        CryptoAPI.SetSortPreference(next);
        RebuildCryptoList();
    }

    // ------------------------------------------------------------
    // PORTFOLIO OVERVIEW
    // ------------------------------------------------------------
    private void ShowPortfolioOverview()
    {
        // The crypto dialog is hidden while the overview is open; the close button shows it again.
        if (_cryptoModal != null)
        {
            _cryptoModal.SetActive(false);
        }

        bool isPaperMode = CryptoAPI.IsPaperTradingMode();

        // Use paper holdings or real portfolio
        List<CryptoHolding> displayHoldings;
        List<CryptoTransaction> displayTransactions;

        // Paper holdings at or below 0.00000001 are skipped. With the average buy price set to the
        // current price, each row's P/L is zero while the price is unchanged, and the transaction
        // list is empty.
        if (isPaperMode)
        {
            // Convert paper holdings to CryptoHolding list
            displayHoldings = new List<CryptoHolding>();
            var paperHoldings = CryptoAPI.GetPaperHoldings();
            foreach (var kvp in paperHoldings)
            {
                if (kvp.Value > 0.00000001f)
                {
                    displayHoldings.Add(new CryptoHolding
                    {
                        Symbol = kvp.Key,
                        Amount = kvp.Value,
                        AvgBuyPrice = CryptoAPI.GetPrice(kvp.Key) // Current price as avg (no cost basis in paper mode)
                    });
                }
            }
            // No transaction history for paper trading
            displayTransactions = new List<CryptoTransaction>();
        }
        else
        {
            // The portfolio list is not copied, so displayHoldings refers to _cryptoPortfolio
            // itself; the code below only reads it.
            displayHoldings = _cryptoPortfolio;
            displayTransactions = CryptoAPI.LoadTransactions(Main.AccountsPath, _currentUser);
        }

        // Totals and per-symbol allocation come from CryptoAPI, computed on whichever lists the
        // mode picked.
        var metrics = CryptoAPI.CalculatePortfolioMetrics(displayHoldings, displayTransactions);
        var allocation = CryptoAPI.CalculateAllocation(displayHoldings);

        // Create modal
        GameObject modal = CreateBox(_modalDim.transform, new Vector2(0.08f, 0.05f), new Vector2(0.92f, 0.95f));
        // The window is parented under _modalDim and is built anew on every call.
        modal.name = "PortfolioModal";

        var bg = modal.GetComponent<Image>();
        if (bg != null) bg.color = new Color(0.08f, 0.08f, 0.08f, 1f);

        // Title with mode indicator
        string portfolioTitle = isPaperMode ? "PAPER PORTFOLIO" : "PORTFOLIO OVERVIEW";
        Color titleColor = isPaperMode ? new Color(0.5f, 0.9f, 0.5f) : new Color(1f, 0.72f, 0.36f);
        var title = CreateText(modal.transform, portfolioTitle, 22, FontStyle.Bold, TextAnchor.UpperCenter, titleColor);
        title.rectTransform.anchorMin = new Vector2(0, 0.94f);
        title.rectTransform.anchorMax = new Vector2(1, 1);
        title.rectTransform.offsetMin = Vector2.zero;
        title.rectTransform.offsetMax = Vector2.zero;

        // Paper trading indicator
        if (isPaperMode)
        {
            var paperLabel = CreateText(modal.transform, "Practice Mode - Not Real Money", 11, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.5f, 0.7f, 0.5f));
            paperLabel.rectTransform.anchorMin = new Vector2(0, 0.91f);
            paperLabel.rectTransform.anchorMax = new Vector2(1, 0.94f);
            paperLabel.rectTransform.offsetMin = Vector2.zero;
            paperLabel.rectTransform.offsetMax = Vector2.zero;
        }

        // Summary section
        float summaryTop = isPaperMode ? 0.9f : 0.93f;
        // In paper mode the summary starts at 0.9 instead of 0.93 to leave room for the practice
        // label at 0.91 to 0.94. The box is 0.15 tall, for example 0.75 to 0.9.
        var summaryBox = CreateBox(modal.transform, new Vector2(0.03f, summaryTop - 0.15f), new Vector2(0.97f, summaryTop));
        summaryBox.GetComponent<Image>().color = isPaperMode ? new Color(0.1f, 0.18f, 0.1f) : new Color(0.15f, 0.15f, 0.15f);

        var totalValue = CreateText(summaryBox.transform, $"Total Value: ${metrics.currentValue:N2}", 22, FontStyle.Bold, TextAnchor.MiddleCenter, isPaperMode ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.84f, 0f));
        totalValue.rectTransform.anchorMin = new Vector2(0, 0.55f);
        totalValue.rectTransform.anchorMax = new Vector2(1, 1);
        totalValue.rectTransform.offsetMin = Vector2.zero;
        totalValue.rectTransform.offsetMax = Vector2.zero;

        // P/L with color
        Color plColor = metrics.unrealizedPL >= 0 ? new Color(0.2f, 1f, 0.2f) : new Color(1f, 0.3f, 0.3f);
        // Negative values format with their own minus sign, so only the zero or positive case gets
        // an explicit plus.
        string plSign = metrics.unrealizedPL >= 0 ? "+" : "";
        var plText = CreateText(summaryBox.transform, $"P/L: {plSign}${metrics.unrealizedPL:N2} ({plSign}{metrics.returnPercent:N2}%)", 16, FontStyle.Bold, TextAnchor.MiddleCenter, plColor);
        plText.rectTransform.anchorMin = new Vector2(0, 0.15f);
        plText.rectTransform.anchorMax = new Vector2(1, 0.55f);
        plText.rectTransform.offsetMin = Vector2.zero;
        plText.rectTransform.offsetMax = Vector2.zero;

        var costText = CreateText(summaryBox.transform, $"Cost Basis: ${metrics.totalInvested:N2}", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
        costText.rectTransform.anchorMin = new Vector2(0, 0);
        costText.rectTransform.anchorMax = new Vector2(1, 0.2f);
        costText.rectTransform.offsetMin = Vector2.zero;
        costText.rectTransform.offsetMax = Vector2.zero;

        // Holdings list
        float holdingsTop = summaryTop - 0.17f;
        // The list spans from 0.1 up to 0.02 below the summary box, 0.73 in paper mode, leaving
        // the bottom strip for the close button.
        var holdingsBox = CreateBox(modal.transform, new Vector2(0.03f, 0.1f), new Vector2(0.97f, holdingsTop));
        holdingsBox.GetComponent<Image>().color = new Color(0.05f, 0.05f, 0.05f, 0.5f);

        // Viewport
        var viewport = new GameObject("Viewport");
        viewport.transform.SetParent(holdingsBox.transform, false);
        var viewportRT = viewport.AddComponent<RectTransform>();
        viewportRT.anchorMin = Vector2.zero;
        viewportRT.anchorMax = Vector2.one;
        viewportRT.offsetMin = new Vector2(5, 5);
        viewportRT.offsetMax = new Vector2(-5, -5);
        // RectMask2D clips rows that scroll outside the viewport.
        viewport.AddComponent<RectMask2D>();

        // Content
        var content = new GameObject("Content");
        content.transform.SetParent(viewport.transform, false);
        var contentRT = content.AddComponent<RectTransform>();
        // Content is anchored and pivoted at the top, so rows placed at negative y stack downward;
        // its height is set after the loop.
        contentRT.anchorMin = new Vector2(0, 1);
        contentRT.anchorMax = new Vector2(1, 1);
        contentRT.pivot = new Vector2(0.5f, 1);
        contentRT.anchoredPosition = Vector2.zero;

        // Add ScrollRect
        var scroll = holdingsBox.AddComponent<ScrollRect>();
        scroll.viewport = viewportRT;
        scroll.content = contentRT;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 25f;

        // Populate holdings (sorted by value descending)
        float yOffset = 0;
        // Each row takes 55 units: 50 for the box and a 5-unit gap.
        float rowHeight = 55f;
        // Rows are sorted by amount times live price, largest first. GetPrice is called again for
        // each row below, so a displayed value comes from a separate call than its sort key.
        var sortedHoldings = displayHoldings.OrderByDescending(h => h.Amount * CryptoAPI.GetPrice(h.Symbol)).ToList();

        foreach (var holding in sortedHoldings)
        {
            float currentPrice = CryptoAPI.GetPrice(holding.Symbol);
            float currentValue = holding.Amount * currentPrice;
            float profitLoss = currentValue - (holding.Amount * holding.AvgBuyPrice);
            // Symbols missing from the allocation map show 0%.
            float allocationPct = allocation.ContainsKey(holding.Symbol) ? allocation[holding.Symbol] : 0f;
            float change24h = CryptoAPI.Get24hChange(holding.Symbol);

            var row = CreateBox(content.transform, new Vector2(0, 1), new Vector2(1, 1));
            var rowRT = row.GetComponent<RectTransform>();
            rowRT.pivot = new Vector2(0.5f, 1);
            rowRT.sizeDelta = new Vector2(0, rowHeight - 5f);
            // Worked example: the third row has yOffset 110, so its top sits 110 units below the
            // top of the content.
            rowRT.anchoredPosition = new Vector2(0, -yOffset);
            row.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.12f);

            // Symbol and amount
            var symbolText = CreateText(row.transform, holding.Symbol ?? "", 14, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            symbolText.rectTransform.anchorMin = new Vector2(0.02f, 0.5f);
            symbolText.rectTransform.anchorMax = new Vector2(0.12f, 1f);
            symbolText.rectTransform.offsetMin = Vector2.zero;
            symbolText.rectTransform.offsetMax = Vector2.zero;

            var amountText = CreateText(row.transform, $"{holding.Amount:F6}", 10, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.7f));
            amountText.rectTransform.anchorMin = new Vector2(0.02f, 0);
            amountText.rectTransform.anchorMax = new Vector2(0.12f, 0.5f);
            amountText.rectTransform.offsetMin = Vector2.zero;
            amountText.rectTransform.offsetMax = Vector2.zero;

            // Current value
            var valueText = CreateText(row.transform, $"${currentValue:N2}", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.84f, 0f));
            valueText.rectTransform.anchorMin = new Vector2(0.13f, 0.5f);
            valueText.rectTransform.anchorMax = new Vector2(0.30f, 1f);
            valueText.rectTransform.offsetMin = Vector2.zero;
            valueText.rectTransform.offsetMax = Vector2.zero;

            // Allocation percentage
            var allocText = CreateText(row.transform, $"{allocationPct:N1}% of portfolio", 9, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            allocText.rectTransform.anchorMin = new Vector2(0.13f, 0);
            allocText.rectTransform.anchorMax = new Vector2(0.30f, 0.5f);
            allocText.rectTransform.offsetMin = Vector2.zero;
            allocText.rectTransform.offsetMax = Vector2.zero;

            // P/L
            Color rowPlColor = profitLoss >= 0 ? new Color(0.2f, 1f, 0.2f) : new Color(1f, 0.3f, 0.3f);
            string rowPlSign = profitLoss >= 0 ? "+" : "";
            var plText2 = CreateText(row.transform, $"{rowPlSign}${profitLoss:N2}", 13, FontStyle.Bold, TextAnchor.MiddleCenter, rowPlColor);
            plText2.rectTransform.anchorMin = new Vector2(0.31f, 0.5f);
            plText2.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            plText2.rectTransform.offsetMin = Vector2.zero;
            plText2.rectTransform.offsetMax = Vector2.zero;

            var avgText = CreateText(row.transform, $"Avg: ${holding.AvgBuyPrice:N2}", 9, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            avgText.rectTransform.anchorMin = new Vector2(0.31f, 0);
            avgText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            avgText.rectTransform.offsetMin = Vector2.zero;
            avgText.rectTransform.offsetMax = Vector2.zero;

            // 24h change
            Color changeColor = change24h >= 0 ? new Color(0.2f, 0.9f, 0.2f) : new Color(0.9f, 0.2f, 0.2f);
            string changeSign = change24h >= 0 ? "+" : "";
            var changeText = CreateText(row.transform, $"24h: {changeSign}{change24h:N2}%", 12, FontStyle.Bold, TextAnchor.MiddleRight, changeColor);
            changeText.rectTransform.anchorMin = new Vector2(0.70f, 0);
            changeText.rectTransform.anchorMax = new Vector2(0.98f, 1);
            changeText.rectTransform.offsetMin = Vector2.zero;
            changeText.rectTransform.offsetMax = Vector2.zero;

            yOffset += rowHeight;
        }

        // With no holdings, a message replaces the rows and yOffset is set to 60 so the content
        // still has height.
        if (displayHoldings.Count == 0)
        {
            var emptyText = CreateText(content.transform, "No holdings yet. Buy some crypto to see your portfolio!", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            emptyText.rectTransform.anchorMin = new Vector2(0, 0.5f);
            emptyText.rectTransform.anchorMax = new Vector2(1, 0.5f);
            emptyText.rectTransform.sizeDelta = new Vector2(0, 40);
            yOffset = 60;
        }

        // Content height is the stacked rows plus 10; three rows give 175, which the ScrollRect
        // compares with the viewport to decide whether to scroll.
        contentRT.sizeDelta = new Vector2(0, yOffset + 10);

        // Close button
        var closeBtn = CreateBox(modal.transform, new Vector2(0.35f, 0.02f), new Vector2(0.65f, 0.08f));
        closeBtn.GetComponent<Image>().color = new Color(1f, 0.72f, 0.36f);
        var closeButton = closeBtn.AddComponent<Button>();
        closeButton.targetGraphic = closeBtn.GetComponent<Image>();
        var closeText = CreateText(closeBtn.transform, "CLOSE", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
        closeText.rectTransform.anchorMin = Vector2.zero;
        closeText.rectTransform.anchorMax = Vector2.one;
        closeText.rectTransform.offsetMin = Vector2.zero;
        closeText.rectTransform.offsetMax = Vector2.zero;

        // The click goes through ButtonActionProxy: the closure is registered to get an id, and
        // the button's listener calls the proxy's Invoke.
        var closeProxy = closeBtn.AddComponent<ButtonActionProxy>();
        closeProxy.SetId(ButtonActionProxy.Register(() =>
        {
            // Closing destroys the whole generated window, so the next call builds a fresh one,
            // and then reopens the crypto dialog.
            UnityEngine.Object.Destroy(modal);
            if (_cryptoModal != null)
            {
                _cryptoModal.SetActive(true);
            }
        }));
        closeButton.onClick.AddListener(new Action(closeProxy.Invoke));
    }
}
