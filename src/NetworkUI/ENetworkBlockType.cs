/*
 * Byte tags for the kinds of block in a network UI layout.
 */
namespace NetworkUI
{
    public enum ENetworkBlockType : byte
    {
        /// <summary>
        /// End takes value 0, so a zero byte reads as End.
        /// </summary>
        End,
        LocalStorage,
        Dropdown,
        Label,
        Toggle,
        EmptySpace,
        Line,
        HorizontalSplit,
        DropdownNoLabel,
        ToggleNoLabel,
        ItemIcon,
        HorizontalRow,
        ButtonCallback,
        InputField
    }
}
