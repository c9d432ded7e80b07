/*
 * Builds and restyles the bank screen's buttons and modal windows in Unity UI, and runs the flow
 * that closes a user's bank account. ApplyAccountDetailButtonVisual is the shared styling step:
 * CreateAccountDetailActionButton, SetAccountDetailButtonEnabled, StyleButtonInRoot and
 * StyleArrowButtonInRoot all pass through it to pick a disabled, destructive, primary or plain
 * palette. FindChildRecursive finds buttons by GameObject name, so a button's name also works as
 * its lookup key. BuildCloseAccountModal must run first, because it creates the hidden modal and
 * the text and toggle fields that ShowCloseAccountModal fills from _currentViewedAccount.
 * OnCloseAccountConfirm then uses those fields, can move the balance to cash, removes the account
 * from _subAccounts and _accountOrder, deletes its transaction file, saves, and returns to the
 * dashboard.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using UnityEngine.EventSystems;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Creates a button that stretches to the given anchor fractions of its parent, with zero
        /// offsets. For example, anchors (0,0) to (0.5,1) fill the left half. The primary and
        /// isPrimary flags are ORed, so either one selects the accent palette. objectName is the
        /// string that SetAccountDetailButtonEnabled and StyleButtonInRoot later use to find this
        /// button.
        /// </summary>
        [HideFromIl2Cpp]
        Button CreateAccountDetailActionButton(Transform parent, string objectName, string label, Vector2 anchorMin, Vector2 anchorMax, Action onClick, bool primary = false, bool destructive = false, bool isPrimary = false)
        {
            var go = new GameObject(objectName);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // The colours set on the Image and the Outline here are only a starting point, because
            // ApplyAccountDetailButtonVisual at the end of the method replaces them. The Image is
            // also the Button's tint target.
            var img = go.AddComponent<Image>();
            img.color = BankTheme.CardBg;
            
            var outline = go.AddComponent<Outline>();
            outline.effectColor = BankTheme.IsDark ? new Color(0.36f, 0.36f, 0.42f, 1f) : new Color(0.7f, 0.7f, 0.76f, 1f);
            outline.effectDistance = new Vector2(1, -1);

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.ColorTint;
            // The click Action is registered with ButtonActionProxy, and the id it returns is
            // stored on the proxy component. The proxy's Invoke is then converted by
            // Il2CppInterop's DelegateSupport into a UnityAction for onClick.
            var proxy = go.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>((System.Action)proxy.Invoke));

            var txt = CreateText(go.transform, label, 16, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextPrimary);
            txt.rectTransform.anchorMin = Vector2.zero;
            txt.rectTransform.anchorMax = Vector2.one;
            // The label fills the whole button but is inset 8 px on the left and right so it does
            // not touch the edges.
            txt.rectTransform.offsetMin = new Vector2(8f, 0f);
            txt.rectTransform.offsetMax = new Vector2(-8f, 0f);

            ApplyAccountDetailButtonVisual(go, true, primary || isPrimary, destructive);
            return btn;
        }

        /// <summary>
        /// Palette priority is: disabled first, then destructive, then primary, then plain. For
        /// example, enabled=false with destructive=true gives the grey disabled look. The chosen
        /// colours go to the Image, the first Text found, the Outline and the Button's ColorBlock.
        /// Any of these components that is missing is skipped, not added.
        /// </summary>
        [HideFromIl2Cpp]
        void ApplyAccountDetailButtonVisual(GameObject buttonGO, bool enabled, bool primary, bool destructive)
        {
            if (buttonGO == null) return;

            var btn = buttonGO.GetComponent<Button>();
            var img = buttonGO.GetComponent<Image>();
            // GetComponentInChildren also checks the button object itself and returns the first
            // Text it finds, so that Text is treated as the label.
            var txt = buttonGO.GetComponentInChildren<Text>();
            var outline = buttonGO.GetComponent<Outline>();

            Color normalColor, outlineColor, textColor, highlightedColor, pressedColor;

            // When disabled, the highlighted and pressed colours equal the normal colour, so
            // hovering or pressing shows no change.
            if (!enabled)
            {
                normalColor = BankTheme.IsDark ? new Color(0.20f, 0.20f, 0.24f, 1.0f) : new Color(0.80f, 0.80f, 0.84f, 1.0f);
                outlineColor = BankTheme.IsDark ? new Color(0.25f, 0.25f, 0.30f, 1.0f) : new Color(0.70f, 0.70f, 0.75f, 1.0f);
                textColor = BankTheme.TextDim;
                highlightedColor = normalColor;
                pressedColor = normalColor;
            }
            else if (destructive)
            {
                normalColor = new Color(0.55f, 0.18f, 0.20f, 1.0f);
                outlineColor = new Color(0.75f, 0.30f, 0.33f, 1.0f);
                textColor = new Color(0.96f, 0.96f, 0.96f, 1.0f);
                highlightedColor = new Color(0.64f, 0.22f, 0.24f, 1.0f);
                pressedColor = new Color(0.47f, 0.15f, 0.17f, 1.0f);
            }
            else if (primary)
            {
                // On the accent fill the label is near-black, while the destructive palette uses
                // near-white text on red.
                normalColor = BankTheme.Accent;
                outlineColor = new Color(1f, 0.8f, 0.5f, 1.0f);
                textColor = new Color(0.08f, 0.08f, 0.10f, 1.0f);
                highlightedColor = new Color(1f, 0.79f, 0.46f, 1.0f);
                pressedColor = new Color(0.9f, 0.6f, 0.3f, 1.0f);
            }
            else
            {
                normalColor = BankTheme.CardBg;
                outlineColor = BankTheme.IsDark ? new Color(0.36f, 0.36f, 0.42f, 1.0f) : new Color(0.70f, 0.70f, 0.76f, 1.0f);
                textColor = BankTheme.TextPrimary;
                highlightedColor = BankTheme.IsDark ? new Color(0.24f, 0.24f, 0.30f, 1.0f) : new Color(0.84f, 0.84f, 0.88f, 1.0f);
                pressedColor = BankTheme.IsDark ? new Color(0.14f, 0.14f, 0.18f, 1.0f) : new Color(0.76f, 0.76f, 0.80f, 1.0f);
            }

            if (img != null) img.color = normalColor;
            if (txt != null) txt.color = textColor;
            if (outline != null) outline.effectColor = outlineColor;

            if (btn != null)
            {
                // Button.colors is a struct, so a copy is edited and then assigned back. Editing
                // the copy alone would change nothing on the button.
                var colors = btn.colors;
                colors.normalColor = normalColor;
                colors.highlightedColor = highlightedColor;
                colors.pressedColor = pressedColor;
                // selectedColor is set to the hover colour, so a button that keeps focus after a
                // click still looks highlighted.
                colors.selectedColor = highlightedColor;
                colors.disabledColor = BankTheme.IsDark ? new Color(0.20f, 0.20f, 0.24f, 1.0f) : new Color(0.80f, 0.80f, 0.84f, 1.0f);
                colors.fadeDuration = 0.08f;
                btn.colors = colors;
                // Setting interactable to false is what makes the button ignore clicks. The
                // colours above only change how it looks.
                btn.interactable = enabled;
            }
        }

        /// <summary>
        /// Searches depth-first and tests parent itself before its children, using a case-sensitive
        /// ordinal match. If several objects share the name, the first one in hierarchy order is
        /// returned. A null parent or an empty name returns null.
        /// </summary>
        [HideFromIl2Cpp]
        Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName)) return null;
            if (string.Equals(parent.name, childName, StringComparison.Ordinal)) return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                var result = FindChildRecursive(parent.GetChild(i), childName);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Puts two buttons side by side at the bottom centre, anchored and pivoted at
        /// bottom-centre. With the defaults, halfOffset = 220/2 + 24/2 = 122. The button centres
        /// sit at -122 and +122, so their inner edges are at -12 and +12, which leaves a 24 px gap.
        /// Either name can be empty or not found and is then skipped.
        /// </summary>
        [HideFromIl2Cpp]
        void PlaceSplitButtonsAtBottom(GameObject root, string leftButtonName, string rightButtonName, float yFromBottom = 12f, float buttonWidth = 220f, float gap = 24f, float buttonHeight = 50f)
        {
            if (root == null) return;
            // halfOffset is the distance from the centre line to each button's centre.
            float halfOffset = (buttonWidth / 2f) + (gap / 2f);
            if (!string.IsNullOrEmpty(leftButtonName))
            {
                var leftTr = FindChildRecursive(root.transform, leftButtonName);
                if (leftTr != null)
                {
                    var leftRt = leftTr.GetComponent<RectTransform>();
                    if (leftRt != null)
                    {
                        leftRt.anchorMin = new Vector2(0.5f, 0f);
                        leftRt.anchorMax = new Vector2(0.5f, 0f);
                        leftRt.pivot = new Vector2(0.5f, 0f);
                        leftRt.sizeDelta = new Vector2(buttonWidth, buttonHeight);
                        leftRt.anchoredPosition = new Vector2(-halfOffset, yFromBottom);
                    }
                }
            }
            if (!string.IsNullOrEmpty(rightButtonName))
            {
                var rightTr = FindChildRecursive(root.transform, rightButtonName);
                if (rightTr != null)
                {
                    var rightRt = rightTr.GetComponent<RectTransform>();
                    if (rightRt != null)
                    {
                        rightRt.anchorMin = new Vector2(0.5f, 0f);
                        rightRt.anchorMax = new Vector2(0.5f, 0f);
                        rightRt.pivot = new Vector2(0.5f, 0f);
                        rightRt.sizeDelta = new Vector2(buttonWidth, buttonHeight);
                        rightRt.anchoredPosition = new Vector2(halfOffset, yFromBottom);
                    }
                }
            }
        }

        /// <summary>
        /// These names must match the GameObject names exactly, including case and the space in
        /// "SET GOAL". Any other name gets the plain palette when SetAccountDetailButtonEnabled
        /// restyles it.
        /// </summary>
        [HideFromIl2Cpp]
        bool IsPrimaryAccountDetailButton(string buttonName)
        {
            return string.Equals(buttonName, "TRANSFER", StringComparison.Ordinal)
                || string.Equals(buttonName, "SETTINGS", StringComparison.Ordinal)
                || string.Equals(buttonName, "WITHDRAW", StringComparison.Ordinal)
                || string.Equals(buttonName, "DEPOSIT", StringComparison.Ordinal)
                || string.Equals(buttonName, "HISTORY", StringComparison.Ordinal)
                || string.Equals(buttonName, "SET GOAL", StringComparison.Ordinal)
                || string.Equals(buttonName, "RECURRING", StringComparison.Ordinal)
                || string.Equals(buttonName, "STATEMENT", StringComparison.Ordinal)
                || string.Equals(buttonName, "AddPaperFundsBtn", StringComparison.Ordinal);
        }

        [HideFromIl2Cpp]
        bool IsDestructiveAccountDetailButton(string buttonName)
        {
            return string.Equals(buttonName, "CLOSE ACCOUNT", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only searches inside _accountDetailModal. It does nothing if that modal is not built or
        /// the name is not found. The palette comes from the name, so re-enabling a button restores
        /// its primary or destructive colours.
        /// </summary>
        [HideFromIl2Cpp]
        void SetAccountDetailButtonEnabled(string buttonName, bool enabled)
        {
            if (_accountDetailModal == null) return;
            var child = FindChildRecursive(_accountDetailModal.transform, buttonName);
            if (child == null) return;
            ApplyAccountDetailButtonVisual(child.gameObject, enabled, IsPrimaryAccountDetailButton(buttonName), IsDestructiveAccountDetailButton(buttonName));
        }

        /// <summary>
        /// Only recolours an Image that already exists, but adds an Outline if there is none, so
        /// calling it again reuses the same Outline. ApplySoftShadow is then called with alpha
        /// 0.28, 3 px down.
        /// </summary>
        [HideFromIl2Cpp]
        void ApplyModernModalShell(GameObject modal)
        {
            if (modal == null) return;
            var img = modal.GetComponent<Image>();
            if (img != null) img.color = BankTheme.PanelBg;

            var outline = modal.GetComponent<Outline>();
            if (outline == null) outline = modal.AddComponent<Outline>();
            outline.effectColor = BankTheme.IsDark
                ? new Color(0.28f, 0.28f, 0.34f, 1f)
                : new Color(0.62f, 0.62f, 0.68f, 1f);
            outline.effectDistance = new Vector2(2f, -2f);

            ApplySoftShadow(modal, 0.28f, -3f);
        }

        /// <summary>
        /// Reuses whatever component GetComponent&lt;Shadow&gt; returns, or adds a Shadow if none
        /// is found, so repeated calls do not stack new components.
        /// </summary>
        [HideFromIl2Cpp]
        void ApplySoftShadow(GameObject target, float alpha = 0.22f, float yOffset = -2f)
        {
            if (target == null) return;
            var shadow = target.GetComponent<Shadow>();
            if (shadow == null) shadow = target.AddComponent<Shadow>();
            // Clamp01 keeps alpha between 0 and 1, so 1.4 becomes 1 and -0.2 becomes 0. A negative
            // yOffset moves the shadow down.
            shadow.effectColor = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
            shadow.effectDistance = new Vector2(0f, yOffset);
            shadow.useGraphicAlpha = true;
        }

        /// <summary>
        /// Uses the same colour pairs as the primary and plain palettes: an active tab gets the
        /// accent fill, and an inactive one gets the card fill with TextSecondary text. Unlike
        /// ApplyAccountDetailButtonVisual, it never changes interactable. It returns early if btn
        /// or img is null, while txt may be null.
        /// </summary>
        [HideFromIl2Cpp]
        void ApplyTabButtonVisual(Button btn, Image img, Text txt, bool active)
        {
            if (btn == null || img == null) return;

            var fill = active ? BankTheme.Accent : BankTheme.CardBg;
            var hover = active ? new Color(1f, 0.79f, 0.46f, 1f)
                               : (BankTheme.IsDark ? new Color(0.24f, 0.24f, 0.30f, 1f) : new Color(0.84f, 0.84f, 0.88f, 1f));
            var pressed = active ? new Color(0.9f, 0.6f, 0.3f, 1f)
                                 : (BankTheme.IsDark ? new Color(0.14f, 0.14f, 0.18f, 1f) : new Color(0.76f, 0.76f, 0.80f, 1f));
            var text = active ? new Color(0.08f, 0.08f, 0.10f, 1f)
                              : BankTheme.TextSecondary;
            var outline = active ? new Color(1f, 0.8f, 0.5f, 1f)
                                 : (BankTheme.IsDark ? new Color(0.36f, 0.36f, 0.42f, 1f) : new Color(0.7f, 0.7f, 0.76f, 1f));

            img.color = fill;
            if (txt != null) txt.color = text;
            // The Outline is looked up on the Image's object, which may not be the Button's
            // object, and is added there if it is missing.
            var outlineComp = img.GetComponent<Outline>();
            if (outlineComp == null) outlineComp = img.gameObject.AddComponent<Outline>();
            outlineComp.effectColor = outline;
            outlineComp.effectDistance = new Vector2(1f, -1f);

            // The Image passed in becomes the tint target, so hover and press colours show on it
            // wherever it sits in the hierarchy.
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.ColorTint;
            var colors = btn.colors;
            colors.normalColor = fill;
            colors.highlightedColor = hover;
            colors.pressedColor = pressed;
            colors.selectedColor = hover;
            colors.disabledColor = BankTheme.IsDark ? new Color(0.20f, 0.20f, 0.24f, 1f) : new Color(0.80f, 0.80f, 0.84f, 1f);
            colors.fadeDuration = 0.08f;
            btn.colors = colors;
        }

        /// <summary>
        /// Order matters here. The palette is applied first, then dark replaces only the Image
        /// colour, then the layout flags change the RectTransform. Layout changes are skipped if
        /// there is no RectTransform.
        /// </summary>
        [HideFromIl2Cpp]
        void StyleButtonInRoot(GameObject root, string buttonName, bool primary = false, bool destructive = false, bool enabled = true,
            bool full = false, bool dialogHeight = false, bool filled = false, bool dark = false, bool modernShell = true)
        {
            if (root == null || string.IsNullOrEmpty(buttonName)) return;
            var child = FindChildRecursive(root.transform, buttonName);
            if (child == null) return;
            // filled is the accent fill of a primary button; modernShell: false leaves the button as built.
            if (modernShell) ApplyAccountDetailButtonVisual(child.gameObject, enabled, primary || filled, destructive);
            var img = child.GetComponent<Image>();
            // dark runs after the palette and even when modernShell is false. The text, outline
            // and ColorBlock keep their palette values.
            if (dark && img != null) img.color = new Color(0.14f, 0.14f, 0.18f, 1f);
            var rt = child.GetComponent<RectTransform>();
            if (rt == null) return;
            // full stretches the button across its parent; dialogHeight gives it the 50px height of dialog buttons.
            if (full) { rt.anchorMin = new Vector2(0f, rt.anchorMin.y); rt.anchorMax = new Vector2(1f, rt.anchorMax.y); rt.offsetMin = new Vector2(0f, rt.offsetMin.y); rt.offsetMax = new Vector2(0f, rt.offsetMax.y); }
            // Keeps the current width and sets the height to 50. The height only takes effect as a
            // fixed size when the vertical anchors are equal.
            if (dialogHeight) rt.sizeDelta = new Vector2(rt.sizeDelta.x, 50f);
        }

        /// <summary>
        /// Applies the plain enabled palette, which already sets the label to TextPrimary. Bold
        /// text is the only extra change here.
        /// </summary>
        [HideFromIl2Cpp]
        void StyleArrowButtonInRoot(GameObject root, string buttonName)
        {
            if (root == null || string.IsNullOrEmpty(buttonName)) return;
            var child = FindChildRecursive(root.transform, buttonName);
            if (child == null) return;
            ApplyAccountDetailButtonVisual(child.gameObject, true, false, false);
            var txt = child.GetComponentInChildren<Text>();
            if (txt != null)
            {
                txt.color = BankTheme.TextPrimary;
                txt.fontStyle = FontStyle.Bold;
            }
        }


        /// <summary>
        /// Builds the modal once, covering the middle half of parent (anchors 0.25 to 0.75), and
        /// hides it at the end. From top to bottom it stacks the title, the info text (0.45–0.82),
        /// the error line (0.34–0.44) and the withdraw checkbox row (0.22–0.33). The fields it sets
        /// are later used by ShowCloseAccountModal and OnCloseAccountConfirm.
        /// </summary>
        void BuildCloseAccountModal(Transform parent)
        {
            _closeAccountModal = CreateBox(parent, new Vector2(0.25f, 0.25f), new Vector2(0.75f, 0.75f));
            _closeAccountModal.name = "CloseAccountModal";
            ApplyModernModalShell(_closeAccountModal);
            
            var titleText = CreateText(_closeAccountModal.transform, "CLOSE ACCOUNT", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            titleText.rectTransform.anchorMin = new Vector2(0, 1);
            titleText.rectTransform.anchorMax = new Vector2(1, 1);
            titleText.rectTransform.pivot = new Vector2(0.5f, 1);
            titleText.rectTransform.sizeDelta = new Vector2(0, 40);
            titleText.rectTransform.anchoredPosition = new Vector2(0, -10);

            _closeAccountInfo = CreateText(_closeAccountModal.transform, "",14, FontStyle.Normal, TextAnchor.UpperCenter, BankTheme.TextPrimary);
            _closeAccountInfo.rectTransform.anchorMin = new Vector2(0.08f, 0.45f);
            _closeAccountInfo.rectTransform.anchorMax = new Vector2(0.92f, 0.82f);
            _closeAccountInfo.rectTransform.offsetMin = Vector2.zero;
            _closeAccountInfo.rectTransform.offsetMax = Vector2.zero;

            _closeAccountError = CreateText(_closeAccountModal.transform, "",13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
            _closeAccountError.rectTransform.anchorMin = new Vector2(0.05f, 0.34f);
            _closeAccountError.rectTransform.anchorMax = new Vector2(0.95f, 0.44f);
            _closeAccountError.rectTransform.offsetMin = Vector2.zero;
            _closeAccountError.rectTransform.offsetMax = Vector2.zero;

            // The row starts hidden. ShowCloseAccountModal shows it only when the account holds
            // more than 0.01.
            var checkboxRow = new GameObject("WithdrawToggle");
            checkboxRow.transform.SetParent(_closeAccountModal.transform, false);
            var cbrt = checkboxRow.AddComponent<RectTransform>();
            cbrt.anchorMin = new Vector2(0.08f, 0.22f);
            cbrt.anchorMax = new Vector2(0.92f, 0.33f);
            cbrt.offsetMin = Vector2.zero;
            cbrt.offsetMax = Vector2.zero;

            // The checkbox is fixed at 22 px wide and sits at the left edge of the row. The
            // label's 30 px left offset keeps the text clear of it.
            var checkboxBg = new GameObject("CheckboxBG");
            checkboxBg.transform.SetParent(checkboxRow.transform, false);
            var checkboxBgImg = checkboxBg.AddComponent<Image>();
            checkboxBgImg.color = new Color(0.15f, 0.15f, 0.2f);
            var checkboxBgRt = checkboxBg.GetComponent<RectTransform>();
            checkboxBgRt.anchorMin = new Vector2(0, 0.15f);
            checkboxBgRt.anchorMax = new Vector2(0, 0.85f);
            checkboxBgRt.pivot = new Vector2(0, 0.5f);
            checkboxBgRt.sizeDelta = new Vector2(22, 0);
            checkboxBgRt.anchoredPosition = new Vector2(0, 0);

            var checkmark = new GameObject("Checkmark");
            checkmark.transform.SetParent(checkboxBg.transform, false);
            var checkmarkImg = checkmark.AddComponent<Image>();
            checkmarkImg.color = BankTheme.Accent;
            var checkmarkRt = checkmark.GetComponent<RectTransform>();
            checkmarkRt.anchorMin = new Vector2(0.15f, 0.15f);
            checkmarkRt.anchorMax = new Vector2(0.85f, 0.85f);
            checkmarkRt.offsetMin = Vector2.zero;
            checkmarkRt.offsetMax = Vector2.zero;

            var checkboxLabel = CreateText(checkboxRow.transform, "Withdraw remaining balance to cash", 13, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            checkboxLabel.rectTransform.anchorMin = new Vector2(0, 0);
            checkboxLabel.rectTransform.anchorMax = new Vector2(1, 1);
            checkboxLabel.rectTransform.offsetMin = new Vector2(30, 0);
            checkboxLabel.rectTransform.offsetMax = Vector2.zero;

            // The Toggle sits on the row object. It shows and hides the Checkmark image as isOn
            // changes, and tints the box image.
            _closeAccountWithdrawToggle = checkboxRow.AddComponent<Toggle>();
            _closeAccountWithdrawToggle.isOn = false;
            _closeAccountWithdrawToggle.graphic = checkmarkImg;
            _closeAccountWithdrawToggle.targetGraphic = checkboxBgImg;
            checkboxRow.SetActive(false);

            // StyleButtonInRoot below finds these two buttons by the same "CLOSE ACCOUNT" and
            // "CANCEL" strings, so the labels and lookups must stay in step. CANCEL hides this
            // modal and shows the account detail modal again.
            UiBuilders.CreateButtonSplit(
                _closeAccountModal.transform,
                "CLOSE ACCOUNT",
                "CANCEL",
                -120f, 200f, 48f,
                new Action(OnCloseAccountConfirm),
                new Action(() => {
                    _closeAccountModal.SetActive(false);
                    if (_accountDetailModal != null) _accountDetailModal.SetActive(true);
                }),
                _font
            );
            // The confirm button gets the red destructive palette, and CANCEL gets the plain one.
            StyleButtonInRoot(_closeAccountModal, "CLOSE ACCOUNT", false, true, true);
            StyleButtonInRoot(_closeAccountModal, "CANCEL", false, false, true);

            // The ✕ button acts like CANCEL. Its red colour is set directly on its Image, not
            // through a palette.
            var closeBtn = UiBuilders.CreateButtonTopRight(
                _closeAccountModal.transform,
                "✕",
                36f, 36f,
                new Vector2(-8, -8),
                new Action(() => {
                    _closeAccountModal.SetActive(false);
                    if (_accountDetailModal != null) _accountDetailModal.SetActive(true);
                }),
                _font
            );
            var closeImg = closeBtn.GetComponent<Image>();
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            _closeAccountModal.SetActive(false);
        }

        /// <summary>
        /// Returns without doing anything when no account is being viewed, or when it is a paper,
        /// game-funds or online-game-balance account. OnCloseAccountConfirm repeats this check and
        /// shows an error in that case. The info text uses rich-text tags for bold and red lines.
        /// </summary>
        [HideFromIl2Cpp]
        void ShowCloseAccountModal()
        {
            if (_currentViewedAccount == null) return;
            if (IsPaperAccount(_currentViewedAccount) || IsGameFundsAccount(_currentViewedAccount) || IsOnlineGameBalanceAccount(_currentViewedAccount)) return;
            
            // Clears any error left from a previous attempt before the modal is shown again.
            _closeAccountError.text = "";
            
            string name = _currentViewedAccount.FriendlyName;
            string last4 = _currentViewedAccount.Last4;
            string balStr = GameBalances.Format(_currentViewedAccount.Balance);
            
            _closeAccountInfo.text = 
                $"Are you sure you want to close\n" +
                $"<b>\"{name}\"</b> (****{last4})?\n\n" +
                $"Current Balance: <b>{balStr}</b>\n\n" +
                $"<color=#ff6666>This action cannot be undone.\nAll transaction history will be deleted.</color>";
            
            // Amounts of 0.01 or less count as empty. For example, a balance of 0.005 hides the
            // toggle, and confirm then goes ahead without a withdrawal.
            bool hasBalance = _currentViewedAccount.Balance > 0.01f;
            if (_closeAccountWithdrawToggle != null) 
            {
                _closeAccountWithdrawToggle.gameObject.SetActive(hasBalance);
                // The toggle is reset to unchecked every time the modal opens, so an earlier
                // choice does not carry over.
                _closeAccountWithdrawToggle.isOn = false;
            }
            
            _accountDetailModal.SetActive(false);
            _closeAccountModal.SetActive(true);
        }

        /// <summary>
        /// Steps run in this order: refuse system accounts; if the balance is above 0.01, require
        /// the toggle and deposit the full balance to cash; then remove the account. If the toggle
        /// is unchecked or the deposit fails, the method returns with the account unchanged and the
        /// error shown.
        /// </summary>
        [HideFromIl2Cpp]
        void OnCloseAccountConfirm()
        {
            if (_currentViewedAccount == null) return;
            if (IsPaperAccount(_currentViewedAccount) || IsGameFundsAccount(_currentViewedAccount) || IsOnlineGameBalanceAccount(_currentViewedAccount))
            {
                _closeAccountError.text = "System accounts cannot be closed.";
                return;
            }
            
            if (_currentViewedAccount.Balance > 0.01f)
            {
                bool withdrawFirst = _closeAccountWithdrawToggle != null && _closeAccountWithdrawToggle.isOn;
                if (!withdrawFirst)
                {
                    _closeAccountError.text = "Check 'Withdraw remaining balance' or withdraw funds manually first.";
                    return;
                }

                // Withdraw the full balance to Cash before closing
                float refund = _currentViewedAccount.Balance;
                if (!GameBalances.TryDeposit(refund, FundingSource.Cash, "Account Closure Withdrawal"))
                {
                    _closeAccountError.text = "Failed to withdraw funds to cash.";
                    return;
                }

                // Zero out the account balance in the live list
                var liveAcct = _subAccounts.Find(a => a.AccountNumber == _currentViewedAccount.AccountNumber);
                if (liveAcct != null) liveAcct.Balance = 0f;
                _currentViewedAccount.Balance = 0f;
                SaveUserBankAccounts();
                DabLogger.Info(DabLogger.LogModule.TRANS, "Withdrew " + GameBalances.Format(refund) + " to cash before closing account.", null);
            }

            // The name and number are copied here because _currentViewedAccount is set to null
            // later, and because the lambdas and logging below still need them.
            string closedName   = _currentViewedAccount.FriendlyName;
            string closedNumber = _currentViewedAccount.AccountNumber;
            // RemoveAll removes every entry with this number, so duplicates are removed too.
            _subAccounts.RemoveAll(a => a.AccountNumber == closedNumber);
            _accountOrder.Remove(closedNumber);
            // If deleting the transaction file fails, the error is only logged and the closure
            // continues.
            try
            {
                string transFile = AccountPaths.Transactions(AccountPaths.UserDir(_currentUser), closedNumber);
                if (System.IO.File.Exists(transFile)) System.IO.File.Delete(transFile);
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.BANK, "Failed to delete transactions for closed account: " + ex.Message, null); }

            // The account list and the order are saved separately, and then ForceGameSave is
            // called.
            SaveUserBankAccounts();
            SaveAccountOrder();
            ForceGameSave();

            // Any exception from the notification is swallowed so it cannot stop the UI steps
            // below.
            try { BankContact.NotifyAccountClosed(closedName, closedNumber); } catch { }

            // Expects closedNumber to have at least four characters. A shorter number makes
            // Substring throw before the modals are closed.
            DabLogger.Info(DabLogger.LogModule.BANK, $"Account closed: {closedName} (****{closedNumber.Substring(closedNumber.Length - 4)})", null);
            _closeAccountModal.SetActive(false);
            _accountDetailModal.SetActive(false);
            // All three layers are hidden and the viewed account is cleared, so nothing still
            // points at the removed account.
            _modalDim.SetActive(false);
            _currentViewedAccount = null;
            UpdateUrl("/dashboard");
            // The accounts list and the balance box are rebuilt after the navigation, so the
            // dashboard no longer shows the closed account.
            RebuildAccountsList();
            RefreshBalanceBox();
        }
    }
}
