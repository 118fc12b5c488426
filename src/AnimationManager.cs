using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The body animations of NPCs and players, baked as one mesh per frame, and the ragdolls bodies
/// turn into.
/// </summary>
public static class AnimationManager
{
    private const int FrameCount = 16;
    private const float FramesPerSecond = 16f;

    /// <summary>
    /// Loaded on first use, indexed by model (colonist, zombie) and state.
    /// </summary>
    private static Mesh[][] Frames = new Mesh[4][];

    private static Mesh[] GetFrames(bool isZombie, Animator.AnimationState state)
    {
        int index = (isZombie ? 2 : 0) + (int)state;
        if (Frames[index] == null)
        {
            Mesh[] frames = new Mesh[FrameCount];
            for (int i = 0; i < FrameCount; i++)
            {
                frames[i] = Resources.Load<Mesh>(string.Format("NPCAnimations/{0}{1}{2}", isZombie ? "Zombie" : "Colonist", state, i));
            }
            Frames[index] = frames;
        }
        return Frames[index];
    }

    /// <summary>
    /// The animation state of one body.
    /// </summary>
    public struct Animator
    {
        public enum AnimationState
        {
            Idle,
            Walking
        }

        public bool IsZombie;

        /// <summary>
        /// The state the next Update switches to, starting its animation from the first frame.
        /// </summary>
        public AnimationState DesiredState;

        private AnimationState state;
        private float time;

        public void Update(float deltaTime)
        {
            if (state != DesiredState)
            {
                state = DesiredState;
                time = 0f;
            }
            time += deltaTime;
        }

        /// <summary>
        /// The mesh of the current frame. Bodies further than 48 blocks away step by two frames
        /// and further than 96 by four, so their meshes change less often.
        /// </summary>
        public Mesh GetMesh(float distance = 0f)
        {
            int frame = (int)(time * FramesPerSecond) % FrameCount;
            int step = distance > 96f ? 4 : (distance > 48f ? 2 : 1);
            return GetFrames(IsZombie, state)[frame - frame % step];
        }

        /// <summary>
        /// Places a ragdoll of this body's model, with the body's material, and moves the given
        /// transforms (things stuck in the body) onto it.
        /// </summary>
        public void SpawnRagdoll(Vector3 position, Quaternion rotation, Material material, MaterialPropertyBlock block, List<Transform> childsToMove)
        {
            GameObject ragdoll = Object.Instantiate(Resources.Load<GameObject>(IsZombie ? "RagdollZombie" : "RagdollColonist"));
            ragdoll.transform.SetPositionAndRotation(position, rotation);
            foreach (Renderer renderer in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                renderer.sharedMaterial = material;
                renderer.SetPropertyBlock(block);
            }
            if (childsToMove != null)
            {
                for (int i = 0; i < childsToMove.Count; i++)
                {
                    childsToMove[i].SetParent(ragdoll.transform, true);
                }
            }
            RagdollTracker.Add(ragdoll);
        }
    }
}
