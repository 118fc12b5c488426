using System.Collections.Generic;
using Welremex.UI.SettingsMenu;
using UnityEngine;

/// <summary>
/// Keeps the number of ragdolls and their distance to the camera within the ragdoll setting; each
/// ragdoll is destroyed after its lifetime.
/// </summary>
public static class RagdollTracker
{
    private const float Lifetime = 10f;

    /// <summary>
    /// Indexed by <see cref="SettingsVideo.ERagdoll"/>, from VeryHigh to Minimum.
    /// </summary>
    private static readonly int[] MaxCount = { 64, 32, 16, 8, 4, 0 };
    private static readonly float[] MaxDistance = { 128f, 96f, 64f, 48f, 32f, 0f };

    private static List<GameObject> Ragdolls = new List<GameObject>();

    /// <summary>
    /// Whether a ragdoll may be spawned at the position, relative to the floating origin.
    /// </summary>
    public static bool ShouldRagdoll(Vector3 fakePosition)
    {
        int setting = SavedVariables.Get.Ragdoll;
        // Ragdolls whose lifetime ended compare equal to null.
        Ragdolls.RemoveAll(ragdoll => ragdoll == null);
        return Ragdolls.Count < MaxCount[setting] && Vector3.Distance(fakePosition, PlayerBody.PositionFakeCamera) <= MaxDistance[setting];
    }

    public static void Add(GameObject ragdoll)
    {
        Ragdolls.Add(ragdoll);
        Object.Destroy(ragdoll, Lifetime);
    }
}
