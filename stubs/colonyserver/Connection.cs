// Stand-in for the game's server: one client connection and the messages it answers.
using System;
using System.Net;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Welremex.Networking;
using Vector3Int = Welremex.Vector3Int;

namespace ServerStandIn
{
    /// <summary>
    /// A client that opens with ConnectionRequest (NetworkSteam) goes through the handshake first;
    /// a singleplayer or local client asks for the loading data at once.
    /// </summary>
    public class Connection
    {
        enum EState
        {
            Local,
            WaitingOnPassword,
            WaitingOnTicket,
            Accepted,
            /// <summary>
            /// Refused; the client shows why and leaves on its own, so its messages are ignored.
            /// </summary>
            Refused,
            Closed
        }

        readonly Server server;
        readonly TCPWrapper tcp;
        /// <summary>
        /// The client that started this server; its ClientTerminated stops the server.
        /// </summary>
        readonly bool isHost;
        EState state;
        bool sentWorld;
        /// <summary>
        /// Sent in ConnectionRequest; the ticket has to carry it.
        /// </summary>
        ulong steamID;

        public Connection(Server server, TCPWrapper tcp, bool isHost)
        {
            this.server = server;
            this.tcp = tcp;
            this.isHost = isHost;
            Log.Write("Client connected from {0}", tcp.Client.RemoteEndPoint);
        }

        /// <summary>
        /// Handles what has arrived and sends what was queued; false once the connection is gone.
        /// </summary>
        public bool Update()
        {
            using (ByteReader reader = ByteReader.Get())
            {
                TCPWrapper.SocketResult result;
                while (state != EState.Closed && (result = tcp.TryReadPacket(reader)) != TCPWrapper.SocketResult.NoResult)
                {
                    if (result == TCPWrapper.SocketResult.Disconnected)
                    {
                        Log.Write("Client disconnected");
                        state = EState.Closed;
                        break;
                    }
                    Process(reader);
                }
            }
            return state != EState.Closed && tcp.Update();
        }

        public void Close()
        {
            state = EState.Closed;
            tcp.Close();
        }

