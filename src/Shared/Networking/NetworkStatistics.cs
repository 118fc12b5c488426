using System.Threading;

namespace Shared.Networking
{
    /// <summary>
    /// Totals of the bytes sent and received since start, counted by the network managers.
    /// </summary>
    public static class NetworkStatistics
    {
        static long bytesSent;
        static long bytesReceived;

        public static long BytesSent { get { return Interlocked.Read(ref bytesSent); } }

        public static long BytesReceived { get { return Interlocked.Read(ref bytesReceived); } }

        public static void SendBytes(int count)
        {
            Interlocked.Add(ref bytesSent, count);
        }

        public static void ReceiveBytes(int count)
        {
            Interlocked.Add(ref bytesReceived, count);
        }
    }
}
