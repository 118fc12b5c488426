// Stand-in for Unity's UnityEngine.PropertyAttribute: base of inspector attributes, no effect at run time.
using System;

namespace UnityEngine
{
    public abstract class PropertyAttribute : Attribute
    {
    }
}
