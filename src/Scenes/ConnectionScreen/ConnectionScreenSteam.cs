/*
 * Drives the client side of joining a Steam-hosted server, advancing one step per DoUpdate call
 * from a state kept in an enum. When a server endpoint is queued, a background task opens a TCP
 * socket with a timeout, and a later update hands the finished socket to ClientWrapper. When only
 * a Steam ID is queued, or the TCP attempt fails while an ID is still queued, it connects by ID
 * instead. A failure with nothing left to try shows a failure message and schedules a reload to
 * the main menu.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Welremex;
using Welremex.Networking;
using Welremex.UI.Localization;
using UnityEngine;

namespace Scenes.ConnectionScreen
{
    public class ConnectionScreenSteam : MonoBehaviour
    {
        [SerializeField]
        private ConnectionScreenManager manager;

        private EState state;

        private Task<Socket> tcpConnecting;

        private enum EState
        {
            None,
            WaitingOnTCPConnect,
            Idle
        }

        /// <summary>
        /// Set in Start and read by the static OnConnectionMade, which therefore depends on Start
        /// having run.
        /// </summary>
        private static ConnectionScreenSteam Instance;

        public const int MAX_STAGES = 3;

        private void Start()
        {
            Instance = this;
            ConnectionScreenManager.RestartTimeout();
        }

        public void DoUpdate()
        {
            // Leaving Steam schedules a menu reload and parks the machine in Idle; the switch
            // below still runs, but Idle does nothing.
            if (!SteamManager.IsSteam)
            {
                ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 0.1);
                state = EState.Idle;
            }
            switch (state)
            {
                case EState.None:
                {
                    if (GameManager.QueuedServerIP != null)
                    {
                        manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.steam01"), manager.TotalStages, GameManager.QueuedServerIP));
                        // Copied into a local because the queued field is cleared further down,
                        // possibly before the task body reads the endpoint.
                        IPEndPoint ipCopy = GameManager.QueuedServerIP;
                        tcpConnecting = Task.Run(() =>
                        {
                            Socket tempSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            IAsyncResult result = tempSocket.BeginConnect(ipCopy, null, null);
                            // The wait's return value is ignored; whether the socket reports
                            // Connected afterwards is what decides success or timeout.
                            result.AsyncWaitHandle.WaitOne(GameManager.Instance.ClientSettings.TCPConnectingTimeoutMS, true);
                            if (tempSocket.Connected)
                            {
                                tempSocket.EndConnect(result);
                                return tempSocket;
                            }
                            else
                            {
                                tempSocket.Shutdown(SocketShutdown.Both);
                                tempSocket.Close();
                                return null;
                            }
                        });
                        // The task runs off the main thread; this state lets later DoUpdate calls
                        // poll it instead of blocking the frame.
                        state = EState.WaitingOnTCPConnect;
                        GameManager.QueuedServerIP = null;
                    }
                    else if (GameManager.QueuedServerID != 0UL)
                    {
                        // SteamP2P
                        TryQueuedID();
                        // Idle here means ClientWrapper now owns the connection attempt; this
                        // screen only updates text from the static callbacks.
                        state = EState.Idle;
                    }
                    else
                    {
                        manager.SetText(Locale.GetTranslation("connectingscreen.steamfail"));
                        ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5.0);
                        ConnectionScreenManager.connectionState = EConnectionState.WaitingOnReloadToMenu;
                        state = EState.Idle;
                    }
                    break;
                }
                case EState.Idle:
                {
                    break;
                }
                case EState.WaitingOnTCPConnect:
                {
                    // Nothing happens until the task has finished, so every poll before that is a
                    // no-op.
                    if (this.tcpConnecting != null && this.tcpConnecting.IsCompleted)
                    {
                        if (this.tcpConnecting.IsFaulted)
                        {
                            Log.Write("Steam tcp socket connection failed (may try backup; exception: " + this.tcpConnecting.Exception.GetBaseException().Message + ")");
                            // A faulted task is handed to OnTCPFailed, which may still fall back
                            // to a queued Steam ID.
                            OnTCPFailed(this.tcpConnecting.Exception);
                        }
                        else
                        {
                            try
                            {
                                Socket tempSocket = tcpConnecting.Result;
                                // A null result is the task's timeout path, where the socket was
                                // closed instead of returned.
                                if (tempSocket == null || !tempSocket.Connected)
                                {
                                    OnTCPFailed(null);
                                }
                                else
                                {
                                    manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.steam03"), manager.TotalStages));
                                    ClientWrapper.InitializeAsSteam(new TCPWrapper(tempSocket));
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Write("Steam tcp socket connection failed (may try backup; exception: " + e.Message + ")");
                                OnTCPFailed(e);
                            }
                        }
                        // Disposed and cleared in every outcome, and the state moves to Idle, so
                        // this branch handles each task exactly once.
                        this.tcpConnecting.Dispose();
                        this.tcpConnecting = null;
                        state = EState.Idle;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Clears the queued ID after use, so the OnTCPFailed check no longer sees it and cannot
        /// start the same ID twice.
        /// </summary>
        private void TryQueuedID()
        {
            manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.steam02"), manager.TotalStages));
            ClientWrapper.InitializeAsSteam(GameManager.QueuedServerID);
            GameManager.QueuedServerID = 0UL;
        }

        private void OnTCPFailed(Exception e)
        {
            // Fallback order is endpoint first, then Steam ID, because both can be queued at once.
            if (GameManager.QueuedServerID != 0UL)
            {
                TryQueuedID();
            }
            else
            {
                if (e != null)
                {
                    Log.WriteException("Problem connecting to steam server by IP:", e);
                }
                else
                {
                    Log.Write("Couldn't set up connection");
                }
                manager.SetText(Locale.GetTranslation("connectingscreen.steamfail"));
                ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5.0);
                ConnectionScreenManager.connectionState = EConnectionState.WaitingOnReloadToMenu;
            }
        }

        public static void OnAuthorized()
        {
            ConnectionScreenManager.RestartTimeout();
            ConnectionScreenManager.OnConnectionAccepted();
        }

        public static void OnConnectionMade(ByteReader r)
        {
            ConnectionScreenManager.RestartTimeout();
            // The text only advances when a Steam network manager exists and accepts the data;
            // otherwise only the timeout restarts.
            if (ClientWrapper.TryGetManager(out NetworkSteam ns) && ns.OnConnectionMade(r))
            {
                Instance.manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.steam03"), Instance.manager.TotalStages));
            }
        }
    }
}
