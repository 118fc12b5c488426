// Stand-in for Unity's UnityEngine.MonoBehaviour: messages and coroutines driven by UnityEngine.StandIn's frame loop.
using System;
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool msgAwake;
        [NonSerialized] internal bool msgOn;
        [NonSerialized] internal bool msgStarted;

        public Coroutine StartCoroutine(IEnumerator routine) => Loop.StartCoroutine(this, routine);
    }
}
