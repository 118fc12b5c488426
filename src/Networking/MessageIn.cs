/*
 * Incoming network message: a ByteReader paired with the sender's NetworkID.
 */
using Welremex;

namespace Welremex.Networking
{
    public struct MessageIn
    {
        public ByteReader Reader;

        public NetworkID Sender;
    }
}
