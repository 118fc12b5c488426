using System;
using System.Net;
using System.Net.Sockets;
using Welremex;
using Welremex.Networking;
using Shared;
using Shared.Networking;

/// <summary>
/// Listens on loopback for the hosted server to connect back, then switches to a TCP client over
/// the accepted socket.
/// </summary>
public class NetworkSinglePlayer : INetwork
{
    //open tcplistener waiting for localhost connection
    private TcpListener listener;

    //the client implementation
    private TCPWrapper client;

    //fire this together with setting this networkmanager when connection is acquired AND all textures etc are loaded. Clear it afterwards to not let it drag throughout servers
    private Action OnConnectionComplete;

    /// <summary>
    /// Local port the listener waits on for the hosted server
    /// </summary>
    public int ListenerPort {
        get {
            return (listener.LocalEndpoint as IPEndPoint).Port;
        }
    }

    public NetworkSinglePlayer(Action OnConnectionComplete) {
        this.OnConnectionComplete = OnConnectionComplete;

        try {
            //start listening to localhost, on a port chosen by the system
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();

            Log.Write("[Initializing] Started singleplayer networking");
        } catch (Exception error) {
            // If this fails, listener stays null, and ListenerPort throws when read.
            Log.WriteException("Error starting singleplayer networking. Are you sure the server is running and responsive?", error);
        }
    }

    public void OnUpdate() {
        if (listener != null) {
            //try to accept pending socket requests and switch to the client when found
            if (listener.Pending()) {
                // Only the first pending connection is accepted. The listener is stopped right
                // after, so no further connections are taken.
                client = new TCPWrapper(listener.AcceptSocket());

                listener.Stop();
                listener = null;

                // The callback runs on the main thread and is cleared so it fires only once.
                ThreadManager.InvokeOnMainThread(() => {
                    OnConnectionComplete();
                    OnConnectionComplete = null;
                });
            }
        } else if (client != null) {
            //call update on client method if we are connected already
            if (!client.Update()) {
                Log.WriteWarning("NetworkSingleplayer lost connection in an unintended way.");
                ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 0.5); // reload to main menu after a short delay
                client = null;
            }
        }
    }

    public void Close() {
        if (client != null) {
            if (client.IsConnected) {
                using (ByteBuilder data = ByteBuilder.Get()) {
                    data.Write(ServerMessageType.ClientTerminated);
                    Send(data);
                }
                client.Close();
            }
            Log.WriteWarning("NetworkSingleplayer closed.");
            client = null;
        }

        // Still set only when no server ever connected.
        if (listener != null)
            listener.Stop();
    }

    public void Send(byte[] data, int dataLength, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering) {
        if(client != null)
            client.SendPacket(data, dataLength);
        // Bytes are counted even when there is no client to send them.
        NetworkStatistics.SendBytes(dataLength);
    }

    public void Send(ByteBuilder builder, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering) {
        if (client != null)
            client.SendPacket(builder);
        NetworkStatistics.SendBytes((int)builder.UsedMemoryStream.Length);
    }

    public bool TryGetMessage(ref Welremex.Networking.MessageIn message) {
        if (client == null)
            return false;
        if (!client.IsConnected)
            return false;

        switch (client.TryReadPacket(message.Reader)) {
            case TCPWrapper.SocketResult.Disconnected:
                Log.Write("Disconnecting due to tcp socket state");
                ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 0.5); // reload to main menu after a short delay
                return false;

            default:
            case TCPWrapper.SocketResult.NoResult:
                return false;

            case TCPWrapper.SocketResult.Success:
                NetworkStatistics.ReceiveBytes(message.Reader.LengthInt);
                message.Sender = NetworkID.LocalHost;
                return true;
        }
    }
}
