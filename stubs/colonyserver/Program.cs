// Stand-in for the game's server, which is not rebuilt: a small console program that plays the
// server's side of the protocol as the client's code reads and writes it (it uses the client's own
// ByteBuilder, ByteReader, message types and TCPWrapper from src), with one flat world made from
// the world's seed. GameManager.StartServer starts it as colonyserver.x86_64 with
// "+server.config gamedata/savegames/sp_options.json"; without that argument it serves a new world
// on port 42060. Its log goes to gamedata/logs/server/, where the client's dev console finds it.
using System;
using System.IO;
using Shared.Options;
using Welremex;
using Welremex.Helpers;

namespace ServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string log = $"gamedata/logs/server/{Time.FullTimeStamp()}.txt";
            IOHelper.CreateDirectoryFromFile(log);
            Console.SetOut(new StreamWriter(log) { AutoFlush = true });

            int index = Array.IndexOf(args, "+server.config");
            ServerLaunchArguments options = index >= 0 ? JSONHelper.Deserialize<ServerLaunchArguments>(args[index + 1]) : new ServerLaunchArguments();
            options.ServerSettings ??= new HostingSettingsData();

            // Held while the server runs (the client refuses to start a second one), with this
            // process's id in it.
            FileStream serverLock;
            try
            {
                IOHelper.CreateDirectoryFromFile(Server.LockPath);
                serverLock = new FileStream(Server.LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (IOException)
            {
                Log.WriteError("Another server holds {0}", Server.LockPath);
                return 1;
            }
            using (serverLock)
            {
                serverLock.SetLength(0);
                serverLock.Write(System.Text.Encoding.ASCII.GetBytes(Environment.ProcessId.ToString()));
                serverLock.Flush();
                new Server(options).Run();
            }
            return 0;
        }
    }
}
