/*
 * Builds the mod configuration page: a list of mod buttons on one side and a panel of setting rows
 * for the selected mod on the other. PopulateModConfigModList rebuilds the buttons from
 * ModConfigManager. Outside search mode it then calls SelectModConfig, which recolours the buttons
 * and calls PopulateModConfigSettings. That method clears the panel and rebuilds it through
 * CreateCategoryHeader and CreateSettingRow, and CreateSettingRow hands each entry to a control
 * builder chosen by the entry's type. The methods share the _modConfigModButtons tuples,
 * _modConfigSelectedMod, _modConfigSettingBindings, the setting filter and the compact-view and
 * auto-save flags. A boolean toggle records the old value for undo before it writes the new one.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using MelonLoader;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor;
public partial class BankController : MonoBehaviour {
    /// <summary>
    /// Rebuilds every mod button on each call. HideFromIl2Cpp keeps the method out of the Il2Cpp
    /// type registration, which is needed for members that take or use managed-only types such as
    /// these lists and tuples.
    /// </summary>
    [HideFromIl2Cpp]
    private void PopulateModConfigModList(string searchFilter = "") {
        // With no content container there is nowhere to parent buttons, so the method returns and
        // the existing buttons stay as they are.
        if (_modConfigModListContent == null) return;
        // Old button objects are destroyed before the tuple list is cleared, so no tuple is left
        // pointing at an object from the previous build.
        foreach (var entry in _modConfigModButtons) {
            if (entry.Item1 != null && entry.Item1.gameObject != null) Destroy(entry.Item1.gameObject);
        }
        _modConfigModButtons.Clear();
        List<ModConfigManager.ModInfo> mods;
        // An empty or whitespace filter lists every mod with favourites first; any other filter
        // shows only the search results.
        if (string.IsNullOrWhiteSpace(searchFilter)) {
            mods = ModConfigManager.GetAllModsSortedByFavorites();
        } else {
            mods = ModConfigManager.SearchMods(searchFilter);
        }

        // Only the name is kept, so the previously selected mod can be found again in the new list
        // by a case-insensitive name match.
        string previousSelection = _modConfigSelectedMod?.Name ?? string.Empty;
        foreach (var mod in mods) {
            var btnGO = new GameObject(mod.Name + "_Btn");
            btnGO.transform.SetParent(_modConfigModListContent, false);
            var btnImage = btnGO.AddComponent<Image>();
            bool isFav = ModConfigManager.IsFavorite(mod.Name);
            // Favourites get a warm brown background and outline, and other mods get a dark
            // blue-grey one; the star handler below switches between the same two sets of colours.
            btnImage.color = isFav ? new Color(0.06f, 0.04f, 0.02f, 1f) : new Color(0.02f, 0.02f, 0.04f, 1f);
            var btnOutline = btnGO.AddComponent<Outline>();
            btnOutline.effectColor = isFav ? new Color(0.4f, 0.3f, 0.1f, 1f) : new Color(0.24f, 0.24f, 0.31f, 1f);
            btnOutline.effectDistance = new Vector2(1f, -1f);

            var accentGO = new GameObject("Accent");
            accentGO.transform.SetParent(btnGO.transform, false);
            var accentRect = accentGO.AddComponent<RectTransform>();
            // The accent bar is anchored to the leftmost 1% of the button's width and its full
            // height, and zero offsets make it fill exactly that area.
            accentRect.anchorMin = new Vector2(0f, 0f); accentRect.anchorMax = new Vector2(0.01f, 1f);
            accentRect.offsetMin = Vector2.zero; accentRect.offsetMax = Vector2.zero;
            var accentImage = accentGO.AddComponent<Image>();
            accentImage.color = isFav ? ModConfigOrange : new Color(0.24f, 0.24f, 0.3f, 1f);

            var btnLe = btnGO.AddComponent<LayoutElement>();
            btnLe.minHeight = 82f; btnLe.preferredHeight = 82f;
            var btn = btnGO.AddComponent<Button>();
            btn.targetGraphic = btnImage;
            var cols = btn.colors;
            // The resting tint comes from the colour chosen above, so favourite and normal buttons
            // keep their distinct backgrounds when not hovered.
            cols.normalColor = btnImage.color;
            cols.highlightedColor = new Color(0.13f, 0.13f, 0.17f, 1f);
            cols.pressedColor = new Color(0.17f, 0.17f, 0.21f, 1f);
            cols.selectedColor = cols.highlightedColor;
            btn.colors = cols;

            var starGO = new GameObject("StarBtn");
            starGO.transform.SetParent(btnGO.transform, false);
            var starRect = starGO.AddComponent<RectTransform>();
            // The star sits in the top-right corner, from 88% to 98% of the width and 55% to 95%
            // of the height.
            starRect.anchorMin = new Vector2(0.88f, 0.55f); starRect.anchorMax = new Vector2(0.98f, 0.95f);
            starRect.offsetMin = Vector2.zero; starRect.offsetMax = Vector2.zero;
            var starImg = starGO.AddComponent<Image>();
            // A near-transparent image still gives the star Button a graphic to tint, while the
            // row behind it stays visible.
            starImg.color = new Color(0, 0, 0, 0.01f);
            var starBtn = starGO.AddComponent<Button>();
            starBtn.targetGraphic = starImg;

            var starText = CreateText(starGO.transform, isFav ? "★" : "☆", 18, FontStyle.Normal, TextAnchor.MiddleCenter, isFav ? ModConfigOrange : new Color(0.5f, 0.5f, 0.55f));
            starText.rectTransform.anchorMin = Vector2.zero; starText.rectTransform.anchorMax = Vector2.one;
            starText.rectTransform.offsetMin = Vector2.zero; starText.rectTransform.offsetMax = Vector2.zero;

            // These locals are captured by the star's click lambda, so each lambda updates the
            // widgets of its own row.
            string modNameCopy = mod.Name;
            Text starTextRef = starText;
            Image accentRef = accentImage;
            Image btnImgRef = btnImage;
            Outline outlineRef = btnOutline;
            // Il2Cpp UnityEvents need a UnityAction, so the managed Action is converted through
            // DelegateSupport. A click changes the row's colours in place and does not rebuild the
            // list, so the favourites-first order only changes on the next rebuild.
            starBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => {
                bool nowFav = ModConfigManager.ToggleFavorite(modNameCopy);
                starTextRef.text = nowFav ? "★" : "☆";
                starTextRef.color = nowFav ? ModConfigOrange : new Color(0.5f, 0.5f, 0.55f);
                accentRef.color = nowFav ? ModConfigOrange : new Color(0.24f, 0.24f, 0.3f, 1f);
                btnImgRef.color = nowFav ? new Color(0.06f, 0.04f, 0.02f, 1f) : new Color(0.02f, 0.02f, 0.04f, 1f);
                outlineRef.effectColor = nowFav ? new Color(0.4f, 0.3f, 0.1f, 1f) : new Color(0.24f, 0.24f, 0.31f, 1f);
                if (_modConfigStatusText != null)
                    _modConfigStatusText.text = nowFav ? $"Added {modNameCopy} to favorites" : $"Removed {modNameCopy} from favorites";
            })));

            int catCount = mod.Categories.Count;
            int settingCount = ModConfigManager.GetEntriesForMod(mod).Count;
            int modifiedCount = ModConfigManager.GetModifiedSettingsCount(mod);
            // The author "Unknown" and the version "1.0.0" are left out. For example, author "Sam"
            // and version "2.1" give " by Sam v2.1", and version "1.0.0" gives no version suffix.
            string suffix = !string.IsNullOrEmpty(mod.Author) && mod.Author != "Unknown" ? $" by {mod.Author}" : "";
            string verSuffix = !string.IsNullOrEmpty(mod.Version) && mod.Version != "1.0.0" ? $" v{mod.Version}" : "";
            // This appears only when at least one setting differs from its default. For example, 3
            // modified settings add " [3 modified]" in orange.
            string modifiedSuffix = modifiedCount > 0 ? $" <color=#FFB060>[{modifiedCount} modified]</color>" : "";
            // Mods with settings show a setting count plus the modified, author and version
            // suffixes. Mods without settings show "No settings" in a dimmer grey with only the
            // author and version suffixes.
            string text = mod.HasSettings
                ? $"{mod.Name}\n<size=10><color=#8A8D99>{settingCount} setting(s){modifiedSuffix}{suffix}{verSuffix}</color></size>"
                : $"{mod.Name}\n<size=10><color=#6A6D79>No settings{suffix}{verSuffix}</color></size>";
            // The label spans 4% to 86% of the width, so it stops before the star column at 88%.
            var name = CreateText(btnGO.transform, text, 13, mod.HasSettings ? FontStyle.Bold : FontStyle.Normal, TextAnchor.MiddleLeft, mod.HasSettings ? Color.white : new Color(0.55f, 0.55f, 0.6f));
            name.rectTransform.anchorMin = new Vector2(0.04f, 0.08f);
            name.rectTransform.anchorMax = new Vector2(0.86f, 0.92f);
            name.rectTransform.offsetMin = Vector2.zero; name.rectTransform.offsetMax = Vector2.zero;
            name.supportRichText = true;

            var modCopy = mod;
            // The select action is registered with ButtonActionProxy and stored on the component
            // as an id; the Button then calls proxy.Invoke instead of capturing the closure
            // directly.
            var proxy = btnGO.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(() => SelectModConfig(modCopy)));
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(proxy.Invoke)));

            // The tuple order is Button, background Image, label Text, ModInfo; SelectModConfig
            // reads Item2, Item3 and Item4 in that order.
            _modConfigModButtons.Add((btn, btnImage, name, mod));
        }

        // With no results, the next steps depend on whether a search is active.
        if (mods.Count == 0) {
            if (!string.IsNullOrWhiteSpace(searchFilter)) {
                // This is search mode - don't reset selection, user might be typing an invalid name
                // Just show "no results" status but keep current selection intact
                if (_modConfigStatusText != null) _modConfigStatusText.text = $"No mods found matching \"{searchFilter}\".";
                // Returning here skips the auto-select below, so an unmatched search keeps the
                // current selection and settings panel.
                return;
            }            
            // With no filter and no mods at all, the selection is cleared and the settings panel
            // shows its "No mod selected." placeholder.
            _modConfigSelectedMod = null;
            if (_modConfigSelectedLabel != null) _modConfigSelectedLabel.text = "No mods found.";
            if (_modConfigSelectedModText != null) _modConfigSelectedModText.text = "CONFIG FILES\n<size=12><i>Selected: none</i></size>";
            PopulateModConfigSettings(null);
            return;
        }

        // Only auto-select when user is not searching, preferring the previous selection
        if (string.IsNullOrWhiteSpace(searchFilter)) {
            // The selection is chosen in this order: the previous mod by case-insensitive name,
            // then the first mod with settings, then the first mod. For example, if the previous
            // "Foo" is gone and only the second mod has settings, the second mod is selected.
            var selected = mods.FirstOrDefault(m => !string.IsNullOrEmpty(previousSelection) && string.Equals(m.Name, previousSelection, StringComparison.OrdinalIgnoreCase)) ?? mods.FirstOrDefault(m => m.HasSettings) ?? mods[0];
            SelectModConfig(selected);
        }
        // In search mode without explicit selection change, keep the current selection to avoid confusion during partial typing
    }

    [HideFromIl2Cpp]
    private void SelectModConfig(ModConfigManager.ModInfo mod) {
        // A null mod changes nothing, leaving the current selection and panel in place.
        if (mod == null) return;
        _modConfigSelectedMod = mod;
        if (_modConfigSelectedModText != null) _modConfigSelectedModText.text = $"CONFIG FILES\n<size=12><i>Selected: {mod.Name} | {ModConfigManager.GetEntriesForMod(mod).Count} setting(s)</i></size>";
        if (_modConfigSelectedLabel != null) _modConfigSelectedLabel.text = $"Selected: {mod.Name}";
        if (_modConfigStatusText != null) _modConfigStatusText.text = $"Ready. Selected: {mod.Name}.";
        foreach (var entry in _modConfigModButtons) {
            // The selected button turns orange. Every other button, favourite or not, is set to
            // the same dark background.
            if (entry.Item2 != null) entry.Item2.color = (entry.Item4 == mod) ? new Color(1f, 0.52f, 0.13f, 1f) : new Color(0.02f, 0.02f, 0.04f, 1f);
            // The selected label turns near-black to stand out on orange. The others go back to
            // white, or to grey for mods without settings.
            if (entry.Item3 != null) entry.Item3.color = (entry.Item4 == mod) ? new Color(0.08f, 0.08f, 0.10f, 1f) : (entry.Item4.HasSettings ? Color.white : new Color(0.62f, 0.62f, 0.66f, 1f));
            // The Find call only looks at direct children named "Accent", which is the accent bar
            // each mod button is given.
            var btnObj = entry.Item2 != null ? entry.Item2.transform.Find("Accent") : null;
            var accentImg = btnObj != null ? btnObj.GetComponent<Image>() : null;
            if (accentImg != null && accentImg.gameObject.name == "Accent") {
                accentImg.color = (entry.Item4 == mod) ? new Color(0.18f, 0.10f, 0.02f, 1f) : new Color(0.24f, 0.24f, 0.3f, 1f);
            }
        }
        // The settings panel is rebuilt last, after the labels and status text already name the
        // new mod.
        PopulateModConfigSettings(mod);
    }

    [HideFromIl2Cpp]
    private void PopulateModConfigSettings(ModConfigManager.ModInfo mod) {
        // The bindings are cleared together with the rows, so no binding is left for a control
        // that is being destroyed.
        _modConfigSettingBindings.Clear();
        // Children are walked from the last index down, so every child present at the start is
        // destroyed.
        for (int i = _modConfigSettingsContent.childCount - 1; i >= 0; i--) {
            Destroy(_modConfigSettingsContent.GetChild(i).gameObject);
        }
        if (mod == null) {
            var txt = CreateText(_modConfigSettingsContent, "No mod selected.", 13, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            txt.gameObject.AddComponent<LayoutElement>().minHeight = 60f;
            return;
        }
        // Check for any settings
        if (!mod.HasSettings) {
            var txt = CreateText(_modConfigSettingsContent, "This mod has no configurable settings.", 13, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            txt.gameObject.AddComponent<LayoutElement>().minHeight = 60f;
            return;
        }
        
        var grouped = ModConfigManager.GetEntriesGroupedByCategory(mod);
        if (grouped.Count == 0) {
            var txt = CreateText(_modConfigSettingsContent, "No visible settings were found for this mod.", 13, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            txt.gameObject.AddComponent<LayoutElement>().minHeight = 60f;
            return;
        }
        
        // Filter settings by search filter
        string filter = _modConfigCurrentSettingFilter?.Trim().ToLowerInvariant() ?? "";
        int displayedCount = 0;
        
        foreach (var categoryPair in grouped) {
            var category = categoryPair.Key;
            // Within each category, entries are sorted by display name, ignoring case.
            List<MelonPreferences_Entry> categoryEntries = categoryPair.Value
                .OrderBy(e => ModConfigManager.GetEntryDisplayName(e), StringComparer.OrdinalIgnoreCase)
                .ToList();
            
            // Filter by search text if specified
            if (!string.IsNullOrEmpty(filter)) {
                // Matching is a lower-case substring test against DisplayName (or Identifier when
                // it is null) and against the description. For example, "vol" matches "Master
                // Volume" or a description that mentions volume.
                categoryEntries = categoryEntries.Where(e => {
                    string name = (e.DisplayName ?? e.Identifier).ToLowerInvariant();
                    string desc = ModConfigManager.GetEntryDescription(e)?.ToLowerInvariant() ?? "";
                    return name.Contains(filter) || desc.Contains(filter);
                }).ToList();
            }
            
            // Categories whose entries were all filtered out get no header, so no empty sections
            // are shown.
            if (categoryEntries.Count > 0) {
                CreateCategoryHeader(ModConfigManager.GetCategoryDisplayName(category));
                foreach (var entry in categoryEntries) {
                    CreateSettingRow(entry);
                    displayedCount++;
                }
            }
        }
        
        // Show "no results" if filter was applied but nothing matched
        if (!string.IsNullOrEmpty(filter) && displayedCount == 0) {
            var txt = CreateText(_modConfigSettingsContent, $"No settings match \"{_modConfigCurrentSettingFilter}\"", 13, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.6f, 0.4f, 0.4f));
            txt.gameObject.AddComponent<LayoutElement>().minHeight = 60f;
        }
    }

    [HideFromIl2Cpp]
    private void CreateCategoryHeader(string categoryName) {
        // Headers are 32 units high, with an orange accent bar over the leftmost 0.8% of the width
        // and an orange bold label.
        var headerGO = new GameObject($"CategoryHeader_{categoryName}");
        headerGO.transform.SetParent(_modConfigSettingsContent, false);
        var bg = headerGO.AddComponent<Image>();
        bg.color = new Color(0.08f, 0.08f, 0.12f, 1f);
        
        var le = headerGO.AddComponent<LayoutElement>();
        le.minHeight = 32f;
        le.preferredHeight = 32f;
        
        var accentGO = new GameObject("Accent");
        accentGO.transform.SetParent(headerGO.transform, false);
        var accentRect = accentGO.AddComponent<RectTransform>();
        accentRect.anchorMin = new Vector2(0f, 0f);
        accentRect.anchorMax = new Vector2(0.008f, 1f);
        accentRect.offsetMin = Vector2.zero;
        accentRect.offsetMax = Vector2.zero;
        var accentImg = accentGO.AddComponent<Image>();
        accentImg.color = ModConfigOrange;
        
        var label = CreateText(headerGO.transform, categoryName, 12, FontStyle.Bold, TextAnchor.MiddleLeft, ModConfigOrange);
        label.rectTransform.anchorMin = new Vector2(0.02f, 0f);
        label.rectTransform.anchorMax = new Vector2(0.98f, 1f);
        label.rectTransform.offsetMin = Vector2.zero;
        label.rectTransform.offsetMax = Vector2.zero;
    }

    [HideFromIl2Cpp]
    private void CreateSettingRow(MelonPreferences_Entry entry) {
        // A null entry adds no row.
        if (entry == null) return;
        
        string description = ModConfigManager.GetEntryDescription(entry);
        // Compact view hides descriptions even when the entry has one.
        bool hasDescription = !string.IsNullOrEmpty(description) && !_modConfigCompactView;
        // Row heights are 55 in compact view, 110 for a row with a description and 94 otherwise.
        float height = _modConfigCompactView ? 55f : (hasDescription ? 110f : 94f);
        // Settings that differ from their default get a warmer background and outline, an orange
        // accent bar and an orange dot.
        bool isModified = ModConfigManager.IsModifiedFromDefault(entry);
        
        var rowGO = new GameObject($"{entry.Identifier}_Row");
        rowGO.transform.SetParent(_modConfigSettingsContent, false);
        var rowImage = rowGO.AddComponent<Image>();
        rowImage.color = isModified ? new Color(0.05f, 0.04f, 0.03f, 1f) : new Color(0.03f, 0.03f, 0.05f, 1f);
        var outline = rowGO.AddComponent<Outline>();
        outline.effectColor = isModified ? new Color(0.4f, 0.32f, 0.2f, 1f) : new Color(0.28f, 0.28f, 0.34f, 1f);
        outline.effectDistance = new Vector2(1f, -1f);
        
        var rowLe = rowGO.AddComponent<LayoutElement>();
        rowLe.minHeight = height; rowLe.preferredHeight = height;
        
        var accentGO = new GameObject("RowAccent");
        accentGO.transform.SetParent(rowGO.transform, false);
        var accentRect = accentGO.AddComponent<RectTransform>();
        accentRect.anchorMin = new Vector2(0f, 0f);
        accentRect.anchorMax = new Vector2(0.006f, 1f);
        accentRect.offsetMin = Vector2.zero;
        accentRect.offsetMax = Vector2.zero;
        var accentImg = accentGO.AddComponent<Image>();
        accentImg.color = isModified ? ModConfigOrange : new Color(0.3f, 0.3f, 0.38f, 1f);
        
        // Add a modified indicator dot for modified settings
        if (isModified) {
            var dotGO = new GameObject("ModifiedDot");
            dotGO.transform.SetParent(rowGO.transform, false);
            var dotRect = dotGO.AddComponent<RectTransform>();
            // The dot sits in the top-left corner, just right of the accent bar, from 0.8% to 2.2%
            // of the width and 75% to 92% of the height.
            dotRect.anchorMin = new Vector2(0.008f, 0.75f);
            dotRect.anchorMax = new Vector2(0.022f, 0.92f);
            dotRect.offsetMin = Vector2.zero;
            dotRect.offsetMax = Vector2.zero;
            var dotImg = dotGO.AddComponent<Image>();
            dotImg.color = ModConfigOrange;
        }

        string friendlyName = ModConfigManager.GetEntryDisplayName(entry);
        string typeName = ModConfigManager.GetEntryType(entry).Name;

        string titleText;
        // Compact view puts the type on the same line as the name; the other layouts stack the
        // name, the optional description and the type on separate lines.
        if (_modConfigCompactView) {
            titleText = $"{friendlyName} <size=9><color=#A9ACB8>[{typeName}]</color></size>";
        } else if (hasDescription) {
            titleText = $"{friendlyName}\n<size=10><color=#8A8D99>{description}</color></size>\n<size=10><color=#A9ACB8>{typeName}</color></size>";
        } else {
            titleText = $"{friendlyName}\n<size=11><color=#A9ACB8>{typeName}</color></size>";
        }

        var title = CreateText(rowGO.transform, titleText, 13, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
        title.supportRichText = true;
        // The title takes 3% to 54% of the row width, which leaves the right side of the row for
        // the value control.
        title.rectTransform.anchorMin = new Vector2(0.03f, 0.1f); title.rectTransform.anchorMax = new Vector2(0.54f, 0.9f);
        title.rectTransform.offsetMin = Vector2.zero; title.rectTransform.offsetMax = Vector2.zero;

        // The type checks run in this order and the first match builds the control, so an entry
        // that passes more than one check gets the earlier control. Entries that pass none get a
        // text control.
        if (ModConfigManager.IsBoolEntry(entry)) {
            CreateBoolSettingControl(rowGO, entry);
            return;
        }
        if (ModConfigManager.IsEnumEntry(entry)) {
            CreateEnumSettingControl(rowGO, entry);
            return;
        }
        if (ModConfigManager.IsKeyCodeEntry(entry)) {
            CreateKeyCodeSettingControl(rowGO, entry);
            return;
        }
        if (ModConfigManager.IsColorEntry(entry)) {
            CreateColorSettingControl(rowGO, entry);
            return;
        }
        if (ModConfigManager.IsNumericEntry(entry)) {
            CreateSliderSettingControl(rowGO, entry);
            return;
        }
        CreateTextSettingControl(rowGO, entry);
    }

    [HideFromIl2Cpp]
    private void CreateBoolSettingControl(GameObject rowGO, MelonPreferences_Entry entry) {
        var toggleGO = new GameObject("Toggle");
        toggleGO.transform.SetParent(rowGO.transform, false);
        var toggleRect = toggleGO.AddComponent<RectTransform>();
        toggleRect.anchorMin = new Vector2(0.73f, 0.3f);
        toggleRect.anchorMax = new Vector2(0.96f, 0.7f);
        toggleRect.offsetMin = Vector2.zero; toggleRect.offsetMax = Vector2.zero;
        
        var toggleBg = toggleGO.AddComponent<Image>();
        var toggleOutline = toggleGO.AddComponent<Outline>();
        toggleOutline.effectColor = new Color(0.32f, 0.32f, 0.38f, 1f);
        toggleOutline.effectDistance = new Vector2(1f, -1f);
        
        var toggle = toggleGO.AddComponent<Toggle>();
        toggle.targetGraphic = toggleBg;
        // There is no checkmark graphic; the on/off state is shown only by the background colour
        // and the ON/OFF text.
        toggle.graphic = null;
        toggle.transition = Selectable.Transition.ColorTint;
        // Any BoxedValue that is not a bool is shown as off.
        bool isOn = entry.BoxedValue is bool b && b;
        toggle.isOn = isOn;
        
        // Add "ON"/"OFF" text
        var toggleText = CreateText(toggleGO.transform, isOn ? "ON" : "OFF", 12, FontStyle.Bold, TextAnchor.MiddleCenter, isOn ? Color.black : BankTheme.TextSecondary);
        toggleText.rectTransform.anchorMin = Vector2.zero;
        toggleText.rectTransform.anchorMax = Vector2.one;
        toggleText.rectTransform.offsetMin = Vector2.zero;
        toggleText.rectTransform.offsetMax = Vector2.zero;
        
        var entryCopy = entry;
        // The mod name is captured when the row is built, so undo records name that mod even if
        // the selection changes before the toggle is clicked.
        string modNameForUndo = _modConfigSelectedMod?.Name ?? "Unknown";
        
        // Helper to update visual state
        Action<bool> applyVisual = (val) => {
            toggleBg.color = val ? new Color(1f, 0.700f, 0.36f, 1f) : new Color(0.22f, 0.22f, 0.27f, 1f);
            if (toggleText != null) {
                toggleText.text = val ? "ON" : "OFF";
                toggleText.color = val ? new Color(0.1f, 0.1f, 0.12f, 1f) : BankTheme.TextSecondary;
            }
        };
        
        applyVisual(isOn);
        
        // The old value is recorded before the new one is assigned, so the undo record holds the
        // value from before the click.
        toggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new Action<bool>((val) => {
            ModConfigManager.RecordChange(entryCopy, entryCopy.BoxedValue, modNameForUndo);
            entryCopy.BoxedValue = val;
            applyVisual(val);
            if (_modConfigStatusText != null) _modConfigStatusText.text = ModConfigManager.GetEntryDisplayName(entryCopy) + " = " + (val ? "ON" : "OFF");
            // With auto-save on, every toggle change saves all preferences at once.
            if (_modConfigAutoSave) ModConfigManager.SaveAll();
        })));
        // Bool bindings store the Toggle and leave the third slot null.
        _modConfigSettingBindings.Add((entry, toggle, null));
    }
}
