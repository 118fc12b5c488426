/*
 * Client side of a game-server connection that runs either over a TCP socket or over Steam
 * peer-to-peer packets to a server Steam ID; a null serverSocket selects the peer-to-peer path
 * throughout. Both constructors send a first packet with the client version, the Steam ID and the
 * queued password, and move to Authorizing. OnConnectionMade answers the server's reply once, with
 * an auth ticket or a -1 marker. SetAuthorized marks the link Authorized and publishes it through
 * Steam presence and favorites. Close cancels the ticket, sends a final message and tears down the
 * transport.
 */
using Welremex.Networking;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Networking;
using Steamworks;
using System;
using System.Linq;
using System.Net;
using static VersionTracker;

public class NetworkSteam : INetwork
{
  /// <summary>
  /// Gates TryGetMessage and most of Close: nothing is read or torn down while it is None.
  /// </summary>
  private NetworkSteam.ConnectionState gameServerConnection;
  private ulong serverID;
  private readonly byte[] flushMessage = BitConverter.GetBytes((ushort) 18);
  private bool sentTicket;
  private bool requiredTicket;
  /// <summary>
  /// Set by SendInternal when a ReliableWithBuffering peer-to-peer message goes out; OnUpdate then
  /// sends flushMessage once and clears it.
  /// </summary>
  private bool toFlushBuffer;
  private HAuthTicket ticket;
  /// <summary>
  /// Receive buffer for the peer-to-peer path only; the TCP path reads into packetReader instead,
  /// and packet stays null there.
  /// </summary>
  private Welremex.ByteBuilder packet;
  private Welremex.ByteReader packetReader;
  private TCPWrapper serverSocket;

  private CSteamID ServerID => new CSteamID(this.serverID);

  public NetworkSteam(TCPWrapper serverSocket)
  {
    Welremex.Log.Write(string.Format("Set steam server by IP to {0}", serverSocket.Client.RemoteEndPoint as IPEndPoint));
    this.serverSocket = serverSocket;
    this.packetReader = Welremex.ByteReader.Get();
    this.SendInitialPacket();
  }

  public NetworkSteam(ulong steamID)
  {
    this.packet = Welremex.ByteBuilder.Get();
    this.serverID = steamID;
    Welremex.Log.Write<ulong>("Set Server to ID = {0}", this.serverID);
    this.SendInitialPacket();
  }

