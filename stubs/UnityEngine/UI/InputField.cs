// Stand-in for Unity's UnityEngine.UI.InputField: keeps its text and raises onValueChanged; onEndEdit is raised by whoever ends the edit (there is no keyboard).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        [SerializeField] string m_Text = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();

        public string text
        {
            get { return m_Text; }
            set
            {
                value ??= "";
                if (m_Text != value)
                {
                    m_Text = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }
}
