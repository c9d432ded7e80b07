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
            return UiBuilders.MakeText(parent, content, fontSize, style, anchor, color ?? BankTheme.TextPrimary, _font);
        }

        /// <summary>
        /// A card-coloured box spanning anchorMin to anchorMax of its parent.
        /// </summary>
        private GameObject CreateBox(Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject("Box");
            go.transform.SetParent(parent, false);
            UiBuilders.Fill(go.AddComponent<RectTransform>(), anchorMin, anchorMax);
            go.AddComponent<Image>().color = BankTheme.CardBg;
            return go;
        }

        /// <summary>
        /// A check box with its label to the right; with an empty label the box sits centred in
        /// its area, as the settings rows use it, and is named after its row.
        /// </summary>
        private Toggle CreateToggle(Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(string.IsNullOrEmpty(label) ? parent.name + "Toggle" : label);
            go.transform.SetParent(parent, false);
            UiBuilders.Fill(go.AddComponent<RectTransform>(), anchorMin, anchorMax);

            bool hasLabel = !string.IsNullOrEmpty(label);
            var toggle = UiBuilders.AddCheckBox(go, new Vector2(hasLabel ? 0f : 0.5f, 0.5f), Vector2.zero, out var boxImg);
            var outline = boxImg.gameObject.AddComponent<Outline>();
            outline.effectColor = BankTheme.IsDark ? new Color(0.4f, 0.4f, 0.45f, 1f) : new Color(0.7f, 0.7f, 0.76f, 1f);
            outline.effectDistance = new Vector2(1f, -1f);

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
            UiBuilders.Fill(holder.AddComponent<RectTransform>(), anchorMin, anchorMax);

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
            UiBuilders.Fill(go.AddComponent<RectTransform>(), Vector2.zero, Vector2.one);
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
