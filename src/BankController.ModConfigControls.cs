/*
 * Builds the editing controls for individual mod-config rows: a cycling picker for enum entries, a
 * single-line text field, a slider paired with a numeric box, and a key-capture button. Each
 * builder parents its control to the given row, anchored between 55% and 97% of the row's width.
 * Its UI events go to closures that pass the entry's current BoxedValue to
 * ModConfigManager.RecordChange before writing the new value, set _modConfigStatusText when it
 * exists, and call SaveAll when _modConfigAutoSave is set. Every builder appends a tuple for its
 * entry to _modConfigSettingBindings, and only the text and slider builders put their InputField
 * in it. The key-capture button starts the WaitForKeyPress coroutine through MelonCoroutines,
 * which polls the keyboard each frame until a key press, Escape, or a five-second timeout.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using TMPro;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // ======================== MODCONFIG SETTING CONTROLS ========================

        [HideFromIl2Cpp]
        private void CreateEnumSettingControl(GameObject rowGO, MelonPreferences_Entry entry)
        {
            // The container fills the middle half of the row's height. Inside it the value box
            // takes the central 70% of the width, and the arrow buttons take 14% at each end.
            var cGO = new GameObject("EnumContainer");
            cGO.transform.SetParent(rowGO.transform, false);
            var cRt = cGO.AddComponent<RectTransform>();
            cRt.anchorMin = new Vector2(0.55f, 0.25f); cRt.anchorMax = new Vector2(0.97f, 0.75f);
            cRt.offsetMin = Vector2.zero; cRt.offsetMax = Vector2.zero;

            var enumValues = ModConfigManager.GetEnumValues(entry);
            var currentVal = ModConfigManager.GetValueAsString(entry);
            // Array.IndexOf returns -1 when the stored string is not among the enum values, so the
            // index falls back to 0. For example, with values {A, B, C} and a stored "Z", the
            // label shows A and the first ">" click moves to B.
            int currentIndex = Array.IndexOf(enumValues, currentVal);
            if (currentIndex < 0) currentIndex = 0;

            var vbgGO = new GameObject("ValueBg");
            vbgGO.transform.SetParent(cGO.transform, false);
            var vbgRt = vbgGO.AddComponent<RectTransform>();
            vbgRt.anchorMin = new Vector2(0.15f, 0f); vbgRt.anchorMax = new Vector2(0.85f, 1f);
            vbgRt.offsetMin = Vector2.zero; vbgRt.offsetMax = Vector2.zero;
            vbgGO.AddComponent<Image>().color = new Color(0.06f, 0.06f, 0.09f, 1f);
            var vo2 = vbgGO.AddComponent<Outline>();
            vo2.effectColor = new Color(0.3f, 0.3f, 0.36f, 1f);
            vo2.effectDistance = new Vector2(1f, -1f);

            // With no enum values the label is left empty, because indexing element 0 of an empty
            // array would throw.
            var valueText = CreateText(vbgGO.transform, enumValues.Length > 0 ? enumValues[currentIndex] : "",
                11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            valueText.rectTransform.anchorMin = Vector2.zero; valueText.rectTransform.anchorMax = Vector2.one;
            valueText.rectTransform.offsetMin = Vector2.zero; valueText.rectTransform.offsetMax = Vector2.zero;

            var prevGO = new GameObject("PrevBtn");
            prevGO.transform.SetParent(cGO.transform, false);
            var prevRt = prevGO.AddComponent<RectTransform>();
            prevRt.anchorMin = new Vector2(0f, 0.1f); prevRt.anchorMax = new Vector2(0.14f, 0.9f);
            prevRt.offsetMin = Vector2.zero; prevRt.offsetMax = Vector2.zero;
            var prevImg = prevGO.AddComponent<Image>();
            prevImg.color = new Color(0.22f, 0.22f, 0.27f, 1f);
            var prevBtn = prevGO.AddComponent<Button>();
            prevBtn.targetGraphic = prevImg;
            var prevText = CreateText(prevGO.transform, "<", 14, FontStyle.Bold, TextAnchor.MiddleCenter, ModConfigOrange);
            prevText.rectTransform.anchorMin = Vector2.zero; prevText.rectTransform.anchorMax = Vector2.one;
            prevText.rectTransform.offsetMin = Vector2.zero; prevText.rectTransform.offsetMax = Vector2.zero;

            var nextGO = new GameObject("NextBtn");
            nextGO.transform.SetParent(cGO.transform, false);
            var nextRt = nextGO.AddComponent<RectTransform>();
            nextRt.anchorMin = new Vector2(0.86f, 0.1f); nextRt.anchorMax = new Vector2(1f, 0.9f);
            nextRt.offsetMin = Vector2.zero; nextRt.offsetMax = Vector2.zero;
            var nextImg = nextGO.AddComponent<Image>();
            nextImg.color = new Color(0.22f, 0.22f, 0.27f, 1f);
            var nextBtn = nextGO.AddComponent<Button>();
            nextBtn.targetGraphic = nextImg;
            var nextText = CreateText(nextGO.transform, ">", 14, FontStyle.Bold, TextAnchor.MiddleCenter, ModConfigOrange);
            nextText.rectTransform.anchorMin = Vector2.zero; nextText.rectTransform.anchorMax = Vector2.one;
            nextText.rectTransform.offsetMin = Vector2.zero; nextText.rectTransform.offsetMax = Vector2.zero;

            // These locals are captured by the closures below. idx is shared, mutable state: both
            // arrow handlers change it, and updateValue reads it.
            var entryCopy = entry;
            var enumValuesCopy = enumValues;
            int idx = currentIndex;
            // The mod name is read once, when the row is built. Undo records from this control
            // therefore carry the mod that was selected then, or "Unknown" if none was.
            string modNameForUndo = _modConfigSelectedMod?.Name ?? "Unknown";

            Action updateValue = () =>
            {
                if (enumValuesCopy.Length == 0) return;
                // BoxedValue is read before SetValueFromString runs, so RecordChange receives the
                // value from before the change. Swapping these two steps would record the new
                // value instead.
                ModConfigManager.RecordChange(entryCopy, entryCopy.BoxedValue, modNameForUndo);
                valueText.text = enumValuesCopy[idx];
                ModConfigManager.SetValueFromString(entryCopy, enumValuesCopy[idx]);
                if (_modConfigStatusText != null)
                    _modConfigStatusText.text = ModConfigManager.GetEntryDisplayName(entryCopy) + " = " + enumValuesCopy[idx];
                // With auto-save on, every arrow click writes all preferences.
                if (_modConfigAutoSave) ModConfigManager.SaveAll();
            };

            prevBtn.onClick.AddListener((UnityAction)(() =>
            {
                if (enumValuesCopy.Length == 0) return;
                // Length is added before the modulo so the result never goes negative. With 3
                // values and idx 0 the step gives (0 - 1 + 3) % 3 = 2, which wraps to the last
                // value.
                idx = (idx - 1 + enumValuesCopy.Length) % enumValuesCopy.Length;
                updateValue();
            }));

            nextBtn.onClick.AddListener((UnityAction)(() =>
            {
                if (enumValuesCopy.Length == 0) return;
                // Wraps forward from the last value to the first. With 3 values, idx 2 becomes (2
                // + 1) % 3 = 0.
                idx = (idx + 1) % enumValuesCopy.Length;
                updateValue();
            }));

            // The binding holds no InputField, because this control has only buttons and a label.
            _modConfigSettingBindings.Add((entry, null, null));
        }

        [HideFromIl2Cpp]
        private void CreateTextSettingControl(GameObject rowGO, MelonPreferences_Entry entry)
        {
            var iGO = new GameObject("Input");
            iGO.transform.SetParent(rowGO.transform, false);
            var iRt = iGO.AddComponent<RectTransform>();
            // The field spans the middle 40% of the row's height, slightly shorter than the enum
            // and key controls.
            iRt.anchorMin = new Vector2(0.55f, 0.30f); iRt.anchorMax = new Vector2(0.97f, 0.70f);
            iRt.offsetMin = Vector2.zero; iRt.offsetMax = Vector2.zero;
            iGO.AddComponent<Image>().color = new Color(0.01f, 0.01f, 0.03f, 1f);
            var io2 = iGO.AddComponent<Outline>();
            io2.effectColor = new Color(0.3f, 0.3f, 0.36f, 1f);
            io2.effectDistance = new Vector2(1f, -1f);

            var input = iGO.AddComponent<InputField>();
            input.lineType = InputField.LineType.SingleLine;

            var textComponent = CreateText(iGO.transform, "", 12, FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
            input.textComponent = textComponent;
            textComponent.rectTransform.anchorMin = new Vector2(0.05f, 0f); textComponent.rectTransform.anchorMax = new Vector2(0.95f, 1f);
            textComponent.rectTransform.offsetMin = Vector2.zero; textComponent.rectTransform.offsetMax = Vector2.zero;
            // Both child texts are excluded from raycasts, which leaves hit-testing to the field's
            // own background Image.
            textComponent.raycastTarget = false;

            var phPlaceholder = CreateText(iGO.transform, "enter value", 11, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.58f, 0.58f, 0.66f, 1f));
            phPlaceholder.rectTransform.anchorMin = new Vector2(0.05f, 0f); phPlaceholder.rectTransform.anchorMax = new Vector2(0.95f, 1f);
            phPlaceholder.rectTransform.offsetMin = Vector2.zero; phPlaceholder.rectTransform.offsetMax = Vector2.zero;
            phPlaceholder.raycastTarget = false;

            input.placeholder = phPlaceholder;
            // The field starts with the entry's value as a string. The placeholder shows only
            // while the field's text is empty.
            input.text = ModConfigManager.GetValueAsString(entry);

            // Numeric entries limit typing to decimal-number characters, while other entries
            // accept any text. Parsing is still left to SetValueFromString.
            if (ModConfigManager.IsNumericEntry(entry))
                input.contentType = InputField.ContentType.DecimalNumber;

            EnsureInputReadable(input);

            var entryCopy = entry;
            string modNameForUndo = _modConfigSelectedMod?.Name ?? "Unknown";
            // The handler is attached to onEndEdit, so it runs once when editing finishes, not on
            // every keystroke.
            UnityAction<string> onChanged = (string val) =>
            {
                // The current value is recorded before the parse is attempted.
                ModConfigManager.RecordChange(entryCopy, entryCopy.BoxedValue, modNameForUndo);
                // When the string is rejected, the field is rewritten from the entry's stored
                // value and the handler returns without saving.
                if (!ModConfigManager.SetValueFromString(entryCopy, val))
                {
                    input.text = ModConfigManager.GetValueAsString(entryCopy);
                    if (_modConfigStatusText != null)
                        _modConfigStatusText.text = "Invalid value for " + ModConfigManager.GetEntryDisplayName(entryCopy) + ".";
                    return;
                }
                if (_modConfigStatusText != null)
                    _modConfigStatusText.text = ModConfigManager.GetEntryDisplayName(entryCopy) + " updated.";
                if (_modConfigAutoSave) ModConfigManager.SaveAll();
            };
            input.onEndEdit.AddListener(onChanged);

            _modConfigSettingBindings.Add((entry, null, input));
        }

        [HideFromIl2Cpp]
        private void CreateSliderSettingControl(GameObject rowGO, MelonPreferences_Entry entry)
        {
            var sGO = new GameObject("SliderContainer");
            sGO.transform.SetParent(rowGO.transform, false);
            var sRt = sGO.AddComponent<RectTransform>();
            sRt.anchorMin = new Vector2(0.55f, 0.20f); sRt.anchorMax = new Vector2(0.97f, 0.80f);
            sRt.offsetMin = Vector2.zero; sRt.offsetMax = Vector2.zero;

            // The slider range is guessed from the current value, and the minimum is always 0. For
            // int, a value of at most 1 gives 0–10, at most 10 gives 0–100, at most 100 gives
            // 0–1000, and anything larger gives 0 to twice the value (250 → 0–500). Every non-int
            // type takes the float branch with ranges of 0–2, 0–20, 0–200, or twice the value. A
            // negative value falls in the first band, and the slider clamps it to 0.
            var entryType = ModConfigManager.GetEntryType(entry);
            float current = 0f, minVal = 0f, maxVal = 100f;
            bool isWholeNumber = false;

            if (entryType == typeof(int))
            {
                // If BoxedValue is not a boxed int, the slider starts from 0.
                current = entry.BoxedValue is int v ? v : 0;
                if (current <= 1) { minVal = 0; maxVal = 10; }
                else if (current <= 10) { minVal = 0; maxVal = 100; }
                else if (current <= 100) { minVal = 0; maxVal = 1000; }
                else { minVal = 0; maxVal = current * 2; }
                isWholeNumber = true;
            }
            else
            {
                // A double is narrowed to float here, and any other boxed type starts at 0.
                current = entry.BoxedValue is float v ? v : (entry.BoxedValue is double dv ? (float)dv : 0f);
                if (current <= 1) { minVal = 0; maxVal = 2; }
                else if (current <= 10) { minVal = 0; maxVal = 20; }
                else if (current <= 100) { minVal = 0; maxVal = 200; }
                else { minVal = 0; maxVal = current * 2; }
                isWholeNumber = false;
            }

            var vigGO = new GameObject("ValueInput");
            vigGO.transform.SetParent(sGO.transform, false);
            var vigRt = vigGO.AddComponent<RectTransform>();
            vigRt.anchorMin = new Vector2(0.78f, 0.15f); vigRt.anchorMax = new Vector2(1f, 0.85f);
            vigRt.offsetMin = Vector2.zero; vigRt.offsetMax = Vector2.zero;
            vigGO.AddComponent<Image>().color = new Color(0.04f, 0.04f, 0.06f, 1f);
            var vigo = vigGO.AddComponent<Outline>();
            vigo.effectColor = new Color(0.3f, 0.3f, 0.36f, 1f);
            vigo.effectDistance = new Vector2(1f, -1f);

            var valueInput = vigGO.AddComponent<InputField>();
            valueInput.contentType = InputField.ContentType.DecimalNumber;

            var vText = CreateText(vigGO.transform, "", 11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            valueInput.textComponent = vText;
            vText.rectTransform.anchorMin = new Vector2(0.05f, 0f); vText.rectTransform.anchorMax = new Vector2(0.95f, 1f);
            vText.rectTransform.offsetMin = Vector2.zero; vText.rectTransform.offsetMax = Vector2.zero;

            // Whole numbers are shown truncated. Fractional values are shown with two decimals, so
            // 0.5 displays as "0.50".
            valueInput.text = isWholeNumber ? ((int)current).ToString() : current.ToString("F2");
            EnsureInputReadable(valueInput);

            var sliderGO = new GameObject("Slider");
            sliderGO.transform.SetParent(sGO.transform, false);
            var sliderRt = sliderGO.AddComponent<RectTransform>();
            sliderRt.anchorMin = new Vector2(0f, 0f); sliderRt.anchorMax = new Vector2(0.76f, 1f);
            sliderRt.offsetMin = Vector2.zero; sliderRt.offsetMax = Vector2.zero;
            // The nearly transparent Image gives the slider a graphic across its full rect for
            // pointer hit-testing, while the track stays visible.
            sliderGO.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

            var bgGO = new GameObject("Track");
            bgGO.transform.SetParent(sliderGO.transform, false);
            var bgRt = bgGO.AddComponent<RectTransform>();
            bgRt.anchorMin = new Vector2(0f, 0.35f); bgRt.anchorMax = new Vector2(1f, 0.65f);
            bgRt.offsetMin = Vector2.zero; bgRt.offsetMax = Vector2.zero;
            bgGO.AddComponent<Image>().color = new Color(0.12f, 0.12f, 0.15f, 1f);

            var fillAreaGO = new GameObject("FillArea");
            fillAreaGO.transform.SetParent(sliderGO.transform, false);
            var fillAreaRt = fillAreaGO.AddComponent<RectTransform>();
            fillAreaRt.anchorMin = new Vector2(0f, 0.35f); fillAreaRt.anchorMax = new Vector2(1f, 0.65f);
            // The fill area is inset 5 px on each side.
            fillAreaRt.offsetMin = new Vector2(5f, 0f); fillAreaRt.offsetMax = new Vector2(-5f, 0f);

            var fillGO = new GameObject("Fill");
            fillGO.transform.SetParent(fillAreaGO.transform, false);
            var fillRt = fillGO.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = Vector2.zero; fillRt.offsetMax = Vector2.zero;
            fillGO.AddComponent<Image>().color = ModConfigOrange;

            var handleAreaGO = new GameObject("HandleSlideArea");
            handleAreaGO.transform.SetParent(sliderGO.transform, false);
            var handleAreaRt = handleAreaGO.AddComponent<RectTransform>();
            handleAreaRt.anchorMin = new Vector2(0f, 0f); handleAreaRt.anchorMax = new Vector2(1f, 1f);
            // The handle area is inset 10 px on each side. Since the handle is 20 px wide and
            // centred on its position, this keeps it inside the slider at both ends of the range.
            handleAreaRt.offsetMin = new Vector2(10f, 0f); handleAreaRt.offsetMax = new Vector2(-10f, 0f);

            var handleGO = new GameObject("Handle");
            handleGO.transform.SetParent(handleAreaGO.transform, false);
            var handleRt = handleGO.AddComponent<RectTransform>();
            // The handle's anchors start at x = 0. The Slider moves both anchors to the normalised
            // value, so the handle keeps its 20 px width and stretches to the full height.
            handleRt.sizeDelta = new Vector2(20f, 0f);
            handleRt.anchorMin = new Vector2(0f, 0f);
            handleRt.anchorMax = new Vector2(0f, 1f);
            var handleImg = handleGO.AddComponent<Image>();
            handleImg.color = Color.white;

            var hOul = handleGO.AddComponent<Outline>();
            hOul.effectColor = ModConfigOrange;
            hOul.effectDistance = new Vector2(2f, -2f);

            var slider = sliderGO.AddComponent<Slider>();
            slider.fillRect = fillRt;
            slider.handleRect = handleRt;
            slider.targetGraphic = handleImg;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = minVal;
            slider.maxValue = maxVal;
            slider.wholeNumbers = isWholeNumber;
            // The value is assigned after minValue and maxValue, so it is not clamped to the
            // Slider's default 0–1 range. It is also assigned before any listener is added, so
            // building the control records nothing and saves nothing.
            slider.value = Mathf.Clamp(current, minVal, maxVal);

            var entryCopy = entry;
            // The two flags are shared by both closures. While one closure is writing, the other
            // returns at once, which stops the slider and the box from feeding changes back into
            // each other.
            bool updatingFromInput = false, updatingFromSlider = false;
            string modNameForUndo = _modConfigSelectedMod?.Name ?? "Unknown";

            // onValueChanged fires on every value change while dragging. Each step therefore
            // records an undo entry and, with auto-save on, saves.
            UnityAction<float> onSliderChange = (float val) =>
            {
                if (updatingFromInput) return;
                updatingFromSlider = true;
                valueInput.text = isWholeNumber ? ((int)val).ToString() : val.ToString("F2");
                ModConfigManager.RecordChange(entryCopy, entryCopy.BoxedValue, modNameForUndo);
                // Only int, float and double are assigned. For any other type the entry stays
                // unchanged, though RecordChange has already run.
                if (entryType == typeof(int))
                {
                    entryCopy.BoxedValue = (int)val;
                }
                else if (entryType == typeof(float))
                {
                    entryCopy.BoxedValue = val;
                }
                else if (entryType == typeof(double))
                {
                    entryCopy.BoxedValue = (double)val;
                }
                if (_modConfigStatusText != null)
                    _modConfigStatusText.text = ModConfigManager.GetEntryDisplayName(entryCopy) + " = " + valueInput.text;
                if (_modConfigAutoSave) ModConfigManager.SaveAll();
                updatingFromSlider = false;
            };
            slider.onValueChanged.AddListener(onSliderChange);

            UnityAction<string> onInputChange = (string text) =>
            {
                if (updatingFromSlider) return;
                updatingFromInput = true;
                // Parsed input is clamped to the slider's range. In a 0–100 slider, typing 250
                // stores 100 and rewrites the box to show it.
                if (float.TryParse(text, out float parsed))
                {
                    parsed = Mathf.Clamp(parsed, minVal, maxVal);
                    // Setting the slider value raises onValueChanged at once. Because
                    // updatingFromInput is set, onSliderChange returns early, so the record and
                    // save below happen only once.
                    slider.value = parsed;
                    ModConfigManager.RecordChange(entryCopy, entryCopy.BoxedValue, modNameForUndo);
                    if (entryType == typeof(int))
                    {
                        // The cast truncates toward zero, so typing 7.9 into an int entry stores
                        // 7.
                        entryCopy.BoxedValue = (int)parsed;
                    }
                    else if (entryType == typeof(float))
                    {
                        entryCopy.BoxedValue = parsed;
                    }
                    else if (entryType == typeof(double))
                    {
                        entryCopy.BoxedValue = (double)parsed;
                    }
                    // The box is rewritten in the same format as at setup, so typing "3" for a
                    // float entry displays "3.00".
                    valueInput.text = isWholeNumber ? ((int)parsed).ToString() : parsed.ToString("F2");
                    if (_modConfigStatusText != null)
                        _modConfigStatusText.text = ModConfigManager.GetEntryDisplayName(entryCopy) + " = " + valueInput.text;
                    if (_modConfigAutoSave) ModConfigManager.SaveAll();
                }
                else
                {
                    // Text that does not parse is replaced by the entry's stored value. The slider
                    // and entry are left unchanged.
                    valueInput.text = ModConfigManager.GetValueAsString(entryCopy);
                    if (_modConfigStatusText != null)
                        _modConfigStatusText.text = "Invalid value entered.";
                }
                updatingFromInput = false;
            };
            valueInput.onEndEdit.AddListener(onInputChange);

            // The numeric box is registered as this row's bound InputField.
            _modConfigSettingBindings.Add((entry, null, valueInput));
        }

        [HideFromIl2Cpp]
        private void CreateKeyCodeSettingControl(GameObject rowGO, MelonPreferences_Entry entry)
        {
            var kcGO = new GameObject("KeyCodeBtn");
            kcGO.transform.SetParent(rowGO.transform, false);
            var kcRt = kcGO.AddComponent<RectTransform>();
            kcRt.anchorMin = new Vector2(0.55f, 0.25f); kcRt.anchorMax = new Vector2(0.97f, 0.75f);
            kcRt.offsetMin = Vector2.zero; kcRt.offsetMax = Vector2.zero;
            var btnImg = kcGO.AddComponent<Image>();
            btnImg.color = new Color(0.12f, 0.12f, 0.15f, 1f);
            var kbo2 = kcGO.AddComponent<Outline>();
            kbo2.effectColor = new Color(0.3f, 0.3f, 0.36f, 1f);
            kbo2.effectDistance = new Vector2(1f, -1f);

            var btn = kcGO.AddComponent<Button>();
            btn.targetGraphic = btnImg;

            // The button label starts as the name of the entry's current KeyCode.
            var currentKey = ModConfigManager.GetKeyCodeValue(entry);
            var keyText = CreateText(kcGO.transform, currentKey.ToString(), 12, FontStyle.Bold, TextAnchor.MiddleCenter, ModConfigOrange);
            keyText.rectTransform.anchorMin = Vector2.zero; keyText.rectTransform.anchorMax = Vector2.one;
            keyText.rectTransform.offsetMin = Vector2.zero; keyText.rectTransform.offsetMax = Vector2.zero;

            var entryCopy = entry;
            // This flag blocks a second capture from starting while one is running. The onComplete
            // callback passed to the coroutine clears it on every exit path.
            bool isWaitingForKey = false;

            btn.onClick.AddListener((UnityAction)(() =>
            {
                if (isWaitingForKey) return;
                isWaitingForKey = true;
                keyText.text = "Press any key...";
                keyText.color = Color.yellow;
                btnImg.color = new Color(0.2f, 0.2f, 0.1f, 1f);
                // Unlike the other builders, this one reads the mod name at click time, not when
                // the row is built.
                string modNameForUndo = _modConfigSelectedMod?.Name ?? "Unknown";
                MelonLoader.MelonCoroutines.Start(WaitForKeyPress(entryCopy, keyText, btnImg, modNameForUndo, () =>
                {
                    isWaitingForKey = false;
                }));
            }));

            _modConfigSettingBindings.Add((entry, null, null));
        }

        [HideFromIl2Cpp]
        private IEnumerator WaitForKeyPress(MelonPreferences_Entry entry, Text keyText, Image btnImg, string modNameForUndo, Action onComplete)
        {
            // The five seconds are counted by summing Time.deltaTime, which is scaled by
            // Time.timeScale. The countdown therefore follows game time, not wall-clock time.
            float timeout = 5f;
            float elapsed = 0f;
            while (elapsed < timeout)
            {
                // Every KeyCode is checked each frame. If several keys go down in the same frame,
                // the first in enum order wins.
                foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                {
                    // None and the left, right and middle mouse buttons can never be bound, but
                    // any other key, including higher-numbered mouse buttons, can be.
                    if (key == KeyCode.None || key == KeyCode.Mouse0 || key == KeyCode.Mouse1 || key == KeyCode.Mouse2)
                        continue;
                    if (Input.GetKeyDown(key))
                    {
                        // Escape cancels the capture. The label is restored from the stored key,
                        // the entry is not changed, and Escape itself can never be bound.
                        if (key == KeyCode.Escape)
                        {
                            keyText.text = ModConfigManager.GetKeyCodeValue(entry).ToString();
                            keyText.color = ModConfigOrange;
                            btnImg.color = new Color(0.12f, 0.12f, 0.15f, 1f);
                            if (_modConfigStatusText != null)
                                _modConfigStatusText.text = "Keybind cancelled.";
                            onComplete?.Invoke();
                            yield break;
                        }
                        // The old value is recorded before SetKeyCodeValue overwrites it, matching
                        // the order used by the other controls.
                        ModConfigManager.RecordChange(entry, entry.BoxedValue, modNameForUndo);
                        ModConfigManager.SetKeyCodeValue(entry, key);
                        keyText.text = key.ToString();
                        keyText.color = ModConfigOrange;
                        btnImg.color = new Color(0.12f, 0.12f, 0.15f, 1f);
                        if (_modConfigStatusText != null)
                            _modConfigStatusText.text = ModConfigManager.GetEntryDisplayName(entry) + " = " + key;
                        if (_modConfigAutoSave) ModConfigManager.SaveAll();
                        // Invoking onComplete clears isWaitingForKey in the builder, so the button
                        // can start a new capture.
                        onComplete?.Invoke();
                        yield break;
                    }
                }
                elapsed += Time.deltaTime;
                // Yielding null resumes the loop on the next frame, so keys are polled once per
                // frame.
                yield return null;
            }
            // After the timeout, the label and colours are restored just as for Escape, and the
            // entry is left unchanged.
            keyText.text = ModConfigManager.GetKeyCodeValue(entry).ToString();
            keyText.color = ModConfigOrange;
            btnImg.color = new Color(0.12f, 0.12f, 0.15f, 1f);
            if (_modConfigStatusText != null)
                _modConfigStatusText.text = "Keybind timed out.";
            onComplete?.Invoke();
        }
    }
}
