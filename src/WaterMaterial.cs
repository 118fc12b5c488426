/*
 * Builds the water material once, on demand, from three texture paths received in Initialize,
 * sizing each texture to the texture-quality settings. Get looks each path up in the world's files
 * and passes the texture through ScaleCopy. ScaleCopy reuses it, copies it, enlarges it by pixel
 * repetition or picks a matching mip level, and destroys the original when it returns a new
 * texture. One pixel buffer is shared across the three calls. ClearMaterial runs when the main
 * menu loads and destroys everything, so the next Get rebuilds it.
 */
using System;
using static ModLoader;
using Welremex;
using UnityEngine;

[ModManager]
public static class WaterMaterial
{
    /// <summary>
    /// Null until the first Get, and again after ClearMaterial, which makes Get rebuild it.
    /// </summary>
    static Material material;

    static Texture2D albedoTexture;
    static Texture2D normalTexture;
    static Texture2D heightTexture;
    
    static string albedoPath;
    static string normalPath;
    static string heightPath;

    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearwatermaterial")]
    static void ClearMaterial()
    {
        UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(albedoTexture);
        UnityEngine.Object.Destroy(normalTexture);
        UnityEngine.Object.Destroy(heightTexture);
        material = null;
        albedoTexture = null;
        normalTexture = null;
        heightTexture = null;
    }

    /// <summary>
    /// Byte layout of one raw pixel in A, R, G, B order. It is used to reinterpret the raw data of
    /// 4-byte ARGB textures.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 4)]
    struct ColorARGB32
    {
        public byte A;

        public byte R;

        public byte G;

        public byte B;
    }

    /// <summary>
    /// Reads the albedo, normal and height paths in that order. Nothing is loaded until Get.
    /// </summary>
    public static void Initialize(ByteReader reader)
    {
        albedoPath = reader.ReadString();
        normalPath = reader.ReadString();
        heightPath = reader.ReadString();
    }

    public static Material Get()
    {
        if (material == null)
        {
            material = new Material(Shader.Find("Custom/WaterShader2"));

            var textureQuality = SavedVariables.Get.GetTextureQuality();

            Texture2D original;
            Color32[] goalPixels = null;

            // A path that isn't found leaves that slot unset on the material. Quality combos 4, 5
            // and 6 choose the size for the albedo, normal and height textures.
            if (GameManager.WorldContext.Files.TryGetByPath<Texture2D>(albedoPath, out original)){
                var settings = textureQuality.GetCombo(4);
                albedoTexture = ScaleCopy(original,textureQuality.GetCombo(4),ref goalPixels);
                material.SetTexture("_MainTex", albedoTexture);
            }

            if (GameManager.WorldContext.Files.TryGetByPath<Texture2D>(normalPath, out original)){
                normalTexture = ScaleCopy(original,textureQuality.GetCombo(5),ref goalPixels);
                material.SetTexture("_NormalMap", normalTexture);
            }

            if (GameManager.WorldContext.Files.TryGetByPath<Texture2D>(heightPath, out original)){
                heightTexture = ScaleCopy(original,textureQuality.GetCombo(6),ref goalPixels);
                material.SetTexture("_SpecialMap", heightTexture);
            }

        }
        return material;
    }

