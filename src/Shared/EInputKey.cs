/*
 * Input actions as uint values running from PrimaryAction at 0 to SelectTabular8 at 52. None is
 * set explicitly, so each value is the member's position in the list.
 */
namespace Shared
{
    public enum EInputKey : uint
    {
        PrimaryAction,
        SecondaryAction,
        RotateObject,
        Escape,
        ToggleInventory,
        ToggleChat,
        ToggleLight,
        ToggleColonyTab,
        MoveForward,
        MoveLeft,
        MoveBack,
        MoveRight,
        Jump,
        Sprint,
        Crouch,
        /// <summary>
        /// Inventory1 to Inventory9 are 15 to 23, so InventoryN equals 14 + N, and Inventory0 comes
        /// after them as 24.
        /// </summary>
        Inventory1,
        Inventory2,
        Inventory3,
        Inventory4,
        Inventory5,
        Inventory6,
        Inventory7,
        Inventory8,
        Inventory9,
        Inventory0,
        StackCrafting,
        InventoryQuickMove,
        PlaceMultipleAreas,
        ToggleQuickStartPopup,
        TakeScreenshot,
        ToggleFlight,
        FlyFast,
        FlySlow,
        FlyUp,
        FlyDown,
        ToggleInterface,
        ToggleStats,
        ToggleDevMenu,
        IncreaseFieldOfView,
        DecreaseFieldOfView,
        ResetFieldOfView,
        ToggleAutoFocus,
        ToggleExtraSmoothMouse,
        ToggleFocusPoint,
        ToggleDevConsole,
        /// <summary>
        /// SelectTabular1 to SelectTabular8 take the values 45 to 52.
        /// </summary>
        SelectTabular1,
        SelectTabular2,
        SelectTabular3,
        SelectTabular4,
        SelectTabular5,
        SelectTabular6,
        SelectTabular7,
        SelectTabular8
    }
}
