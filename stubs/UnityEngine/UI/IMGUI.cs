// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, Event, GUIUtility): drawn texts are recorded in EngineHost.GuiTexts for the screen dump.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        /// <summary>
        /// Never null here, and it starts as a Repaint event; in Unity it is null outside OnGUI.
        /// </summary>
        public static Event current { get; set; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }

        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text { get; set; }

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
        }

        // No font metrics here: about half the font size per character and 1.2 lines, plus padding.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int length = content?.text?.Length ?? 0;
            return new Vector2(length * size * 0.5f + padding.horizontal, size * 1.2f + padding.vertical);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), normal = new GUIStyleState { textColor = Color.white } };
        public GUIStyle label { get; set; } = new GUIStyle { padding = new RectOffset(0, 0, 3, 3), normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;

        /// <summary>
        /// Labels and boxes here only record their text, not their rectangle, style or colour, and
        /// DrawTexture records nothing.
        /// </summary>
        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Box(Rect position, string text) => Record(text);
        public static void Box(Rect position, string text, GUIStyle style) => Record(text);
        public static void DrawTexture(Rect position, Texture image) { }

        private static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text)) EngineHost.GuiTexts.Add(text);
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string here; in Unity this property reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
