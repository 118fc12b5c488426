/*
 * Byte tags for cached file kinds, from Invalid at 0 to Audio at 9.
 */
namespace Shared
{
    public enum ECachedFileType : byte
    {
        Invalid,
        Binary,
        BlockTextureLinear,
        BlockTextureGamma,
        Icon,
        NPCTextureLinear,
        NPCTextureGamma,
        WaterTexture,
        Mesh,
        Audio
    }
}