    /// <summary>
    /// settings.Resolution is a power-of-two exponent clamped to 3..13, so the result side is 8 to
    /// 8192 pixels; for example, 10 gives 1024. Only widths are compared, so sources are taken to
    /// be square.
    /// </summary>
    public static Texture2D ScaleCopy(Texture2D source, GameManager.ClientSettingsData.AdvancedVideoSettings.TextureQualityDescription.SettingCombo settings,ref Color32[] goalPixels)
    {
        int goalSize = settings.Resolution;
        var genMipMaps = settings.MipMaps;
        FilterMode filter = settings.Filter;

        goalSize = Welremex.Math.Clamp(goalSize, 3, 13);

        int goalWidth = 1;
        while (goalSize-- > 0)
        {
            goalWidth *= 2;
        }

        if (source.width == goalWidth)
        {
            // The source is reused as it is when its mip presence already matches. Apply(true,
            // true) updates the mips and makes the texture no longer readable from the CPU.
            if ((source.mipmapCount > 1) == genMipMaps)
            {
                source.filterMode = filter;
                source.wrapMode = TextureWrapMode.Repeat;
                source.Apply(true, true);

                return source;
            }
            else
            {


                // Same size but the wrong mip setting: a new texture is created and mip 0 is
                // copied in. Apply then regenerates the chain if mips were requested.
                Texture2D output = new Texture2D(source.width, source.height, source.format, genMipMaps, true);

                output.filterMode = filter;
                output.wrapMode = TextureWrapMode.Repeat;

                Graphics.CopyTexture(source, 0, 0, output, 0, 0);
                output.Apply(true, true);

                // Callers must not use source after a new texture is returned.
                GameObject.Destroy(source);

                return output;
            }
        }

        try
        {
            Texture2D goal = new Texture2D(goalWidth, goalWidth, source.format, genMipMaps, true);
            goal.filterMode = filter;
            goal.wrapMode = TextureWrapMode.Repeat;

            if (source.width < goalWidth)
            {
                // Raw data is read as 4-byte ARGB pixels, and the first sourceWidth² entries are
                // mip 0.
                var sourcePixels = source.GetRawTextureData<ColorARGB32>();
                int sourceWidth = source.width;

                // The buffer is reused between calls when the goal size matches, so no new array
                // is made per texture.
                if (goalPixels == null || goalPixels.Length != goalWidth * goalWidth)
                {
                    goalPixels = new Color32[goalWidth * goalWidth];
                }

                // Nearest-neighbour enlargement: each source pixel fills a cellWidth square. With
                // source 4 and goal 16, cellWidth is 4, and source pixel (1,2) fills goal columns
                // 4–7 of rows 8–11.
                int cellWidth = goalWidth / sourceWidth;

                for (int your_y = 0; your_y < sourceWidth; your_y++)
                {
                    int base_sourceIndex = your_y * sourceWidth;

                    int base_goalY = your_y * cellWidth;
                    for (int your_x = 0; your_x < sourceWidth; your_x++)
                    {
                        int sourceIndex = base_sourceIndex + your_x;

                        var source_argb = sourcePixels[sourceIndex];

                        // Reorders the ARGB bytes into Color32's RGBA constructor.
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

                goal.SetPixels32(goalPixels);
            }
            else
            {
                // Downscales by walking the mip chain, where each level halves the width. From
                // 1024 to 256 it stops at mip 2, which is copied into the goal's mip 0.
                int sourceWidthToConsider = source.width;
                int mipLevel = 0;
                while (true)
                {
                    if (sourceWidthToConsider == goalWidth)
                    {
                        Graphics.CopyTexture(source, 0, mipLevel, goal, 0, 0);
                        break;
                    }
                    // With no matching level, the goal is destroyed and the source is returned at
                    // its own size, with filter and wrap set but no Apply.
                    if (sourceWidthToConsider == 1 || mipLevel >= source.mipmapCount - 1)
                    {
                        Log.WriteError(string.Format("Couldn't find mip level to scale {0} from {1} width to {2}", source.name, source.width, goalWidth));
                        GameObject.Destroy(goal);
                        source.filterMode = filter;
                        source.wrapMode = TextureWrapMode.Repeat;
                        return source;
                    }

                    sourceWidthToConsider = sourceWidthToConsider / 2;
                    mipLevel++;
                }
            }
            // Regenerates the mip chain from the filled level and drops the CPU copy.
            goal.Apply(true, true);
            GameObject.Destroy(source);
            return goal;
        }
        finally
        {

        }
    }

}
