/*
 * Ushort happiness message types, with Invalid at 0.
 */
namespace Shared
{
    public enum EHappinessMessageType : ushort
    {
        Invalid,
        ClientUpdate,
        ServerUpdateWeight
    }
}
