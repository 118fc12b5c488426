// Stand-in for the UnderwaterFog camera image effect: holds its settings; nothing is drawn.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class UnderwaterFog : MonoBehaviour
    {
        public float startDistance;
    }
}
