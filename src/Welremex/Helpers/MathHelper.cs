using UnityEngine;

namespace Welremex.Helpers
{
    /// <summary>
    /// Vector math helpers.
    /// </summary>
    public static class MathHelper
    {
        /// <summary>
        /// The largest absolute component, e.g. (1, -3, 2) gives 3.
        /// </summary>
        public static float MaxMagnitudeAbs(Vector3 vector)
        {
            return Mathf.Max(Mathf.Abs(vector.x), Mathf.Max(Mathf.Abs(vector.y), Mathf.Abs(vector.z)));
        }
    }
}
