// Stand-in for TextMeshPro as the IL2CPP game exposes it (namespace Il2CppTMPro): texts keep their text and settings, nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft; this.topRight = topRight; this.bottomLeft = bottomLeft; this.bottomRight = bottomRight;
        }
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        /// <summary>
        /// Only stored; in TextMesh Pro auto sizing picks the font size that fits the text box, but
        /// here fontSize never changes.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

// The mod's `using TMPro;` lines name this namespace; the text types themselves live in Il2CppTMPro.
namespace TMPro
{
    internal static class NamespaceMarker
    {
    }
}
