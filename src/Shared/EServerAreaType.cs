/*
 * Byte server-side area types: Default is 0, and ConstructionArea is 1 and carries a
 * ModDocumentation note.
 */
using static ModLoader;

namespace Shared
{
    public enum EServerAreaType : byte
    {
        Default,
        [ModDocumentation("Indicates it should be rendered as a construction area to the client.", "Also marks it to work with the construction job.")]
        ConstructionArea
    }
}
