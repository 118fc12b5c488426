/*
 * Byte tags for network UI actions: a button callback (0) or an input field callback (1).
 */
namespace NetworkUI
{
    public enum ENetworkUIActionType : byte
    {
        ButtonCallback,
        InputFieldCallback
    }
}
