// Every bank screen names this class as plain UiBuilders from namespace DradeNor, so its namespace
// is imported for the whole assembly here.
global using DradeNor.UI;

using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DradeNor.UI
{
    /// <summary>
    /// Shared builders for the browser frame, pages and buttons of the bank app. Clicks go through
    /// ButtonActionProxy, like the other buttons of the app.
    /// </summary>
    public static class UiBuilders
    {
        private static Font _font;

        /// <summary>
        /// The font every screen uses; the engine's built-in Arial, loaded once.
        /// </summary>
        public static Font GetFont()
        {
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return _font;
        }

        /// <summary>
        /// A full-screen dim layer that holds the browser window and blocks clicks to the game.
        /// </summary>
        public static GameObject CreateDimmer(Transform parent)
        {
            var dimmer = new GameObject("Dimmer");
            dimmer.transform.SetParent(parent, false);
            var rt = dimmer.AddComponent<RectTransform>();
            Stretch(rt);
            dimmer.AddComponent<Image>().color = BankTheme.DimmerBg;
            return dimmer;
        }

        /// <summary>
        /// The browser-style frame: a top bar with the address text and the content area under it.
        /// </summary>
        public static (GameObject window, Transform content, Text urlText) CreateBrowserWindow(Transform parent, Font font, string url)
        {
            var window = new GameObject("BrowserWindow");
            window.transform.SetParent(parent, false);
            Fill(window.AddComponent<RectTransform>(), new Vector2(0.04f, 0.04f), new Vector2(0.96f, 0.96f));
            window.AddComponent<Image>().color = BankTheme.FrameBg;

            var topBar = new GameObject("TopBar");
            topBar.transform.SetParent(window.transform, false);
            var trt = topBar.AddComponent<RectTransform>();
            trt.anchorMin = new Vector2(0f, 1f);
            trt.anchorMax = new Vector2(1f, 1f);
            trt.pivot = new Vector2(0.5f, 1f);
            trt.sizeDelta = new Vector2(0f, 48f);
            trt.anchoredPosition = Vector2.zero;
            topBar.AddComponent<Image>().color = BankTheme.TopBar;

            var urlBar = new GameObject("UrlBar");
            urlBar.transform.SetParent(topBar.transform, false);
            Fill(urlBar.AddComponent<RectTransform>(), new Vector2(0.10f, 0.15f), new Vector2(0.90f, 0.85f));
            urlBar.AddComponent<Image>().color = BankTheme.UrlBar;

            var urlText = MakeText(urlBar.transform, url, 14, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.UrlTextColor, font);
            urlText.rectTransform.offsetMin = new Vector2(12f, 0f);
            urlText.rectTransform.offsetMax = new Vector2(-12f, 0f);

            var content = new GameObject("Content");
            content.transform.SetParent(window.transform, false);
            var crt = content.AddComponent<RectTransform>();
            crt.anchorMin = Vector2.zero;
            crt.anchorMax = Vector2.one;
            crt.offsetMin = Vector2.zero;
            crt.offsetMax = new Vector2(0f, -48f);

            return (window, content.transform, urlText);
        }

        /// <summary>
        /// A full-size page named "TITLE_Page" with its title in the top-left corner.
        /// </summary>
        public static GameObject CreatePagePanel(Transform parent, string title, Font font)
        {
            var page = new GameObject(title + "_Page");
            page.transform.SetParent(parent, false);
            Stretch(page.AddComponent<RectTransform>());
            page.AddComponent<Image>().color = BankTheme.PanelBg;

            var titleText = MakeText(page.transform, title, 26, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.Accent, font);
            titleText.rectTransform.anchorMin = new Vector2(0.03f, 0.88f);
            titleText.rectTransform.anchorMax = new Vector2(0.50f, 0.98f);
            return page;
        }

        /// <summary>
        /// A card holding a RawImage for the passport photo. The caller sets the card's anchors.
        /// </summary>
        public static GameObject CreateAvatarPortraitArea(Transform parent, Font font)
        {
            var area = new GameObject("AvatarPortrait");
            area.transform.SetParent(parent, false);
            Stretch(area.AddComponent<RectTransform>());
            area.AddComponent<Image>().color = BankTheme.CardBg;

            var photo = new GameObject("Portrait");
            photo.transform.SetParent(area.transform, false);
            var prt = photo.AddComponent<RectTransform>();
            prt.anchorMin = Vector2.zero;
            prt.anchorMax = Vector2.one;
            // The top 48 units stay free for the welcome line drawn over the card.
            prt.offsetMin = new Vector2(10f, 10f);
            prt.offsetMax = new Vector2(-10f, -48f);
            photo.AddComponent<RawImage>().color = Color.white;
            return area;
        }

        /// <summary>
        /// A w x h button centred on its parent, y units above (or below, when negative) the
        /// centre. Its GameObject is named after the label, which is how StyleButtonInRoot finds it.
        /// </summary>
        public static Button CreateButton(Transform parent, string label, float y, float w, float h, Action onClick, Font font)
        {
            var go = new GameObject(label);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(0f, y);

            var img = go.AddComponent<Image>();
            img.color = BankTheme.CardBg;
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var proxy = go.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(proxy.Invoke)));

            var txt = MakeText(go.transform, label, 14, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextPrimary, font);
            txt.rectTransform.offsetMin = new Vector2(4f, 0f);
            txt.rectTransform.offsetMax = new Vector2(-4f, 0f);
            return btn;
        }

        /// <summary>
        /// A w x h button pinned to the parent's top-right corner, moved by offset.
        /// </summary>
        public static Button CreateButtonTopRight(Transform parent, string label, float w, float h, Vector2 offset, Action onClick, Font font)
        {
            var btn = CreateButton(parent, label, 0f, w, h, onClick, font);
            var rt = btn.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.one;
            rt.anchorMax = Vector2.one;
            rt.pivot = Vector2.one;
            rt.anchoredPosition = offset;
            return btn;
        }

        /// <summary>
        /// Two buttons side by side with a 24-unit gap, centred at height y.
        /// </summary>
        public static void CreateButtonSplit(Transform parent, string leftLabel, string rightLabel, float y, float w, float h, Action onLeft, Action onRight, Font font)
        {
            float half = w / 2f + 12f;
            CreateButton(parent, leftLabel, y, w, h, onLeft, font).GetComponent<RectTransform>().anchoredPosition = new Vector2(-half, y);
            CreateButton(parent, rightLabel, y, w, h, onRight, font).GetComponent<RectTransform>().anchoredPosition = new Vector2(half, y);
        }

        /// <summary>
        /// A 24-unit check box on go, anchored and pivoted at anchor and moved by position, with its
        /// check mark, and the Toggle on go that shows it, starting off. boxImg is the box.
        /// </summary>
        public static Toggle AddCheckBox(GameObject go, Vector2 anchor, Vector2 position, out Image boxImg)
        {
            var box = new GameObject("Box");
            box.transform.SetParent(go.transform, false);
            var brt = box.AddComponent<RectTransform>();
            brt.anchorMin = brt.anchorMax = anchor;
            brt.pivot = anchor;
            brt.sizeDelta = new Vector2(24f, 24f);
            brt.anchoredPosition = position;
            boxImg = box.AddComponent<Image>();
            boxImg.color = BankTheme.InputBg;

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
            return toggle;
        }

        /// <summary>
        /// Shows a message in a page's error line; an empty message clears it.
        /// </summary>
        public static void SetError(Text errorText, string message)
        {
            if (errorText == null) return;
            errorText.text = message ?? "";
        }

        /// <summary>
        /// A text that fills its parent and takes no clicks; without a font it takes GetFont's.
        /// </summary>
        public static Text MakeText(Transform parent, string content, int size, FontStyle style, TextAnchor anchor, Color color, Font font)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            Stretch(go.AddComponent<RectTransform>());
            var t = go.AddComponent<Text>();
            t.text = content;
            t.font = font ?? GetFont();
            t.fontSize = size;
            t.fontStyle = style;
            t.alignment = anchor;
            t.color = color;
            t.supportRichText = true;
            // Labels never take clicks, so the button or card under them receives them.
            t.raycastTarget = false;
            return t;
        }

        private static void Stretch(RectTransform rt) => Fill(rt, Vector2.zero, Vector2.one);

        /// <summary>
        /// Spans rt exactly from anchor min to anchor max of its parent.
        /// </summary>
        public static void Fill(RectTransform rt, Vector2 min, Vector2 max)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
