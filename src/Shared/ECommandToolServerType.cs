/*
 * Server command tool types, with Invalid at 0 and MinMaxBlocks at 1.
 */
namespace Shared
{
    public enum ECommandToolServerType
    {
        Invalid,
        MinMaxBlocks
    }
}
