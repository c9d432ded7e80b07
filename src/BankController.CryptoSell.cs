/*
 * Runs a modal for selling part or all of a held cryptocurrency for dollars. ShowCryptoSellModal
 * checks the price and holding and stores the coin's symbol, name, price and holding in shared
 * fields, along with a default deposit account. It then hides the crypto list modal, builds the
 * sell modal on first use, refreshes it and shows it. UpdateCryptoSellModal and the input handlers
 * find child objects by the names BuildCryptoSellModal gives them, so those names must stay
 * matched. Typing an amount recalculates the payout on each change, and the ALL button fills in
 * the whole holding and sets _sellAllMode. The buttons reach their callbacks through
 * ButtonActionProxy ids; confirm goes to OnConfirmCryptoSell, and cancel and X go to
 * CloseCryptoSellModal.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Returns from the buy modal to the crypto list modal. The null checks let this run before
        /// either modal has been built.
        /// </summary>
        private void CloseCryptoBuyModal()
        {
            if (_cryptoBuyModal != null) _cryptoBuyModal.SetActive(false);
            if (_cryptoModal != null) _cryptoModal.SetActive(true);
        }

        private void ShowCryptoSellModal(string symbol, string name, float price, float heldAmount)
        {
            // Rejects a zero or negative price or holding before any field is written, so the
            // stored fields keep the values of the previous coin.
            if (price <= 0 || heldAmount <= 0)
            {
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Cannot sell at this time");
                return;
            }

            _cryptoCurrentSymbol = symbol;
            _cryptoCurrentName = name;
            _cryptoCurrentPrice = price;
            _cryptoCurrentHolding = heldAmount;
            // The first sub-account is the default place to deposit the dollars. When there are no
            // sub-accounts this is null, and the selector button then keeps its earlier text.
            _cryptoSellSelectedAccount = _subAccounts.Count > 0 ? _subAccounts[0] : null;
            // Cleared so that a sell-all choice from an earlier opening does not carry over to
            // this coin.
            _sellAllMode = false;

            // Hide crypto modal and show sell modal
            if (_cryptoModal != null)
                _cryptoModal.SetActive(false);
            
            // Create sell modal if not exists
            if (_cryptoSellModal == null)
            {
                // The modal is built only once, as a child of _modalDim, and later openings reuse
                // it. _modalDim must therefore exist before the first sell.
                BuildCryptoSellModal(_modalDim.transform);
            }
            
            // Refreshes before showing, so the previous coin's labels and typed amount are never
            // visible, even for one frame.
            UpdateCryptoSellModal();
            _cryptoSellModal.SetActive(true);
        }

        /// <summary>
        /// Builds the modal's widgets. Most of them are anchored to the top edge and stacked
        /// downward by negative y offsets from -15 to -285. The sample texts such as "Bitcoin
        /// (BTC)" and the price are only placeholders, and UpdateCryptoSellModal replaces them. The
        /// names given to the children are the keys the other methods look up.
        /// </summary>
        private void BuildCryptoSellModal(Transform parent)
        {
            // Create sell modal container
            _cryptoSellModal = CreateBox(parent, new Vector2(0.25f, 0.25f), new Vector2(0.75f, 0.75f));
            _cryptoSellModal.name = "CryptoSellModal";
            
            // Keep dark theme
            var bg = _cryptoSellModal.GetComponent<Image>();
            // The Image from CreateBox is checked because the background colour can only be set if
            // that component exists.
            if (bg != null) bg.color = new Color(0.1f, 0.1f, 0.1f, 1f);

            // Title
            var title = CreateText(_cryptoSellModal.transform, "SELL CRYPTOCURRENCY", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.2f, 0.2f));
            // Anchors the title across the full width along the top edge with a top pivot. The
            // zero width in sizeDelta then means full width, and the negative anchoredPosition y
            // counts down from the top.
            title.rectTransform.anchorMin = new Vector2(0, 1);
            title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.sizeDelta = new Vector2(0, 40);
            title.rectTransform.anchoredPosition = new Vector2(0, -15);

            // Coin name display
            var coinText = CreateText(_cryptoSellModal.transform, "Bitcoin (BTC)", 16, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.84f, 0f));
            coinText.rectTransform.anchorMin = new Vector2(0, 1);
            coinText.rectTransform.anchorMax = new Vector2(1, 1);
            coinText.rectTransform.pivot = new Vector2(0.5f, 1);
            coinText.rectTransform.sizeDelta = new Vector2(0, 30);
            coinText.rectTransform.anchoredPosition = new Vector2(0, -60);
            // Lookup key for UpdateCryptoSellModal. After a rename, Find returns null and the
            // update silently skips this label.
            coinText.name = "CryptoName";

            // Current price display
            var priceText = CreateText(_cryptoSellModal.transform, "Price: $45,000.00", 14, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.9f, 0.9f, 0.9f));
            priceText.rectTransform.anchorMin = new Vector2(0, 1);
            priceText.rectTransform.anchorMax = new Vector2(1, 1);
            priceText.rectTransform.pivot = new Vector2(0.5f, 1);
            priceText.rectTransform.sizeDelta = new Vector2(0, 25);
            priceText.rectTransform.anchoredPosition = new Vector2(0, -95);
            priceText.name = "CryptoPrice";

            // Holdings display
            var holdingsText = CreateText(_cryptoSellModal.transform, "Your Holdings: 0.00000000 BTC", 13, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.7f, 0.7f, 0.7f));
            holdingsText.rectTransform.anchorMin = new Vector2(0, 1);
            holdingsText.rectTransform.anchorMax = new Vector2(1, 1);
            holdingsText.rectTransform.pivot = new Vector2(0.5f, 1);
            holdingsText.rectTransform.sizeDelta = new Vector2(0, 22);
            holdingsText.rectTransform.anchoredPosition = new Vector2(0, -120);
            holdingsText.name = "HoldingsLabel";

            // Account selector label (for receiving USD — does NOT affect which wallet holds crypto)
            var accountLabel = CreateText(_cryptoSellModal.transform, "Deposit to:", 12, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.7f, 0.7f, 0.7f));
            accountLabel.rectTransform.anchorMin = new Vector2(0, 1);
            accountLabel.rectTransform.anchorMax = new Vector2(1, 1);
            accountLabel.rectTransform.pivot = new Vector2(0.5f, 1);
            accountLabel.rectTransform.sizeDelta = new Vector2(0, 18);
            accountLabel.rectTransform.anchoredPosition = new Vector2(0, -145);

            // Account cycle button (shows nickname ...last4)
            var accountBtnObj = new GameObject("SellAccountSelector");
            // worldPositionStays is false so that the new object is laid out in the modal's local
            // space and not kept at its world position.
            accountBtnObj.transform.SetParent(_cryptoSellModal.transform, false);
            var accountRect = accountBtnObj.AddComponent<RectTransform>();
            // The selector spans the middle 60% of the modal's width, from 0.2 to 0.8, and sits
            // 165 px below the top.
            accountRect.anchorMin = new Vector2(0.2f, 1f);
            accountRect.anchorMax = new Vector2(0.8f, 1f);
            accountRect.pivot = new Vector2(0.5f, 1f);
            accountRect.sizeDelta = new Vector2(0, 28);
            accountRect.anchoredPosition = new Vector2(0, -165);
            var accountBtnImg = accountBtnObj.AddComponent<Image>();
            accountBtnImg.color = new Color(0.25f, 0.25f, 0.25f);
            var accountBtn = accountBtnObj.AddComponent<Button>();
            accountBtn.targetGraphic = accountBtnImg;
            var accountTextGo = CreateText(accountBtnObj.transform, "Account", 12, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
            accountTextGo.rectTransform.anchorMin = Vector2.zero;
            accountTextGo.rectTransform.anchorMax = Vector2.one;
            accountTextGo.rectTransform.offsetMin = Vector2.zero;
            accountTextGo.rectTransform.offsetMax = Vector2.zero;
            accountTextGo.name = "SellAccountText";
            var accountProxy = accountBtnObj.AddComponent<ButtonActionProxy>();
            // Register returns an id for CycleCryptoSellAccount and the proxy stores it. The
            // button's click then goes through the proxy's Invoke.
            accountProxy.SetId(ButtonActionProxy.Register(CycleCryptoSellAccount));
            accountBtn.onClick.AddListener(new System.Action(accountProxy.Invoke));

            // Sell amount input label
            var labelText = CreateText(_cryptoSellModal.transform, "How much crypto do you want to sell?", 14, FontStyle.Bold, TextAnchor.UpperCenter, Color.white);
            labelText.rectTransform.anchorMin = new Vector2(0, 1);
            labelText.rectTransform.anchorMax = new Vector2(1, 1);
            labelText.rectTransform.pivot = new Vector2(0.5f, 1);
            labelText.rectTransform.sizeDelta = new Vector2(0, 25);
            labelText.rectTransform.anchoredPosition = new Vector2(0, -200);

            // Amount input field
            var sellInputObj = new GameObject("SellInput");
            sellInputObj.transform.SetParent(_cryptoSellModal.transform, false);
            var inputRect = sellInputObj.AddComponent<RectTransform>();
            inputRect.anchorMin = new Vector2(0.15f, 1f);
            inputRect.anchorMax = new Vector2(0.7f, 1f);
            inputRect.pivot = new Vector2(0.5f, 1f);
            inputRect.sizeDelta = new Vector2(0, 40);
            inputRect.anchoredPosition = new Vector2(0, -235);
            
            var inputImg = sellInputObj.AddComponent<Image>();
            inputImg.color = new Color(0.2f, 0.2f, 0.2f);
            
            var cryptoSellInput = sellInputObj.AddComponent<InputField>();
            // The field accepts at most 15 characters, and DecimalNumber limits it to digits, a
            // decimal point and a sign. The handler still parses the text and rejects values that
            // are zero or below.
            cryptoSellInput.characterLimit = 15;
            cryptoSellInput.contentType = InputField.ContentType.DecimalNumber;
            
            // Placeholder
            var placeholderObj = new GameObject("Placeholder");
            placeholderObj.transform.SetParent(sellInputObj.transform, false);
            var placeholderRect = placeholderObj.AddComponent<RectTransform>();
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = new Vector2(10, 0);
            placeholderRect.offsetMax = new Vector2(-10, 0);
            var placeholderText = placeholderObj.AddComponent<Text>();
            // The placeholder shows eight decimals to match the F8 format used for holdings and
            // for the sell-all amount.
            placeholderText.text = "0.00000000";
            placeholderText.font = _font;
            placeholderText.fontSize = 16;
            placeholderText.color = new Color(0.5f, 0.5f, 0.5f);
            placeholderText.alignment = TextAnchor.MiddleCenter;
            
            var textObj = new GameObject("Text");
            textObj.transform.SetParent(sellInputObj.transform, false);
            var textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(10, 0);
            textRect.offsetMax = new Vector2(-10, 0);
            var text = textObj.AddComponent<Text>();
            text.font = _font;
            text.fontSize = 18;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleCenter;
            // Rich text is off so that typed characters are shown as plain text and never read as
            // markup.
            text.supportRichText = false;
            
            // The InputField only draws typed text and the placeholder through these two Text
            // components, so both must be assigned.
            cryptoSellInput.textComponent = text;
            cryptoSellInput.placeholder = placeholderText;

            // "All" button
            var allBtnObj = new GameObject("SellAllBtn");
            allBtnObj.transform.SetParent(_cryptoSellModal.transform, false);
            var allBtnRect = allBtnObj.AddComponent<RectTransform>();
            // The ALL button shares the input's vertical offset of -235 and sits just to its
            // right, from 0.72 to 0.85 of the width, while the input covers 0.15 to 0.7.
            allBtnRect.anchorMin = new Vector2(0.72f, 1f);
            allBtnRect.anchorMax = new Vector2(0.85f, 1f);
            allBtnRect.pivot = new Vector2(0.5f, 1f);
            allBtnRect.sizeDelta = new Vector2(0, 40);
            allBtnRect.anchoredPosition = new Vector2(0, -235);
            
            var allBtnImg = allBtnObj.AddComponent<Image>();
            allBtnImg.color = new Color(0.7f, 0.2f, 0.2f);
            
            var allBtn = allBtnObj.AddComponent<Button>();
            allBtn.targetGraphic = allBtnImg;
            
            // The text is stretched over the whole button with zero offsets so that it stays
            // centred however big the button is.
            var allBtnText = CreateText(allBtnObj.transform, "ALL", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            allBtnText.rectTransform.anchorMin = Vector2.zero;
            allBtnText.rectTransform.anchorMax = Vector2.one;
            allBtnText.rectTransform.offsetMin = Vector2.zero;
            allBtnText.rectTransform.offsetMax = Vector2.zero;
            
            var allBtnProxy = allBtnObj.AddComponent<ButtonActionProxy>();
            allBtnProxy.SetId(ButtonActionProxy.Register(OnSellAllClicked));
            allBtn.onClick.AddListener(new System.Action(allBtnProxy.Invoke));

            // Calculation display
            var calcText = CreateText(_cryptoSellModal.transform, "You will receive: $0.00", 15, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.84f, 0f));
            calcText.rectTransform.anchorMin = new Vector2(0, 1);
            calcText.rectTransform.anchorMax = new Vector2(1, 1);
            calcText.rectTransform.pivot = new Vector2(0.5f, 1);
            calcText.rectTransform.sizeDelta = new Vector2(0, 30);
            calcText.rectTransform.anchoredPosition = new Vector2(0, -285);
            // Lookup key shared by all three methods that write the payout text.
            calcText.name = "CalcText";

            // Add change listener for live calculation
            cryptoSellInput.onValueChanged.AddListener(new System.Action<string>(OnCryptoSellAmountChanged));

            // CONFIRM button
            var confirmBtnObj = new GameObject("ConfirmSellBtn");
            confirmBtnObj.transform.SetParent(_cryptoSellModal.transform, false);
            var confirmRect = confirmBtnObj.AddComponent<RectTransform>();
            // Confirm and cancel fill a band from 4% to 14% of the modal's height, with zero
            // offsets, so they scale with the modal instead of using fixed pixel sizes.
            confirmRect.anchorMin = new Vector2(0.1f, 0.04f);
            confirmRect.anchorMax = new Vector2(0.48f, 0.14f);
            confirmRect.offsetMin = Vector2.zero;
            confirmRect.offsetMax = Vector2.zero;
            var confirmBtnImg = confirmBtnObj.AddComponent<Image>();
            confirmBtnImg.color = new Color(1f, 0.5f, 0.1f); // Orange for sell
            var confirmBtn = confirmBtnObj.AddComponent<Button>();
            confirmBtn.targetGraphic = confirmBtnImg;
            var confirmText = CreateText(confirmBtnObj.transform, "CONFIRM SELL", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            confirmText.rectTransform.anchorMin = Vector2.zero;
            confirmText.rectTransform.anchorMax = Vector2.one;
            confirmText.rectTransform.offsetMin = Vector2.zero;
            confirmText.rectTransform.offsetMax = Vector2.zero;
            var confirmProxy = confirmBtnObj.AddComponent<ButtonActionProxy>();
            confirmProxy.SetId(ButtonActionProxy.Register(OnConfirmCryptoSell));
            confirmBtn.onClick.AddListener(new System.Action(confirmProxy.Invoke));

            // CANCEL button
            var cancelBtnObj = new GameObject("CancelBtn");
            cancelBtnObj.transform.SetParent(_cryptoSellModal.transform, false);
            var cancelRect = cancelBtnObj.AddComponent<RectTransform>();
            cancelRect.anchorMin = new Vector2(0.52f, 0.04f);
            cancelRect.anchorMax = new Vector2(0.9f, 0.14f);
            cancelRect.offsetMin = Vector2.zero;
            cancelRect.offsetMax = Vector2.zero;
            var cancelBtnImg = cancelBtnObj.AddComponent<Image>();
            cancelBtnImg.color = new Color(0.6f, 0.6f, 0.6f);
            var cancelBtn = cancelBtnObj.AddComponent<Button>();
            cancelBtn.targetGraphic = cancelBtnImg;
            var cancelText = CreateText(cancelBtnObj.transform, "CANCEL", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            cancelText.rectTransform.anchorMin = Vector2.zero;
            cancelText.rectTransform.anchorMax = Vector2.one;
            cancelText.rectTransform.offsetMin = Vector2.zero;
            cancelText.rectTransform.offsetMax = Vector2.zero;
            var cancelProxy = cancelBtnObj.AddComponent<ButtonActionProxy>();
            // Cancel and the X button register the same close callback, so both leave the modal
            // the same way.
            cancelProxy.SetId(ButtonActionProxy.Register(CloseCryptoSellModal));
            cancelBtn.onClick.AddListener(new System.Action(cancelProxy.Invoke));

            // Close button (X)
            var closeBtnObj = new GameObject("CloseBtn");
            closeBtnObj.transform.SetParent(_cryptoSellModal.transform, false);
            var closeRect = closeBtnObj.AddComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1, 1);
            closeRect.anchorMax = new Vector2(1, 1);
            closeRect.pivot = new Vector2(1, 1);
            closeRect.sizeDelta = new Vector2(40, 40);
            // A fixed 40×40 square placed 10 px in from the top-right corner, using the corner
            // anchor and pivot.
            closeRect.anchoredPosition = new Vector2(-10, -10);
            var closeBtnImg = closeBtnObj.AddComponent<Image>();
            closeBtnImg.color = new Color(0.8f, 0.2f, 0.2f);
            var closeBtn = closeBtnObj.AddComponent<Button>();
            closeBtn.targetGraphic = closeBtnImg;
            var closeText = CreateText(closeBtnObj.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            closeText.rectTransform.anchorMin = Vector2.zero;
            closeText.rectTransform.anchorMax = Vector2.one;
            closeText.rectTransform.offsetMin = Vector2.zero;
            closeText.rectTransform.offsetMax = Vector2.zero;
            var closeProxy = closeBtnObj.AddComponent<ButtonActionProxy>();
            closeProxy.SetId(ButtonActionProxy.Register(CloseCryptoSellModal));
            closeBtn.onClick.AddListener(new System.Action(closeProxy.Invoke));

            // Hide by default
            _cryptoSellModal.SetActive(false);
        }

        /// <summary>
        /// Fills the modal from the stored coin fields and resets the amount and payout. Each
        /// widget is found by name, and a missing widget is skipped without error.
        /// </summary>
        private void UpdateCryptoSellModal()
        {
            if (_cryptoSellModal == null) return;

            // Paper mode is read once per refresh. It decides the holdings wording and colour,
            // whether the account selector is shown, and the wording of the payout label.
            var isPaperMode = CryptoAPI.IsPaperTradingMode();

            // Update crypto info
            var nameTf = _cryptoSellModal.transform.Find("CryptoName");
            if (nameTf != null)
            {
                var nameText = nameTf.GetComponent<Text>();
                if (nameText != null) nameText.text = $"{_cryptoCurrentName} ({_cryptoCurrentSymbol})";
            }

            var priceTf = _cryptoSellModal.transform.Find("CryptoPrice");
            if (priceTf != null)
            {
                var priceText = priceTf.GetComponent<Text>();
                // N2 adds group separators and two decimals using the current culture, because no
                // culture is passed. For example, 45000 becomes "45,000.00" under an English
                // culture.
                if (priceText != null) priceText.text = $"Price: ${_cryptoCurrentPrice:N2}";
            }

            var holdingsTf = _cryptoSellModal.transform.Find("HoldingsLabel");
            if (holdingsTf != null)
            {
                var holdingsText = holdingsTf.GetComponent<Text>();
                if (holdingsText != null)
                {
                    if (isPaperMode)
                    {
                        // F8 always prints eight decimals, so a holding of 0.5 reads "0.50000000".
                        holdingsText.text = $"?? PAPER Holdings: {_cryptoCurrentHolding:F8} {_cryptoCurrentSymbol}";
                        holdingsText.color = new Color(0.5f, 0.8f, 0.5f);
                    }
                    else
                    {
                        holdingsText.text = $"Your Holdings: {_cryptoCurrentHolding:F8} {_cryptoCurrentSymbol}";
                        holdingsText.color = Color.white;
                    }
                }
            }

            // Account selector only visible in live mode
            var selectorTf = _cryptoSellModal.transform.Find("SellAccountSelector");
            if (selectorTf != null)
            {
                // The deposit account only matters for live trades, so the selector is hidden in
                // paper mode.
                selectorTf.gameObject.SetActive(!isPaperMode);
                // When no account is selected, the button keeps whatever text it had before.
                if (!isPaperMode && _cryptoSellSelectedAccount != null)
                {
                    var accountTextTf = selectorTf.Find("SellAccountText");
                    if (accountTextTf != null)
                    {
                        var t = accountTextTf.GetComponent<Text>();
                        if (t != null) t.text = _cryptoSellSelectedAccount.FriendlyName + " (..." + _cryptoSellSelectedAccount.Last4 + ")";
                    }
                }
            }

            // Clear input
            var inputTf = _cryptoSellModal.transform.Find("SellInput");
            if (inputTf != null)
            {
                var input = inputTf.GetComponent<InputField>();
                // Clearing the text fires the change listener. That clears _sellAllMode and writes
                // the plain $0.00 text, which the next step then replaces with the wording for the
                // current mode.
                if (input != null) input.text = "";
            }

            // Reset calculation
            var calcTf = _cryptoSellModal.transform.Find("CalcText");
            if (calcTf != null)
            {
                var calcText = calcTf.GetComponent<Text>();
                if (calcText != null)
                {
                    calcText.text = isPaperMode ? "?? You will receive: $0.00 (Paper)" : "You will receive: $0.00";
                    calcText.color = new Color(1f, 0.84f, 0f);
                }
            }
        }

        /// <summary>
        /// Runs on every text change, whether typed or set from code. For that reason any edit
        /// cancels sell-all mode.
        /// </summary>
        private void OnCryptoSellAmountChanged(string value)
        {
            if (_cryptoSellModal == null) return;
            _sellAllMode = false;
            var calcTf = _cryptoSellModal.transform.Find("CalcText");
            if (calcTf == null) return;
            var calcText = calcTf.GetComponent<Text>();
            if (calcText == null) return;

            // The text is parsed with the invariant culture, so "." is the decimal point.
            // NumberStyles.Any also accepts group separators, so "1,000.5" parses as 1000.5. Empty
            // text, text that cannot be parsed, and values that are zero or below all show $0.00.
            if (string.IsNullOrWhiteSpace(value) || !float.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float amount) || amount <= 0)
            {
                calcText.text = "You will receive: $0.00";
                calcText.color = new Color(1f, 0.84f, 0f);
                return;
            }

            // Check if exceeds holdings
            float tolerance = _cryptoCurrentHolding * 0.0001f;
            // The tolerance is 0.01% of the holding, with a floor of 1e-8. For a holding of 2.0 it
            // is 0.0002, so amounts up to 2.0002 pass. For a holding of 0.00005 the computed 5e-9
            // is raised to 1e-8.
            if (tolerance < 0.00000001f) tolerance = 0.00000001f;

            // The tolerance absorbs small float differences, such as when the ALL button's F8 text
            // is parsed back, so a full sale is not reported as over the limit.
            if (amount > _cryptoCurrentHolding + tolerance)
            {
                calcText.text = "EXCEEDS YOUR HOLDINGS!";
                calcText.color = new Color(1f, 0.2f, 0.2f);
                return;
            }

            // The payout is the typed amount times the stored price. For example, 0.25 × 40000 =
            // 10000, shown as "$10,000.00".
            float usdValue = amount * _cryptoCurrentPrice;
            calcText.text = $"You will receive: ${usdValue:N2}";
            calcText.color = new Color(0.2f, 1f, 0.2f);
        }

        /// <summary>
        /// Fills the input with the full holding and marks the sale as a sell-all, so the amount
        /// comes from the stored holding and not from the rounded text.
        /// </summary>
        private void OnSellAllClicked()
        {
            // Does nothing when the modal is not built or nothing is held, which leaves
            // _sellAllMode false.
            if (_cryptoSellModal == null || _cryptoCurrentHolding <= 0) return;
            var inputTf = _cryptoSellModal.transform.Find("SellInput");
            if (inputTf == null) return;
            var inputField = inputTf.GetComponent<InputField>();
            if (inputField == null) return;

            // The holding is written as F8 with the invariant culture, so the invariant parse in
            // the change listener reads it back. Setting the text runs that listener at once.
            inputField.text = _cryptoCurrentHolding.ToString("F8", System.Globalization.CultureInfo.InvariantCulture);
            // Set after the text, whose change listener clears the flag
            _sellAllMode = true;

            var calcTf = _cryptoSellModal.transform.Find("CalcText");
            if (calcTf != null)
            {
                var calcText = calcTf.GetComponent<Text>();
                if (calcText != null)
                {
                    // The payout uses the stored float holding and not the eight-decimal text. It
                    // replaces the value the change listener just computed from the parsed text.
                    float usdValue = _cryptoCurrentHolding * _cryptoCurrentPrice;
                    calcText.text = $"You will receive: ${usdValue:N2}";
                    calcText.color = new Color(0.2f, 1f, 0.2f);
                }
            }
        }
    }
}
