/*
 * Byte tags for condition messages, with None at 0.
 */
namespace Shared
{
    public enum EConditionMessageType : byte
    {
        None,
        ScientistCycles,
        ColonistThreshold,
        HappinessThreshold
    }
}