  /// <summary>
  /// Returns at most one message per call. On the peer-to-peer path the message reader points into
  /// packet's backing array, so its bytes hold only until the next read overwrites them; on TCP the
  /// message gets the shared packetReader itself.
  /// </summary>
  public bool TryGetMessage(ref Welremex.Networking.MessageIn message)
  {
    uint pcubMsgSize = 0;
    if (this.gameServerConnection > NetworkSteam.ConnectionState.None)
    {
      if (this.serverSocket == null)
      {
        if (SteamNetworking.IsP2PPacketAvailable(out pcubMsgSize))
        {
          // Grows the buffer to the pending size so ReadP2PPacket can write straight into its
          // backing array.
          this.packet.EnsureCapacity((int) pcubMsgSize);
          CSteamID psteamIDRemote;
          if (SteamNetworking.ReadP2PPacket(this.packet.UsedMemoryStream.GetBuffer(), pcubMsgSize, out pcubMsgSize, out psteamIDRemote))
          {
            NetworkStatistics.ReceiveBytes((int) pcubMsgSize);
            message.Reader.SetData(this.packet.UsedMemoryStream.GetBuffer(), 0, (int) pcubMsgSize);
            message.Sender = NetworkID.Server;
            return true;
          }
        }
      }
      else
      {
        switch (this.serverSocket.TryReadPacket(this.packetReader))
        {
          case TCPWrapper.SocketResult.Success:
            NetworkStatistics.ReceiveBytes(this.packetReader.LengthInt);
            message.Reader = this.packetReader;
            message.Sender = NetworkID.Server;
            return true;
          // A dropped socket sends the game back to the main menu and reports no message; any
          // other result also reports none.
          case TCPWrapper.SocketResult.Disconnected:
            Welremex.Log.Write("Disconnecting due to tcp socket state");
            GameManager.ReloadToMainMenu();
            break;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// On peer-to-peer, any number of buffered sends since the last update lead to one flush. The
  /// flush goes out as plain Reliable, so it doesn't set toFlushBuffer again.
  /// </summary>
  public void OnUpdate()
  {
    if (this.serverSocket == null)
    {
      if (this.toFlushBuffer)
        this.Send(this.flushMessage, this.flushMessage.Length, NetworkMessageReliability.Reliable);
      this.toFlushBuffer = false;
    }
    else
      this.serverSocket.Update();
  }

  /// <summary>
  /// Returns true only on the first call after the handshake, when the state moves on from
  /// Authorizing. The connect string has the form _ID_5_IP_10_P_20 for ID 5, IP 10 and port 20.
  /// </summary>
  public bool SetAuthorized(ulong serverID, uint serverIP, ushort serverPort)
  {
    bool firstAuthorization = this.gameServerConnection == NetworkSteam.ConnectionState.Authorizing;
    this.gameServerConnection = NetworkSteam.ConnectionState.Authorized;
    string connectString = string.Format("_ID_{0}_IP_{1}_P_{2}", serverID, serverIP, serverPort);
    SteamFriends.SetRichPresence("connect", connectString);
    SteamFriends.SetRichPresence("steam_player_group", connectString);
    SteamUser.AdvertiseGame(new CSteamID(serverID), serverIP, serverPort);
    // An IP of zero skips the favorites entry; the timestamp is whole seconds since the Unix
    // epoch.
    if (serverIP != 0U)
    {
      uint unixTimestamp = (uint) DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
      SteamMatchmaking.AddFavoriteGame(new AppId_t(0U), serverIP, serverPort, serverPort, 2U, unixTimestamp);
    }
    return firstAuthorization;
  }

  /// <summary>
  /// Handles the server's reply to the first packet: a version as three ints, a ticket-required
  /// flag, then a uint and a ushort read only to advance the reader. It answers once per connection
  /// because sentTicket stays set until Close, and returns false on a repeat or a refused version.
  /// </summary>
  public bool OnConnectionMade(Welremex.ByteReader r)
  {
    if (this.sentTicket)
      return false;
    this.sentTicket = true;
    VersionTracker.Version version = new VersionTracker.Version(r.ReadS32(), r.ReadS32(), r.ReadS32(), -1);
    this.requiredTicket = r.ReadBool();
    r.ReadU32();
    r.ReadU16();
    if (VersionTrackerClient.IsConnectable(version))
    {
      if (this.requiredTicket)
      {
        // The ticket goes into a 1024-byte buffer, and only the pcbTicket bytes written are sent,
        // prefixed by their length.
        byte[] pTicket = new byte[1024];
        uint pcbTicket;
        this.ticket = SteamUser.GetAuthSessionTicket(pTicket, 1024, out pcbTicket);
        using (Welremex.ByteBuilder data = Welremex.ByteBuilder.Get())
        {
          data.Write((Shared.Networking.ServerMessageType) 23);
          data.Write((int) pcbTicket);
          data.Write(pTicket, 0, (int) pcbTicket);
          this.Send(data, NetworkMessageReliability.Reliable);
        }
      }
      else
      {
        using (Welremex.ByteBuilder data = Welremex.ByteBuilder.Get())
        {
          data.Write((Shared.Networking.ServerMessageType) 23);
          data.Write(-1);
          this.Send(data, NetworkMessageReliability.Reliable);
        }
      }
      return true;
    }
    ConnectionScreenManager.OnRefused((Shared.Networking.ConnectionRefusalReason) 4);
    return false;
  }

  public void Send(byte[] data, int dataLength, NetworkMessageReliability reliability)
  {
    this.SendInternal(data, dataLength, reliability);
  }

  public void Send(Welremex.ByteBuilder data, NetworkMessageReliability reliability)
  {
    // GetBuffer can be longer than what was written, so the stream length limits the send to the
    // used bytes.
    this.SendInternal(data.UsedMemoryStream.GetBuffer(), (int) data.UsedMemoryStream.Length, reliability);
  }

  /// <summary>
  /// Cancels a nonzero ticket only when Authorized, sends a final unreliable message and resets the
  /// state so a later handshake can run; the packet buffer is handed back to the pool even when no
  /// connection was open.
  /// </summary>
  public void Close()
  {
    if (this.gameServerConnection > NetworkSteam.ConnectionState.None)
    {
      if (this.gameServerConnection == NetworkSteam.ConnectionState.Authorized)
      {
        Welremex.Log.Write<uint>("Canceling ticket {0}", this.ticket.m_HAuthTicket);
        if (this.ticket.m_HAuthTicket != 0U)
        {
          SteamUser.CancelAuthTicket(this.ticket);
          this.ticket = new HAuthTicket();
        }
      }
      using (Welremex.ByteBuilder data = Welremex.ByteBuilder.Get())
      {
        data.Write((Shared.Networking.ServerMessageType) 8);
        this.Send(data, NetworkMessageReliability.UnreliableNoDelay);
      }
      SteamFriends.ClearRichPresence();
      if (this.serverSocket == null)
        SteamNetworking.CloseP2PSessionWithUser(this.ServerID);
      else
        this.serverSocket.Close();
      this.serverSocket = null;
      this.gameServerConnection = NetworkSteam.ConnectionState.None;
      this.sentTicket = false;
    }
    Welremex.ByteBuilder.Return(this.packet);
    this.packet = null;
  }

  private void SendInitialPacket()
  {
    this.gameServerConnection = NetworkSteam.ConnectionState.Authorizing;
    using (Welremex.ByteBuilder data = Welremex.ByteBuilder.Get())
    {
      data.Write((Shared.Networking.ServerMessageType) 22);
      data.Write(VersionTrackerClient.CurrentVersion.Major);
      data.Write(VersionTrackerClient.CurrentVersion.Minor);
      data.Write(VersionTrackerClient.CurrentVersion.Build);
      data.Write(SteamUser.GetSteamID().m_SteamID);
      data.Write(GameManager.QueuedPassword ?? "");
      this.Send(data, NetworkMessageReliability.Reliable);
    }
  }

  /// <summary>
  /// Reliability is cast straight to EP2PSend, so its numeric values must line up with Steam's send
  /// types. The TCP path ignores reliability, and both paths count the bytes sent.
  /// </summary>
  private void SendInternal(
    byte[] data,
    int dataLength,
    NetworkMessageReliability reliability)
  {
    if (this.serverSocket == null)
    {
      if (reliability == NetworkMessageReliability.ReliableWithBuffering)
        this.toFlushBuffer = true;
      SteamNetworking.SendP2PPacket(this.ServerID, data, (uint) dataLength, (EP2PSend) reliability);
    }
    else
      this.serverSocket.SendPacket(data, dataLength);
    NetworkStatistics.SendBytes(dataLength);
  }

  public static uint IPToUint(IPAddress address) => BitConverter.ToUInt32(address.GetAddressBytes().Reverse<byte>().ToArray<byte>(), 0);

  /// <summary>
  /// Ordered so that a value greater than None means a handshake has started.
  /// </summary>
  private enum ConnectionState
  {
    None,
    Authorizing,
    Authorized,
  }
}
