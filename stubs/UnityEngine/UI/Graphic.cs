// Stand-in for UnityEngine.UI graphics (Graphic, Text, Image, RawImage) and mesh effects (Shadow, Outline): state only, nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        // Unity gives every UI graphic a RectTransform; one is added here if the object was made without it.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public TextGenerator cachedTextGenerator { get; } = new TextGenerator();

        /// <summary>
        /// No font is passed in, so the height depends only on text, size, line spacing, width and
        /// wrap; Unity's preferredHeight measures the text with its font.
        /// </summary>
        public float preferredHeight => TextGenerator.EstimateHeight(text, fontSize, lineSpacing, rectTransform.rect.width, horizontalOverflow == HorizontalWrapMode.Wrap);

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            fontSize = fontSize, lineSpacing = lineSpacing, scaleFactor = 1f,
            horizontalOverflow = horizontalOverflow, generationExtents = extents
        };
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>
    /// Settings only; in Unity Shadow and Outline change the graphic's mesh to draw the effect.
    /// </summary>
    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow
    {
    }
}