        public void Send(ClientMessageType type, Action<ByteBuilder> write, bool compressed = false)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(type);
                if (compressed)
                {
                    using (ByteBuilder content = ByteBuilder.Get())
                    {
                        write(content);
                        builder.WriteCompressed(content);
                    }
                }
                else
                {
                    write(builder);
                }
                tcp.SendPacket(builder);
            }
        }

        void Process(ByteReader reader)
        {
            ServerMessageType type = (ServerMessageType)reader.ReadU16();
            if (state == EState.Refused && type != ServerMessageType.ClientTerminated)
                return;
            switch (type)
            {
                case ServerMessageType.ConnectionRequest:
                    // The version (three ints) is not checked.
                    reader.ReadS32();
                    reader.ReadS32();
                    reader.ReadS32();
                    steamID = reader.ReadU64();
                    CheckPassword(reader.ReadString(), true);
                    break;
                case ServerMessageType.Password:
                    if (state == EState.WaitingOnPassword)
                        CheckPassword(reader.ReadString(), false);
                    break;
                case ServerMessageType.AuthTicket:
                    // The ticket (length, then bytes; -1 for none) is the Steam stand-in's: the
                    // user's Steam id first. The host is asked for none.
                    if (state == EState.WaitingOnTicket)
                    {
                        int length = reader.ReadS32();
                        if (!isHost && (length < 8 || BitConverter.ToUInt64(reader.ReadBytes(length), 0) != steamID))
                        {
                            Log.Write("Refused an invalid ticket");
                            Send(ClientMessageType.ConnectionRefused, builder => builder.Write((ushort)ConnectionRefusalReason.InvalidTicket));
                            state = EState.Refused;
                            break;
                        }
                        state = EState.Accepted;
                        Send(ClientMessageType.ConnectionAccepted, WriteAddress);
                    }
                    break;
                case ServerMessageType.RequestLoadingData:
                    if (state == EState.Local || state == EState.Accepted)
                        LoadingData.Send(this);
                    break;
                case ServerMessageType.ClientHeartBeat:
                    double sent = reader.ReadF64();
                    Send(ClientMessageType.ReceiveHeartBeat, builder =>
                    {
                        builder.Write(sent);
                        builder.Write((ulong)server.Ticks);
                        builder.Write(Server.SecondsPerHour);
                        builder.Write(false);
                    });
                    break;
                case ServerMessageType.SetDrawDistance:
                    // The last message the client sends once its in-game scene has loaded.
                    if (!sentWorld)
                    {
                        sentWorld = true;
                        SendWorldData();
                    }
                    break;
                case ServerMessageType.RequestSelectedLocale:
                    LoadingData.SendLocalization(this, reader.ReadString());
                    break;
                case ServerMessageType.RequestNPCTypes:
                    LoadingData.SendNPCTypes(this);
                    break;
                case ServerMessageType.RequestChunks:
                    SendChunks(reader);
                    break;
                case ServerMessageType.BlockChange:
                    ChangeBlock(reader);
                    break;
                case ServerMessageType.ChatMessageRegular:
                    string text = reader.ReadString();
                    server.Broadcast(ClientMessageType.Chat, builder => builder.Write(text));
                    break;
                case ServerMessageType.ClientTerminated:
                    Log.Write("Client terminated");
                    Close();
                    server.Quit |= isHost;
                    break;
            }
        }

        /// <summary>
        /// A wrong password is refused; an empty one is asked for when the server has one. The
        /// client that started the server needs none.
        /// </summary>
        void CheckPassword(string password, bool mayAsk)
        {
            if (isHost || string.IsNullOrEmpty(server.Password) || password == server.Password)
            {
                state = EState.WaitingOnTicket;
                Send(ClientMessageType.ConnectionMade, builder =>
                {
                    VersionTracker.Version version = VersionTrackerClient.CurrentVersion;
                    builder.Write(version.Major);
                    builder.Write(version.Minor);
                    builder.Write(version.Build);
                    // A ticket is asked of every client but the host.
                    builder.Write(!isHost);
                    WriteAddress(builder);
                });
            }
            else if (mayAsk && password == "")
            {
                state = EState.WaitingOnPassword;
                Send(ClientMessageType.RequestPassword, builder => { });
            }
            else
            {
                Log.Write("Refused a wrong password");
                Send(ClientMessageType.ConnectionRefused, builder => builder.Write((ushort)ConnectionRefusalReason.InvalidPassword));
                state = EState.Refused;
            }
        }

        /// <summary>
        /// The stand-in has no Steam id; address and game port as NetworkSteam.IPToUint gives them.
        /// </summary>
        void WriteAddress(ByteBuilder builder)
        {
            builder.Write(0UL);
            builder.Write(NetworkSteam.IPToUint(((IPEndPoint)tcp.Client.LocalEndPoint).Address));
            builder.Write(server.Settings.ServerGamePort);
        }

        /// <summary>
        /// Spawn on the middle of the block at the origin, on the surface, with full health and no
        /// colony (-1).
        /// </summary>
        void SendWorldData()
        {
            Send(ClientMessageType.ReceiveWorldData, builder =>
            {
                builder.Write(new Vector3(0.5f, server.World.Surface + 1, 0.5f));
                builder.Write(Vector3.zero);
                builder.Write(100f);
                builder.Write(100f);
                builder.Write(-1);
            });
        }

        /// <summary>
        /// The request (ChunkRequests) names an area of 8x8x8 chunks and the ascending indices of
        /// the requested chunks in it, as deltas ended by -1. Index bits: x in the int pair, then y
        /// (4 per int) and z (8 per y).
        /// </summary>
        void SendChunks(ByteReader reader)
        {
            using (ByteReader request = reader.ReadCompressed())
            {
                Vector3Int area = request.ReadChunkPosition();
                int index = 0;
                for (int delta = request.ReadVariableInt(); delta != -1; delta = request.ReadVariableInt())
                {
                    index += delta;
                    int word = index / 32, bit = index % 32;
                    Vector3Int chunk = area.Add(word / 2 * 16, (bit / 8 + word % 2 * 4) * 16, bit % 8 * 16);
                    using (ByteBuilder builder = ByteBuilder.Get())
                    {
                        server.World.WriteChunk(builder, chunk);
                        tcp.SendPacket(builder);
                    }
                }
            }
        }

        /// <summary>
        /// Kept in the world and sent to every client; a change made by hand (0) is answered as
        /// done, with no items.
        /// </summary>
        void ChangeBlock(ByteReader reader)
        {
            bool manual = reader.ReadU8() == 0;
            Vector3Int position = reader.ReadVector3Int();
            ushort type = reader.ReadU16();
            server.World.SetType(position, type);
            server.Broadcast(ClientMessageType.BlockChange, builder =>
            {
                builder.WriteVariable(position.x);
                builder.WriteVariable(position.y);
                builder.WriteVariable(position.z);
                builder.WriteVariable(type);
            });
            if (manual)
            {
                Send(ClientMessageType.BlockChangeRequestResult, builder =>
                {
                    builder.Write(true);
                    builder.Write(0);
                });
            }
        }
    }
}
