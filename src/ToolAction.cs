/*
 * Pairs a trigger kind with a click callback; Process invokes it, or does nothing if unset.
 */
using Shared;

public struct ToolAction
{
    public enum TriggerType
    {
        Anything,
        HitType,
        SelectedType
    }

    public TriggerType triggerType;

    public System.Action<PlayerClickedData> onTrigger;

    public void Process(PlayerClickedData data)
    {
        onTrigger?.Invoke(data);
    }
}
