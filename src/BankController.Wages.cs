/*
 * Declares the static employee switches, the per-employee upgrade multipliers and the upgrade
 * price tables, and builds the hidden Wage Manager page. BuildWageManagerPage creates every
 * control once. Each switch button only flips a static flag and then goes through
 * OnWageSwitchChanged, which saves the settings first and then repaints the buttons. Buttons come
 * from CreateWageButton, which sends clicks through a registered ButtonActionProxy and returns the
 * label so callers can recolour or retitle it later. The employee list sits in a vertical scroll
 * view whose content grows to fit the rows added to it.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // Employee-AI switches, saved in wage_settings.txt and read by Main's employee patches.
        public static bool EmployeeAIEnabled = true;
        /// <summary>
        /// These switches start off, unlike EmployeeAIEnabled. Each one is flipped only by its
        /// button on the Wage Manager page or by loading the saved settings.
        /// </summary>
        public static bool BedDisablerEnabled = false;
        public static bool Work247Enabled = false;
        public static bool FixCollisionsEnabled = false;
        public static bool StuckRecoveryEnabled = false;
        public static bool SmartPathfindingEnabled = false;

        // Bought upgrade multipliers by employee GUID, set by ApplySingleEmployeeUpgrade and
        // re-applied by Main's patches.
        public static readonly Dictionary<string, float> EmployeeSpeedMultipliers = new Dictionary<string, float>();
        /// <summary>
        /// The field is readonly, but its contents are not: entries are added and changed per
        /// employee GUID, and an employee with no entry has no stored multiplier.
        /// </summary>
        public static readonly Dictionary<string, float> PackagingSpeedMultipliers = new Dictionary<string, float>();
        public static readonly Dictionary<string, float> BotanistTaskSpeedMultipliers = new Dictionary<string, float>();

        // Upgrade tiers: index 0 is what an employee starts with and costs nothing; the level
        // stored per employee is the index bought. For the station and pot tiers the multiplier
        // holds the count.
        private static readonly List<(string DisplayName, float Multiplier, float Cost, string Description)> SpeedTiers =
            new List<(string DisplayName, float Multiplier, float Cost, string Description)>
        {
            ("Standard", 1.0f, 0f, "Normal walking speed"),
            ("Brisk", 1.25f, 2500f, "25% faster movement"),
            ("Fast", 1.5f, 6000f, "50% faster movement"),
            ("Sprinter", 2.0f, 15000f, "Twice as fast"),
        };
        /// <summary>
        /// Packaging tiers cost more than the matching speed tiers. Buying level 2 ("Skilled"), for
        /// example, gives a multiplier of 1.5 and costs 7500.
        /// </summary>
        private static readonly List<(string DisplayName, float Multiplier, float Cost, string Description)> PackSpeedTiers =
            new List<(string DisplayName, float Multiplier, float Cost, string Description)>
        {
            ("Standard", 1.0f, 0f, "Normal packaging speed"),
            ("Efficient", 1.25f, 3000f, "25% faster packaging"),
            ("Skilled", 1.5f, 7500f, "50% faster packaging"),
            ("Expert", 2.0f, 18000f, "Packages twice as fast"),
        };
        /// <summary>
        /// In this table the multiplier is the station count itself. Level 2, for example, means 5
        /// stations at a cost of 9000, while level 0 keeps the default of 3.
        /// </summary>
        private static readonly List<(string DisplayName, float Multiplier, float Cost, string Description)> MaxStationsTiers =
            new List<(string DisplayName, float Multiplier, float Cost, string Description)>
        {
            ("3 Stations", 3f, 0f, "Default station limit"),
            ("4 Stations", 4f, 4000f, "One more station"),
            ("5 Stations", 5f, 9000f, "Two more stations"),
            ("6 Stations", 6f, 16000f, "Three more stations"),
        };
        /// <summary>
        /// Pot counts do not rise evenly: they go 8, 10, 12, then 16. The stored level picks the
        /// count, so level 3 means 16 pots.
        /// </summary>
        private static readonly List<(string DisplayName, float Multiplier, float Cost, string Description)> MaxPotsTiers =
            new List<(string DisplayName, float Multiplier, float Cost, string Description)>
        {
            ("8 Pots", 8f, 0f, "Default pot limit"),
            ("10 Pots", 10f, 4000f, "Two more pots"),
            ("12 Pots", 12f, 9000f, "Four more pots"),
            ("16 Pots", 16f, 16000f, "Eight more pots"),
        };
        /// <summary>
        /// Every tier of this table has the same multipliers and costs as PackSpeedTiers. Only the
        /// names and descriptions differ.
        /// </summary>
        private static readonly List<(string DisplayName, float Multiplier, float Cost, string Description)> BotanistTaskSpeedTiers =
            new List<(string DisplayName, float Multiplier, float Cost, string Description)>
        {
            ("Standard", 1.0f, 0f, "Normal task speed"),
            ("Green Thumb", 1.25f, 3000f, "25% faster tasks"),
            ("Horticulturist", 1.5f, 7500f, "50% faster tasks"),
            ("Master Grower", 2.0f, 18000f, "Tasks twice as fast"),
        };

        /// <summary>
        /// Display names by property object name. A property with no entry shows its object name.
        /// </summary>
        private static readonly Dictionary<string, string> WageLocationNames = new Dictionary<string, string>();

        /// <summary>
        /// The order PAY SOURCE steps through; each must be a case in ExecuteWagePayment.
        /// </summary>
        private static readonly string[] WagePaymentSources = { "Bank First", "Cash First", "Bank Only", "Cash Only" };

        /// <summary>
        /// Builds the Wage Manager page once, hidden, with the employee upgrade modal above it.
        /// OnWageManagerClicked loads the settings and fills it; RefreshWageManagerDisplay fills
        /// the employee list in _wageManagerContent.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildWageManagerPage(Transform parent)
        {
            // These colours are shared by the title, the arrow labels and the switch backgrounds
            // on this page.
            Color wageGreen = new Color(0.30f, 0.69f, 0.31f);
            Color bgGray = new Color(0.12f, 0.12f, 0.15f, 1f);

            // The page covers the middle 76% of the parent's width and 90% of its height. Every
            // later control is placed in fractions of this box.
            _wageManagerPage = CreateBox(parent, new Vector2(0.12f, 0.05f), new Vector2(0.88f, 0.95f));
            _wageManagerPage.name = "WageManagerPage";
            ApplyModernModalShell(_wageManagerPage);
            var page = _wageManagerPage.transform;

            var title = CreateText(page, "EMPLOYEE WAGE MANAGER", 22, FontStyle.Bold, TextAnchor.MiddleCenter, wageGreen);
            SetWageRect(title.rectTransform, 0.10f, 0.94f, 0.90f, 0.99f);

            // The close button sits 10 units in from the top-right corner and calls
            // OnWageManagerClose. Its background is then made red.
            var closeBtn = UiBuilders.CreateButtonTopRight(page, "✕", 40f, 40f, new Vector2(-10f, -8f), () => OnWageManagerClose(), _font);
            var closeImg = closeBtn.GetComponent<Image>();
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            // The summary text starts empty and is filled in after the page has been built.
            _wageManagerSummaryText = CreateText(page, "", 11, FontStyle.Normal, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            SetWageRect(_wageManagerSummaryText.rectTransform, 0.03f, 0.90f, 0.97f, 0.94f);

            // The switches only flip their flag and save; RefreshToggleButtonStates repaints them.
            _masterAiBtnLabel = CreateWageButton(page, "MasterAiBtn", "", 0.03f, 0.845f, 0.97f, 0.895f, bgGray, 13,
                () => { EmployeeAIEnabled = !EmployeeAIEnabled; OnWageSwitchChanged(); }, out _masterAiBtnImg);
            // The five smaller switches share one row. Each is 0.18 of the width with gaps of
            // 0.01, and they span from 0.03 to 0.97, the same width as the master switch above
            // them.
            _bedBtnLabel = CreateWageButton(page, "BedBtn", "", 0.03f, 0.785f, 0.21f, 0.835f, bgGray, 10,
                () => { BedDisablerEnabled = !BedDisablerEnabled; OnWageSwitchChanged(); }, out _bedBtnImg);
            _w247BtnLabel = CreateWageButton(page, "Work247Btn", "", 0.22f, 0.785f, 0.40f, 0.835f, bgGray, 10,
                () => { Work247Enabled = !Work247Enabled; OnWageSwitchChanged(); }, out _w247BtnImg);
            _colBtnLabel = CreateWageButton(page, "CollisionsBtn", "", 0.41f, 0.785f, 0.59f, 0.835f, bgGray, 10,
                () => { FixCollisionsEnabled = !FixCollisionsEnabled; OnWageSwitchChanged(); }, out _colBtnImg);
            _unstuckBtnLabel = CreateWageButton(page, "UnstuckBtn", "", 0.60f, 0.785f, 0.78f, 0.835f, bgGray, 10,
                () => { StuckRecoveryEnabled = !StuckRecoveryEnabled; OnWageSwitchChanged(); }, out _unstuckBtnImg);
            _smartBtnLabel = CreateWageButton(page, "SmartAiBtn", "", 0.79f, 0.785f, 0.97f, 0.835f, bgGray, 10,
                () => { SmartPathfindingEnabled = !SmartPathfindingEnabled; OnWageSwitchChanged(); }, out _smartBtnImg);

            // Account the bank part of a wage is paid from
            var payFrom = CreateText(page, "Pay From:", 11, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            SetWageRect(payFrom.rectTransform, 0.03f, 0.725f, 0.16f, 0.775f);
            // The discarded out parameter is the button's background. The returned label is
            // recoloured green so the arrow stands out from the dim default text.
            CreateWageButton(page, "WagePrevAcc", "◄", 0.16f, 0.73f, 0.22f, 0.77f, bgGray, 12, () => CycleWageAccount(-1), out _).color = wageGreen;
            _wageAccountLabel = CreateText(page, "No eligible accounts", 11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetWageRect(_wageAccountLabel.rectTransform, 0.23f, 0.725f, 0.77f, 0.775f);
            CreateWageButton(page, "WageNextAcc", "►", 0.78f, 0.73f, 0.84f, 0.77f, bgGray, 12, () => CycleWageAccount(1), out _).color = wageGreen;

            // The lambda reads _wageManagerPaySourceLabel, which is only assigned once this call
            // returns. This works because the lambda runs only on a click, after the assignment.
            _wageManagerPaySourceLabel = CreateWageButton(page, "PaySourceBtn", "Source: " + _wagePaymentSource, 0.03f, 0.665f, 0.35f, 0.715f, bgGray, 11, () =>
            {
                // If the current source is not in the list, IndexOf gives -1, and the next line
                // picks index 0, "Bank First".
                int idx = Array.IndexOf(WagePaymentSources, _wagePaymentSource);
                // The modulo wraps the cycle back to the start. For example, "Cash Only" is index
                // 3, so (3 + 1) % 4 = 0 gives "Bank First".
                _wagePaymentSource = WagePaymentSources[(idx + 1) % WagePaymentSources.Length];
                _wageManagerPaySourceLabel.text = "Source: " + _wagePaymentSource;
                SaveWageSettings();
            }, out _);
            // CreateWageButton returns a dim label, so the source text is made white to read as a
            // value.
            _wageManagerPaySourceLabel.color = Color.white;
            // PAY ALL is the only button built with a coloured background. Its label gets a
            // lighter green.
            CreateWageButton(page, "PayAllBtn", "PAY ALL", 0.37f, 0.665f, 0.63f, 0.715f, new Color(0.20f, 0.45f, 0.22f), 12, () => WagePayAll(), out _).color = new Color(0.45f, 0.85f, 0.47f);
            // Auto pay uses the same save-then-repaint path as the employee switches, so its
            // button state is kept in the same place.
            _autoPayBtnLabel = CreateWageButton(page, "AutoPayBtn", "", 0.65f, 0.665f, 0.97f, 0.715f, bgGray, 11,
                () => { _autoPayAll = !_autoPayAll; OnWageSwitchChanged(); }, out _autoPayBtnImg);

            _wageManagerStatusText = CreateText(page, "", 11, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            SetWageRect(_wageManagerStatusText.rectTransform, 0.03f, 0.62f, 0.97f, 0.66f);

            // Employee list: RefreshWageManagerDisplay adds rows sized by LayoutElement.
            var scrollGo = new GameObject("WageScrollView");
            scrollGo.transform.SetParent(page, false);
            var scrollRt = scrollGo.AddComponent<RectTransform>();
            SetWageRect(scrollRt, 0.03f, 0.03f, 0.97f, 0.61f);
            // The dark Image gives the scroll view a background and a graphic that can receive the
            // drags the ScrollRect needs.
            scrollGo.AddComponent<Image>().color = new Color(0.04f, 0.04f, 0.06f, 1f);
            var scroll = scrollGo.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the list at its ends instead of letting it bounce past them.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollGo.transform, false);
            var viewportRt = viewport.AddComponent<RectTransform>();
            SetWageRect(viewportRt, 0f, 0f, 1f, 1f);
            // RectMask2D clips rows that scroll outside the viewport's rectangle.
            viewport.AddComponent<RectMask2D>();
            var content = new GameObject("WageListContent");
            content.transform.SetParent(viewport.transform, false);
            _wageManagerContent = content.AddComponent<RectTransform>();
            // Anchoring to the top edge, with the pivot at the top, makes the content grow
            // downward from the top of the viewport as rows are added.
            _wageManagerContent.anchorMin = new Vector2(0f, 1f);
            _wageManagerContent.anchorMax = new Vector2(1f, 1f);
            _wageManagerContent.pivot = new Vector2(0.5f, 1f);
            _wageManagerContent.sizeDelta = Vector2.zero;
            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            // The layout sets each row's width and height from its layout sizes and stretches rows
            // across the full width, but it never stretches their height.
            layout.childControlWidth = true; layout.childControlHeight = true;
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            // The fitter sets the content height to the rows' preferred total. For three 60-unit
            // rows, that is 3×60 + 2×4 spacing + 8 padding = 196.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = _wageManagerContent;
            scroll.viewport = viewportRt;

            // The switch buttons are painted before the page is hidden, so their labels and
            // colours are already correct when it first opens.
            RefreshToggleButtonStates();
            _wageManagerPage.SetActive(false);

            // The UPGRADE button of each employee row opens this modal; built after the page so it
            // draws above it.
            BuildEmployeeUpgradeModal(parent);
        }

        /// <summary>
        /// This is shared by every switch and by auto pay. The settings are saved before the
        /// buttons are repainted.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnWageSwitchChanged()
        {
            SaveWageSettings();
            RefreshToggleButtonStates();
        }

        /// <summary>
        /// A button stretched over the given anchors of parent, clicked through ButtonActionProxy.
        /// Returns its label (dim until recoloured); img is its background.
        /// </summary>
        [HideFromIl2Cpp]
        private Text CreateWageButton(Transform parent, string name, string text, float minX, float minY, float maxX, float maxY, Color bg, int fontSize, Action onClick, out Image img)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            SetWageRect(go.AddComponent<RectTransform>(), minX, minY, maxX, maxY);
            img = go.AddComponent<Image>();
            img.color = bg;
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var proxy = go.AddComponent<ButtonActionProxy>();
            // Register returns an id for onClick, and the proxy keeps that id. The Button calls
            // the proxy's Invoke, not onClick directly.
            proxy.SetId(ButtonActionProxy.Register(onClick));
            // The managed Action is converted to the interop UnityAction type so that the Il2Cpp
            // button event can hold it.
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(proxy.Invoke)));
            var label = CreateText(go.transform, text, fontSize, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextDim);
            SetWageRect(label.rectTransform, 0f, 0f, 1f, 1f);
            return label;
        }

        /// <summary>
        /// The four values are anchor fractions of the parent, from 0 to 1, and UiBuilders.Fill
        /// stretches rt across them.
        /// </summary>
        private static void SetWageRect(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            UiBuilders.Fill(rt, new Vector2(minX, minY), new Vector2(maxX, maxY));
        }
    }
}
