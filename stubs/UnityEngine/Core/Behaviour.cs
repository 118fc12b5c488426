// Stand-in for Unity's UnityEngine.Behaviour: a component that can be enabled and disabled.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    if (this is MonoBehaviour mb)
                    {
                        Loop.EnabledChanged(mb);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && go != null && go.activeInHierarchy;
    }
}
