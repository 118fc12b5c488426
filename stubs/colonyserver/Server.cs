// Stand-in for the game's server: the listeners, the connections and the world they share.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Networking;
using Shared.Options;
using Welremex;
using Welremex.Helpers;
using Welremex.Networking;

namespace ServerStandIn
{
    public class Server
    {
        public const string LockPath = "gamedata/savegames/serverLock";
        const uint LANMagic = 0x8DBB3221;
        const int MaxPlayers = 10;
        /// <summary>
        /// Real seconds per hour of the day; the day starts at 8:00.
        /// </summary>
        public const float SecondsPerHour = 60f;

        public readonly HostingSettingsData Settings;
        public readonly FlatWorld World;
        readonly ServerLaunchArguments options;
        readonly string worldName;
        readonly List<Connection> connections = new List<Connection>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        TcpListener listener;
        UdpClient lanPing, lanQuery;
        public bool Quit;

        /// <summary>
        /// A new world writes its type and seed to its save folder; a loaded world reads the seed
        /// back from there (0 when it has none).
        /// </summary>
        public Server(ServerLaunchArguments options)
        {
            this.options = options;
            Settings = options.ServerSettings;
            worldName = options.NewOptions?.WorldName ?? options.LoadOptions?.WorldName ?? "world";
            string settingsPath = "gamedata/savegames/" + worldName + "/settings_readonly.json";
            int seed;
            if (options.NewOptions != null)
            {
                seed = options.NewOptions.Seed;
                IOHelper.CreateDirectoryFromFile(settingsPath);
                JSONHelper.SerializeToken(settingsPath, new JObject { ["WorldType"] = (int)options.NewOptions.WorldType, ["Seed"] = seed });
            }
            else
            {
                seed = JSONHelper.DeserializeToToken(settingsPath)?.GetAsOrDefault("Seed", 0) ?? 0;
            }
            World = new FlatWorld(seed);
            Log.Write("World {0}, seed {1}", worldName, seed);
        }

        /// <summary>
        /// Time of day in ticks, sent with each heartbeat.
        /// </summary>
        public long Ticks => TimeSpan.TicksPerHour * 8 + (long)(clock.Elapsed.Ticks * (3600.0 / SecondsPerHour));

        public string Password => Settings.ServerPassword;

        public void Run()
        {
            ServerLaunchArguments.AutoLaunchArgs launch = options.AutoLaunchArguments;
            // Started by a client: connect back to the port it listens on.
            if (launch != null && launch.SinglePlayerPort > 0)
            {
                TCPWrapper host = new TCPWrapper();
                if (!host.Connect(IPAddress.Loopback, launch.SinglePlayerPort))
                {
                    Log.WriteError("Could not connect to the client on port {0}", launch.SinglePlayerPort);
                    return;
                }
                connections.Add(new Connection(this, host, true));
            }
            if (launch == null || Settings.NetworkType == EServerNetworkType.SteamListen)
            {
                listener = new TcpListener(IPAddress.Any, Settings.ServerGamePort);
                listener.Start();
                try
                {
                    lanPing = new UdpClient(ClientWrapper.LAN_DISCOVERY_PORT);
                    lanQuery = new UdpClient(Settings.ServerGamePort);
                }
                catch (SocketException e)
                {
                    Log.WriteWarning("No LAN discovery: {0}", e.Message);
                }
                Log.Write("Listening on port {0}", Settings.ServerGamePort);
            }

            long parentChecked = 0;
            while (!Quit)
            {
                if (launch != null && launch.ParentProcessID != 0 && clock.ElapsedMilliseconds - parentChecked > 1000)
                {
                    parentChecked = clock.ElapsedMilliseconds;
                    if (IsGone(launch.ParentProcessID))
                    {
                        Log.Write("Parent process is gone");
                        break;
                    }
                }
                while (listener != null && listener.Pending())
                {
                    connections.Add(new Connection(this, new TCPWrapper(listener.AcceptSocket()), false));
                }
                AnswerLAN(lanPing, reply => reply.Write(Settings.ServerGamePort));
                AnswerLAN(lanQuery, WriteServerInfo);
                for (int i = connections.Count - 1; i >= 0; i--)
                {
                    if (!connections[i].Update())
                    {
                        connections.RemoveAt(i);
                    }
                }
                Thread.Sleep(1);
            }
            Log.Write("Stopping");
            foreach (Connection connection in connections)
            {
                connection.Close();
            }
            listener?.Stop();
            // The sending thread still flushes what the connections queued.
            Thread.Sleep(100);
        }

        static bool IsGone(int processID)
        {
            try
            {
                using (Process process = Process.GetProcessById(processID))
                {
                    return process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        public void Broadcast(ClientMessageType type, Action<ByteBuilder> write)
        {
            foreach (Connection connection in connections)
            {
                connection.Send(type, write);
            }
        }

        /// <summary>
        /// Each datagram that starts with the magic gets the magic and the given data back.
        /// </summary>
        static void AnswerLAN(UdpClient udp, Action<ByteBuilder> write)
        {
            while (udp != null && udp.Available > 0)
            {
                IPEndPoint from = null;
                byte[] data = udp.Receive(ref from);
                using (ByteReader reader = ByteReader.Get(data))
                {
                    if (data.Length < 4 || reader.ReadU32() != LANMagic)
                        continue;
                }
                using (ByteBuilder reply = ByteBuilder.Get())
                {
                    reply.Write(LANMagic);
                    write(reply);
                    udp.Send(reply.ToArray(), (int)reply.UsedMemoryStream.Length, from);
                }
            }
        }

        /// <summary>
        /// As MultiplayerMenu.GameServerItem reads it. The stand-in has no Steam id.
        /// </summary>
        void WriteServerInfo(ByteBuilder reply)
        {
            using (ByteBuilder info = ByteBuilder.Get())
            {
                VersionTracker.Version version = VersionTrackerClient.CurrentVersion;
                info.Write(Settings.ServerGamePort);
                info.WriteVariable(version.Major);
                info.WriteVariable(version.Minor);
                info.WriteVariable(version.Build);
                info.WriteVariable(version.Revision);
                info.Write(0UL);
                info.Write(Settings.ServerName ?? worldName);
                info.WriteVariable(connections.Count);
                info.WriteVariable(MaxPlayers);
                info.Write(!string.IsNullOrEmpty(Settings.ServerPassword));
                info.Write(options.ModLocations != null && options.ModLocations.Count > 0);
                reply.WriteCompressed(info);
            }
        }
    }
}
