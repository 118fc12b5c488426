// Stand-in for Unity's coroutine yield instructions: run by UnityEngine.StandIn's frame loop.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal bool done;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
