// Stand-in for Unity's script attributes and object flags: markers only, read by the stand-in's Instantiate and AddComponent.
using System;

namespace UnityEngine
{
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    [Flags]
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61
    }
}
