/// <summary>
/// Load state of a chunk slot, in the order a chunk passes through them; callers compare by order
/// (states below Data hold no blocks, states from Full on can be meshed against).
/// </summary>
public enum ChunkType
{
    None,
    RequestedData,
    Data,
    ItemTypes,
    Full,
    MakingMesh,
    LightMapped
}
