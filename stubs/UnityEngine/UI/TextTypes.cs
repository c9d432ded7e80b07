// Stand-in for Unity's text enums, Font and TextGenerator (UnityEngine namespace): no glyphs; sizes are estimated from character counts.
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
    }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public float lineSpacing;
        public float scaleFactor;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
    }

    public class TextGenerator
    {
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
            => TextGenerator.EstimateHeight(str, settings.fontSize, settings.lineSpacing, settings.generationExtents.x, settings.horizontalOverflow == HorizontalWrapMode.Wrap) * settings.scaleFactor;

        // No font metrics: a character is taken as half the font size wide and a line as 1.15 times the font size high.
        internal static float EstimateHeight(string str, int fontSize, float lineSpacing, float width, bool wrap)
        {
            int lines = 0;
            foreach (var line in (str ?? "").Split('\n'))
                lines += wrap && width > 0f ? System.Math.Max(1, (int)System.Math.Ceiling(line.Length * fontSize * 0.5f / width)) : 1;
            return lines * fontSize * lineSpacing * 1.15f;
        }
    }
}
