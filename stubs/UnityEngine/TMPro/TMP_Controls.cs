// Stand-in for TextMesh Pro's controls (TMP_InputField, TMP_Dropdown): they keep their text, options and selected index and raise their events; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [SerializeField] string m_Text = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();

        public TMP_FontAsset fontAsset { get; set; }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_Text != value)
            {
                m_Text = value;
                if (sendCallback)
                {
                    onValueChanged.Invoke(value);
                }
            }
        }

        /// <summary>
        /// In this stub, this only selects the field, and does so at once; unlike TMP_InputField,
        /// it opens no caret or on-screen keyboard and does not check interactable.
        /// </summary>
        public void ActivateInputField()
        {
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;

        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        public List<OptionData> options
        {
            get { return m_Options; }
            set { m_Options = value; }
        }

        public int value
        {
            get { return m_Value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        void Set(int input, bool sendCallback)
        {
            if (input == m_Value || m_Options.Count == 0)
            {
                return;
            }
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            if (sendCallback)
            {
                onValueChanged.Invoke(m_Value);
            }
        }

        /// <summary>
        /// In this stub, this is empty; TMP_Dropdown copies the selected option's text into its
        /// caption here.
        /// </summary>
        public void RefreshShownValue()
        {
        }
    }
}
