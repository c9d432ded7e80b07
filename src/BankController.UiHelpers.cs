using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// The small builders every bank screen uses: texts, boxes, toggles and input fields.
    /// </summary>
    public partial class BankController : MonoBehaviour
    {
        private void CacheFont()
        {
            _font = UiBuilders.GetFont();
        }

        /// <summary>
        /// A text that fills its parent; callers move it by changing its anchors and offsets. Without
        /// a colour it takes the theme's primary text colour.
        /// </summary>
        private Text CreateText(Transform parent, string content, int fontSize, FontStyle style, TextAnchor anchor, Color? color = null)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var t = go.AddComponent<Text>();
            t.text = content;
            t.font = _font ?? UiBuilders.GetFont();
            t.fontSize = fontSize;
            t.fontStyle = style;
            t.alignment = anchor;
            t.color = color ?? BankTheme.TextPrimary;
            t.supportRichText = true;
            // Texts never take clicks, so the button or card under them receives them.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// A card-coloured box spanning anchorMin to anchorMax of its parent.
        /// </summary>
        private GameObject CreateBox(Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject("Box");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            go.AddComponent<Image>().color = BankTheme.CardBg;
            return go;
        }

        /// <summary>
        /// A check box with its label to the right; with an empty label the box sits centred in
        /// its area, as the settings rows use it.
        /// </summary>
        private Toggle CreateToggle(Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(string.IsNullOrEmpty(label) ? "Toggle" : label);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            bool hasLabel = !string.IsNullOrEmpty(label);
            var box = new GameObject("Box");
            box.transform.SetParent(go.transform, false);
            var brt = box.AddComponent<RectTransform>();
            brt.anchorMin = brt.anchorMax = new Vector2(hasLabel ? 0f : 0.5f, 0.5f);
            brt.pivot = new Vector2(hasLabel ? 0f : 0.5f, 0.5f);
            brt.sizeDelta = new Vector2(24f, 24f);
            brt.anchoredPosition = Vector2.zero;
            var boxImg = box.AddComponent<Image>();
            boxImg.color = BankTheme.InputBg;
            var outline = box.AddComponent<Outline>();
            outline.effectColor = BankTheme.IsDark ? new Color(0.4f, 0.4f, 0.45f, 1f) : new Color(0.7f, 0.7f, 0.76f, 1f);
            outline.effectDistance = new Vector2(1f, -1f);

            var check = new GameObject("Checkmark");
            check.transform.SetParent(box.transform, false);
            var crt = check.AddComponent<RectTransform>();
            crt.anchorMin = Vector2.zero;
            crt.anchorMax = Vector2.one;
            crt.offsetMin = new Vector2(4f, 4f);
            crt.offsetMax = new Vector2(-4f, -4f);
            var checkImg = check.AddComponent<Image>();
            checkImg.color = BankTheme.Accent;

            var toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = boxImg;
            toggle.graphic = checkImg;
            toggle.isOn = false;

            if (hasLabel)
            {
                var txt = CreateText(go.transform, label, 14, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
                txt.rectTransform.offsetMin = new Vector2(34f, 0f);
            }
            return toggle;
        }

        /// <summary>
        /// A card with a caption on top and an input field below it.
        /// </summary>
        private InputField CreateModalInputCard(Transform parent, string label, string placeholder, Vector2 anchorMin, Vector2 anchorMax)
        {
            var card = CreateBox(parent, anchorMin, anchorMax);
            card.name = label + "Card";
            var outline = card.AddComponent<Outline>();
            outline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.40f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
            outline.effectDistance = new Vector2(1f, -1f);
            return CreateModalInput(card.transform, label, placeholder, new Vector2(0.04f, 0.08f), new Vector2(0.96f, 0.92f));
        }

        /// <summary>
        /// A caption over an input field, together spanning anchorMin to anchorMax.
        /// </summary>
        private InputField CreateModalInput(Transform parent, string label, string placeholder, Vector2 anchorMin, Vector2 anchorMax)
        {
            var holder = new GameObject(label + "Group");
            holder.transform.SetParent(parent, false);
            var hrt = holder.AddComponent<RectTransform>();
            hrt.anchorMin = anchorMin;
            hrt.anchorMax = anchorMax;
            hrt.offsetMin = Vector2.zero;
            hrt.offsetMax = Vector2.zero;

            var caption = CreateText(holder.transform, label, 12, FontStyle.Bold, TextAnchor.LowerLeft, BankTheme.TextSecondary);
            caption.rectTransform.anchorMin = new Vector2(0f, 0.62f);

            var input = BuildInputField(holder.transform, label + "Input", placeholder, 15);
            var irt = input.GetComponent<RectTransform>();
            irt.anchorMin = Vector2.zero;
            irt.anchorMax = new Vector2(1f, 0.58f);
            return input;
        }

        /// <summary>
        /// A compact input field with only a placeholder, for search boxes and small amounts.
        /// </summary>
        private InputField CreateInlineSearchInput(Transform parent, string placeholder, Vector2 anchorMin, Vector2 anchorMax)
        {
            var input = BuildInputField(parent, "SearchInput", placeholder, 13);
            var rt = input.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            return input;
        }

        private InputField BuildInputField(Transform parent, string name, string placeholder, int fontSize)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var bg = go.AddComponent<Image>();
            bg.color = BankTheme.InputBg;

            var ph = CreateText(go.transform, placeholder, fontSize, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
            ph.gameObject.name = "Placeholder";
            ph.rectTransform.offsetMin = new Vector2(10f, 0f);
            ph.rectTransform.offsetMax = new Vector2(-10f, 0f);
            var txt = CreateText(go.transform, "", fontSize, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            txt.rectTransform.offsetMin = new Vector2(10f, 0f);
            txt.rectTransform.offsetMax = new Vector2(-10f, 0f);
            // Typed tags stay plain characters.
            txt.supportRichText = false;

            var input = go.AddComponent<InputField>();
            input.targetGraphic = bg;
            input.textComponent = txt;
            input.placeholder = ph;
            return input;
        }

        /// <summary>
        /// Puts the typed text back in the readable colour and font, whatever changed them.
        /// </summary>
        private void EnsureInputReadable(InputField input)
        {
            if (input == null || input.textComponent == null) return;
            var t = input.textComponent;
            if (t.font == null) t.font = _font ?? UiBuilders.GetFont();
            t.color = BankTheme.TextPrimary;
            t.enabled = true;
        }

        /// <summary>
        /// Resets the field's background and tint states to the input colour, then its text.
        /// </summary>
        private void ForceInputFieldVisualState(InputField input)
        {
            if (input == null) return;
            var bg = input.GetComponent<Image>();
            if (bg != null) bg.color = BankTheme.InputBg;
            var colors = input.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.95f, 0.95f, 0.95f, 1f);
            colors.selectedColor = Color.white;
            input.colors = colors;
            EnsureInputReadable(input);
        }
    }
}
