/*
 * Pairs a byte kind tag (Invalid, Recipe or NPCType) with a 32-bit payload; a default instance has
 * UnlockType Invalid and Payload 0.
 */
namespace Shared
{
    public struct RecipeUnlockClient
    {
        public enum EType : byte
        {
            Invalid,
            Recipe,
            NPCType
        }

        public RecipeUnlockClient.EType UnlockType;

        public uint Payload;
    }
}
