/*
 * Client-side block placement and removal with one outstanding request at a time. MakeBlock
 * applies the change locally at once, sends it through RequestBlockChange and sets a queued flag
 * that refuses further actions. OnMakeBlockResult clears that flag, adds returned items to the
 * inventory and, after a successful placement, consumes the placed item; Reset clears the flag
 * without a result. ChangeBlockFromServer applies server-pushed changes to a loaded chunk and
 * refreshes meshes of neighbouring chunks across borders.
 */
using Welremex;
using Shared;
using Shared.Networking;

public static class GameAction
{
  /// <summary>
  /// State of the single pending action; selectedIndex is -1 for removals, so nothing is consumed
  /// when their result arrives.
  /// </summary>
  private static bool hasActionQueued;
  private static int selectedIndex;
  private static ushort selectedType;

  public static bool HasActionQueued
  {
    get
    {
      return GameAction.hasActionQueued;
    }
  }

  /// <summary>
  /// Removal targets the hit block and writes type 0; placement targets the adjacent build position
  /// with data.TypeToBuild. Returns false before any change if an action is already pending or the
  /// position is not loaded.
  /// </summary>
  public static bool MakeBlock(PlayerClickedData data, bool isRemove)
  {
    PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
    Vector3Int position = isRemove ? voxelHit.BlockHit : voxelHit.PositionBuild;
    ushort newType = isRemove ? (ushort) 0 : data.TypeToBuild;
    if (GameAction.hasActionQueued)
    {
      Log.Write("Already have an action queued");
      return false;
    }
    ushort oldType;
    if (!GameManager.WorldContext.World.TryGetTypeAt(position, out oldType))
    {
      Log.WriteError("Failed to change block at {0}, not loaded", position);
      return false;
    }
    ModLoader.Callbacks.OnBlockChange.Invoke(position, oldType, newType);
    if (newType == (ushort) 0)
    {
      ItemTypesClient.SpecialRemove(position, oldType, true);
    }
    else
    {
      ItemTypesClient.SpecialLoad(position, newType, true);
      string onPlaceAudio = ItemTypes.GetType(newType).OnPlaceAudio;
      if (onPlaceAudio != null)
        AudioManager.Play(position.Vector, onPlaceAudio, 1f);
    }
    // The request is sent and the pending state recorded before the local world write; the
    // server's result later settles the inventory.
    GameAction.RequestBlockChange(position, newType, data, true);
    GameAction.hasActionQueued = true;
    GameAction.selectedIndex = isRemove ? -1 : Inventory.GetSelectionIndex();
    GameAction.selectedType = data.TypeSelected;
    GameManager.WorldContext.World.SetTypeAt(position, newType);
    return true;
  }

  public static void RequestBlockChange(
    Vector3Int position,
    ushort type,
    PlayerClickedData data,
    bool isPlayerManual)
  {
    using (ByteBuilder byteBuilder = ByteBuilder.Get())
    {
      byteBuilder.Write(ServerMessageType.BlockChange);
      // Flag byte is 0 for a manual player change and 1 otherwise.
      byteBuilder.Write(isPlayerManual ? (byte) 0 : (byte) 1);
      byteBuilder.Write(position);
      byteBuilder.Write(type);
      data.WriteTo(byteBuilder);
      ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
    }
  }

  public static void OnMakeBlockResult(ByteReader reader)
  {
    GameAction.hasActionQueued = false;
    bool success = reader.ReadBool();
    int count = reader.ReadS32();
    for (int index = 0; index < count; ++index)
    {
      InventoryItem inventoryItem;
      // Items that AddPossible cannot take are passed, via its out value, to
      // ItemManagementAction.CreateStockpileProducedHack.
      if (!Inventory.AddPossible(new InventoryItem(reader), out inventoryItem))
        ItemManagementAction.CreateStockpileProducedHack(inventoryItem);
    }
    // Consumes only after a successful placement: first from the remembered selection slot, and if
    // that fails, one item of the selected type from elsewhere in the inventory.
    if (!success || GameAction.selectedIndex < 0 || Inventory.TryConsumeIndex(GameAction.selectedIndex, GameAction.selectedType, 1))
      return;
    Inventory.TryConsume(GameAction.selectedType, 1);
  }

  public static void Reset()
  {
    GameAction.hasActionQueued = false;
  }

  public static void ChangeBlockFromServer(World world, Vector3Int pos, ushort type)
  {
    if (world == null)
      return;
    Vector3Int position = pos.ToChunk();
    Vector3Byte positionLocal = pos.ToChunkLocal();
    Chunk chunk = world.GetChunk(position);
    if (chunk == null)
      return;
    bool changed = false;
    ushort oldType = 0;
    chunk.LockWrite();
    try
    {
      // Chunks at the ItemTypes stage or later are edited directly under the write lock. Earlier
      // chunks other than None get the change queued instead and changed stays false, so no meshes
      // are refreshed.
      if (chunk.ChunkType >= ChunkType.ItemTypes)
      {
        chunk.SetTypeAtSilently(positionLocal, type, out oldType, out changed);
        ItemTypesClient.SpecialRemove(pos, oldType, true);
        ItemTypesClient.SpecialLoad(pos, type, true);
        ModLoader.Callbacks.OnBlockChange.Invoke(pos, oldType, type);
      }
      else
      {
        if (chunk.ChunkType <= ChunkType.None)
          return;
        world.QueueBlockUpdate(position, positionLocal, type);
      }
    }
    finally
    {
      chunk.UnlockWrite();
    }
    if (!changed)
      return;
    world.TriggerOnBlockChange(pos, oldType, type, true);
    chunk?.RefreshMeshIfNeeded(world);
    // A block on a chunk face also touches the neighbour's mesh: local x = 15 refreshes the chunk
    // 16 units along +x, local x = 0 the one at -16, and likewise for y and z.
    if (positionLocal.x == (byte) 15)
      world.GetChunk(position.Add(16, 0, 0))?.RefreshMeshIfNeeded(world);
    if (positionLocal.y == (byte) 15)
      world.GetChunk(position.Add(0, 16, 0))?.RefreshMeshIfNeeded(world);
    if (positionLocal.z == (byte) 15)
      world.GetChunk(position.Add(0, 0, 16))?.RefreshMeshIfNeeded(world);
    if (positionLocal.x == (byte) 0)
      world.GetChunk(position.Add(-16, 0, 0))?.RefreshMeshIfNeeded(world);
    if (positionLocal.y == (byte) 0)
      world.GetChunk(position.Add(0, -16, 0))?.RefreshMeshIfNeeded(world);
    if (positionLocal.z != (byte) 0)
      return;
    world.GetChunk(position.Add(0, 0, -16))?.RefreshMeshIfNeeded(world);
  }
}
