// Stand-in for UnityEngine, written for this plug-in: TMP_InputField.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// TextMesh Pro also has MultiLineSubmit and MultiLineNewline, which are missing in this
        /// stub.
        /// </summary>
        public enum LineType
        {
            SingleLine = 0,
        }

        /// <summary>Raised with the new text when the text changes.</summary>
        [Serializable]
        public class OnChangeEvent
        {
            /// <summary>
            /// A plain listener list with no RemoveListener, unlike TextMesh Pro's
            /// UnityEvent&amp;lt;string&amp;gt;.
            /// </summary>
            readonly List<Action<string>> m_listeners = new List<Action<string>>();

            public void AddListener(Action<string> call)
            {
                m_listeners.Add(call);
            }

            internal void Invoke(string value)
            {
                foreach (Action<string> call in m_listeners.ToArray()) call(value);
            }
        }

        [SerializeField] string m_text = "";
        [SerializeField] int m_caret;
        bool m_focused;

        [field: SerializeField] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        [field: SerializeField] public TMP_Text textComponent { get; set; }
        [field: SerializeField] public Graphic placeholder { get; set; }
        [field: SerializeField] public RectTransform textViewport { get; set; }
        [field: SerializeField] public LineType lineType { get; set; }
        [field: SerializeField] public bool richText { get; set; } = true;
        [field: SerializeField] public Color caretColor { get; set; } = new Color(0.19607843f, 0.19607843f, 0.19607843f, 1f);
        [field: SerializeField] public bool customCaretColor { get; set; }
        public bool isFocused => m_focused;

        public string text
        {
            get { return m_text; }
            set
            {
                string old = m_text;
                SetTextWithoutNotify(value);
                if (m_text != old) onValueChanged.Invoke(m_text);
            }
        }

        public int caretPosition
        {
            get { return m_caret; }
            set { m_caret = Math.Clamp(value, 0, m_text.Length); }
        }

        public void SetTextWithoutNotify(string input)
        {
            m_text = input ?? "";
            // A single-line field keeps no line breaks.
            if (lineType == LineType.SingleLine) m_text = m_text.Replace("\n", "").Replace("\r", "");
            m_caret = Math.Min(m_caret, m_text.Length);
            if (textComponent != null) textComponent.text = m_text;
            // The placeholder shows only while the field is empty.
            if (placeholder != null) placeholder.enabled = m_text.Length == 0;
        }

        public void ActivateInputField()
        {
            // Focus takes effect at once here, whereas TextMesh Pro activates the field on its
            // next update.
            m_focused = true;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            m_focused = false;
        }
    }
}
