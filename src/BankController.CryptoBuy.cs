/*
 * Runs the crypto "buy" dialog of the bank screen and holds a small line-drawing helper.
 * ShowCryptoBuyModal stores the chosen coin's symbol, name and price in shared fields and picks a
 * paying account. It builds the dialog once through BuildCryptoBuyModal, then refreshes it through
 * UpdateCryptoBuyModal and shows it. While the user types, OnCryptoBuyAmountChanged previews how
 * much coin the USD amount buys. OnConfirmCryptoBuy either debits the paper-trading account and
 * bumps a paper holding, or debits the selected sub-account and updates the portfolio, transaction
 * log, saves and achievements. UpdateCryptoBuyModal finds its widgets by the GameObject names set
 * during the build, so the two methods must agree on those names.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // Draw a line between two points
        private void DrawLine(Transform parent, float x1, float y1, float x2, float y2, Color color, float thickness)
        {
            // Draws a straight line as a thin rotated Image. The end points are given as 0..1
            // fractions of the parent's rect, not as pixels.
            GameObject lineObj = new GameObject("Line");
            lineObj.transform.SetParent(parent, false);
            Image img = lineObj.AddComponent<Image>();
            img.color = color;
            
            // Adding the Image component also gives the object a RectTransform, so this lookup
            // finds one.
            RectTransform rt = lineObj.GetComponent<RectTransform>();
            // Both anchors sit on the midpoint and the pivot is centred, so with anchoredPosition
            // at zero the rect's centre is the line's centre.
            float midX = (x1 + x2) / 2f;
            float midY = (y1 + y2) / 2f;
            rt.anchorMin = new Vector2(midX, midY);
            rt.anchorMax = new Vector2(midX, midY);
            rt.pivot = new Vector2(0.5f, 0.5f);
            
            RectTransform parentRect = parent.GetComponent<RectTransform>();
            // A parent that has not been laid out yet can report a near-zero size. Below 10 pixels
            // the code falls back to 600x150 so that length and angle stay usable.
            float pw = parentRect.rect.width > 10f ? parentRect.rect.width : 600f;
            float ph = parentRect.rect.height > 10f ? parentRect.rect.height : 150f;
            
            float dx = x2 - x1;
            float dy = y2 - y1;
            // Fractions are turned into pixels before measuring, because on a non-square parent a
            // fractional angle would be skewed. Example with a 600x150 parent, from (0,0) to
            // (0.5,1): pdx=300 and pdy=150, giving len≈335.4 and rot≈26.57 degrees.
            float pdx = dx * pw;
            float pdy = dy * ph;
            float len = Mathf.Sqrt(pdx * pdx + pdy * pdy);
            float rot = Mathf.Atan2(pdy, pdx) * Mathf.Rad2Deg;
            
            rt.anchoredPosition = Vector2.zero;
            // Width becomes the pixel length and height the thickness. The rect is then turned
            // about its centred pivot so that it spans both points.
            rt.sizeDelta = new Vector2(len, thickness);
            rt.localRotation = Quaternion.Euler(0, 0, rot);
        }

        // CRYPTO BUY MODAL METHODS
        private void ShowCryptoBuyModal(string symbol, string name, float price)
        {
            // A non-positive price leaves before any shared state changes. This keeps a zero price
            // away from the later divisions by _cryptoCurrentPrice on this path.
            if (price <= 0f)
            {
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Price not available", null);
                return;
            }

            // These three fields carry the coin to UpdateCryptoBuyModal, OnCryptoBuyAmountChanged
            // and OnConfirmCryptoBuy.
            _cryptoCurrentSymbol = symbol;
            _cryptoCurrentName = name;
            _cryptoCurrentPrice = price;

            // Load accounts
            LoadUserBankAccounts();
            // The account being viewed is preferred when it is among the freshly loaded
            // sub-accounts. Otherwise the first one is used, and with no accounts the selection
            // stays null.
            if (_subAccounts.Count > 0)
            {
                if (_currentViewedAccount != null && _subAccounts.Contains(_currentViewedAccount))
                {
                    _cryptoSelectedAccount = _currentViewedAccount;
                }
                else
                {
                    _cryptoSelectedAccount = _subAccounts[0];
                }
            }
            else
            {
                // With no selection, a real-mode confirm stops with "No account selected".
                _cryptoSelectedAccount = null;
            }

            // Hide crypto list modal if it exists
            if (_cryptoModal != null)
            {
                // Hiding the list dialog leaves only the buy dialog visible on the dim layer.
                _cryptoModal.SetActive(false);
            }

            // Create buy modal if needed
            if (_cryptoBuyModal == null)
            {
                // The dialog is built once under _modalDim and reused by later calls.
                BuildCryptoBuyModal(_modalDim.transform);
            }

            // The refresh runs before the dialog is shown, so it opens with the current coin and
            // an empty amount.
            UpdateCryptoBuyModal();
            _cryptoBuyModal.SetActive(true);
        }

        /// <summary>
        /// Builds the widget tree and leaves it hidden. Texts such as "Bitcoin (BTC)" or "Checking
        /// (...1234)" are replaced on every refresh. The names "CryptoName", "CryptoPrice",
        /// "AccountSelector", "AccountSelectorText" and "BalanceLabel" are the keys
        /// UpdateCryptoBuyModal passes to Find. If one is renamed, that widget silently stops
        /// updating.
        /// </summary>
        private void BuildCryptoBuyModal(Transform parent)
        {
            // Modal container
            _cryptoBuyModal = CreateBox(parent, new Vector2(0.25f, 0.25f), new Vector2(0.75f, 0.75f));
            _cryptoBuyModal.name = "CryptoBuyModal";

            // Background
            var bg = _cryptoBuyModal.GetComponent<Image>();
            // The Image lookup is guarded so a box without one still builds.
            if (bg != null)
            {
                bg.color = new Color(0.1f, 0.1f, 0.1f, 1f);
            }

            // Title
            var title = CreateText(_cryptoBuyModal.transform, "BUY CRYPTOCURRENCY", 20,
                                  FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.2f, 1f, 0.2f));
            // Each top block is a full-width strip anchored to the top edge. Its negative y offset
            // (-15, -60, -95, -125, ...) stacks the blocks downward.
            title.rectTransform.anchorMin = new Vector2(0, 1);
            title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.sizeDelta = new Vector2(0, 40);
            title.rectTransform.anchoredPosition = new Vector2(0, -15);

            // Crypto name
            var cryptoName = CreateText(_cryptoBuyModal.transform, "Bitcoin (BTC)", 16,
                                       FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.84f, 0f));
            cryptoName.rectTransform.anchorMin = new Vector2(0, 1);
            cryptoName.rectTransform.anchorMax = new Vector2(1, 1);
            cryptoName.rectTransform.pivot = new Vector2(0.5f, 1);
            cryptoName.rectTransform.sizeDelta = new Vector2(0, 30);
            cryptoName.rectTransform.anchoredPosition = new Vector2(0, -60);
            cryptoName.name = "CryptoName";

            // Current price
            var priceText = CreateText(_cryptoBuyModal.transform, "Price: $45,000.00", 14,
                                      FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.9f, 0.9f, 0.9f));
            priceText.rectTransform.anchorMin = new Vector2(0, 1);
            priceText.rectTransform.anchorMax = new Vector2(1, 1);
            priceText.rectTransform.pivot = new Vector2(0.5f, 1);
            priceText.rectTransform.sizeDelta = new Vector2(0, 25);
            priceText.rectTransform.anchoredPosition = new Vector2(0, -95);
            priceText.name = "CryptoPrice";

            // Account label
            var accountLabel = CreateText(_cryptoBuyModal.transform, "Pay from account:", 13,
                                         FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.8f, 0.8f, 0.8f));
            accountLabel.rectTransform.anchorMin = new Vector2(0, 1);
            accountLabel.rectTransform.anchorMax = new Vector2(1, 1);
            accountLabel.rectTransform.pivot = new Vector2(0.5f, 1);
            accountLabel.rectTransform.sizeDelta = new Vector2(0, 20);
            accountLabel.rectTransform.anchoredPosition = new Vector2(0, -125);

            // Account selector
            GameObject accountSelectorObj = new GameObject("AccountSelector");
            accountSelectorObj.transform.SetParent(_cryptoBuyModal.transform, false);

            // A new GameObject starts with a plain Transform, and adding a RectTransform replaces
            // it so UI anchoring works.
            RectTransform accountSelectorRect = accountSelectorObj.AddComponent<RectTransform>();
            // The selector takes the middle 40% of the width, from 0.3 to 0.7.
            accountSelectorRect.anchorMin = new Vector2(0.3f, 1);
            accountSelectorRect.anchorMax = new Vector2(0.7f, 1);
            accountSelectorRect.pivot = new Vector2(0.5f, 1);
            accountSelectorRect.sizeDelta = new Vector2(0, 35);
            accountSelectorRect.anchoredPosition = new Vector2(0, -150);

            Image selectorImage = accountSelectorObj.AddComponent<Image>();
            selectorImage.color = new Color(0.25f, 0.25f, 0.25f);

            Button selectorButton = accountSelectorObj.AddComponent<Button>();
            selectorButton.targetGraphic = selectorImage;

            // Account selector text
            Text accountText = CreateText(accountSelectorObj.transform, "Checking (...1234)", 14,
                                         FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
            accountText.rectTransform.anchorMin = Vector2.zero;
            accountText.rectTransform.anchorMax = Vector2.one;
            accountText.rectTransform.offsetMin = Vector2.zero;
            accountText.rectTransform.offsetMax = Vector2.zero;
            accountText.name = "AccountSelectorText";

            // The click lambda is registered with ButtonActionProxy, and the returned id is stored
            // on the proxy component. onClick then calls proxy.Invoke rather than the lambda
            // itself. The confirm, cancel and close buttons below use the same pattern.
            var proxy = accountSelectorObj.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(() => CycleCryptoAccount()));
            selectorButton.onClick.AddListener(new System.Action(proxy.Invoke));

            // "How much USD..." label
            var amountLabel = CreateText(_cryptoBuyModal.transform, "How much USD do you want to spend?", 14,
                                        FontStyle.Bold, TextAnchor.UpperCenter, Color.white);
            amountLabel.rectTransform.anchorMin = new Vector2(0, 1);
            amountLabel.rectTransform.anchorMax = new Vector2(1, 1);
            amountLabel.rectTransform.pivot = new Vector2(0.5f, 1);
            amountLabel.rectTransform.sizeDelta = new Vector2(0, 25);
            amountLabel.rectTransform.anchoredPosition = new Vector2(0, -195);

            // INPUT FIELD - STRUCTURE WITH 2 CHILDREN
            GameObject inputObj = new GameObject("BuyAmountInput");
            inputObj.transform.SetParent(_cryptoBuyModal.transform, false);

            RectTransform inputRect = inputObj.AddComponent<RectTransform>();
            inputRect.anchorMin = new Vector2(0.25f, 1);
            inputRect.anchorMax = new Vector2(0.75f, 1);
            inputRect.pivot = new Vector2(0.5f, 1);
            inputRect.sizeDelta = new Vector2(0, 40);
            inputRect.anchoredPosition = new Vector2(0, -230);

            Image inputBg = inputObj.AddComponent<Image>();
            inputBg.color = new Color(0.2f, 0.2f, 0.2f);

            // At most 10 characters are allowed, and the DecimalNumber content type limits entry
            // to a signed decimal number.
            _cryptoAmountInput = inputObj.AddComponent<InputField>();
            _cryptoAmountInput.characterLimit = 10;
            _cryptoAmountInput.contentType = InputField.ContentType.DecimalNumber;

            // CHILD 1: PLACEHOLDER
            GameObject placeholderObj = new GameObject("Placeholder");
            placeholderObj.transform.SetParent(inputObj.transform, false);

            RectTransform placeholderRect = placeholderObj.AddComponent<RectTransform>();
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = new Vector2(10, 0);
            placeholderRect.offsetMax = new Vector2(-10, 0);

            Text placeholderText = placeholderObj.AddComponent<Text>();
            placeholderText.text = "0.00";
            placeholderText.font = _font;
            placeholderText.fontSize = 16;
            placeholderText.color = new Color(0.5f, 0.5f, 0.5f);
            placeholderText.alignment = TextAnchor.MiddleCenter;

            // CHILD 2: TEXT (actual input text)
            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(inputObj.transform, false);

            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(10, 0);
            textRect.offsetMax = new Vector2(-10, 0);

            Text textComponent = textObj.AddComponent<Text>();
            textComponent.font = _font;
            textComponent.fontSize = 18;
            textComponent.color = Color.white;
            textComponent.alignment = TextAnchor.MiddleCenter;
            // Rich text is off so typed characters are shown literally and never read as markup.
            textComponent.supportRichText = false;

            // WIRE INPUT FIELD
            _cryptoAmountInput.textComponent = textComponent;
            _cryptoAmountInput.placeholder = placeholderText;

            // The preview is recomputed on every change to the field's text.
            _cryptoAmountInput.onValueChanged.AddListener(new System.Action<string>(OnCryptoBuyAmountChanged));

            // Live calculation display
            _cryptoCalculationText = CreateText(_cryptoBuyModal.transform, "You will receive: 0.00000000 BTC", 15,
                                               FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.84f, 0f));
            _cryptoCalculationText.rectTransform.anchorMin = new Vector2(0, 1);
            _cryptoCalculationText.rectTransform.anchorMax = new Vector2(1, 1);
            _cryptoCalculationText.rectTransform.pivot = new Vector2(0.5f, 1);
            _cryptoCalculationText.rectTransform.sizeDelta = new Vector2(0, 30);
            _cryptoCalculationText.rectTransform.anchoredPosition = new Vector2(0, -285);

            // Balance label
            Text balanceLabelText = CreateText(_cryptoBuyModal.transform, "Your Balance: $0.00", 13,
                                              FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            // Anchored as a band between 16% and 22% of the dialog's height, just above the
            // buttons.
            balanceLabelText.rectTransform.anchorMin = new Vector2(0, 0.16f);
            balanceLabelText.rectTransform.anchorMax = new Vector2(1, 0.22f);
            balanceLabelText.rectTransform.offsetMin = Vector2.zero;
            balanceLabelText.rectTransform.offsetMax = Vector2.zero;
            balanceLabelText.name = "BalanceLabel";

            // BUY button
            GameObject buyBtnObj = new GameObject("ConfirmBuyBtn");
            buyBtnObj.transform.SetParent(_cryptoBuyModal.transform, false);

            RectTransform buyBtnRect = buyBtnObj.AddComponent<RectTransform>();
            // Confirm and cancel share the bottom 4%–14% band, split at 0.48 and 0.52 with a small
            // gap between them.
            buyBtnRect.anchorMin = new Vector2(0.1f, 0.04f);
            buyBtnRect.anchorMax = new Vector2(0.48f, 0.14f);
            buyBtnRect.offsetMin = Vector2.zero;
            buyBtnRect.offsetMax = Vector2.zero;

            Image buyBtnImg = buyBtnObj.AddComponent<Image>();
            buyBtnImg.color = new Color(0.2f, 0.8f, 0.2f);

            Button buyBtn = buyBtnObj.AddComponent<Button>();
            buyBtn.targetGraphic = buyBtnImg;

            Text buyBtnText = CreateText(buyBtnObj.transform, "CONFIRM BUY", 16,
                                        FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            buyBtnText.rectTransform.anchorMin = Vector2.zero;
            buyBtnText.rectTransform.anchorMax = Vector2.one;
            buyBtnText.rectTransform.offsetMin = Vector2.zero;
            buyBtnText.rectTransform.offsetMax = Vector2.zero;

            var buyProxy = buyBtnObj.AddComponent<ButtonActionProxy>();
            buyProxy.SetId(ButtonActionProxy.Register(() => OnConfirmCryptoBuy()));
            buyBtn.onClick.AddListener(new System.Action(buyProxy.Invoke));

            // CANCEL button
            GameObject cancelBtnObj = new GameObject("CancelBtn");
            cancelBtnObj.transform.SetParent(_cryptoBuyModal.transform, false);

            RectTransform cancelBtnRect = cancelBtnObj.AddComponent<RectTransform>();
            cancelBtnRect.anchorMin = new Vector2(0.52f, 0.04f);
            cancelBtnRect.anchorMax = new Vector2(0.9f, 0.14f);
            cancelBtnRect.offsetMin = Vector2.zero;
            cancelBtnRect.offsetMax = Vector2.zero;

            Image cancelBtnImg = cancelBtnObj.AddComponent<Image>();
            cancelBtnImg.color = new Color(0.8f, 0.2f, 0.2f);

            Button cancelBtn = cancelBtnObj.AddComponent<Button>();
            cancelBtn.targetGraphic = cancelBtnImg;

            Text cancelBtnText = CreateText(cancelBtnObj.transform, "CANCEL", 16,
                                           FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            cancelBtnText.rectTransform.anchorMin = Vector2.zero;
            cancelBtnText.rectTransform.anchorMax = Vector2.one;
            cancelBtnText.rectTransform.offsetMin = Vector2.zero;
            cancelBtnText.rectTransform.offsetMax = Vector2.zero;

            var cancelProxy = cancelBtnObj.AddComponent<ButtonActionProxy>();
            // Cancel and the X button below both call CloseCryptoBuyModal.
            cancelProxy.SetId(ButtonActionProxy.Register(() => CloseCryptoBuyModal()));
            cancelBtn.onClick.AddListener(new System.Action(cancelProxy.Invoke));

            // Close X button (top right)
            GameObject closeBtnObj = new GameObject("CloseBtn");
            closeBtnObj.transform.SetParent(_cryptoBuyModal.transform, false);

            RectTransform closeBtnRect = closeBtnObj.AddComponent<RectTransform>();
            closeBtnRect.anchorMin = new Vector2(1, 1);
            closeBtnRect.anchorMax = new Vector2(1, 1);
            closeBtnRect.pivot = new Vector2(1, 1);
            closeBtnRect.sizeDelta = new Vector2(40, 40);
            closeBtnRect.anchoredPosition = new Vector2(-10, -10);

            Image closeBtnImg = closeBtnObj.AddComponent<Image>();
            closeBtnImg.color = new Color(0.8f, 0.2f, 0.2f);

            Button closeBtnComp = closeBtnObj.AddComponent<Button>();
            closeBtnComp.targetGraphic = closeBtnImg;

            Text closeBtnText = CreateText(closeBtnObj.transform, "X", 20,
                                          FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            closeBtnText.rectTransform.anchorMin = Vector2.zero;
            closeBtnText.rectTransform.anchorMax = Vector2.one;
            closeBtnText.rectTransform.offsetMin = Vector2.zero;
            closeBtnText.rectTransform.offsetMax = Vector2.zero;

            var closeProxy = closeBtnObj.AddComponent<ButtonActionProxy>();
            closeProxy.SetId(ButtonActionProxy.Register(() => CloseCryptoBuyModal()));
            closeBtnComp.onClick.AddListener(new System.Action(closeProxy.Invoke));

            // The dialog stays hidden until ShowCryptoBuyModal activates it.
            _cryptoBuyModal.SetActive(false);
        }

        /// <summary>
        /// Rewrites the dialog from the current coin fields, the trading mode and the selected
        /// account. Called on open and after each account cycle. Either way it clears any amount
        /// already typed.
        /// </summary>
        private void UpdateCryptoBuyModal()
        {
            if (_cryptoBuyModal == null) return;

            // The mode is read once here and drives both the selector's visibility and the balance
            // label.
            bool isPaper = CryptoAPI.IsPaperTradingMode();

            // Update crypto name
            Transform nameTransform = _cryptoBuyModal.transform.Find("CryptoName");
            if (nameTransform != null)
            {
                Text nameText = nameTransform.GetComponent<Text>();
                if (nameText != null)
                {
                    nameText.text = _cryptoCurrentName + " (" + _cryptoCurrentSymbol + ")";
                }
            }

            // Update price
            Transform priceTransform = _cryptoBuyModal.transform.Find("CryptoPrice");
            if (priceTransform != null)
            {
                Text priceText = priceTransform.GetComponent<Text>();
                if (priceText != null)
                {
                    priceText.text = $"Price: ${_cryptoCurrentPrice:N2}";
                }
            }

            // PAPER MODE: hide account selector - purchases always go to paper account
            Transform selectorTransform = _cryptoBuyModal.transform.Find("AccountSelector");
            if (selectorTransform != null)
            {
                // In paper mode the selector is hidden and its text is left as it was.
                selectorTransform.gameObject.SetActive(!isPaper);
                if (!isPaper && _cryptoSelectedAccount != null)
                {
                    Transform accountTextTransform = selectorTransform.Find("AccountSelectorText");
                    if (accountTextTransform != null)
                    {
                        Text accountText = accountTextTransform.GetComponent<Text>();
                        if (accountText != null)
                        {
                            // Shows only the last four characters of the account number.
                            // "00012345" becomes "2345", and a number of four characters or fewer
                            // is shown whole.
                            string lastFour = _cryptoSelectedAccount.AccountNumber.Length > 4 ?
                                _cryptoSelectedAccount.AccountNumber.Substring(_cryptoSelectedAccount.AccountNumber.Length - 4) :
                                _cryptoSelectedAccount.AccountNumber;

                            accountText.text = _cryptoSelectedAccount.FriendlyName + " (..." + lastFour + ")";
                        }
                    }
                }
            }

            // BALANCE LABEL: show PAPER balance in paper mode, account balance in real mode
            Transform balanceLabelTransform = _cryptoBuyModal.transform.Find("BalanceLabel");
            if (balanceLabelTransform != null)
            {
                Text balanceLabelText = balanceLabelTransform.GetComponent<Text>();
                if (balanceLabelText != null)
                {
                    // Paper mode shows the paper account's balance, or 0 when GetPaperAccount
                    // returns null. In real mode with no selected account, the label keeps its
                    // previous text and colour.
                    if (isPaper)
                    {
                        BankSubAccount pa = GetPaperAccount();
                        float paperBal = pa != null ? pa.Balance : 0f;
                        balanceLabelText.text = $"?? PAPER Balance: ${paperBal:N2}";
                        balanceLabelText.color = new Color(0.5f, 0.8f, 0.5f); // Paper green
                    }
                    else if (_cryptoSelectedAccount != null)
                    {
                        balanceLabelText.text = $"Account Balance: ${_cryptoSelectedAccount.Balance:N2}";
                        balanceLabelText.color = new Color(0.7f, 0.7f, 0.7f);
                    }
                }
            }

            // Reset input
            if (_cryptoAmountInput != null)
            {
                // Clearing the field here is why cycling accounts also wipes the typed amount.
                _cryptoAmountInput.text = "";
            }
            if (_cryptoCalculationText != null)
            {
                // The preview is reset to zero units of the current symbol to match the empty
                // field.
                _cryptoCalculationText.text = "You will receive: 0.00000000 " + _cryptoCurrentSymbol;
            }
        }

        private void OnCryptoBuyAmountChanged(string value)
        {
            // Reads the typed amount with the invariant culture, so "." is the decimal mark. An
            // empty, unparsable or non-positive value shows a zero preview in gold.
            if (_cryptoCalculationText == null) return;

            float usdAmount = 0;
            if (string.IsNullOrWhiteSpace(value) || 
                !float.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out usdAmount) || 
                usdAmount <= 0)
            {
                _cryptoCalculationText.text = "You will receive: 0.00000000 " + _cryptoCurrentSymbol;
                _cryptoCalculationText.color = new Color(1f, 0.84f, 0f);
                return;
            }

            // Check if user has enough balance (from the ORIGINAL account they're viewing)
            if (_currentViewedAccount != null && usdAmount > _currentViewedAccount.Balance)
            {
                _cryptoCalculationText.text = "INSUFFICIENT FUNDS!";
                _cryptoCalculationText.color = new Color(1f, 0.2f, 0.2f);
                return;
            }

            // The coin amount is USD divided by the stored price and shown to 8 decimals. For
            // example, 100 USD at 45000 gives 0.00222222.
            float cryptoAmount = usdAmount / _cryptoCurrentPrice;
            _cryptoCalculationText.text = $"You will receive: {cryptoAmount:F8} {_cryptoCurrentSymbol}";
            _cryptoCalculationText.color = new Color(0.2f, 1f, 0.2f);
        }

        /// <summary>
        /// Accounts are reloaded first, then the current selection is matched by AccountNumber
        /// instead of by object. A selection that is null or missing gives index -1, so the first
        /// account is picked.
        /// </summary>
        private void CycleCryptoAccount()
        {
            LoadUserBankAccounts();
            if (_subAccounts == null || _subAccounts.Count == 0) return;

            int currentIndex = -1;
            if (_cryptoSelectedAccount != null)
            {
                for (int i = 0; i < _subAccounts.Count; i++)
                {
                    if (_subAccounts[i].AccountNumber == _cryptoSelectedAccount.AccountNumber)
                    {
                        currentIndex = i;
                        break;
                    }
                }
            }

            // Wraps to the start. With 3 accounts and the current one at index 2, (2+1)%3 = 0.
            int nextIndex = (currentIndex + 1) % _subAccounts.Count;
            _cryptoSelectedAccount = _subAccounts[nextIndex];
            
            // Refreshes the label and balance, which also resets the typed amount.
            UpdateCryptoBuyModal();

            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Selected account: {_cryptoSelectedAccount.FriendlyName} (${_cryptoSelectedAccount.Balance:N2})", null);
        }

        /// <summary>
        /// Unlike the buy version, this does not reload accounts and finds the current one with
        /// IndexOf. A null or unmatched selection gives -1 and so selects the first account.
        /// </summary>
        private void CycleCryptoSellAccount()
        {
            if (_subAccounts == null || _subAccounts.Count == 0) return;
            int nextIndex = (_subAccounts.IndexOf(_cryptoSellSelectedAccount) + 1) % _subAccounts.Count;
            _cryptoSellSelectedAccount = _subAccounts[nextIndex];
            UpdateCryptoSellModal();
        }

        /// <summary>
        /// Re-reads and re-checks the typed amount instead of trusting the preview. Every early
        /// exit only logs and leaves the dialog open.
        /// </summary>
        private void OnConfirmCryptoBuy()
        {
            if (_cryptoAmountInput == null) { DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Input field not found", null); return; }

            float usdAmount = 0;
            // Trimmed text must parse in the invariant culture and be positive. The explicit NaN
            // test rejects a parsed NaN, which the "<= 0" comparison lets through.
            if (!float.TryParse(_cryptoAmountInput.text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out usdAmount) || usdAmount <= 0 || float.IsNaN(usdAmount))
            { DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Invalid amount", null); return; }

            // PAPER TRADING - use dedicated paper account
            if (CryptoAPI.IsPaperTradingMode())
            {
                // The paper branch is separate from real mode: it debits the paper account, saves
                // accounts, adds the coins to the paper holding and returns.
                BankSubAccount _paperAcct = GetPaperAccount();
                if (_paperAcct == null) { DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Paper account not found", null); return; }
                if (usdAmount > _paperAcct.Balance) { DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Insufficient paper funds", null); return; }

                // The coin amount is computed from the stored price before the balance is reduced.
                float paperCryptoAmount = usdAmount / _cryptoCurrentPrice;
                _paperAcct.Balance -= usdAmount;
                SaveUserBankAccounts();

                // The paper holding only gains the new amount. This branch records no average
                // price and no transaction.
                float paperPrev = CryptoAPI.GetPaperHolding(_cryptoCurrentSymbol);
                CryptoAPI.SetPaperHolding(_cryptoCurrentSymbol, paperPrev + paperCryptoAmount);

                DabLogger.Info(DabLogger.LogModule.CRYPTO, $"PAPER: Bought {paperCryptoAmount:F8} {_cryptoCurrentSymbol} for ${usdAmount:N2}. Paper balance: ${_paperAcct.Balance:N2}", null);
                // Lists are rebuilt so the new balances and holdings show before the dialog
                // closes.
                RebuildCryptoList();
                RebuildAccountsList();
                CloseCryptoBuyModal();
                return;
            }

            // REAL MODE
            if (_cryptoSelectedAccount == null) { DabLogger.Minor(DabLogger.LogModule.CRYPTO, "No account selected", null); return; }

            // The source is looked up in _subAccounts by AccountNumber, so the debit lands on the
            // list's instance. If the account cannot be found, the method logs a critical message
            // and changes nothing.
            var sourceAccount = _subAccounts.Find(a => a.AccountNumber == _cryptoSelectedAccount.AccountNumber);
            if (sourceAccount == null) { DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Could not find source account", null); return; }
            if (usdAmount > sourceAccount.Balance) { DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Insufficient funds", null); return; }

            float cryptoAmount = usdAmount / _cryptoCurrentPrice;
            sourceAccount.Balance -= usdAmount;

            // A coin not yet held gets a new holding entry added to the portfolio.
            var existingHolding = _cryptoPortfolio.Find(h => h.Symbol == _cryptoCurrentSymbol);
            if (existingHolding == null)
            {
                existingHolding = new CryptoHolding { Symbol = _cryptoCurrentSymbol };
                _cryptoPortfolio.Add(existingHolding);
            }

            // calculate the new average buy price in USD
            float totalValue = (existingHolding.Amount * existingHolding.AvgBuyPrice) + usdAmount;
            existingHolding.Amount += cryptoAmount;
            existingHolding.AvgBuyPrice = totalValue / existingHolding.Amount;

            // The holding's new total amount is passed on, not the amount just bought.
            CryptoAPI.UpdatePortfolioValue(_cryptoCurrentSymbol, existingHolding.Amount);

            // The transaction records coin amount, unit price, USD spent and the paying account
            // number.
            var tx = new CryptoTransaction
            {
                Symbol = _cryptoCurrentSymbol,
                Type = "BUY",
                Amount = cryptoAmount,
                PricePerUnit = _cryptoCurrentPrice,
                TotalUSD = usdAmount,
                AccountNumber = sourceAccount.AccountNumber
            };
            CryptoAPI.SaveTransaction(tx, Main.AccountsPath, _currentUser, 0f);

            // Portfolio and accounts are written before ForceGameSave.
            SaveCryptoPortfolio();
            SaveUserBankAccounts();
            ForceGameSave();

            // CRYPTO ACHIEVEMENTS: Check for first purchase and portfolio milestones
            var allTransactions = CryptoAPI.LoadTransactions(Main.AccountsPath, _currentUser);
            int txCount = allTransactions?.Count ?? 0;
            // Only holdings with a positive amount count as coins owned.
            int coinsOwned = _cryptoPortfolio?.Count(h => h.Amount > 0) ?? 0;
            float portfolioValue = 0;
            // Portfolio value sums amount times the latest price. Symbols whose price is not
            // positive add nothing.
            foreach (var h in _cryptoPortfolio)
            {
                float currentPrice = CryptoAPI.GetPrice(h.Symbol);
                if (currentPrice > 0)
                    portfolioValue += (h.Amount * currentPrice);
            }
            CryptoAPI.CheckAndUnlockAchievements(txCount, coinsOwned, portfolioValue, allTransactions);

            // Both lists are rebuilt before the success log and the dialog close.
            RebuildCryptoList();
            RebuildAccountsList();

            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Bought {cryptoAmount:F8} {_cryptoCurrentSymbol} for ${usdAmount:N2} from {sourceAccount.FriendlyName}", null);
            CloseCryptoBuyModal();
        }
    }
}
