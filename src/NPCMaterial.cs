/*
 * Hands out a shared material and property block for each NPC type and caches them by type id. On
 * a cache miss it reads the texture paths and mask colors from the type's settings. It then scans
 * earlier entries to reuse a material with the same textures and, separately, a property block
 * with the same masks, and builds only what is missing. The main-menu callback destroys the
 * materials and empties both caches.
 */
using System.Collections.Generic;
using Welremex;
using static ModLoader;
using Client;
using Client.NPCs;
using UnityEngine;

/// <summary>
/// Builds the NPC materials with their textures and masks (team colors).
/// </summary>
[ModLoader.ModManager]
public static class NPCMaterial
{
    /// <summary>
    /// Keyed by the NPC type id; a hit skips the settings lookup and the scan.
    /// </summary>
    static Dictionary<ushort, LoadedMaterial> perTypeMaterials = new Dictionary<ushort, LoadedMaterial>();
    /// <summary>
    /// Holds one entry per cached type and is searched linearly by value to find a material or
    /// property block to reuse.
    /// </summary>
    static List<LoadedMaterial> loadedMaterials = new List<LoadedMaterial>();
    private struct LoadedMaterial
    {
        public string Albedo, Normal, SpecialTexture1;
        public Material material;
        public Color32 mask0, mask1;
        public MaterialPropertyBlock PropBlock;
    }

    static Shader NPCShader;

    /// <summary>
    /// Gets the correct NPC Material for the type, mask, and normal texture.
    /// This also sets the PropertyBlock.
    /// </summary>
    public static void Get(NPCType npcType, MeshRenderer renderer)
    {
        Get(npcType, out Material mat, out MaterialPropertyBlock propBlock);
        renderer.sharedMaterial = mat;
        renderer.SetPropertyBlock(propBlock);
    }
    /// <summary>
    /// Gets the correct NPC Material for the type, mask, and normal texture.
    /// This also sets the PropertyBlock.
    /// </summary>
    public static void Get(NPCType npcType, SkinnedMeshRenderer renderer)
    {
        Get(npcType, out Material mat, out MaterialPropertyBlock propBlock);
        renderer.sharedMaterial = mat;
        renderer.SetPropertyBlock(propBlock);
    }
    /// <summary>
    /// Gets the correct NPC material for the type, mask, and normal texture.
    /// Additionally returns the PropertyBlock to assign to the renderer.
    /// </summary>
    public static void Get(NPCType npcType, out Material mat, out MaterialPropertyBlock propBlock)
    {
        if(perTypeMaterials.TryGetValue(npcType.Type, out LoadedMaterial mtr))
        {
            mat = mtr.material;
            propBlock = mtr.PropBlock;
            return;
        }

        mat = null;
        propBlock = null;

        // With no settings, or with an unrecognised settings class below, both outputs stay null
        // and nothing is cached, so the next call for this type tries again.
        if (!npcType.TryGetRawSettings(out INPCTypeSettings settings))
        {
            return;
        }

        string a, n, s;
        // Masks stay all-zero for monster settings, so all monster types match the same property
        // block.
        Color32 m0 = default(Color32), m1 = default(Color32);
        if(settings is NPCTypeMonsterSettings monsterSettings)
        {
            a = monsterSettings.albedo;
            n = monsterSettings.normal;
            s = monsterSettings.special;
        }
        else if(settings is NPCTypeNormalSettings normalSettings)
        {
            // Normal NPCs read their textures from static fields, so all normal types share one
            // material and differ only in their masks.
            a = NPCTypeNormalSettings.AlbedoTexture;
            n = NPCTypeNormalSettings.NormalTexture;
            s = NPCTypeNormalSettings.SpecialTexture1;
            m0 = normalSettings.maskColor0;
            m1 = normalSettings.maskColor1;
        }
        else //unknown type
        {
            return;
        }

        mtr = new LoadedMaterial()
        {
            Albedo = a,
            mask0 = m0,
            mask1 = m1,
            Normal = n,
            SpecialTexture1 = s,
        };

        for (int i = 0; i < loadedMaterials.Count; i++)
        {
            LoadedMaterial m = loadedMaterials[i];
            if(mat == null &&
                m.Albedo == a &&
                m.Normal == n &&
                m.SpecialTexture1 == s)
            {
                mat = m.material;
            }
            // Only r, g and b are compared, so masks that differ only in alpha share a block:
            // (255,0,0,0) matches (255,0,0,255).
            if(propBlock == null &&
                m.mask0.r == m0.r && m.mask0.g == m0.g && m.mask0.b == m0.b &&
                m.mask1.r == m1.r && m.mask1.g == m1.g && m.mask1.b == m1.b)
            {
                propBlock = m.PropBlock;
            }
            //we found the exact material
            if (mat != null && propBlock != null)
            {
                break;
            }
        }

        if(mat == null)
        {
            if (NPCShader == null)
            {
                // The shader is looked up once and kept for later calls.
                NPCShader = Shader.Find("Custom/NPCShader");
            }

            mat = new Material(NPCShader);
            mat.SetTexture("_MainTex", GetTexture(a));
            mat.SetTexture("_BumpMap", GetTexture(n));
            mat.SetTexture("_SpecialMap1", GetTexture(s));
            // Instancing lets renderers that share this material but carry different property
            // blocks still batch.
            mat.enableInstancing = true;

        }
        if(propBlock == null)
        {
            propBlock = new MaterialPropertyBlock();
            propBlock.SetColor("_Mask0Color", mtr.mask0);
            propBlock.SetColor("_Mask1Color", mtr.mask1);
        }

        // Stored whether reused or new, so the next call for this type is a cache hit.
        mtr.material = mat;
        mtr.PropBlock = propBlock;
        perTypeMaterials[npcType.Type] = mtr;
        loadedMaterials.Add(mtr);
    }

    //clear out the lookup tables
    [ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.clearnpcmaterial")]
    static void ClearNPCMaterial()
    {
        foreach (LoadedMaterial l in perTypeMaterials.Values)
        {
            GameObject.Destroy(l.material);
        }
        loadedMaterials.Clear();
        perTypeMaterials.Clear();
    }

    private static Texture2D GetTexture(string path)
    {
        // A missing file yields null, so that material slot gets no texture.
        if (GameManager.WorldContext.Files.TryGetByPath(path, out Texture2D texture))
        {
            return texture;
        }
        return null;
    }
}
