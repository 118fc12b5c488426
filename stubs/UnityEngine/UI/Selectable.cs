// Stand-in for Unity's UnityEngine.UI selectable controls (Selectable, Button, Toggle, Slider, Scrollbar): they keep their values and raise their events; nothing is drawn.
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class Toggle : Selectable
    {
        [SerializeField] bool m_IsOn;

        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn != value)
                {
                    m_IsOn = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }

    public class Slider : Selectable
    {
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] float m_Value;

        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        /// <summary>
        /// In this stub, this is always null and cannot be set; Unity's Slider lets a fill rect be
        /// assigned.
        /// </summary>
        public RectTransform fillRect { get; }

        public float maxValue
        {
            get { return m_MaxValue; }
            set
            {
                m_MaxValue = value;
                this.value = m_Value;
            }
        }

        public float value
        {
            get { return m_Value; }
            set
            {
                // In this stub, the lower bound is always 0; Unity's Slider clamps to its minValue
                // and rounds when wholeNumbers is set.
                float clamped = Mathf.Clamp(value, 0f, m_MaxValue);
                if (m_Value != clamped)
                {
                    m_Value = clamped;
                    onValueChanged.Invoke(clamped);
                }
            }
        }
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] float m_Value;

        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        public float value
        {
            get { return m_Value; }
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (m_Value != clamped)
                {
                    m_Value = clamped;
                    onValueChanged.Invoke(clamped);
                }
            }
        }
    }
}
