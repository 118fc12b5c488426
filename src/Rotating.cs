using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// Picks the rotated variant of a type from the way the player looks, and shows it while
/// hovering.
/// </summary>
public static class Rotating
{
    static MaterialPropertyBlock hoverProperties;

    /// <summary>
    /// 0 to 3 for looking mostly along +x, -x, +z or -z.
    /// </summary>
    static int GetFacing()
    {
        Vector3 forward = PlayerBody.Forward;
        if (Mathf.Abs(forward.x) >= Mathf.Abs(forward.z))
            return forward.x >= 0f ? 0 : 1;
        return forward.z >= 0f ? 2 : 3;
    }

    /// <summary>
    /// The variant facing away from the player; the type itself when it has no variant for that
    /// direction.
    /// </summary>
    public static ushort GetRotatedType(ushort type)
    {
        if (!ItemTypesClient.RotatableData.TryGetValue(type, out ItemTypesClient.RotatableSubTypes subTypes))
            return type;

        ushort rotated;
        switch (GetFacing())
        {
            case 0: rotated = subTypes.typeXPlus; break;
            case 1: rotated = subTypes.typeXMinus; break;
            case 2: rotated = subTypes.typeZPlus; break;
            default: rotated = subTypes.typeZMinus; break;
        }
        return rotated == 0 ? type : rotated;
    }

    /// <summary>
    /// Draws the rotation arrow on the block for this frame, in the given colour and turned the
    /// way GetRotatedType would place it.
    /// </summary>
    public static void OnHoverRotatable(Vector3Int location, Color color)
    {
        if (hoverProperties == null)
            hoverProperties = new MaterialPropertyBlock();
        hoverProperties.SetColor("_SelectionAlbedo", color);

        float[] yaw = { 90f, 270f, 0f, 180f };
        Matrix4x4 matrix = Matrix4x4.TRS(FloatingOrigin.RealToFake(location.Vector), Quaternion.Euler(0f, yaw[GetFacing()], 0f), Vector3.one);
        Graphics.DrawMesh(GameManager.Instance.RotationMesh, matrix, GameManager.Instance.PBSSimpleTransparent, 0, null, 0, hoverProperties);
    }
}
