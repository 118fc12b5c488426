/*
 * JSON node kinds, with Invalid at 0.
 */
namespace Welremex.JSON
{
    public enum NodeType
    {
        Invalid,
        Object,
        Array,
        Value
    }
}
