/*
 * Byte states of a happiness item, from Invalid at 0 to Complete at 3.
 */
namespace Shared
{
    public enum EHappinessItemState : byte
    {
        Invalid,
        Unavailable,
        Available,
        Complete
    }
}
