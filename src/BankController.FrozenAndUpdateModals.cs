/*
 * Builds two full-screen overlays under a given parent: one reporting a frozen account, one
 * reporting that a mod update is required. It also holds the helpers that fill in and show them.
 * Each builder creates a dimmer that stretches over the parent and catches clicks, places a
 * content box inside it, and lays out labels by anchors. It keeps the dimmer and any text that
 * changes later in fields, then leaves the dimmer inactive. The builders must run before
 * ShowFrozenModal or UpdateModalMessageForUrl, which return early while those fields are still
 * null. Two coroutines handle timed steps: restoring the copy button's label and sending a
 * welcome-back message after a delay.
 */
using Il2CppInterop.Runtime;
using MelonLoader;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Creates the frozen-account overlay hidden, and stores its root in _accountFrozenModal
        /// and its variable reason text in _accountFrozenReasonText, so ShowFrozenModal can fill
        /// and reveal it later.
        /// </summary>
        private void BuildAccountFrozenModal(Transform parent)
        {
            // The dimmer is the root of the whole overlay, so toggling it shows or hides every
            // child at once.
            var dimmer = new GameObject("AccountFrozenDimmer");
            dimmer.transform.SetParent(parent, false);
            var dimImg = dimmer.AddComponent<Image>();
            dimImg.color = new Color(0f, 0f, 0f, 0.92f);
            // A raycast target covering the parent absorbs clicks, so UI behind the overlay cannot
            // be used while it is active.
            dimImg.raycastTarget = true;
            var dimRect = dimmer.GetComponent<RectTransform>();
            // Anchors at the parent's corners with zero offsets make the dimmer exactly fill the
            // parent at any resolution.
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            dimRect.offsetMin = Vector2.zero;
            dimRect.offsetMax = Vector2.zero;

            // Anchor fractions are of the dimmer's size: 0.16 to 0.84 across and 0.08 to 0.92 up
            // gives a box 68% wide and 84% tall, centred.
            var box = CreateBox(dimmer.transform,
                new Vector2(0.16f, 0.08f),
                new Vector2(0.84f, 0.92f));
            box.name = "AccountFrozenModal";
            var boxImg = box.GetComponent<Image>();
            // The Image is looked up rather than assumed, so a box returned without one keeps
            // working and only skips the recolour.
            if (boxImg != null)
                boxImg.color = new Color(0.12f, 0.08f, 0f, 1f);
            var boxOutline = box.GetComponent<Outline>();
            // An existing Outline is reused before adding one, which avoids stacking a second
            // outline on the box.
            if (boxOutline == null)
                boxOutline = box.AddComponent<Outline>();
            boxOutline.effectColor = new Color(1f, 0.6f, 0f, 0.6f);
            boxOutline.effectDistance = new Vector2(2, -2);

            var warnIcon = CreateText(box.transform, "⚠",
                40, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.75f, 0f));
            // The header items hang from the box's top edge with a top pivot, so
            // anchoredPosition.y is a downward offset. The icon spans -12 to -62, the title -65 to
            // -105 and the subtitle -108 to -138, leaving a 3-unit gap between each.
            warnIcon.rectTransform.anchorMin = new Vector2(0f, 1f);
            warnIcon.rectTransform.anchorMax = new Vector2(1f, 1f);
            warnIcon.rectTransform.pivot = new Vector2(0.5f, 1f);
            warnIcon.rectTransform.sizeDelta = new Vector2(0, 50);
            warnIcon.rectTransform.anchoredPosition = new Vector2(0, -12);

            var title = CreateText(box.transform, "ACCOUNT FROZEN",
                28, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.75f, 0f));
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.pivot = new Vector2(0.5f, 1f);
            title.rectTransform.sizeDelta = new Vector2(0, 40);
            title.rectTransform.anchoredPosition = new Vector2(0, -65);

            var subtitle = CreateText(box.transform,
                "Your account is temporarily frozen — your data is NOT lost.",
                13, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.85f, 0.78f, 0.55f));
            // The 0.05 to 0.95 anchors give the subtitle a 5% margin on each side so longer text
            // wraps inside the box.
            subtitle.rectTransform.anchorMin = new Vector2(0.05f, 1f);
            subtitle.rectTransform.anchorMax = new Vector2(0.95f, 1f);
            subtitle.rectTransform.pivot = new Vector2(0.5f, 1f);
            subtitle.rectTransform.sizeDelta = new Vector2(0, 30);
            subtitle.rectTransform.anchoredPosition = new Vector2(0, -108);

            // The content blocks occupy separate vertical bands of the box: reason 0.62 to 0.82,
            // steps 0.24 to 0.6, button 0.12 to 0.22 and note 0.02 to 0.10. Moving one band
            // requires checking its neighbours.
            var reasonBox = new GameObject("ReasonBox");
            reasonBox.transform.SetParent(box.transform, false);
            reasonBox.AddComponent<Image>().color = new Color(0.16f, 0.1f, 0f, 0.9f);
            var reasonOutline = reasonBox.AddComponent<Outline>();
            reasonOutline.effectColor = new Color(1f, 0.6f, 0f, 0.3f);
            reasonOutline.effectDistance = new Vector2(1, -1);
            var reasonRect = reasonBox.GetComponent<RectTransform>();
            reasonRect.anchorMin = new Vector2(0.06f, 0.62f);
            reasonRect.anchorMax = new Vector2(0.94f, 0.82f);
            reasonRect.offsetMin = Vector2.zero;
            reasonRect.offsetMax = Vector2.zero;

            var reasonLabel = CreateText(reasonBox.transform, "REASON",
                10, FontStyle.Bold, TextAnchor.UpperLeft, new Color(1f, 0.6f, 0f));
            // Inside the reason panel, the label takes the band from 0.72 to 0.95 and the reason
            // text takes 0.05 to 0.72, so the two meet at 0.72 without overlapping.
            reasonLabel.rectTransform.anchorMin = new Vector2(0.04f, 0.72f);
            reasonLabel.rectTransform.anchorMax = new Vector2(0.96f, 0.95f);
            reasonLabel.rectTransform.offsetMin = Vector2.zero;
            reasonLabel.rectTransform.offsetMax = Vector2.zero;

            // Starts empty; ShowFrozenModal writes the translated reason here each time the modal
            // is shown.
            _accountFrozenReasonText = CreateText(reasonBox.transform, "",
                13, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.92f, 0.88f, 0.75f));
            _accountFrozenReasonText.rectTransform.anchorMin = new Vector2(0.04f, 0.05f);
            _accountFrozenReasonText.rectTransform.anchorMax = new Vector2(0.96f, 0.72f);
            _accountFrozenReasonText.rectTransform.offsetMin = Vector2.zero;
            _accountFrozenReasonText.rectTransform.offsetMax = Vector2.zero;
            // Rich text is enabled so any markup in the displayed reason renders as styling
            // instead of literal tags.
            _accountFrozenReasonText.supportRichText = true;

            var stepsBox = new GameObject("StepsBox");
            stepsBox.transform.SetParent(box.transform, false);
            stepsBox.AddComponent<Image>().color = new Color(0.08f, 0.06f, 0f, 0.8f);
            var stepsOutline = stepsBox.AddComponent<Outline>();
            stepsOutline.effectColor = new Color(0.5f, 0.4f, 0.1f, 0.3f);
            stepsOutline.effectDistance = new Vector2(1, -1);
            var stepsRect = stepsBox.GetComponent<RectTransform>();
            stepsRect.anchorMin = new Vector2(0.06f, 0.24f);
            stepsRect.anchorMax = new Vector2(0.94f, 0.6f);
            stepsRect.offsetMin = Vector2.zero;
            stepsRect.offsetMax = Vector2.zero;

            var stepsTitle = CreateText(stepsBox.transform, "HOW TO RESTORE YOUR ACCOUNT",
                11, FontStyle.Bold, TextAnchor.UpperLeft, new Color(1f, 0.75f, 0f));
            stepsTitle.rectTransform.anchorMin = new Vector2(0.04f, 0.82f);
            stepsTitle.rectTransform.anchorMax = new Vector2(0.96f, 0.97f);
            stepsTitle.rectTransform.offsetMin = Vector2.zero;
            stepsTitle.rectTransform.offsetMax = Vector2.zero;

            // The step list colours its labels with inline color tags, which display correctly
            // only because supportRichText is set on it below.
            _accountFrozenStepsText = CreateText(stepsBox.transform,
                "<color=#ffc857>Step 1:</color>  Go to <color=#4fc3f7>restore-portal.example</color>\n\n" +
                "<color=#ffc857>Step 2:</color>  Log in to your account\n\n" +
                "<color=#ffc857>Step 3:</color>  Click <color=#1de9b6>'Restore Account'</color>\n\n" +
                "<color=#ffc857>Step 4:</color>  Relaunch the game",
                13, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.88f, 0.85f, 0.75f));
            _accountFrozenStepsText.rectTransform.anchorMin = new Vector2(0.04f, 0.03f);
            _accountFrozenStepsText.rectTransform.anchorMax = new Vector2(0.96f, 0.82f);
            _accountFrozenStepsText.rectTransform.offsetMin = Vector2.zero;
            _accountFrozenStepsText.rectTransform.offsetMax = Vector2.zero;
            _accountFrozenStepsText.supportRichText = true;

            var copyBtn = new GameObject("CopyUrlButton");
            copyBtn.transform.SetParent(box.transform, false);
            // Adding a RectTransform to a fresh GameObject replaces its plain Transform, so the
            // anchors set next take effect.
            var copyRect = copyBtn.AddComponent<RectTransform>();
            copyRect.anchorMin = new Vector2(0.25f, 0.12f);
            copyRect.anchorMax = new Vector2(0.75f, 0.22f);
            copyRect.offsetMin = Vector2.zero;
            copyRect.offsetMax = Vector2.zero;
            var copyImg = copyBtn.AddComponent<Image>();
            copyImg.color = new Color(1f, 0.6f, 0f, 1f);
            var copyOutline = copyBtn.AddComponent<Outline>();
            copyOutline.effectColor = new Color(1f, 0.8f, 0.3f, 1f);
            copyOutline.effectDistance = new Vector2(1, -1);
            var copyBt = copyBtn.AddComponent<Button>();
            // Pointing targetGraphic at the button's own Image lets the Button tint that image for
            // its hover and press states.
            copyBt.targetGraphic = copyImg;

            var copyBtnText = CreateText(copyBtn.transform, "COPY WEBSITE URL",
                14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.1f, 0.05f, 0f));
            copyBtnText.rectTransform.anchorMin = Vector2.zero;
            copyBtnText.rectTransform.anchorMax = Vector2.one;
            copyBtnText.rectTransform.offsetMin = Vector2.zero;
            copyBtnText.rectTransform.offsetMax = Vector2.zero;

            // The managed Action is converted to the interop UnityAction type that onClick
            // accepts. The lambda captures copyBtnText so the click can relabel this specific
            // button.
            copyBt.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() =>
            {
                GUIUtility.systemCopyBuffer = "https://restore-portal.example";
                copyBtnText.text = "COPIED!";
                // Each click starts its own 2-second coroutine. After two clicks one second apart,
                // the first coroutine restores the label only one second after the second click.
                MelonCoroutines.Start(ResetCopyButtonText(copyBtnText, "COPY WEBSITE URL", 2f));
            })));

            var closeBtnAF = new GameObject("CloseButton");
            closeBtnAF.transform.SetParent(box.transform, false);
            var closeRectAF = closeBtnAF.AddComponent<RectTransform>();
            // Anchor and pivot both sit at the box's top-right corner. The 44 by 44 button is
            // offset by -8, -8, so its outer edges sit 8 units in from the top and right edges.
            closeRectAF.anchorMin = new Vector2(1f, 1f);
            closeRectAF.anchorMax = new Vector2(1f, 1f);
            closeRectAF.pivot = new Vector2(1f, 1f);
            closeRectAF.sizeDelta = new Vector2(44f, 44f);
            closeRectAF.anchoredPosition = new Vector2(-8f, -8f);
            var closeImgAF = closeBtnAF.AddComponent<Image>();
            closeImgAF.color = new Color(0.6f, 0.35f, 0f, 1f);
            var closeBtnCompAF = closeBtnAF.AddComponent<Button>();
            closeBtnCompAF.targetGraphic = closeImgAF;
            var closexAF = CreateText(closeBtnAF.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.5f));
            closexAF.rectTransform.anchorMin = Vector2.zero;
            closexAF.rectTransform.anchorMax = Vector2.one;
            closexAF.rectTransform.offsetMin = Vector2.zero;
            closexAF.rectTransform.offsetMax = Vector2.zero;
            // Closing only deactivates this overlay's dimmer, so a later ShowFrozenModal call can
            // reactivate the same objects.
            closeBtnCompAF.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => { dimmer.SetActive(false); })));

            var note = CreateText(box.transform,
                "Your last synced data is safely stored on the website.",
                10, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.6f, 0.55f, 0.4f));
            note.rectTransform.anchorMin = new Vector2(0.05f, 0.02f);
            note.rectTransform.anchorMax = new Vector2(0.95f, 0.10f);
            note.rectTransform.offsetMin = Vector2.zero;
            note.rectTransform.offsetMax = Vector2.zero;

            // The overlay is built hidden, and the field stores the dimmer rather than the box so
            // showing it also restores the click-blocking backdrop.
            dimmer.SetActive(false);
            _accountFrozenModal = dimmer;
        }

        /// <summary>
        /// Creates the update-required overlay hidden, using the same dimmer, box and corner close
        /// button pattern as the frozen modal with a darker 0.96 backdrop. It stores the root and
        /// the changeable texts in fields.
        /// </summary>
        private void BuildUpdateRequiredModal(Transform parent)
        {
            var dimmer = new GameObject("UpdateRequiredDimmer");
            dimmer.transform.SetParent(parent, false);
            var dimImg = dimmer.AddComponent<Image>();
            dimImg.color = new Color(0f, 0f, 0f, 0.96f);
            dimImg.raycastTarget = true;
            var dimRect = dimmer.GetComponent<RectTransform>();
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            dimRect.offsetMin = Vector2.zero;
            dimRect.offsetMax = Vector2.zero;

            var box = CreateBox(dimmer.transform,
                new Vector2(0.2f, 0.1f),
                new Vector2(0.8f, 0.9f));
            box.name = "UpdateRequiredModal";
            // As in the frozen modal, a missing Image on the box only skips the recolour.
            var boxImg = box.GetComponent<Image>();
            if (boxImg != null)
                boxImg.color = new Color(0.1f, 0.07f, 0.02f, 1f);
            var boxOutline = box.AddComponent<Outline>();
            boxOutline.effectColor = new Color(1f, 0.72f, 0f, 0.5f);
            boxOutline.effectDistance = new Vector2(3, 3);

            // The header again stacks down from the top edge: the large glyph spans -25 to -115,
            // the title -120 to -180 and the subtitle -185 to -225. A 2-unit divider then follows
            // at -230 to -232.
            var bigQ = CreateText(box.transform, "?",
                64, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0f));
            bigQ.rectTransform.anchorMin = new Vector2(0f, 1f);
            bigQ.rectTransform.anchorMax = new Vector2(1f, 1f);
            bigQ.rectTransform.pivot = new Vector2(0.5f, 1f);
            bigQ.rectTransform.sizeDelta = new Vector2(0, 90);
            bigQ.rectTransform.anchoredPosition = new Vector2(0, -25);

            var title = CreateText(box.transform, "UPDATE REQUIRED",
                36, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0f));
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.pivot = new Vector2(0.5f, 1f);
            title.rectTransform.sizeDelta = new Vector2(0, 60);
            title.rectTransform.anchoredPosition = new Vector2(0, -120);

            var subtitle = CreateText(box.transform,
                "MOD VERSION MISMATCH",
                18, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.55f, 0f));
            subtitle.rectTransform.anchorMin = new Vector2(0f, 1f);
            subtitle.rectTransform.anchorMax = new Vector2(1f, 1f);
            subtitle.rectTransform.pivot = new Vector2(0.5f, 1f);
            subtitle.rectTransform.sizeDelta = new Vector2(0, 40);
            subtitle.rectTransform.anchoredPosition = new Vector2(0, -185);

            var divider = new GameObject("Divider");
            divider.transform.SetParent(box.transform, false);
            divider.AddComponent<Image>().color = new Color(1f, 0.72f, 0f, 0.25f);
            var divRect = divider.GetComponent<RectTransform>();
            // Anchoring at 0.10 to 0.90 across with a fixed 2-unit height gives a thin rule
            // spanning 80% of the box width, independent of box height.
            divRect.anchorMin = new Vector2(0.10f, 1f);
            divRect.anchorMax = new Vector2(0.90f, 1f);
            divRect.pivot = new Vector2(0.5f, 1f);
            divRect.sizeDelta = new Vector2(0, 2);
            divRect.anchoredPosition = new Vector2(0, -230);

            // The version panel covers the 0.35 to 0.6 band and is split into a left half for the
            // player's version and a right half for the required version.
            var versionBox = new GameObject("VersionBox");
            versionBox.transform.SetParent(box.transform, false);
            versionBox.AddComponent<Image>().color = new Color(0.05f, 0.03f, 0f, 0.85f);
            var versionOutline = versionBox.AddComponent<Outline>();
            versionOutline.effectColor = new Color(1f, 0.72f, 0f, 0.2f);
            versionOutline.effectDistance = new Vector2(2, 2);
            var vboxRect = versionBox.GetComponent<RectTransform>();
            vboxRect.anchorMin = new Vector2(0.12f, 0.35f);
            vboxRect.anchorMax = new Vector2(0.88f, 0.6f);
            vboxRect.offsetMin = Vector2.zero;
            vboxRect.offsetMax = Vector2.zero;

            var yourTag = CreateText(versionBox.transform, "YOUR VERSION",
                11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            // Within each half, the caption takes the upper strip from 0.65 to 0.95 and the value
            // takes 0.05 to 0.65 below it.
            yourTag.rectTransform.anchorMin = new Vector2(0f, 0.65f);
            yourTag.rectTransform.anchorMax = new Vector2(0.5f, 0.95f);
            yourTag.rectTransform.offsetMin = Vector2.zero;
            yourTag.rectTransform.offsetMax = Vector2.zero;

            // Both version values are kept in fields, unlike their captions, so their text can be
            // replaced after the modal is built.
            _updateRequiredYourVer = CreateText(versionBox.transform, "V1.1.0",
                24, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.3f, 0.3f));
            _updateRequiredYourVer.rectTransform.anchorMin = new Vector2(0f, 0.05f);
            _updateRequiredYourVer.rectTransform.anchorMax = new Vector2(0.5f, 0.65f);
            _updateRequiredYourVer.rectTransform.offsetMin = Vector2.zero;
            _updateRequiredYourVer.rectTransform.offsetMax = Vector2.zero;

            var arrow = CreateText(versionBox.transform, "?",
                28, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.72f, 0f, 0.6f));
            // This glyph is centred over the seam between the halves, spanning 0.42 to 0.58, so it
            // overlaps both value areas slightly.
            arrow.rectTransform.anchorMin = new Vector2(0.42f, 0.05f);
            arrow.rectTransform.anchorMax = new Vector2(0.58f, 0.65f);
            arrow.rectTransform.offsetMin = Vector2.zero;
            arrow.rectTransform.offsetMax = Vector2.zero;

            var reqTag = CreateText(versionBox.transform, "REQUIRED VERSION",
                11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            reqTag.rectTransform.anchorMin = new Vector2(0.5f, 0.65f);
            reqTag.rectTransform.anchorMax = new Vector2(1f, 0.95f);
            reqTag.rectTransform.offsetMin = Vector2.zero;
            reqTag.rectTransform.offsetMax = Vector2.zero;

            _updateRequiredServerVer = CreateText(versionBox.transform, "???",
                24, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 1f, 0.45f));
            _updateRequiredServerVer.rectTransform.anchorMin = new Vector2(0.5f, 0.05f);
            _updateRequiredServerVer.rectTransform.anchorMax = new Vector2(1f, 0.65f);
            _updateRequiredServerVer.rectTransform.offsetMin = Vector2.zero;
            _updateRequiredServerVer.rectTransform.offsetMax = Vector2.zero;

            // This initial text matches the fallback that UpdateModalMessageForUrl writes when no
            // update URL is set.
            _updateRequiredMsgText = CreateText(box.transform,
                "A new version of DradeNor is required.\n" +
                "Please update to the latest version to continue using the mod.\n\n" +
                "Download the update from the same place you got the mod.",
                14, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.85f, 0.85f, 0.85f));
            // Rich text is needed for the coloured clipboard notice that UpdateModalMessageForUrl
            // can insert.
            _updateRequiredMsgText.supportRichText = true;
            _updateRequiredMsgText.rectTransform.anchorMin = new Vector2(0.08f, 0.08f);
            _updateRequiredMsgText.rectTransform.anchorMax = new Vector2(0.92f, 0.35f);
            _updateRequiredMsgText.rectTransform.offsetMin = Vector2.zero;
            _updateRequiredMsgText.rectTransform.offsetMax = Vector2.zero;

            var hint = CreateText(box.transform, "Press F9 to dismiss this screen.",
                10, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.5f, 0.45f, 0.35f));
            hint.rectTransform.anchorMin = new Vector2(0.1f, 0.02f);
            hint.rectTransform.anchorMax = new Vector2(0.9f, 0.10f);
            hint.rectTransform.offsetMin = Vector2.zero;
            hint.rectTransform.offsetMax = Vector2.zero;

            var closeBtnVR = new GameObject("CloseButton");
            closeBtnVR.transform.SetParent(box.transform, false);
            var closeRectVR = closeBtnVR.AddComponent<RectTransform>();
            closeRectVR.anchorMin = new Vector2(1f, 1f);
            closeRectVR.anchorMax = new Vector2(1f, 1f);
            closeRectVR.pivot = new Vector2(1f, 1f);
            closeRectVR.sizeDelta = new Vector2(44f, 44f);
            closeRectVR.anchoredPosition = new Vector2(-8f, -8f);
            var closeImgVR = closeBtnVR.AddComponent<Image>();
            closeImgVR.color = new Color(0.6f, 0.35f, 0f, 1f);
            var closeBtnCompVR = closeBtnVR.AddComponent<Button>();
            closeBtnCompVR.targetGraphic = closeImgVR;
            var closexVR = CreateText(closeBtnVR.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.5f));
            closexVR.rectTransform.anchorMin = Vector2.zero;
            closexVR.rectTransform.anchorMax = Vector2.one;
            closexVR.rectTransform.offsetMin = Vector2.zero;
            closexVR.rectTransform.offsetMax = Vector2.zero;
            // Unlike the frozen modal's close button, this one also deactivates _canvasGO, hiding
            // the whole canvas rather than just this overlay.
            closeBtnCompVR.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => { dimmer.SetActive(false); _canvasGO.SetActive(false); })));

            // Built hidden, with the dimmer stored as the root to toggle.
            dimmer.SetActive(false);
            _updateRequiredModal = dimmer;
        }

        /// <summary>
        /// Rewrites the update message depending on whether _serverUpdateUrl holds a value. It does
        /// nothing if BuildUpdateRequiredModal has not run yet.
        /// </summary>
        private void UpdateModalMessageForUrl()
        {
            if (_updateRequiredMsgText == null) return;
            if (!string.IsNullOrEmpty(_serverUpdateUrl))
            {
                // The URL is placed on the system clipboard as part of this call, which is why the
                // message tells the player to paste it. Each call overwrites whatever the player
                // had copied.
                GUIUtility.systemCopyBuffer = _serverUpdateUrl;
                _updateRequiredMsgText.text =
                    "A new version of DradeNor is required.\n" +
                    "Please update to the latest version to continue using the mod.\n\n" +
                    "<color=#FFD700>The update URL has been copied to your clipboard!</color>\n\n" +
                    "To update:\n" +
                    "1. Open your web browser\n" +
                    "2. Click on the address bar (or press Ctrl+L)\n" +
                    "3. Press Ctrl+V to paste the URL\n" +
                    "4. Press Enter to go to the download page";
            }
            else
            {
                // A null or empty URL falls back to the generic instructions, which are the same
                // text the modal is built with.
                _updateRequiredMsgText.text =
                    "A new version of DradeNor is required.\n" +
                    "Please update to the latest version to continue using the mod.\n\n" +
                    "Download the update from the same place you got the mod.";
            }
        }

        /// <summary>
        /// Coroutine that puts a button label back to its original text after a delay; the copy
        /// button starts it through MelonCoroutines.
        /// </summary>
        private IEnumerator ResetCopyButtonText(Text textComp, string original, float delay)
        {
            // WaitForSecondsRealtime counts unscaled time, so the reset still happens when
            // Time.timeScale is zero or altered.
            yield return new WaitForSecondsRealtime(delay);
            // Unity reports a destroyed object as null here, so a label destroyed during the wait
            // is skipped instead of being written to.
            if (textComp != null)
                textComp.text = original;
        }

        /// <summary>
        /// Shows the frozen-account overlay with a reason derived from rawReason. It returns
        /// silently if BuildAccountFrozenModal has not created the overlay.
        /// </summary>
        private void ShowFrozenModal(string rawReason)
        {
            if (_accountFrozenModal == null) return;
            // The raw reason is passed through TranslateFreezeReason, and only its result is
            // displayed.
            var displayReason = TranslateFreezeReason(rawReason);
            if (_accountFrozenReasonText != null)
            {
                _accountFrozenReasonText.text = displayReason;
            }
            // Activating the stored dimmer reveals the backdrop and box together, including after
            // the close button has hidden them.
            _accountFrozenModal.SetActive(true);
        }

        /// <summary>
        /// Coroutine that waits three real-time seconds and then sends a welcome-back message
        /// through BankContact.
        /// </summary>
        private IEnumerator SendRestoreWelcomeBack()
        {
            yield return new WaitForSecondsRealtime(3f);
            // The message uses bold and line-break markup, passes true as the second argument and
            // is sent with BankMessageType.Achievement.
            BankContact.SendMessage(
                "<b>WELCOME BACK!</b>\nYour account has been restored successfully.\nAll balances and loans have been recovered.",
                true,
                BankMessageType.Achievement
            );
        }
    }
}
