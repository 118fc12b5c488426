using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;
using static ModLoader;
using Welremex;

/// <summary> Contains functions for getting block meshes and for compressing UVs into the format used by terrain.shader </summary>
[ModLoader.ModManager]
public static class Rendering
{
    public enum BlockSide
    {
        XPlus,
        XMinus,
        YPlus,
        YMinus,
        ZPlus,
        ZMinus,
        All
    }

    /// <summary> UVs are compressed into a float value in the format x * 4096 + y. This function performs that compression. </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float CompressUV(float x, float y) { return x * 4096f + y; }
    /// <summary> UVs are compressed into a Vector2 in the format x * 4096 + y. This function performs that compression. </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 CompressUV(Vector4 uv)
    {
        return new Vector2(CompressUV(uv.x, uv.y), CompressUV(uv.z, uv.w));
    }

    /// <summary> Stores (Color, Indices). The indices are a lookup into the remapped texture array for the updated im/exSRA channels. </summary>
    static Dictionary<ushort, UShort6> BlockTypeLUTMapping = new Dictionary<ushort, UShort6>();
    /// <summary> Each index corresponds to an entry in the LUT texture. x = color, y = (im, ex) .  </summary>
    static List<(Color32 color, Vector4 uv)> BlockLUT = new List<(Color32 color, Vector4 uv)>();
    /// <summary> Stores meshes of the blocks with changed sides. </summary>
    static Dictionary<MeshImporter.MeshSettings, Mesh> MeshedBlocks = new Dictionary<MeshImporter.MeshSettings, Mesh>();

    /// <summary> How many different texture permutations there are. </summary>
    public static int TotalLUTIndices => BlockLUT.Count;
    /// <summary> The generated Texture LUT. </summary>
    static Texture2D LUTTexture;
    /// <summary> Clears mod state. </summary>
    [ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "clear_lut_texture")]
    static void ClearLUTTexture()
    {
        if(LUTTexture != null)
        {
            GameObject.Destroy(LUTTexture);
            LUTTexture = null;
        }    
    }
    /// <summary> Generates the lut texture after all the items types are defined (which defines the mappings) </summary>
    [ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "create_lut_texture")]
    static void CreateLUTTexture()
    {
        //define the texture
        LUTTexture = new Texture2D(TotalLUTIndices * 3, 1, TextureFormat.RGBA32, false, true);
        LUTTexture.filterMode = FilterMode.Point;
        Color32[] LUTPixels = new Color32[TotalLUTIndices * 3];
        for (int i = 0; i < BlockLUT.Count; i++)
        {
            var b = BlockLUT[i];
            Color32 linear = b.color;
            Vector4 uv = b.uv;

            int x = i * 3;
            // UV components are truncated to whole numbers and split into base-128 digits; for
            // example 300 becomes (2, 44). Each byte holds at most 127 in the low digit, and
            // values of 32768 or more overflow the high byte.
            int xX = (int)uv.x, xY = (int)uv.y, yX = (int)uv.z, yY = (int)uv.w;

            LUTPixels[x++] = linear;
            LUTPixels[x++] = new Color32 { r = (byte)(xX / 128), g = (byte)(xX % 128), b = (byte)(xY / 128), a = (byte)(xY % 128) };
            LUTPixels[x++] = new Color32 { r = (byte)(yX / 128), g = (byte)(yX % 128), b = (byte)(yY / 128), a = (byte)(yY % 128) };
        }
        LUTTexture.SetPixels32(LUTPixels);
        // Passing true makes the texture non-readable and frees its CPU copy, so its pixels can't
        // be read or changed later.
        LUTTexture.Apply(false, true);

        //assign the lut texture to the terrain material
        TerrainMaterial.Get().SetTexture("_Block_LUT", LUTTexture);
    }

    /// <summary>
    /// Fresh collections are assigned instead of cleared, so references taken earlier still see the
    /// old contents. Meshes are destroyed before their dictionary is dropped.
    /// </summary>
    public static void ClearItemTypes()
    {
        BlockTypeLUTMapping = new Dictionary<ushort, UShort6>();
        BlockLUT = new List<(Color32 color, Vector4 uv)>();
        foreach(Mesh m in MeshedBlocks.Values)
        {
            GameObject.Destroy(m);
        }
        MeshedBlocks = new Dictionary<MeshImporter.MeshSettings, Mesh>();
    }

    /// <summary> Points one side of a type at the LUT entry with this color and these UVs, adding the entry when no side uses it yet. </summary>
    public static unsafe void AddMapping(ushort type, BlockSide side, Color32 color, Vector4 uv)
    {
        int index = 0;
        for (; index < BlockLUT.Count; index++)
        {
            var entry = BlockLUT[index];
            if (entry.uv == uv && entry.color.r == color.r && entry.color.g == color.g && entry.color.b == color.b && entry.color.a == color.a)
                break;
        }
        if (index == BlockLUT.Count)
            BlockLUT.Add((color, uv));

        BlockTypeLUTMapping.TryGetValue(type, out UShort6 mapping);
        mapping.Data[(int)side] = (ushort)index;
        BlockTypeLUTMapping[type] = mapping;
    }

    /// <summary> The LUT entry of one side (0..5, XPlus to ZMinus) of a type; 0 for types without a mapping. </summary>
    public static unsafe ushort GetLUTIndex(ushort type, int side)
    {
        return BlockTypeLUTMapping.TryGetValue(type, out UShort6 mapping) ? mapping.Data[side] : (ushort)0;
    }

    /// <summary> Marks the type as using a custom mesh and imports the mesh file if it isn't loaded yet. </summary>
    public static void LoadMesh(ushort type, MeshImporter.MeshSettings key)
    {
        // The flags are set before loading and reset only when the file is missing; a key that is
        // already cached keeps them set.
        ItemTypesClient.HasCustomMesh[type] = true;
        ItemTypesClient.RequiresSpecialAction[type] = true;
        if (MeshedBlocks.ContainsKey(key))
        {
            return;
        }

        if (!GameManager.WorldContext.Files.TryGetByPath(key.MeshPath, out byte[] fileData))
        {
            //no file, fall back to the regular block
            Welremex.Log.WriteWarning("Missing file " + key.MeshPath);
            ItemTypesClient.HasCustomMesh[type] = false;
            ItemTypesClient.RequiresSpecialAction[type] = false;
            return;
        }
        // Meshes are keyed by their settings, so types with equal settings share one Mesh.
        MeshedBlocks[key] = MeshImporter.ImportFile(key, fileData);
    }

    public static bool TryGetMesh(MeshImporter.MeshSettings key, out Mesh mesh)
    {
        return MeshedBlocks.TryGetValue(key, out mesh);
    }

    public static bool TryGetMesh(ItemTypes.ItemType type, out Mesh mesh)
    {
        return TryGetMesh(new MeshImporter.MeshSettings(type), out mesh);
    }

    public struct TypeTextures : System.IEquatable<TypeTextures>
    {
        public Vector2[] indices;
        public Color32 color; 

        public bool Equals(TypeTextures other)
        {
            // Indices are compared by reference, not element by element, and colour alpha is
            // ignored.
            return indices == other.indices && color.r == other.color.r && color.g == other.color.g && color.b == other.color.b;
        }
    }

    private unsafe struct UShort6 
    {
        public fixed ushort Data[6];
    }
}
