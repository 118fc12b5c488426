/*
 * Contract for a chat command check that takes one chat string and returns a bool.
 */
namespace Chat
{
    public interface IChatCommand
    {
        bool TryIfCommand(string chatItem);
    }
}
