using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// Keeps the positions given to the engine ("fake") near zero, where floats are precise: fake =
/// real - Origin. The origin moves in whole grid steps, and each move is handed to the
/// OnOriginShift callbacks, which move the fake positions they hold by minus the shift.
/// </summary>
public static class FloatingOrigin
{
	/// <summary>
	/// The origin stays a multiple of this many blocks.
	/// </summary>
	public const int MinimalGridSize = 256;

	public static Vector3Int Origin;

	/// <summary>
	/// Origin as floats, kept in step with it.
	/// </summary>
	public static Vector3 OriginFloats;

	/// <summary>
	/// Moves the origin to the given real position rounded toward zero to the grid, so a player
	/// placed there stands within one grid step of the fake zero.
	/// </summary>
	public static void SetOriginTo(Vector3 realPosition)
	{
		Vector3Int position = new Vector3Int(realPosition);
		ShiftOrigin(position - position % MinimalGridSize - Origin);
	}

	public static void ShiftOrigin(Vector3Int shift)
	{
		Origin = Origin + shift;
		OriginFloats = Origin.Vector;
		ModLoader.Callbacks.OnOriginShift.Invoke(shift);
	}

	public static Vector3 RealToFake(Vector3 real)
	{
		return real - OriginFloats;
	}

	public static Vector3Int RealToFake(Vector3Int real)
	{
		return real - Origin;
	}

	public static Vector3 FakeToReal(Vector3 fake)
	{
		return fake + OriginFloats;
	}

	public static Vector3Int FakeToReal(Vector3Int fake)
	{
		return fake + Origin;
	}
}
