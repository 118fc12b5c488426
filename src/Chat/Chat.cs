using System.Collections.Generic;

namespace Chat
{
    /// <summary>
    /// Chat commands handled on the client. Mods hand theirs in with Register; text that no command
    /// takes is sent to the server as chat.
    /// </summary>
    public static class Chat
    {
        private static readonly List<IChatCommand> commands = new List<IChatCommand>();

        public static void Register(IChatCommand command)
        {
            commands.Add(command);
        }

        /// <summary>
        /// Asks each command in the order they were registered; the first that takes the text ends
        /// the search.
        /// </summary>
        public static bool TryIfCommand(string chatItem)
        {
            for (int i = 0; i < commands.Count; i++)
            {
                if (commands[i].TryIfCommand(chatItem))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
