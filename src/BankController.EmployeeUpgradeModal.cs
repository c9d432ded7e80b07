/*
 * Builds and drives a modal panel for upgrading one employee at a time. BuildEmployeeUpgradeModal
 * creates the whole hierarchy once under a given parent and leaves it hidden.
 * ShowEmployeeUpgradeModal takes an employee GUID, stores it in _empUpgradeCurrentGuid and fills
 * the title, subtitle, account label and rename field. It then calls RefreshUpgradeSections, which
 * rebuilds the upgrade rows inside the scroll content from that stored GUID and from
 * _employeeUpgrades. Build must run before Show, because Show calls SetActive on _empUpgradeModal
 * without checking it for null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Each button here is wired the same way: a lambda is registered with
        /// ButtonActionProxy.Register, the returned id is stored on a proxy component with SetId,
        /// and the Button's onClick calls the proxy's Invoke. All positions are anchor fractions of
        /// the parent rect, so the layout scales with the parent's size.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildEmployeeUpgradeModal(Transform parent)
        {
            // The anchors make the modal cover the middle 76% of the parent's width (0.12 to 0.88)
            // and 84% of its height (0.08 to 0.92).
            _empUpgradeModal = CreateBox(parent, new Vector2(0.12f, 0.08f), new Vector2(0.88f, 0.92f));
            _empUpgradeModal.GetComponent<Image>().color = new Color(0.06f, 0.06f, 0.08f, 0.98f);

            // Border glow
            var border = _empUpgradeModal.AddComponent<Outline>();
            // The Outline component draws a copy of the modal's graphic offset by 2 units right
            // and 2 down in this colour, which shows as an edge around the box.
            border.effectColor = new Color(CHAT_HUD_ANIM_DURATION, 0.8f, 0.95f, 0.6f);
            border.effectDistance = new Vector2(2, -2);

            // The title stops at x 0.90 so that the close button, anchored from 0.90 to 0.98, sits
            // beside it in the same band without overlapping.
            _empUpgradeTitleText = CreateText(_empUpgradeModal.transform, "Employee Upgrades",
                16, FontStyle.Bold, TextAnchor.MiddleCenter);
            _empUpgradeTitleText.rectTransform.anchorMin = new Vector2(0.04f, 0.90f);
            _empUpgradeTitleText.rectTransform.anchorMax = new Vector2(0.90f, 0.98f);
            // Zero offsets make the rect match its anchor box exactly; the same pattern is
            // repeated for every element below.
            _empUpgradeTitleText.rectTransform.offsetMin = Vector2.zero; _empUpgradeTitleText.rectTransform.offsetMax = Vector2.zero;

            // The subtitle starts empty; ShowEmployeeUpgradeModal fills it with the employee type
            // and location.
            _empUpgradeSubtitleText = CreateText(_empUpgradeModal.transform, "",
                10, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            _empUpgradeSubtitleText.rectTransform.anchorMin = new Vector2(0.04f, 0.84f);
            _empUpgradeSubtitleText.rectTransform.anchorMax = new Vector2(0.96f, 0.90f);
            _empUpgradeSubtitleText.rectTransform.offsetMin = Vector2.zero; _empUpgradeSubtitleText.rectTransform.offsetMax = Vector2.zero;

            // Close X (top-right of modal)
            var closeX = new GameObject("CloseUpgradeModal");
            // Passing false keeps local values, so the anchors set next define the button's place
            // inside the modal.
            closeX.transform.SetParent(_empUpgradeModal.transform, false);
            var closeXRt = closeX.AddComponent<RectTransform>();
            closeXRt.anchorMin = new Vector2(0.90f, 0.90f);
            closeXRt.anchorMax = new Vector2(0.98f, 0.98f);
            closeXRt.offsetMin = Vector2.zero; closeXRt.offsetMax = Vector2.zero;
            var closeXImg = closeX.AddComponent<Image>();
            closeXImg.color = new Color(0.15f, 0.08f, 0.08f, 1f);
            var closeXBtn = closeX.AddComponent<Button>();
            closeXBtn.targetGraphic = closeXImg;
            var closeXText = CreateText(closeX.transform, "✕", 14, FontStyle.Bold, TextAnchor.MiddleCenter,
                new Color(0.8f, 0.2f, 0.2f));
            closeXText.rectTransform.anchorMin = Vector2.zero; closeXText.rectTransform.anchorMax = Vector2.one;
            closeXText.rectTransform.offsetMin = Vector2.zero; closeXText.rectTransform.offsetMax = Vector2.zero;
            ButtonActionProxy closeProxy = closeX.AddComponent<ButtonActionProxy>();
            // Closing only hides the modal; _empUpgradeCurrentGuid and the built sections stay as
            // they are until the next Show call overwrites them.
            closeProxy.SetId(ButtonActionProxy.Register(() => { _empUpgradeModal.SetActive(false); }));
            closeXBtn.onClick.AddListener((new Action(closeProxy.Invoke)));

            // --- Account selector strip (below subtitle) ---
            var accountBox = CreateBox(_empUpgradeModal.transform,
                new Vector2(0.04f, 0.78f), new Vector2(0.96f, 0.84f));
            // This strip holds a previous arrow at x 0.02–0.10, the account label at 0.11–0.89 and
            // a next arrow at 0.90–0.98, all inside accountBox.
            accountBox.GetComponent<Image>().color = new Color(0.06f, 0.06f, 0.08f, 1f);

            var accPrevGo = new GameObject("UpgradePrevAcc");
            accPrevGo.transform.SetParent(accountBox.transform, false);
            var accPrevRt = accPrevGo.AddComponent<RectTransform>();
            accPrevRt.anchorMin = new Vector2(0.02f, 0.1f); accPrevRt.anchorMax = new Vector2(0.10f, 0.9f);
            accPrevRt.offsetMin = Vector2.zero; accPrevRt.offsetMax = Vector2.zero;
            var accPrevImg = accPrevGo.AddComponent<Image>();
            accPrevImg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
            var accPrevBtn = accPrevGo.AddComponent<Button>();
            accPrevBtn.targetGraphic = accPrevImg;
            var accPrevLbl = CreateText(accPrevGo.transform, "◄", 12, FontStyle.Bold, TextAnchor.MiddleCenter,
                new Color(CHAT_HUD_ANIM_DURATION, 0.8f, 0.95f));
            accPrevLbl.rectTransform.anchorMin = Vector2.zero; accPrevLbl.rectTransform.anchorMax = Vector2.one;
            accPrevLbl.rectTransform.offsetMin = Vector2.zero; accPrevLbl.rectTransform.offsetMax = Vector2.zero;
            ButtonActionProxy accPrevProxy = accPrevGo.AddComponent<ButtonActionProxy>();
            // The previous arrow passes -1 to CycleUpgradeAccount and the next arrow passes +1;
            // the same method handles both directions.
            accPrevProxy.SetId(ButtonActionProxy.Register(() =>
            {
                CycleUpgradeAccount(-1);
            }));
            accPrevBtn.onClick.AddListener((new Action(accPrevProxy.Invoke)));

            // This placeholder text remains until UpdateUpgradeAccountLabel runs during
            // ShowEmployeeUpgradeModal.
            _empUpgradeAccountText = CreateText(accountBox.transform, "No accounts available",
                10, FontStyle.Bold, TextAnchor.MiddleCenter);
            _empUpgradeAccountText.rectTransform.anchorMin = new Vector2(0.11f, 0f);
            _empUpgradeAccountText.rectTransform.anchorMax = new Vector2(0.89f, 1f);
            _empUpgradeAccountText.rectTransform.offsetMin = Vector2.zero; _empUpgradeAccountText.rectTransform.offsetMax = Vector2.zero;

            var accNextGo = new GameObject("UpgradeNextAcc");
            accNextGo.transform.SetParent(accountBox.transform, false);
            var accNextRt = accNextGo.AddComponent<RectTransform>();
            accNextRt.anchorMin = new Vector2(0.90f, 0.1f); accNextRt.anchorMax = new Vector2(0.98f, 0.9f);
            accNextRt.offsetMin = Vector2.zero; accNextRt.offsetMax = Vector2.zero;
            var accNextImg = accNextGo.AddComponent<Image>();
            accNextImg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
            var accNextBtn = accNextGo.AddComponent<Button>();
            accNextBtn.targetGraphic = accNextImg;
            var accNextLbl = CreateText(accNextGo.transform, "►", 12, FontStyle.Bold, TextAnchor.MiddleCenter,
                new Color(CHAT_HUD_ANIM_DURATION, 0.8f, 0.95f));
            accNextLbl.rectTransform.anchorMin = Vector2.zero; accNextLbl.rectTransform.anchorMax = Vector2.one;
            accNextLbl.rectTransform.offsetMin = Vector2.zero; accNextLbl.rectTransform.offsetMax = Vector2.zero;
            ButtonActionProxy accNextProxy = accNextGo.AddComponent<ButtonActionProxy>();
            accNextProxy.SetId(ButtonActionProxy.Register(() =>
            {
                CycleUpgradeAccount(1);
            }));
            accNextBtn.onClick.AddListener((new Action(accNextProxy.Invoke)));

            // --- Rename section ---
            var renameLabel = CreateText(_empUpgradeModal.transform, "Rename:",
                10, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            renameLabel.rectTransform.anchorMin = new Vector2(0.04f, 0.71f);
            renameLabel.rectTransform.anchorMax = new Vector2(0.18f, 0.77f);
            renameLabel.rectTransform.offsetMin = Vector2.zero; renameLabel.rectTransform.offsetMax = Vector2.zero;

            // The rename row shares the 0.71–0.77 height band with its label (x 0.04–0.18), this
            // input (0.19–0.72) and the RENAME button (0.74–0.96).
            var renameInputBg = new GameObject("RenameInput");
            renameInputBg.transform.SetParent(_empUpgradeModal.transform, false);
            var renameInputBgRt = renameInputBg.AddComponent<RectTransform>();
            renameInputBgRt.anchorMin = new Vector2(0.19f, 0.71f); renameInputBgRt.anchorMax = new Vector2(0.72f, 0.77f);
            renameInputBgRt.offsetMin = Vector2.zero; renameInputBgRt.offsetMax = Vector2.zero;
            renameInputBg.AddComponent<Image>().color = BankTheme.InputBg;

            // characterLimit 30 caps what a user can type, so a name longer than 30 characters
            // cannot be entered here.
            _empRenameInput = renameInputBg.AddComponent<InputField>();
            _empRenameInput.caretColor = Color.white;
            _empRenameInput.selectionColor = new Color(CHAT_HUD_ANIM_DURATION, 0.8f, 0.95f, 0.25f);
            _empRenameInput.characterLimit = 30;

            // The placeholder is shown by the InputField only while its text is empty.
            var renamePlaceholderGo = new GameObject("Placeholder");
            renamePlaceholderGo.transform.SetParent(renameInputBg.transform, false);
            var renamePlaceholder = renamePlaceholderGo.AddComponent<Text>();
            renamePlaceholder.text = "Enter new name...";
            renamePlaceholder.font = _font; renamePlaceholder.fontSize = 11;
            renamePlaceholder.color = new Color(0.5f, 0.5f, 0.55f);
            renamePlaceholder.alignment = TextAnchor.MiddleLeft;
            var ph = renamePlaceholder.GetComponent<RectTransform>();
            // The 8-unit left and 4-unit right insets keep the text off the edges of the input
            // background.
            ph.anchorMin = Vector2.zero; ph.anchorMax = Vector2.one; ph.offsetMin = new Vector2(8, 0); ph.offsetMax = new Vector2(-4, 0);

            var renameInputText = new GameObject("Text");
            renameInputText.transform.SetParent(renameInputBg.transform, false);
            var renameText = renameInputText.AddComponent<Text>();
            renameText.font = _font; renameText.fontSize = 11;
            renameText.color = Color.white;
            renameText.alignment = TextAnchor.MiddleLeft;
            var te = renameText.GetComponent<RectTransform>();
            te.anchorMin = Vector2.zero; te.anchorMax = Vector2.one; te.offsetMin = new Vector2(8, 0); te.offsetMax = new Vector2(-4, 0);

            // The InputField shows no typed text until a textComponent is assigned, and uses the
            // placeholder only once it is linked here.
            _empRenameInput.placeholder = renamePlaceholder;
            _empRenameInput.textComponent = renameText;

            // Rename button
            var renameBtnGo = new GameObject("RenameBtn");
            renameBtnGo.transform.SetParent(_empUpgradeModal.transform, false);
            var renameBtnRt = renameBtnGo.AddComponent<RectTransform>();
            renameBtnRt.anchorMin = new Vector2(0.74f, 0.71f); renameBtnRt.anchorMax = new Vector2(0.96f, 0.77f);
            renameBtnRt.offsetMin = Vector2.zero; renameBtnRt.offsetMax = Vector2.zero;
            var renameBtnImg = renameBtnGo.AddComponent<Image>();
            renameBtnImg.color = new Color(0.15f, 0.3f, CHAT_HUD_ANIM_DURATION, 1f);
            var rBtnOutline = renameBtnGo.AddComponent<Outline>();
            rBtnOutline.effectColor = new Color(CHAT_HUD_ANIM_DURATION, 0.8f, 0.95f); rBtnOutline.effectDistance = new Vector2(1, -1);
            var renameBtn = renameBtnGo.AddComponent<Button>();
            renameBtn.targetGraphic = renameBtnImg;
            var renameBtnText = CreateText(renameBtnGo.transform, "RENAME", 10, FontStyle.Bold,
                TextAnchor.MiddleCenter, new Color(CHAT_HUD_ANIM_DURATION, 0.8f, 0.95f));
            renameBtnText.rectTransform.anchorMin = Vector2.zero; renameBtnText.rectTransform.anchorMax = Vector2.one;
            renameBtnText.rectTransform.offsetMin = Vector2.zero; renameBtnText.rectTransform.offsetMax = Vector2.zero;
            ButtonActionProxy renameProxy = renameBtnGo.AddComponent<ButtonActionProxy>();
            // The rename button only triggers RenameCurrentEmployee; that method works on its own
            // state, the current GUID and the input field.
            renameProxy.SetId(ButtonActionProxy.Register(() => { RenameCurrentEmployee(); }));
            renameBtn.onClick.AddListener((new Action(renameProxy.Invoke)));

            // Scrollable upgrade sections
            var scrollGo = new GameObject("UpgradeScroll");
            // The scroll view fills x 0.04–0.96 and y 0.08–0.70, between the rename row above and
            // the status line below.
            scrollGo.transform.SetParent(_empUpgradeModal.transform, false);
            var scrollRt = scrollGo.AddComponent<RectTransform>();
            scrollRt.anchorMin = new Vector2(0.04f, 0.08f);
            scrollRt.anchorMax = new Vector2(0.96f, 0.70f);
            scrollRt.offsetMin = Vector2.zero; scrollRt.offsetMax = Vector2.zero;

            var scrollBg = scrollGo.AddComponent<Image>();
            scrollBg.color = new Color(0.03f, 0.03f, 0.05f, 1f);
            // The Mask clips the upgrade rows to this viewport, and showMaskGraphic keeps the dark
            // background image visible behind them.
            scrollGo.AddComponent<Mask>().showMaskGraphic = true;

            // Scrolling is vertical only, and Clamped movement stops the content at its edges
            // instead of letting it bounce past them.
            var scrollRect = scrollGo.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 25f;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;

            // Content area
            var contentGo = new GameObject("UpgradeContent");
            contentGo.transform.SetParent(scrollGo.transform, false);
            _empUpgradeContent = contentGo.AddComponent<RectTransform>();
            // The content is anchored to the top edge with its pivot at the top, so when its
            // height grows it extends downward from the top of the viewport.
            _empUpgradeContent.anchorMin = new Vector2(0, 1); _empUpgradeContent.anchorMax = new Vector2(1, 1); _empUpgradeContent.pivot = new Vector2(0.5f, 1);
            _empUpgradeContent.offsetMin = Vector2.zero; _empUpgradeContent.offsetMax = Vector2.zero;

            // The layout gives each child the full content width and its preferred height, with 6
            // units between rows and 4 units of padding on each side.
            var layout = contentGo.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6; layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childControlWidth = true; layout.childControlHeight = true;
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            // The fitter sets the content height to the layout's preferred total height; the
            // ScrollRect can only scroll once that height is larger than the viewport.
            contentGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect.content = _empUpgradeContent;

            // Status text
            _empUpgradeStatusText = CreateText(_empUpgradeModal.transform, "",
                10, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            // The status line sits in the bottom strip (y 0.02–0.07) and starts empty; Show clears
            // it again each time it opens the modal.
            _empUpgradeStatusText.rectTransform.anchorMin = new Vector2(0.04f, 0.02f);
            _empUpgradeStatusText.rectTransform.anchorMax = new Vector2(0.96f, 0.07f);
            _empUpgradeStatusText.rectTransform.offsetMin = Vector2.zero; _empUpgradeStatusText.rectTransform.offsetMax = Vector2.zero;

            // The modal starts hidden; only ShowEmployeeUpgradeModal makes it visible.
            _empUpgradeModal.SetActive(false);
        }

        /// <summary>
        /// The GUID is stored before the lookup, so it is replaced even when the employee is not
        /// found and the method returns early.
        /// </summary>
        [HideFromIl2Cpp]
        private void ShowEmployeeUpgradeModal(string guid)
        {
            try
            {
                _empUpgradeCurrentGuid = guid;
                var emp = FindEmployeeByGuid(guid);
                // On a failed lookup the message goes to the wage manager's status text, not to
                // this modal, and the modal's visibility is left unchanged.
                if (emp == null)
                {
                    if (_wageManagerStatusText != null)
                        _wageManagerStatusText.text = "Employee not found!";
                    return;
                }

                // Get name
                string empName = "";
                // The fallback name "Employee" is used only when reading FirstName throws; a null
                // FirstName leaves empName null, which prints as empty in the title.
                try { empName = emp.FirstName; } catch { empName = "Employee"; }

                // Get employee type
                string empType = "Employee";
                try
                {
                    var type = emp.EmployeeType;
                    // The Handler type is shown as "Packager"; any other type is shown as its enum
                    // name, and the label stays "Employee" if reading the type throws.
                    empType = type == Il2CppScheduleOne.Employees.EEmployeeType.Handler ? "Packager" : type.ToString();
                }
                catch { }

                // Find location
                string locationName = "Unknown";
                try
                {
                    // The scan covers every owned property. The break exits only the inner loop,
                    // so if the GUID appears under more than one property, the last match sets
                    // locationName.
                    var props = Il2CppScheduleOne.Property.Property.OwnedProperties;
                    if (props != null)
                        for (int i = 0; i < props.Count; i++)
                        {
                            var prop = props[i];
                            if (prop?.Employees == null) continue;
                            for (int j = 0; j < prop.Employees.Count; j++)
                            {
                                if (prop.Employees[j] != null && prop.Employees[j].GUID.ToString() == guid)
                                {
                                    // The property's object name is tried first, then
                                    // PropertyName. WageLocationNames maps that key to a display
                                    // name and falls back to the key itself.
                                    var name = prop.name ?? prop.PropertyName ?? "Unknown";
                                    locationName = WageLocationNames.GetValueOrDefault(name, name);
                                    break;
                                }
                            }
                        }
                }
                catch { }

                // Update titles
                if (_empUpgradeTitleText != null)
                    _empUpgradeTitleText.text = $"{empName} — Upgrades";
                if (_empUpgradeSubtitleText != null)
                    _empUpgradeSubtitleText.text = $"{empType} at {locationName}";

                // Populate account selector
                if (_empUpgradeSelectedAccountIndex >= _wageEligibleAccounts.Count)
                    _empUpgradeSelectedAccountIndex = 0;
                // The check above resets an index that is out of range for the current list to 0;
                // for example, index 3 with two eligible accounts becomes 0. The label is then
                // redrawn.
                UpdateUpgradeAccountLabel();

                // Clear status
                if (_empUpgradeStatusText != null)
                    _empUpgradeStatusText.text = "";

                // Populate rename field with current name
                if (_empRenameInput != null)
                {
                    // The field is filled with "First Last" when a last name is present, and with
                    // the first name alone when it is null or empty.
                    string currentName = empName;
                    try
                    {
                        string lastName = emp.LastName ?? "";
                        if (!string.IsNullOrEmpty(lastName))
                            currentName = empName + " " + lastName;
                    }
                    catch { }
                    _empRenameInput.text = currentName;
                }

                // Populate the upgrade sections and show the modal
                RefreshUpgradeSections();
                // The sections are rebuilt before the modal is shown, so it never opens with rows
                // from the previous employee.
                _empUpgradeModal.SetActive(true);
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the modal is not activated if the error occurs
                // before SetActive.
                DabLogger.Critical(DabLogger.LogModule.UI, $"ShowEmployeeUpgradeModal error: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the content and rebuilds it from _empUpgradeCurrentGuid, so it can be called
        /// again after a purchase or a change of account to redraw the current levels.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshUpgradeSections()
        {
            // Children are removed from the last index down. Unity's Destroy takes effect at the
            // end of the frame, not immediately.
            if (_empUpgradeContent == null) return;

            // Clear
            for (int i = _empUpgradeContent.childCount - 1; i >= 0; i--)
                Destroy(_empUpgradeContent.GetChild(i).gameObject);

            var guid = _empUpgradeCurrentGuid;
            // With no current GUID, or when the employee can no longer be found, the content is
            // left empty.
            if (string.IsNullOrEmpty(guid)) return;

            var emp = FindEmployeeByGuid(guid);
            if (emp == null) return;
            // An employee with no entry is treated as having level 0 in every upgrade; the
            // temporary empty dictionary is not stored in _employeeUpgrades.
            var upgrades = _employeeUpgrades.ContainsKey(guid) ? _employeeUpgrades[guid] : new Dictionary<string, int>();

            // Determine employee type
            Il2CppScheduleOne.Employees.EEmployeeType empType = Il2CppScheduleOne.Employees.EEmployeeType.Botanist;
            // If reading the type throws, empType stays Botanist and the botanist sections are
            // built. Every type gets the Movement Speed section, keyed "speed".
            try { empType = emp.EmployeeType; } catch { }

            // Movement Speed (all employees)
            BuildUpgradeSection("Movement Speed", "speed", SpeedTiers,
                upgrades.GetValueOrDefault("speed", 0),
                new Color(CHAT_HUD_ANIM_DURATION, 0.8f, 0.95f), new Color(0.08f, 0.12f, 0.15f, 1f), guid);

            // Packager-specific upgrades
            if (empType == Il2CppScheduleOne.Employees.EEmployeeType.Handler)
            {
                // Handlers (shown as Packager) also get the packaging speed and station count
                // sections. The keys "packSpeed" and "maxStations" are the ones read from the
                // upgrades dictionary, and a missing key means level 0.
                BuildUpgradeSection("Packaging Speed", "packSpeed", PackSpeedTiers,
                    upgrades.GetValueOrDefault("packSpeed", 0),
                    new Color(0.95f, 0.65f, 0.3f), new Color(0.15f, 0.1f, 0.06f, 1f), guid);

                BuildUpgradeSection("Max Stations", "maxStations", MaxStationsTiers,
                    upgrades.GetValueOrDefault("maxStations", 0),
                    new Color(0.75f, 0.55f, 0.9f), new Color(0.12f, 0.08f, 0.15f, 1f), guid);
            }

            // Botanist-specific upgrades
            if (empType == Il2CppScheduleOne.Employees.EEmployeeType.Botanist)
            {
                // Botanists get the task speed and pot count sections under the keys "taskSpeed"
                // and "maxPots". Types other than Handler and Botanist get only the Movement Speed
                // section.
                BuildUpgradeSection("Task Speed", "taskSpeed", BotanistTaskSpeedTiers,
                    upgrades.GetValueOrDefault("taskSpeed", 0),
                    new Color(0.95f, 0.75f, 0.3f), new Color(0.15f, 0.12f, 0.05f, 1f), guid);

                BuildUpgradeSection("Max Pots", "maxPots", MaxPotsTiers,
                    upgrades.GetValueOrDefault("maxPots", 0),
                    new Color(0.5f, 0.85f, CHAT_HUD_ANIM_DURATION), new Color(0.08f, 0.14f, 0.06f, 1f), guid);
            }
        }
    }
}
