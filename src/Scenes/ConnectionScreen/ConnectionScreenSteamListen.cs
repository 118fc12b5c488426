/*
 * Starts a local server and connects this client to it over loopback TCP, advancing one state per
 * DoUpdate call. A listener is opened on a port chosen by the operating system, the server is
 * started with the queued options, and the listener is then polled until a connection is pending,
 * whose socket is handed to ClientWrapper. Failure to start the server shows a failure message and
 * schedules a reload to the main menu.
 */
using System.Net;
using System.Net.Sockets;
using Welremex;
using Welremex.Networking;
using Welremex.UI.Localization;
using UnityEngine;

namespace Scenes.ConnectionScreen
{
    public class ConnectionScreenSteamListen : MonoBehaviour
    {
        [SerializeField]
        private ConnectionScreenManager manager;

        private EState state;

        private TcpListener tcpConnecting;
        /// <summary>
        /// Port 0 is passed to the listener, so this reads back the port actually bound; it needs
        /// Instance and its listener to exist.
        /// </summary>
        public static int SinglePlayerPort{ get{ return ((IPEndPoint)Instance.tcpConnecting.LocalEndpoint).Port;  } }

        private enum EState
        {
            None,
            StartingServer,
            WaitingOnTCPConnect,
            Idle
        }

        private static ConnectionScreenSteamListen Instance;

        public const int MAX_STAGES = 3;

        private void Start()
        {
            Instance = this;
            ConnectionScreenManager.RestartTimeout();
        }

        private void OnDestroy()
        {
            // Stops the listener when the screen goes away, releasing the loopback port.
            tcpConnecting?.Stop();
        }

        private void Fail()
        {
            manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.steamfail"), MAX_STAGES));
            ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5.0);
            ConnectionScreenManager.connectionState = EConnectionState.WaitingOnReloadToMenu;
            state = EState.Idle;
        }

        public void DoUpdate()
        {
            if (!SteamManager.IsSteam)
            {
                ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 0.1);
                state = EState.Idle;
            }
            switch (state)
            {
                case EState.None:
                {
                    // This step only sets the text, so the server starts on the following update.
                    manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.sp_2"), MAX_STAGES));
                    state = EState.StartingServer;
                    break;
                }
                case EState.StartingServer:
                {
                    this.tcpConnecting = new TcpListener(System.Net.IPAddress.Loopback, 0);
                    this.tcpConnecting.Start(); // Start before the server itself so the server never gives the client the 0 port.

                    if (GameManager.StartServer(EConnectionType.SteamListen, GameManager.QueuedNewOptions, GameManager.QueuedLoadOptions, GameManager.QueuedWorkshopOptions, GameManager.QueuedHostOptions))
                    {
                        manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.sp_3"), MAX_STAGES));
                    }
                    else
                    {
                        Log.Write("StartServer returned false");
                        Fail();
                        return;
                    }
                    state = EState.WaitingOnTCPConnect;
                    break;
                }
                case EState.Idle:
                {
                    break;
                }
                case EState.WaitingOnTCPConnect:
                {
                    var tcp = this.tcpConnecting;
                    // Pending does not block, so each update just checks once and returns while
                    // nothing has connected.
                    if (tcp.Pending())
                    {
                        ClientWrapper.InitializeAsSteam(new TCPWrapper(tcp.AcceptSocket()));
                    }
                    break;
                }
            }
        }
    }
}
