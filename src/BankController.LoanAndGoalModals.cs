/*
 * Builds two hidden modal panels for the bank screen: a loan request form and a savings goal
 * editor. The loan modal wires its amount field and three mutually exclusive term toggles to
 * UpdateLoanPreview, so the preview refreshes as the player edits. Its arrow buttons step through
 * deposit accounts via CycleLoanDepositAccount, and REQUEST hands off to OnLoanRequestConfirm. The
 * goal modal collects a name and amount for OnSaveGoalClicked, and its remove button clears the
 * goal on _goalEditingAccount, persists the change and rebuilds the account list. Both builders
 * store their widgets in fields shared across the partial class and leave the panel inactive, so
 * other code must activate it.
 */
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using UiBuilders = DradeNor.UI.UiBuilders;


namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Creates the loan form under parent and keeps references in _loanAmountInput,
        /// _loanDepositAccountText, the three term toggles, _loanPreviewText and _loanError. Other
        /// methods read and update these fields later. The layout uses anchor fractions of the
        /// modal, so it scales with the modal's size rather than using fixed pixel positions.
        /// </summary>
        private void BuildRequestLoanModal(Transform parent)
        {
            // The box spans 44% of the parent's width (0.28 to 0.72) and 84% of its height (0.08
            // to 0.92).
            _requestLoanModal = CreateBox(parent, new Vector2(0.28f, 0.08f), new Vector2(0.72f, 0.92f));
            _requestLoanModal.name = "RequestLoanModal";
            ApplyModernModalShell(_requestLoanModal);

            // Title
            Text title = CreateText(_requestLoanModal.transform, "REQUEST LOAN", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            // The title is stretched across the top edge with its pivot at the top. With a height
            // of 44 and a y offset of -8, it occupies the band 8 to 52 units below the modal's
            // top.
            title.rectTransform.anchorMin = new Vector2(0, 1);
            title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.sizeDelta = new Vector2(0, 44);
            title.rectTransform.anchoredPosition = new Vector2(0, -8);

            // Amount input
            _loanAmountInput = CreateModalInputCard(_requestLoanModal.transform, "LOAN AMOUNT ($500 - $10,000)", "e.g. 1000", new Vector2(0.08f, 0.80f), new Vector2(0.92f, 0.93f));
            // DecimalNumber only limits which characters can be typed. The $500 to $10,000 range
            // in the label is not enforced here.
            _loanAmountInput.contentType = InputField.ContentType.DecimalNumber;
            ForceInputFieldVisualState(_loanAmountInput);
            // DelegateSupport.ConvertDelegate wraps the managed lambda in the UnityAction<string>
            // type the Il2Cpp event expects. On every keystroke, the visual state is reapplied
            // before the preview is recomputed.
            _loanAmountInput.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(
                new Action<string>((_) => { ForceInputFieldVisualState(_loanAmountInput); UpdateLoanPreview(); })));

            // Deposit account selector
            Text depositLabel = CreateText(_requestLoanModal.transform, "DEPOSIT FUNDS TO", 12, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            depositLabel.rectTransform.anchorMin = new Vector2(0.08f, 0.73f);
            depositLabel.rectTransform.anchorMax = new Vector2(0.92f, 0.79f);
            depositLabel.rectTransform.offsetMin = Vector2.zero;
            depositLabel.rectTransform.offsetMax = Vector2.zero;
            // The selector row sits directly under its label (0.64 to 0.73 versus 0.73 to 0.79),
            // and the arrow buttons and account text are parented to it.
            GameObject depositRow = new GameObject("DepositAccountSelector"); depositRow.transform.SetParent(_requestLoanModal.transform, false);
            var depositRt = depositRow.AddComponent<RectTransform>();
            depositRt.anchorMin = new Vector2(0.08f, 0.64f); depositRt.anchorMax = new Vector2(0.92f, 0.73f);
            depositRt.offsetMin = Vector2.zero; depositRt.offsetMax = Vector2.zero;
            // The background colour is chosen from BankTheme.IsDark once, when the row is built.
            var depositBg = depositRow.AddComponent<Image>(); depositBg.color = BankTheme.IsDark ? new Color(0.12f, 0.12f, 0.16f) : new Color(0.88f, 0.88f, 0.92f);

            // This text only covers 0.14 to 0.86 of the row, leaving the outer strips free for the
            // arrow buttons at 0.01 to 0.12 and 0.88 to 0.99. Rich text is enabled so markup in
            // the account label can render.
            _loanDepositAccountText = CreateText(depositRow.transform, "Select account...", 12, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.72f, 0.36f));
            _loanDepositAccountText.rectTransform.anchorMin = new Vector2(0.14f, 0.05f);
            _loanDepositAccountText.rectTransform.anchorMax = new Vector2(0.86f, 0.95f);
            _loanDepositAccountText.rectTransform.offsetMin = Vector2.zero;
            _loanDepositAccountText.rectTransform.offsetMax = Vector2.zero;
            _loanDepositAccountText.supportRichText = true;

            GameObject leftBtn = new GameObject("DepositLeft"); leftBtn.transform.SetParent(depositRow.transform, false);
            var leftRt = leftBtn.AddComponent<RectTransform>();
            leftRt.anchorMin = new Vector2(0.01f, 0.1f); leftRt.anchorMax = new Vector2(0.12f, 0.9f);
            leftRt.offsetMin = Vector2.zero; leftRt.offsetMax = Vector2.zero;
            var leftImg = leftBtn.AddComponent<Image>(); leftImg.color = new Color(1f, 0.72f, 0.36f);
            var leftButton = leftBtn.AddComponent<Button>();
            leftButton.targetGraphic = leftImg;
            // The left arrow passes -1 and the right arrow passes +1. How the index wraps at
            // either end is decided inside CycleLoanDepositAccount.
            leftButton.onClick.AddListener(new Action(() => CycleLoanDepositAccount(-1)));
            var leftText = CreateText(leftBtn.transform, "<", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            leftText.rectTransform.anchorMin = Vector2.zero; leftText.rectTransform.anchorMax = Vector2.one;
            leftText.rectTransform.offsetMin = Vector2.zero; leftText.rectTransform.offsetMax = Vector2.zero;

            GameObject rightBtn = new GameObject("DepositRight"); rightBtn.transform.SetParent(depositRow.transform, false);
            var rightRt = rightBtn.AddComponent<RectTransform>();
            rightRt.anchorMin = new Vector2(0.88f, 0.1f); rightRt.anchorMax = new Vector2(0.99f, 0.9f);
            rightRt.offsetMin = Vector2.zero; rightRt.offsetMax = Vector2.zero;
            var rightImg = rightBtn.AddComponent<Image>(); rightImg.color = new Color(1f, 0.72f, 0.36f);
            var rightButton = rightBtn.AddComponent<Button>();
            rightButton.targetGraphic = rightImg;
            rightButton.onClick.AddListener(new Action(() => CycleLoanDepositAccount(1)));
            var rightText = CreateText(rightBtn.transform, ">", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            rightText.rectTransform.anchorMin = Vector2.zero; rightText.rectTransform.anchorMax = Vector2.one;
            rightText.rectTransform.offsetMin = Vector2.zero; rightText.rectTransform.offsetMax = Vector2.zero;

            Text termTitle = CreateText(_requestLoanModal.transform, "SELECT PAYMENT TERM", 12, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.8f, 0.8f, 0.8f));
            termTitle.rectTransform.anchorMin = new Vector2(0.08f, 0.57f);
            termTitle.rectTransform.anchorMax = new Vector2(0.92f, 0.63f);
            termTitle.rectTransform.offsetMin = Vector2.zero;
            termTitle.rectTransform.offsetMax = Vector2.zero;

            // Toggles
            _loan3MonthToggle = CreateToggle(_requestLoanModal.transform, "3 Payments (10 min each)", new Vector2(0.08f, 0.50f), new Vector2(0.92f, 0.56f));
            _loan6MonthToggle = CreateToggle(_requestLoanModal.transform, "6 Payments (30 min each)", new Vector2(0.08f, 0.43f), new Vector2(0.92f, 0.49f));
            _loan12MonthToggle = CreateToggle(_requestLoanModal.transform, "12 Payments (30 min each)", new Vector2(0.08f, 0.36f), new Vector2(0.92f, 0.42f));

            // Each handler acts only when its toggle turns on. It clears the other two and then
            // refreshes the preview. Those cleared toggles fire their own handlers with false,
            // which do nothing, so the handlers cannot call each other in a loop.
            _loan3MonthToggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(
                new Action<bool>(isOn => { if (isOn) { _loan6MonthToggle.isOn = false; _loan12MonthToggle.isOn = false; UpdateLoanPreview(); } })));
            _loan6MonthToggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(
                new Action<bool>(isOn => { if (isOn) { _loan3MonthToggle.isOn = false; _loan12MonthToggle.isOn = false; UpdateLoanPreview(); } })));
            _loan12MonthToggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(
                new Action<bool>(isOn => { if (isOn) { _loan3MonthToggle.isOn = false; _loan6MonthToggle.isOn = false; UpdateLoanPreview(); } })));

            // The default is set after the listeners are attached. If this changes the value, the
            // 6-payment handler runs and clears the other two toggles.
            _loan6MonthToggle.isOn = true;

            // Preview text
            _loanPreviewText = CreateText(_requestLoanModal.transform, "", 10, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.8f, 0.8f, 0.8f));
            _loanPreviewText.rectTransform.anchorMin = new Vector2(0.08f, 0.18f);
            _loanPreviewText.rectTransform.anchorMax = new Vector2(0.92f, 0.35f);
            _loanPreviewText.rectTransform.offsetMin = Vector2.zero;
            _loanPreviewText.rectTransform.offsetMax = Vector2.zero;
            _loanPreviewText.supportRichText = true;

            // Error text
            _loanError = CreateText(_requestLoanModal.transform, "", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
            _loanError.rectTransform.anchorMin = new Vector2(0.05f, 0.10f);
            _loanError.rectTransform.anchorMax = new Vector2(0.95f, 0.17f);
            _loanError.rectTransform.offsetMin = Vector2.zero;
            _loanError.rectTransform.offsetMax = Vector2.zero;
            _loanError.supportRichText = true;


            // The split helper creates the REQUEST and CANCEL buttons. Cancel only hides this
            // modal and shows _loanManagementPage again, without clearing the amount or term.
            UiBuilders.CreateButtonSplit(_requestLoanModal.transform, "REQUEST", "CANCEL", -210f, 220f, 50f,
                new Action(OnLoanRequestConfirm),
                () => { _requestLoanModal.SetActive(false); _loanManagementPage.SetActive(true); }, _font);
            // Styling and placement look up the buttons by the strings passed to
            // CreateButtonSplit, so these arguments must match those labels. Placement runs last
            // and repositions both buttons at the bottom of the modal.
            StyleButtonInRoot(_requestLoanModal, "REQUEST", filled: true, dark: false, modernShell: true);
            StyleButtonInRoot(_requestLoanModal, "CANCEL", filled: false, dark: false, modernShell: true);
            PlaceSplitButtonsAtBottom(_requestLoanModal, "REQUEST", "CANCEL", 12f, 220f, 24f, 50f);

            // The modal is built inactive and stays hidden until other code opens it.
            _requestLoanModal.SetActive(false);
        }

        /// <summary>
        /// Creates the savings goal editor under parent and keeps references in _goalNameInput,
        /// _goalAmountInput and _goalError. Save is handed to OnSaveGoalClicked. Remove, cancel and
        /// close are handled inline and all return to _accountDetailModal.
        /// </summary>
        private void BuildGoalModal(Transform parent)
        {
            // The panel is built directly rather than through CreateBox and is anchored to the
            // middle half of the parent on both axes (0.25 to 0.75).
            _goalModal = new GameObject("GoalModal");
            _goalModal.transform.SetParent(parent, false);
            RectTransform rt = _goalModal.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.25f, 0.25f); rt.anchorMax = new Vector2(0.75f, 0.75f);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            // A background Image is added before the shell is applied.
            _goalModal.AddComponent<Image>().color = BankTheme.PanelBg;
            ApplyModernModalShell(_goalModal);

            // Title
            Text title = CreateText(_goalModal.transform, "SET SAVINGS GOAL", 18, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.72f, 0.36f));
            title.rectTransform.anchorMin = new Vector2(0.05f, 0.85f); title.rectTransform.anchorMax = new Vector2(0.95f, 0.95f);
            title.rectTransform.offsetMin = Vector2.zero; title.rectTransform.offsetMax = Vector2.zero;

            // Goal name input
            _goalNameInput = CreateModalInputCard(_goalModal.transform, "GOAL NAME (Optional)", "Vacation Fund", new Vector2(0.10f, 0.58f), new Vector2(0.90f, 0.78f));
            ForceInputFieldVisualState(_goalNameInput);

            // Goal amount input
            _goalAmountInput = CreateModalInputCard(_goalModal.transform, "GOAL AMOUNT", "10000", new Vector2(0.10f, 0.36f), new Vector2(0.90f, 0.56f));
            // As with the loan amount, DecimalNumber restricts the characters typed. It does not
            // check the range or sign.
            _goalAmountInput.contentType = InputField.ContentType.DecimalNumber;
            ForceInputFieldVisualState(_goalAmountInput);

            // Error text
            _goalError = CreateText(_goalModal.transform, "", 11, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.35f, 0.35f));
            _goalError.rectTransform.anchorMin = new Vector2(0.05f, 0.26f);
            _goalError.rectTransform.anchorMax = new Vector2(0.95f, 0.34f);
            _goalError.rectTransform.offsetMin = Vector2.zero;
            _goalError.rectTransform.offsetMax = Vector2.zero;

            // Save button
            GameObject saveBtn = new GameObject("SaveButton"); saveBtn.transform.SetParent(_goalModal.transform, false);
            RectTransform saveBtnRt = saveBtn.AddComponent<RectTransform>();
            saveBtnRt.anchorMin = new Vector2(0.05f, 0.08f); saveBtnRt.anchorMax = new Vector2(0.35f, 0.18f);
            saveBtnRt.offsetMin = Vector2.zero; saveBtnRt.offsetMax = Vector2.zero;
            Image saveBtnImg = saveBtn.AddComponent<Image>(); saveBtnImg.color = new Color(1f, 0.72f, 0.36f);
            Button saveButton = saveBtn.AddComponent<Button>(); saveButton.targetGraphic = saveBtnImg;
            // Validation and saving happen in OnSaveGoalClicked. This button only forwards the
            // click.
            saveButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(OnSaveGoalClicked)));
            Text saveText = CreateText(saveBtn.transform, "SAVE", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
                saveText.rectTransform.anchorMin = Vector2.zero; saveText.rectTransform.anchorMax = Vector2.one;
                saveText.rectTransform.offsetMin = Vector2.zero; saveText.rectTransform.offsetMax = Vector2.zero;

                // Remove button
                GameObject removeBtn = new GameObject("RemoveButton"); removeBtn.transform.SetParent(_goalModal.transform, false);
                RectTransform removeBtnRt = removeBtn.AddComponent<RectTransform>();
                removeBtnRt.anchorMin = new Vector2(0.37f, 0.08f); removeBtnRt.anchorMax = new Vector2(0.63f, 0.18f);
                removeBtnRt.offsetMin = Vector2.zero; removeBtnRt.offsetMax = Vector2.zero;
                Image removeBtnImg = removeBtn.AddComponent<Image>(); removeBtnImg.color = new Color(0.9f, 0.5f, 0.2f);
                Button removeButton = removeBtn.AddComponent<Button>(); removeButton.targetGraphic = removeBtnImg;
                removeButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => {
                    // With no account being edited, the click skips all changes and simply closes
                    // the modal.
                    if (_goalEditingAccount != null)
                    {
                        // Find the account in the main list and clear the goal
                        var account = _subAccounts.Find(a => a.AccountNumber == _goalEditingAccount.AccountNumber);
                        if (account != null)
                        {
                            account.HasSavingsGoal = false;
                            account.SavingsGoal = 0f;
                            account.GoalName = "";
                            account.GoalDeadline = "";
                        }

                        // Also clear the reference in _goalEditingAccount in case it's a different instance
                        _goalEditingAccount.HasSavingsGoal = false;
                        _goalEditingAccount.SavingsGoal = 0f;
                        _goalEditingAccount.GoalName = "";
                        _goalEditingAccount.GoalDeadline = "";

                        // The accounts are persisted and a game save is forced before the list is
                        // rebuilt, so the redrawn list reflects the goal that was just cleared.
                        SaveUserBankAccounts();
                        ForceGameSave();
                        RebuildAccountsList();
                        DabLogger.Info(DabLogger.LogModule.BANK, "Savings goal removed", null);
                    }
                    // Whether or not a goal was removed, control returns to the account detail
                    // modal.
                    _goalModal.SetActive(false);
                    _accountDetailModal.SetActive(true);
                })));
                Text removeText = CreateText(removeBtn.transform, "REMOVE", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
                removeText.rectTransform.anchorMin = Vector2.zero; removeText.rectTransform.anchorMax = Vector2.one;
                removeText.rectTransform.offsetMin = Vector2.zero; removeText.rectTransform.offsetMax = Vector2.zero;

                // Cancel button
                GameObject cancelBtn = new GameObject("CancelButton"); cancelBtn.transform.SetParent(_goalModal.transform, false);
                RectTransform cancelBtnRt = cancelBtn.AddComponent<RectTransform>();
                cancelBtnRt.anchorMin = new Vector2(0.65f, 0.08f); cancelBtnRt.anchorMax = new Vector2(0.95f, 0.18f);
                cancelBtnRt.offsetMin = Vector2.zero; cancelBtnRt.offsetMax = Vector2.zero;
                Image cancelBtnImg = cancelBtn.AddComponent<Image>(); cancelBtnImg.color = new Color(0.8f, 0.3f, 0.3f);
                Button cancelButton = cancelBtn.AddComponent<Button>(); cancelButton.targetGraphic = cancelBtnImg;
                // Cancel leaves the inputs and the account untouched and returns to the account
                // detail modal.
                cancelButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => {
                    _goalModal.SetActive(false);
                    _accountDetailModal.SetActive(true);
                })));
                Text cancelText = CreateText(cancelBtn.transform, "CANCEL", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
                cancelText.rectTransform.anchorMin = Vector2.zero; cancelText.rectTransform.anchorMax = Vector2.one;
                cancelText.rectTransform.offsetMin = Vector2.zero; cancelText.rectTransform.offsetMax = Vector2.zero;
                // These strings match the GameObject names given to the three buttons above. Save
                // is filled, while Remove and Cancel use the outlined style.
                StyleButtonInRoot(_goalModal, "SaveButton", filled: true, dark: false, modernShell: true);
                StyleButtonInRoot(_goalModal, "RemoveButton", filled: false, dark: false, modernShell: true);
                StyleButtonInRoot(_goalModal, "CancelButton", filled: false, dark: false, modernShell: true);

            // Close button (top right) - returns to account detail
            Image goalCloseBtnImg = UiBuilders.CreateButtonTopRight(_goalModal.transform, "✕", 38f, 38f, new Vector2(-8f, -8f),
                new System.Action(() => {
                    _goalModal.SetActive(false);
                    if (_accountDetailModal != null) _accountDetailModal.SetActive(true);
                }), _font).GetComponent<Image>();
            // The colour is applied only if the created button has an Image component.
            if (goalCloseBtnImg != null) goalCloseBtnImg.color = new Color(0.8f, 0.2f, 0.2f);

            // The modal is built hidden, so it appears only when another method activates it.
            _goalModal.SetActive(false);
        }
    }
}
