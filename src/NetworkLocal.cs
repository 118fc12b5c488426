/*
 * Client transport that connects over TCP to a server on the loopback address at a fixed port.
 * ClientWrapper.InitializeAsLocal installs it only when IsConnected is true. Send forwards packets
 * and counts bytes for NetworkStatistics. TryGetMessage fills the caller's reader one packet at a
 * time, tags it as coming from LocalHost, and schedules a return to the main menu when the socket
 * reports a disconnect. Close sends ClientTerminated before closing the socket.
 */
using System;

using Welremex;
using Welremex.Networking;

using Shared;
using Shared.Networking;

public class NetworkLocal : INetwork
{
    private const int GamePort = 42060;

    private readonly TCPWrapper client;

    /// <summary>
    /// A refused connection or an exception returns without logging, leaving IsConnected false for
    /// the caller to check.
    /// </summary>
    public NetworkLocal()
    {
        try
        {
            this.client = new TCPWrapper();
            if (!this.client.Connect(System.Net.IPAddress.Loopback, GamePort))
                return;
        }
        catch (Exception)
        {
            return;
        }

        Log.Write("[Initializing] Started local networking");
    }

    public bool IsConnected
    {
        get { return this.client.IsConnected; }
    }

    public void OnUpdate()
    {
        if (client != null)
            client.Update();
    }

    public void Close()
    {
        // Nothing is sent when already disconnected; the termination message goes out before the
        // socket closes.
        if (IsConnected)
        {
            using(ByteBuilder data = ByteBuilder.Get()){
                data.Write(ServerMessageType.ClientTerminated);
                Send(data);
            }
            this.client.Close();
        }
    }

    public void Send(byte[] data, int dataLength, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering) {
        this.client.SendPacket(data, dataLength);
        NetworkStatistics.SendBytes(dataLength);
    }

    public void Send(ByteBuilder builder, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering) {
        this.client.SendPacket(builder);
        NetworkStatistics.SendBytes((int)builder.UsedMemoryStream.Length);
    }

    public bool TryGetMessage(ref Welremex.Networking.MessageIn message)
    {
        if (client == null) {
            // The return to the main menu is scheduled on the main thread after a half-second
            // delay rather than run inline.
            ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 0.5); // reload to main menu after a short delay
            return false;
        }
        switch (client.TryReadPacket(message.Reader))
        {
            case TCPWrapper.SocketResult.Disconnected:
                Log.Write("Disconnecting due to tcp socket state");
                ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 0.5); // reload to main menu after a short delay
                return false;

            // Any other result is treated as no packet waiting.
            default:
            case TCPWrapper.SocketResult.NoResult:
                return false;

            case TCPWrapper.SocketResult.Success:
                // The received length is counted before the packet is handed back with the
                // LocalHost sender.
                NetworkStatistics.ReceiveBytes(message.Reader.LengthInt);
                message.Sender = NetworkID.LocalHost;
                return true;
        }
    }
}
