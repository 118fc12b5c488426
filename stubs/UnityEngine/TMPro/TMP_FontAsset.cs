// Stand-in for TextMesh Pro's font assets (TMP_FontAsset, TMP_MaterialManager): an asset keeps its source font, material and fallback table; a preset gives its shader. Glyphs can't be read here: a source font backed by a file on this machine counts as holding every character, any other font none.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Dynamic
    }

    public class TMP_FontAsset : Object
    {
        bool sourceHasGlyphs;

        public Material material;

        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic)
        {
            return new TMP_FontAsset
            {
                sourceHasGlyphs = font != null && File.Exists(font.name),
                material = new Material(Shader.Find("TextMeshPro/Distance Field"))
            };
        }

        public bool HasCharacter(char character, bool searchFallbacks)
        {
            if (sourceHasGlyphs)
            {
                return true;
            }
            if (searchFallbacks && fallbackFontAssetTable != null)
            {
                foreach (TMP_FontAsset fallback in fallbackFontAssetTable)
                {
                    if (fallback != null && fallback.HasCharacter(character, true))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures)
        {
            missingCharacters = sourceHasGlyphs ? "" : characters;
            return sourceHasGlyphs;
        }
    }

    public static class TMP_MaterialManager
    {
        public static void CopyMaterialPresetProperties(Material source, Material destination)
        {
            destination.shader = source.shader;
        }
    }
}
