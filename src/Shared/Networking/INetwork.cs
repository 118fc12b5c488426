using Welremex;

namespace Shared.Networking
{
    /// <summary>
    /// One connection to a server, owned by ClientWrapper.
    /// </summary>
    public interface INetwork
    {
        /// <summary>
        /// Fills message with the next received message; false when there is none.
        /// </summary>
        bool TryGetMessage(ref Welremex.Networking.MessageIn message);

        void Send(ByteBuilder data, NetworkMessageReliability reliability);

        void Send(byte[] data, int dataLength, NetworkMessageReliability reliability);

        /// <summary>
        /// Called once per frame after the messages are read.
        /// </summary>
        void OnUpdate();

        void Close();
    }
}
