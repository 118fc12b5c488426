/*
 * Byte particle types; TrailDefault is the only member, at 0.
 */
namespace Shared
{
    public enum EParticleType : byte
    {
        TrailDefault
    }
}
