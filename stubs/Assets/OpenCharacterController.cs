// Stand-in for the Standard Assets OpenCharacterController: moves its transform; with no colliders in the stand-in world nothing stops it.
using UnityEngine;

namespace StandardAssets.Characters.Physics
{
    public class OpenCharacterController : MonoBehaviour
    {
        [SerializeField]
        private float skinWidth = 0.08f;

        public bool isGrounded;

        public float GetSkinWidth() => skinWidth;

        /// <summary>Moves the whole vector: nothing is hit, so no flags are set and the controller is not grounded.</summary>
        public CollisionFlags Move(Vector3 moveVector)
        {
            Vector3 position = transform.position;
            MoveMajorStep(ref moveVector, true, true, ref position);
            transform.position = position;
            isGrounded = false;
            return CollisionFlags.None;
        }

        /// <summary>Advances currentPosition by the step and leaves none of it over.</summary>
        public void MoveMajorStep(ref Vector3 moveVector, bool canSlide, bool tryGrounding, ref Vector3 currentPosition)
        {
            currentPosition += moveVector;
            moveVector = Vector3.zero;
        }
    }
}
