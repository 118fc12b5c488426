// Stand-in for Unity's physics: colliders keep their settings; bodies fly under gravity through everything; queries find nothing.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Above = 2,
        Below = 4
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public enum RigidbodyInterpolation
    {
        Interpolate = 1
    }

    public enum CollisionDetectionMode
    {
        ContinuousDynamic = 2
    }

    public struct RaycastHit
    {
        public Collider collider { get; }
    }

    public struct LayerMask
    {
        static readonly string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        // The project's own layers (its settings are not here) take the user slots 8-31 by first use.
        static readonly System.Collections.Generic.List<string> user = new System.Collections.Generic.List<string>();

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = Array.IndexOf(builtin, n);
                if (layer < 0)
                {
                    lock (user)
                    {
                        layer = user.IndexOf(n);
                        // Once 24 names hold the user slots, any further unknown name adds no bit,
                        // as Unity skips a name that has no layer.
                        if (layer < 0 && user.Count < 24)
                        {
                            user.Add(n);
                            layer = user.Count - 1;
                        }
                        layer = layer < 0 ? -1 : layer + 8;
                    }
                }
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public class Collider : Component
    {
        /// <summary>
        /// A zero-size box at the transform position, whatever the collider's size; Unity's bounds
        /// span the collider's world-space extent.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; }
        public float radius { get; } = 0.5f;
        public float height { get; } = 2f;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool freezeRotation { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        /// <summary>One physics step of every active body: gravity, then its velocity; nothing collides.</summary>
        internal static void Simulate(float deltaTime)
        {
            foreach (Rigidbody body in StandIn.Loop.FindAll<Rigidbody>())
            {
                // Mass and drag are read by nothing here, so velocity never decays; Unity damps
                // velocity by drag.
                body.velocity += new Vector3(0f, -9.81f, 0f) * deltaTime;
                body.transform.position += body.velocity * deltaTime;
            }
        }
    }

    public static class Physics
    {
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask) => false;

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
    }
}
