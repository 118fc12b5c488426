using ColonySurvival.Client;
using Client.NPCs;
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using System.Collections.Generic;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace NPC
{
    /// <summary>
    /// Contains visual body information about the NPC. Doesn't contain types of NPCs, see <see cref="NPCType"/> for that.
    /// </summary>
    public class NPCBody
    {

        /// <summary>
        /// Height offset of the body, needed for all NPC types as they all have different sizes.
        /// </summary>
        private const float BodyHeightOffset = -0.25f;

        /// <summary>
        /// The game object containing the body and body filter. It is parented to your <see cref="Statics.BodyParent"/>. Doesn't include the NPC type visuals (see below)
        /// </summary>
        readonly GameObject body;

        /// <summary>
        /// The current set type of the NPC.
        /// </summary>
        NPCType type;

        /// <summary>
        /// The <see cref="MeshFilter"/> containing the mesh renderer the body of the NPC is renderered with
        /// </summary>
        private MeshFilter bodyFilter;

        /// <summary>
        /// The mesh used by the body
        /// </summary>
        private Mesh bodyMesh;

        /// <summary>
        /// The <see cref="Transform"/> containing the position and rotation information about the body.
        /// </summary>
        private Transform bodyTransform;

        /// <summary>
        /// The speed of the NPC
        /// </summary>
        private float speed;

        /// <summary>
        /// The last time this NPCBody has received a network update.
        /// </summary>
        double lastUpdate;

        /// <summary>
        /// The current local position the body is at.
        /// </summary>
        public Vector3 selfPosition;

        /// <summary>
        /// The current local rotation the body is at.
        /// </summary>
        public Quaternion selfRotation;

        /// <summary>
        /// The current speed the NPC is moving with
        /// </summary>
        Vector3 networkSpeed;
        
        /// <summary>
        /// The position the NPC will move towards, as a network update was already received.
        /// </summary>
        Vector3 networkGoalPosition;

        /// <summary>
        /// The rotation the NPC will rotate towards, as a network update has already been received
        /// </summary>
        Quaternion networkGoalRotation;

        /// <summary>
        /// The current animator being used for the NPC type.
        /// </summary>
        AnimationManager.Animator animator;

        /// <summary>
        /// True if <see cref="NPCBody.UpdateVisualPositionCulled(ref VisualUpdateData)"/> has been called. Once set to false, re-enables the body and restores its transform.
        /// </summary>
        bool wasCulled;

        /// <summary>
        /// A list of transforms that are parented to body (stuff like weapons) that need to get un-parented when doing a ragdoll animation
        /// </summary>
        public List<Transform> ChildsToMoveOnRagdoll;

        public NPCBody(NPCType type, NPCIdentifier npcID)
        {
            Statics.Check();

            this.type = type;
            this.body = Statics.GetNewBody();
            bodyTransform = body.transform;
            bodyFilter = body.GetComponent<MeshFilter>();

            // Just load all the needed things for the specific NPC type

            if (type.TryGetRawSettings(out INPCTypeSettings typeSettings))
            {
                // Any settings that are not normal-NPC settings mark the animator as a zombie;
                // speed stays 0 unless the settings are normal or monster settings.
                animator.IsZombie = !(typeSettings is NPCTypeNormalSettings);
                if (!animator.IsZombie)
                {
                    NPCTypeNormalSettings ntns = (NPCTypeNormalSettings)typeSettings;
                    speed = ntns.movementSpeed;
                }
                else if (typeSettings is NPCTypeMonsterSettings)
                {
                    NPCTypeMonsterSettings ntns = (NPCTypeMonsterSettings)typeSettings;
                    speed = ntns.movementSpeed;
                }
            }

            RefreshMaterial();
        }

        /// <summary>
        /// Calling this method instantly sets the new position and rotation information to be at the new position, skipping any interpolation
        /// </summary>
        public void SetPosition(Vector3 pos, Quaternion rot)
        {
            lastUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            networkGoalPosition = pos;
            // Bodies sit 0.4 above the server position; every place that sets the goal adds the
            // same lift so snapped and interpolated positions agree.
            networkGoalPosition.y += 0.4f;
            this.selfPosition = networkGoalPosition;
            this.selfRotation = networkGoalRotation = rot;

            // The transform takes the floating-origin-relative position, while selfPosition keeps
            // the real world position.
            bodyTransform.SetPositionAndRotation(FloatingOrigin.RealToFake(networkGoalPosition), selfRotation);
        }

        /// <summary>
        /// Sets the new position and rotation information to be the target position of the <see cref="NPCBody"/>.
        /// </summary>
        public void SetNetworkUpdate(Vector3 pos, Quaternion rot, bool isFullyServerControlled)
        {
            // Only NPCs within sqrt(2000), about 44.7 units, of the player get the per-block
            // height offset; server-controlled and distant ones skip the world lookup.
            if (!isFullyServerControlled)
            {
                Vector3 difference = PlayerController.LastRealPosition - pos;
                float distance = difference.x * difference.x + difference.y * difference.y + difference.z * difference.z;
                if (distance < 2000f)
                {
                    NetworkUpdateWithOffset(pos, rot);
                    return;
                }
            }
            NetworkUpdate(pos, rot);
        }

        private void NetworkUpdateWithOffset(Vector3 pos, Quaternion rot)
        {
            float heightOffset = 0;
            if (GameManager.WorldContext.World.TryGetTypeAt(new Vector3Int(pos), out ushort typeInWorld))
            {
                heightOffset = ItemTypesClient.GetNPCHeightOffset(typeInWorld);
            }

            networkGoalPosition = pos;
            networkGoalPosition.y += 0.4f + heightOffset;

            // Per-axis speed is 0.95 times the larger of half the base speed and speed times the
            // gap, so large gaps close faster; for speed 2 and a gap of 3 that is 0.95 * max(1, 6)
            // = 5.7 per second.
            networkSpeed.x = 0.95f * Math.Max(speed * 0.5f, Math.Abs(speed * (networkGoalPosition.x - selfPosition.x)));
            networkSpeed.y = 0.95f * Math.Max(speed * 0.5f, Math.Abs(speed * (networkGoalPosition.y - selfPosition.y)));
            networkSpeed.z = 0.95f * Math.Max(speed * 0.5f, Math.Abs(speed * (networkGoalPosition.z - selfPosition.z)));

            // A gap of 4 or more on any axis snaps instead of sliding; pos.y gets the block offset
            // because SetPosition adds only the 0.4 lift.
            if (Welremex.Helpers.MathHelper.MaxMagnitudeAbs(networkGoalPosition - selfPosition) >= 4)
            {
                //too far, snap to position
                pos.y += heightOffset;
                SetPosition(pos, rot);
            }
            else
            {
                // lastUpdate is refreshed only here or in SetPosition, so the value returned by
                // the visual update measures time since the last server position.
                lastUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
                networkGoalRotation = rot;
            }
        }

        private void NetworkUpdate(Vector3 pos, Quaternion rot)
        {
            networkGoalPosition = pos;
            networkGoalPosition.y += 0.4f;

            networkSpeed.x = 0.95f * Math.Max(speed * 0.5f, Math.Abs(speed * (networkGoalPosition.x - selfPosition.x)));
            networkSpeed.y = 0.95f * Math.Max(speed * 0.5f, Math.Abs(speed * (networkGoalPosition.y - selfPosition.y)));
            networkSpeed.z = 0.95f * Math.Max(speed * 0.5f, Math.Abs(speed * (networkGoalPosition.z - selfPosition.z)));

            if (Welremex.Helpers.MathHelper.MaxMagnitudeAbs(networkGoalPosition - selfPosition) >= 4)
            {
                //too far, snap to position
                SetPosition(pos, rot);
            }
            else
            {
                lastUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
                networkGoalRotation = rot;
            }
        }

        /// <summary>
        /// Called when the NPC needs to be destroyed, removes all visual resources.
        /// </summary>
        public void OnDiscard()
        {
            UnityEngine.Object.Destroy(body);
        }


        /// <summary>
        /// Causes a ragdoll effect instead of destroying the object and removes all visual resources.
        /// </summary>
        public void OnRagdoll()
        {
            // The ragdoll is spawned in floating-origin space, and RagdollTracker can refuse it at
            // that spot; the body is discarded either way.
            Vector3 fakePos = FloatingOrigin.RealToFake(selfPosition);
            if (RagdollTracker.ShouldRagdoll(fakePos))
            {
                NPCMaterial.Get(type, out Material mat, out MaterialPropertyBlock block);
                animator.SpawnRagdoll(fakePos, selfRotation, mat, block, ChildsToMoveOnRagdoll);
            }

            OnDiscard();
        }

        /// <summary>
        /// Sets the type of this NPC. Refreshes the material if needed.
        /// </summary>
        public void SetType(NPCType type)
        {
            if (type.Type != this.type.Type)
            {
                this.type = type;
                RefreshMaterial();
            }
        }

        public struct VisualUpdateData
        {
            /// <summary>
            /// The current time (<see cref="Welremex.Time.SecondsSinceStartDoubleThisFrame"/>)
            /// </summary>
            public double timeNow;

            /// <summary>
            /// The time between this frame and last frame.
            /// </summary>
            public float timeDelta;

            /// <summary>
            /// The current origin (<see cref="FloatingOrigin.Origin"/>), for setting the <see cref="body"/>'s <see cref="Transform.localPosition"/>
            /// </summary>
            public Vector3 origin;

            /// <summary>
            /// The distance to the center of the Chunk the NPC is currently in, for LoD purposes.
            /// </summary>
            public float chunkCenterDistance;
        }

        /// <summary>
        /// Moves and rotates the visible body towards the network goal, updates the animation and mesh,
        /// and returns the seconds since the last network update.
        /// </summary>
        public float UpdateVisualPosition(ref VisualUpdateData data)
        {
            // Coming back from culling, the body is re-enabled and its transform is rebuilt,
            // because culled frames move selfPosition without touching the transform.
            if (wasCulled)
            {
                wasCulled = false;
                body.SetActive(true);
                bodyTransform.localRotation = selfRotation;
                bodyTransform.localPosition = new Vector3(selfPosition.x - data.origin.x, selfPosition.y - data.origin.y, selfPosition.z - data.origin.z);
            }
            if (selfRotation.x != networkGoalRotation.x || selfRotation.y != networkGoalRotation.y || selfRotation.z != networkGoalRotation.z || selfRotation.w != networkGoalRotation.w)
            {
                // Turns at most 360 degrees per second, so a half turn takes at least half a
                // second.
                selfRotation = Quaternion.RotateTowards(selfRotation, networkGoalRotation, (360f * data.timeDelta));
                bodyTransform.localRotation = selfRotation;
            }

            if (selfPosition.x != networkGoalPosition.x || selfPosition.y != networkGoalPosition.y || selfPosition.z != networkGoalPosition.z)
            {
                float deltaX = networkGoalPosition.x - selfPosition.x;
                float deltaY = networkGoalPosition.y - selfPosition.y;
                float deltaZ = networkGoalPosition.z - selfPosition.z;
                // Each axis moves by the smaller of the remaining gap and speed times delta, so it
                // reaches the goal exactly and never overshoots; equal floats then switch the body
                // to Idle.
                float direction = deltaX >= 0f ? 1f : -1f;
                float distance = deltaX * direction;
                float maxStep = networkSpeed.x * data.timeDelta;
                selfPosition.x = selfPosition.x + direction * (distance < maxStep ? distance : maxStep);
                direction = deltaY >= 0f ? 1f : -1f;
                distance = deltaY * direction;
                maxStep = networkSpeed.y * data.timeDelta;
                selfPosition.y = selfPosition.y + direction * (distance < maxStep ? distance : maxStep);
                direction = deltaZ >= 0f ? 1f : -1f;
                distance = deltaZ * direction;
                maxStep = networkSpeed.z * data.timeDelta;
                selfPosition.z = selfPosition.z + direction * (distance < maxStep ? distance : maxStep);
                // Position is written relative to the current origin; Statics.Shift moves every
                // body when the origin itself changes.
                bodyTransform.localPosition = new Vector3(selfPosition.x - data.origin.x, selfPosition.y - data.origin.y, selfPosition.z - data.origin.z);

                animator.DesiredState = AnimationManager.Animator.AnimationState.Walking;
            }
            else
            {
                animator.DesiredState = AnimationManager.Animator.AnimationState.Idle;
            }

            animator.Update(data.timeDelta);
            Mesh mesh = animator.GetMesh(data.chunkCenterDistance);
            // The mesh is swapped only when the animator returns a different one, avoiding a
            // renderer update every frame.
            if(mesh != bodyMesh)
            {
                bodyMesh = mesh;
                bodyFilter.sharedMesh = bodyMesh;
            }
            
            return (float)(data.timeNow - lastUpdate);
        }

        /// <summary>
        /// Called when <see cref="NPCBody.UpdateVisualPosition(ref VisualUpdateData)"/> should not be called anymore for the next few frames,
        /// disables game object as it's not in view anymore.
        /// </summary>
        public float UpdateVisualPositionCulled(ref VisualUpdateData data)
        {
            // Culled bodies are hidden but still move and animate, so they are in the right place
            // and pose when shown again.
            if (!wasCulled)
            {
                wasCulled = true;
                body.SetActive(false);
            }

            if (selfPosition.x != networkGoalPosition.x || selfPosition.y != networkGoalPosition.y || selfPosition.z != networkGoalPosition.z)
            {
                float deltaX = networkGoalPosition.x - selfPosition.x;
                float deltaY = networkGoalPosition.y - selfPosition.y;
                float deltaZ = networkGoalPosition.z - selfPosition.z;
                float direction = deltaX >= 0f ? 1f : -1f;
                float distance = deltaX * direction;
                float maxStep = networkSpeed.x * data.timeDelta;
                selfPosition.x = selfPosition.x + direction * (distance < maxStep ? distance : maxStep);
                direction = deltaY >= 0f ? 1f : -1f;
                distance = deltaY * direction;
                maxStep = networkSpeed.y * data.timeDelta;
                selfPosition.y = selfPosition.y + direction * (distance < maxStep ? distance : maxStep);
                direction = deltaZ >= 0f ? 1f : -1f;
                distance = deltaZ * direction;
                maxStep = networkSpeed.z * data.timeDelta;
                selfPosition.z = selfPosition.z + direction * (distance < maxStep ? distance : maxStep);
                animator.DesiredState = AnimationManager.Animator.AnimationState.Walking;
            }
            else
            {
                animator.DesiredState = AnimationManager.Animator.AnimationState.Idle;
            }

            animator.Update(data.timeDelta); // Mainly incrememt animation time.
            return (float)(data.timeNow - lastUpdate);
        }

        /// <summary>
        /// Gets the <see cref="Transform"/> of the game object. Not thread safe.
        /// </summary>
        public Transform GetTransform()
        {
            return body.transform;
        }

        /// <summary>
        /// Refreshes the <see cref="MeshRenderer.material"/> the <see cref="bodyFilter"/> uses, optimally this shouldn't be called.
        /// </summary>
        private void RefreshMaterial()
        {
            NPCMaterial.Get(this.type, body.GetComponent<MeshRenderer>());
        }

        /// <summary>
        /// Contains code to load shared resources.
        /// </summary>
        [ModLoader.ModManager]
        public static class Statics
        {
            /// <summary>
            /// The transform all body parent transforms are parented to
            /// </summary>
            private static Transform BodyParent;

            /// <summary>
            /// The prefab that all bodies are cloned from.
            /// </summary>
            private static GameObject BodyPrefab;

            /// <summary>
            /// Called by the <see cref="NPCBody"/> constructor. Loads all static state.
            /// </summary>
            public static void Check()
            {
                // Lazily loads the shared prefab and creates the shared parent; both can be
                // recreated if Unity destroyed them, because a destroyed object compares equal to
                // null.
                if (BodyPrefab == null)
                {
                    BodyPrefab = Resources.Load<GameObject>("GenericBodyCollider");
                }

                if (BodyParent == null)
                {
                    BodyParent = new GameObject("NPCBody Parent").transform;
                }
            }
            /// <summary>
            /// Gets a new <see cref="GameObject"/> object, clones from <see cref="BodyPrefab"/>.
            /// </summary>
            public static GameObject GetNewBody()
            {
                return UnityEngine.Object.Instantiate(BodyPrefab, BodyParent);
            }

            [ModLoader.ModCallbackAttribute(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.npcbodyshift")]
            private static void Shift(Vector3Int shift)
            {
                // Nothing to shift until the first body has created the parent.
                if(BodyParent == null)
                {
                    return;
                }

                int iterations = BodyParent.childCount;
                // Bodies are moved opposite to the origin shift so their world placement stays the
                // same relative to the new origin.
                Vector3 shiftVec = -shift.Vector;

                for (int i = 0; i < iterations; i++)
                {
                    BodyParent.GetChild(i).localPosition += (shiftVec);
                }
            }
        }
    }
}
