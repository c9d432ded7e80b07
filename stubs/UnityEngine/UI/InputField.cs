// Stand-in for UnityEngine.UI.InputField: text with onValueChanged/onEndEdit, mirrored into its textComponent; no typing or caret.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        private string m_Text = "";
        private bool m_Focused;

        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; } = new Color(0.66f, 0.81f, 1f, 0.75f);
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();

        // In Unity onEndEdit fires when the field loses focus, so the host firing it ends the focus too.
        public InputField() => onEndEdit.AddListener(_ => m_Focused = false);

        public string text
        {
            get => m_Text;
            set
            {
                value = value ?? "";
                // The character limit is applied as in Unity, but the content type filters nothing
                // here: an IntegerNumber field keeps letters.
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (m_Text == value) return;
                m_Text = value;
                if (textComponent != null)
                    textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', value.Length) : value;
                if (placeholder != null) placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }

        public bool isFocused => m_Focused && gameObject.activeInHierarchy;

        public void ActivateInputField() => m_Focused = true;
    }
}
