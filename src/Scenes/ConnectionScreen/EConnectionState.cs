/*
 * Connection screen states, numbered implicitly from None at 0 to WaitingOnReloadToMenu at 10.
 */
namespace Scenes.ConnectionScreen
{
    public enum EConnectionState
    {
        None,
        ConnectionAccepted,
        RequestedLoadingData,
        FillingFileTable,
        WaitingForPasswordInput,
        SentPassword,
        FinalFrame,
        Done,
        TriggerReload,
        TriggerTimeOut,
        WaitingOnReloadToMenu
    }
}
