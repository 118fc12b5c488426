/*
 * Byte kinds of entry a tooltip can be hovering, with Item at 0.
 */
namespace Shared
{
    public enum ETooltipHoverType : byte
    {
        Item,
        PlayerRecipe,
        NPCRecipe,
        Science,
        ScienceCondition,
        ScienceUnlock
    }
}
