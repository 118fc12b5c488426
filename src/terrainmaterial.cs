/*
 * Builds the terrain materials from named entries that each give four texture paths, and maps each
 * name to four layer indices in shared texture arrays. Initialize reads the entries and queues
 * connection-screen actions that share one Data object. In order, they load each texture once,
 * build the four Texture2DArrays, fill Lookup, record the arrays for cleanup, create the terrain
 * and mesh materials, and let the world renderer pick them up. Each action reads what earlier ones
 * stored, so they depend on running in the order queued.
 */
using System;
using System.Collections.Generic;
using static ModLoader;
using NPC;
using Welremex;
using Scenes.ConnectionScreen;
using UnityEngine;

[ModManager]
public static class TerrainMaterial
{
    /// <summary>
    /// Null until the material-creating action runs.
    /// </summary>
    static Material material;

    public static void Initialize(ByteReader reader)
    {
        // An entry count, then five strings per entry. Object initializers evaluate in source
        // order, so the stream order is key, albedo, emissive, height, normal.
        int count = reader.ReadS32();
        List<TextureMapping> mappings = new List<TextureMapping>(count);

        for (int i = 0; i < count; i++)
        {
            mappings.Add(new TextureMapping()
            {
                key = reader.ReadString(),
                pathAlbedo = reader.ReadString(),
                pathEmissive = reader.ReadString(),
                pathHeight = reader.ReadString(),
                pathNormal = reader.ReadString()
            });
        }

        // Shared by every queued closure; each stage fills fields that the next stage reads.
        Data data = new Data();

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            data.albedoTextures = new TextureArrayPart();
            data.normalTextures = new TextureArrayPart();
            data.heightTextures = new TextureArrayPart();
            data.emissiveTextures = new TextureArrayPart();

            // A path repeated across entries is loaded once, because each part skips names it
            // already holds.
            foreach (var mapping in mappings)
            {
                data.albedoTextures.LoadTexture(mapping.pathAlbedo);
                data.normalTextures.LoadTexture(mapping.pathNormal);
                data.heightTextures.LoadTexture(mapping.pathHeight);
                data.emissiveTextures.LoadTexture(mapping.pathEmissive);
            }
        });

        // Quality is read when Initialize runs, not when the actions run later.
        var quality = SavedVariables.Get.GetTextureQuality();

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            // Albedo is built with linear false, so it is treated as colour data, while the other
            // three arrays use linear true. Combos 0 to 3 set each array's size, filter and mips.
            data.albedoTextureArray = data.albedoTextures.Process(false,quality.GetCombo(0));
        });

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            data.normalTextureArray = data.normalTextures.Process(true,quality.GetCombo(1));
        });

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            data.heightTextureArray = data.heightTextures.Process(true,quality.GetCombo(2));
        });

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            data.emissiveTextureArray = data.emissiveTextures.Process(true,quality.GetCombo(3));
        });

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            foreach (var mapping in mappings)
            {
                string key = mapping.key;
                // x, y, z and w hold the albedo, normal, height and emissive layer indices. A path
                // missing from its array uses the given default texture's layer, or 0 if that is
                // missing too.
                Vector4 value = new Vector4(data.albedoTextureArray.GetIndex(mapping.pathAlbedo,".\\gamedata\\textures\\materials\\blocks\\albedo\\error.png"), data.normalTextureArray.GetIndex(mapping.pathNormal,".\\gamedata\\textures\\materials\\blocks\\normal\\neutral.png"),
                    data.heightTextureArray.GetIndex(mapping.pathHeight,".\\gamedata\\textures\\materials\\blocks\\heightSmoothnessSpecularity\\neutral.png"), data.emissiveTextureArray.GetIndex(mapping.pathEmissive,".\\gamedata\\textures\\materials\\blocks\\emissiveMaskAlpha\\neutral.png"));
                // Dictionary.Add throws on a key already present. Keys within one Initialize must
                // therefore be distinct, and Lookup must be cleared between sessions.
                Lookup.Add(key, value);
            }
        });

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            // The arrays are kept so ClearTerrainMaterial can destroy them.
            texArrays.Add(data.albedoTextureArray.TextureArray);
            texArrays.Add(data.normalTextureArray.TextureArray);
            texArrays.Add(data.heightTextureArray.TextureArray);
            texArrays.Add(data.emissiveTextureArray.TextureArray);
        });

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            material = new Material(Shader.Find("Custom/TerrainShader2"));
            material.SetTexture("_MainTex", data.albedoTextureArray.TextureArray);
            material.SetTexture("_BumpMap", data.normalTextureArray.TextureArray);
            material.SetTexture("_SpecialMap1", data.heightTextureArray.TextureArray);
            material.SetTexture("_SpecialMap2", data.emissiveTextureArray.TextureArray);

            // A second material for instanced meshes, bound to the same four arrays, so blocks and
            // meshes share layer indices.
            meshMaterial = new Material(Shader.Find("Custom/TerrainShaderMeshes"));
            meshMaterial.enableInstancing = true;
            meshMaterial.SetTexture("_MainTex", data.albedoTextureArray.TextureArray);
            meshMaterial.SetTexture("_BumpMap", data.normalTextureArray.TextureArray);
            meshMaterial.SetTexture("_SpecialMap1", data.heightTextureArray.TextureArray);
            meshMaterial.SetTexture("_SpecialMap2", data.emissiveTextureArray.TextureArray);
        });

        ConnectionScreenManager.AddPostFileTableAction(() =>
        {
            // Queued last so the renderer sees both materials.
            WorldRenderer.InitializeMaterial();
        });
    }

    static Dictionary<string, Vector4> Lookup = new Dictionary<string, Vector4>();

    /// <summary>
    /// An unknown name logs an error and falls back to the "error" entry. If that is also missing,
    /// the result is Vector4.zero, so the recursion goes at most one level deep.
    /// </summary>
    public static Vector4 GetUVs(string type)
    {
        if (Lookup.ContainsKey(type))
            return Lookup[type];
        Log.WriteError("Tried to get non-existent material: {0}", type);
        if (type != "error")
            return GetUVs("error");
        else
            return Vector4.zero;
    }

    public static Material Get()
    {
        return material;
    }

    static List<Texture2DArray> texArrays = new List<Texture2DArray>();

    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearterrainmaterial")]
    static void ClearTerrainMaterial()
    {
        Lookup.Clear();

        for (int i = 0; i < texArrays.Count; i++)
        {
            UnityEngine.Object.Destroy(texArrays[i]);
        }
        texArrays.Clear();

        UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(meshMaterial);
    }

    static Material meshMaterial;
    
    public static Material GetMeshesMaterial() {
        return meshMaterial;
    }

    /// <summary>
    /// One entry from the stream: the lookup key and four texture paths.
    /// </summary>
    struct TextureMapping
    {
        public string key;

        public string pathAlbedo;
        public string pathEmissive;
        public string pathHeight;
        public string pathNormal;
    }
    
    /// <summary>
    /// Holds the loaded textures, then the built arrays, between the queued stages.
    /// </summary>
    class Data { 
        public TextureArrayPart albedoTextures;
        public TextureArrayPart emissiveTextures;
        public TextureArrayPart heightTextures;
        public TextureArrayPart normalTextures;

        public TextureArrayWrapper albedoTextureArray;
        public TextureArrayWrapper emissiveTextureArray;
        public TextureArrayWrapper heightTextureArray;
        public TextureArrayWrapper normalTextureArray;
    }

    class TextureArrayPart
    {
        readonly Dictionary<string, Texture2D> LoadedTextures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// A name already held is ignored. A missing file logs a warning, and an exception is
        /// logged and swallowed. Either way the name gets no layer, and GetIndex falls back.
        /// </summary>
        public void LoadTexture(string name)
        {
            try
            {
                if (!LoadedTextures.ContainsKey(name))
                {
                    Texture2D value;
                    if (GameManager.WorldContext.Files.TryGetByPath<Texture2D>(name, out value))
                    {
                        LoadedTextures.Add(name, value);
                    }
                    else
                    {
                        Log.WriteWarning("Missing texture: {0}", name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Failed loading texture [{0}]", ex, name);
            }
        }

        /// <summary>
        /// The wrapper destroys every texture it is given, so a part can be processed only once.
        /// </summary>
        public TextureArrayWrapper Process(bool linear,GameManager.ClientSettingsData.AdvancedVideoSettings.TextureQualityDescription.SettingCombo sets)
        {
            return new TextureArrayWrapper(LoadedTextures, linear, sets);
        }
    }

    class TextureArrayWrapper
    {
        readonly Texture2DArray textureArray;

        public Texture2DArray TextureArray
        {
            get { return textureArray; }
        }


        readonly Dictionary<string, int> textureIndices = new Dictionary<string, int>();

        /// <summary>
        /// Resolution is a power-of-two exponent clamped to 1..13, giving layers of 2 to 8192
        /// pixels; for example, 9 gives 512. The array has one ARGB32 layer per loaded texture.
        /// </summary>
        public TextureArrayWrapper(Dictionary<string, Texture2D> textures, bool linear,GameManager.ClientSettingsData.AdvancedVideoSettings.TextureQualityDescription.SettingCombo sets)
        {
            int resolution = sets.Resolution;
            FilterMode filter = sets.Filter;
            bool genMipMaps = sets.MipMaps;

            resolution = Welremex.Math.Clamp(resolution, 1, 13);
            int sizePerImage = 1;
            while (resolution-- > 0)
            {
                sizePerImage *= 2;
            }
            textureArray = new Texture2DArray(sizePerImage, sizePerImage, textures.Count, TextureFormat.ARGB32, genMipMaps, linear)
            {
                name = string.Format("Array of {0} textures", textures.Count),
                anisoLevel = 16,
                filterMode = filter
            };

            int id = -1;

            Color32[] goalPixels = null;

            foreach (var kvp in textures)
            {
                // The index is assigned before the checks, so a skipped texture still owns a
                // layer, and GetIndex returns that layer for its path.
                id++;
                textureIndices[kvp.Key] = id;
                try
                {
                    // Non-square and non-power-of-two textures are logged and left out, and their
                    // layer keeps whatever the new array holds.
                    if (kvp.Value.width != kvp.Value.height)
                    {
                        Log.WriteError(string.Format("Texture {0} was not square ({1} x {2}", kvp.Key, kvp.Value.width, kvp.Value.height));
                        continue;
                    }

                    if (!Welremex.Math.IsPowerOfTwo(kvp.Value.width))
                    {
                        Log.WriteError(string.Format("Texture {0} wasn't sized a power of two ({1}", kvp.Key, kvp.Value.width));
                        continue;
                    }

                    if (kvp.Value.width == sizePerImage)
                    {
                        // At equal size, mip 0 is copied straight into layer id.
                        Graphics.CopyTexture(kvp.Value, 0, 0, textureArray, id, 0);
                        continue;
                    }
                    else
                    {
                        ScaleCopy(kvp.Value, textureArray, id, ref goalPixels);
                    }
                }
                finally
                {
                    // Runs on every path, including the continue branches, so each source texture
                    // is destroyed by this constructor.
                    UnityEngine.Object.Destroy(kvp.Value);
                }

            }
            // Builds the mips for all layers when requested, and releases the CPU copy.
            textureArray.Apply(genMipMaps, true);

        }

        /// <summary>
        /// Writes source into one layer at goal's width. Equal widths are handled by the caller,
        /// and nothing happens here for them.
        /// </summary>
        static void ScaleCopy(Texture2D source, Texture2DArray goal, int goalIndex, ref Color32[] goalPixels)
        {
            if (goal.width > source.width)
            {
                var sourcePixels = source.GetRawTextureData<ColorARGB32>();
                int sourceWidth = source.width;
                int goalWidth = goal.width;

                if (goalPixels == null || goalPixels.Length != goalWidth * goalWidth)
                {
                    goalPixels = new Color32[goalWidth * goalWidth];
                }

                // The same nearest-neighbour enlargement as in WaterMaterial: source 64 into 256
                // gives cellWidth 4, so each source pixel becomes a 4×4 block.
                int cellWidth = goalWidth / sourceWidth;

                for (int your_y = 0; your_y < sourceWidth; your_y++)
                {
                    int base_sourceIndex = your_y * sourceWidth;

                    int base_goalY = your_y * cellWidth;
                    for (int your_x = 0; your_x < sourceWidth; your_x++)
                    {
                        int sourceIndex = base_sourceIndex + your_x;

                        var source_argb = sourcePixels[sourceIndex];

                        var c = new Color32(source_argb.R, source_argb.G, source_argb.B, source_argb.A);

                        int base_goalX = your_x * cellWidth;

                        for (int yStep = 0; yStep < cellWidth; yStep++)
                        {
                            int goal_y_x = (base_goalY + yStep) * goalWidth;
                            for (int xStep = 0; xStep < cellWidth; xStep++)
                            {
                                goalPixels[goal_y_x + base_goalX + xStep] = c;
                            }
                        }

                    }
                }

                // Writes only mip 0 of the layer; its mips come from the constructor's Apply.
                goal.SetPixels32(goalPixels, goalIndex);

            }
            else if (goal.width < source.width)
            {
                // Halves through the mip chain until a level matches; for example, 2048 to 512
                // copies mip 2. Reaching width 1 logs an error and leaves the layer unfilled.
                int sourceWidthToConsider = source.width;
                int mipLevel = 0;
                while (true) {
                    if (sourceWidthToConsider == goal.width)
                    {
                        Graphics.CopyTexture(source, 0, mipLevel, goal, goalIndex, 0);
                        return;
                    }
                    if (sourceWidthToConsider == 1)
                    {
                        Log.WriteError(string.Format("Couldn't find mip level to scale {0} from {1} width to {2}", source.name, source.width, goal.width));
                        return;
                    }

                    sourceWidthToConsider = sourceWidthToConsider / 2;
                    mipLevel++;
                }
            }

        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 4)]
        struct ColorARGB32
        {
            public byte A;

            public byte R;

            public byte G;

            public byte B;
        }

        /// <summary>
        /// Returns the layer for name, else the layer for fallback, else 0.
        /// </summary>
        public int GetIndex(string name, string fallback)
        {
            int index;
            if (textureIndices.TryGetValue(name, out index))
            {
                return index;
            }
            else if (textureIndices.TryGetValue(fallback, out index))
            {
                return index;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Binds the array to a material under the given property name.
        /// </summary>
        public void SetToMaterial(Material mat, string name)
        {
            mat.SetTexture(name, textureArray);
        }
    }
}
