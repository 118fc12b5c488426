using Welremex.UI;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// Hover detection, run each frame while playing: the interface under the mouse, and the block
/// the player looks at while holding the command tool (its area preview).
/// </summary>
public static class Hovering
{
	private static readonly HoverScanner scanner = new HoverScanner();

	public static void Update()
	{
		scanner.Scan();
		if (Inventory.GetSelectedType() == BlockTypes.BuiltinBlocks.Indices.commandtool)
		{
			bool didHit = PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Bidirectional, out VoxelPhysics.RayHit hit) && hit.HitType == Shared.PlayerClickedData.EHitType.Block;
			Welremex.Tools.ToolJobs.OnHover(didHit ? hit.Voxel.PositionBuild : Vector3Int.invalidPos, didHit ? hit.Voxel.BlockHit : Vector3Int.invalidPos, didHit);
		}
	}
}
