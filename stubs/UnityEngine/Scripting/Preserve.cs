// Stand-in for Unity's UnityEngine.Scripting: the code-stripping marker, which has no effect here.
using System;

namespace UnityEngine.Scripting
{
    public class PreserveAttribute : Attribute
    {
    }
}
