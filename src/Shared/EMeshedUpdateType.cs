/*
 * Byte update kinds for meshed objects, with MoveToInterpolated at 0.
 */
namespace Shared
{
    public enum EMeshedUpdateType : byte
    {
        MoveToInterpolated,
        Done,
        Delete,
        AttachPlayer,
        DetachPlayer
    }
}
