// Stand-in for Unity's UnityEngine.UI.Dropdown: keeps its options and selected index and raises onValueChanged; no list is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable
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
            // Unlike Unity's Dropdown, which refreshes its caption on each change, this stub only
            // clamps, stores and reports the index.
            set
            {
                if (value != m_Value && m_Options.Count > 0)
                {
                    m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
                    onValueChanged.Invoke(m_Value);
                }
            }
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
            {
                m_Options.Add(new OptionData(option));
            }
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
        }
    }
}
