/*
 * Wraps the Steamworks API for the game client, from startup and per-frame pumping through to
 * shutdown. Initialize sets IsSteam, registers the event callbacks, requests user stats and builds
 * the list of subscribed workshop items. Update must run each frame: it starts downloads for
 * outdated items, pushes dirty stats and runs SteamAPI.RunCallbacks, which is what delivers the
 * registered handlers. Stats, workshop and join-request state all live in static fields shared
 * across these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex.Networking;
using Welremex;
using ConnectionScreen = Scenes.ConnectionScreen;
using Shared.Networking;
using Steamworks;
using UnityEngine;

public static class SteamManager
{
	public static bool IsSteam;

	/// <summary>
	/// Holds every callback object created in InitCallBacks for the life of the process.
	/// </summary>
	private static List<object> callbacks = new List<object>();
	/// <summary>
	/// Rebuilt by ReadSubscribedItems, then read by UpdateSubscribedItems and GetWorkshopFolders.
	/// </summary>
	private static List<WorkshopMod> SubScribedItems = new List<WorkshopMod>();

	/// <summary>
	/// HasLoadingIssue is set when a download cannot be started. It then excludes the item from
	/// further download attempts and from GetWorkshopFolders, until the list is rebuilt with fresh
	/// objects.
	/// </summary>
	private class WorkshopMod
	{
		public bool HasLoadingIssue;

		public readonly PublishedFileId_t ID;

		public WorkshopMod(PublishedFileId_t id)
		{
			this.ID = id;
		}
	}
	/// <summary>
	/// Writes only after OnUserStatsReceived sets DataReady. IsDirty marks pending changes, and
	/// IsUploading stops StoreStats from being called again before OnUserStatsStored clears both
	/// flags.
	/// </summary>
	public static class StatsManager
	{
		public static void Initialize()
		{
			if (SteamManager.IsSteam)
			{
				SteamUserStats.RequestCurrentStats();
			}
		}

		public static void UploadIfNeeded()
		{
			if (SteamManager.IsSteam && IsDirty && !IsUploading)
			{
				IsUploading = true;
				SteamUserStats.StoreStats();
			}
		}

		public static void SetStat(string stat, int value)
		{
			int currentValue;
			// Stats here only ever increase: a value that is not greater than the stored one is
			// ignored and does not mark the data dirty.
			if (DataReady && SteamManager.IsSteam && SteamUserStats.GetStat(stat, out currentValue) && value > currentValue)
			{
				SteamUserStats.SetStat(stat, value);
				// Shows progress only at fixed milestones, for example 20 shows 20 of 30 and 200
				// shows 200 of 250. Values not listed, such as 10, set the stat without showing
				// progress.
				if (stat == "ColonistsAlive")
				{
					switch (value)
					{
						case 5:
							SteamUserStats.IndicateAchievementProgress(stat, (uint)value, 10u);
							break;
						case 15:
						case 20:
						case 25:
							SteamUserStats.IndicateAchievementProgress(stat, (uint)value, 30u);
							break;
						default:
							if (value == 50 || value == 75)
							{
								SteamUserStats.IndicateAchievementProgress(stat, (uint)value, 100u);
							}
							else
							{
								if (value == 150 || value == 200)
								{
									SteamUserStats.IndicateAchievementProgress(stat, (uint)value, 250u);
								}
								else
								{
									if (value == 350 || value == 450)
									{
										SteamUserStats.IndicateAchievementProgress(stat, (uint)value, 500u);
									}
								}
							}
							break;
					}
				}
				IsDirty = true;
			}
		}

		public static void SetStat(string stat, float value)
		{
			float currentValue;
			if (DataReady && SteamUserStats.GetStat(stat, out currentValue) && value > currentValue)
			{
				SteamUserStats.SetStat(stat, value);
				IsDirty = true;
			}
		}

		public static void OnUserStatsReceived(UserStatsReceived_t t)
		{
			DataReady = true;
		}

		public static void OnUserStatsStored(UserStatsStored_t t)
		{
			IsUploading = false;
			IsDirty = false;
		}

		public static void OnUserAchievementStored(UserAchievementStored_t t)
		{
		}

		private static bool DataReady;

		private static bool IsDirty;

		private static bool IsUploading;
	}

	/// <summary>
	/// Callbacks are registered before RequestCurrentStats so that the UserStatsReceived result
	/// reaches OnUserStatsReceived when Update pumps callbacks.
	/// </summary>
	public static void Initialize()
	{
		Log.Write("[SteamAPI] Initializing...");
		SteamManager.IsSteam = SteamAPI.Init();
		if (SteamManager.IsSteam)
		{
			GameManager.Instance.SetVersionToAPI();
			SteamManager.InitCallBacks();
		    
			StatsManager.Initialize();
            ReadSubscribedItems();

			Log.Write("[SteamAPI] Initialization done");
			Welremex.Application.OnQuit(1, new Action(SteamManager.Disable), "Disabling steam API");
		}
		else
		{
			Log.WriteError("[SteamAPI] Failed to initialize SteamAPI");
		}
	}

	public static void Update()
	{
		if (!SteamManager.IsSteam)
		{
			return;
		}
		// Workshop downloads are checked only on the splash or main menu and only while logged on.
		if (GameSceneManager.IsSplashOrMainMenu && SteamUser.BLoggedOn())
		{
			UpdateSubscribedItems();
		}
		StatsManager.UploadIfNeeded();
		SteamAPI.RunCallbacks();
	}
    

    /// <summary>
    /// Returns null without Steam. The state mask keeps an item only if it is installed and neither
    /// downloading nor pending download. For example, Installed|NeedsUpdate masks to Installed and
    /// is kept, while Installed|Downloading is dropped.
    /// </summary>
    public static List<(ulong workshopID, string fileLocation)> GetWorkshopFolders()
    {
        if (IsSteam == false) { return null; }

        return SubScribedItems
            .Where(mod => mod.HasLoadingIssue == false)
            .Where(mod => ((SteamUGC.GetItemState(mod.ID) & (uint) (EItemState.k_EItemStateInstalled | EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending))) == (uint) EItemState.k_EItemStateInstalled)
            .Select(mod =>
            {
                ulong _;
                string filelocation;
                uint timeStamp;
                // 512 is the folder buffer size. On failure the default tuple carries a null
                // location, which the following Where removes.
                if (SteamUGC.GetItemInstallInfo(mod.ID, out _, out filelocation, 512, out timeStamp))
                {
                    return (mod.ID.m_PublishedFileId, filelocation);
                }
                return default;
            })
            .Where(tuple => tuple.filelocation != null)
            .ToList();
    }

	private static void UpdateSubscribedItems()
	{
		for (int i = 0; i < SubScribedItems.Count; i++)
		{
			WorkshopMod subscribedItem = SubScribedItems[i];
            if (subscribedItem.HasLoadingIssue == false && (SteamUGC.GetItemState(subscribedItem.ID) & (uint) EItemState.k_EItemStateNeedsUpdate) != 0)
            {
                // The second argument requests a high-priority download. A failed start flags the
                // item, so it is not retried every frame.
                if (SteamUGC.DownloadItem(subscribedItem.ID, true))
                {
                    Log.Write(string.Format("Started download of item {0}", subscribedItem.ID));
                }
                else
                {
                    subscribedItem.HasLoadingIssue = true;
                    Log.Write(string.Format("Couldn't start download of item {0} (invalid item or not logged in", subscribedItem.ID));
                }
            }
		}
	}

    /// <summary>
    /// The count is queried first to size the array. GetSubscribedItems may fill fewer entries, so
    /// the loop uses its returned count. Only items whose state still has the Subscribed flag are
    /// kept.
    /// </summary>
    private static void ReadSubscribedItems()
    {
        SubScribedItems.Clear();

        uint numOfItems = SteamUGC.GetNumSubscribedItems();

        if (numOfItems == 0) { return; }

        var subscribedItemIds = new PublishedFileId_t[numOfItems];

        numOfItems = SteamUGC.GetSubscribedItems(subscribedItemIds, numOfItems);

        if (numOfItems == 0) { return; }

        for (uint i = 0; i < numOfItems; i++)
        {
            if ((SteamUGC.GetItemState(subscribedItemIds[i]) & (uint)EItemState.k_EItemStateSubscribed) != 0)
            {
                SubScribedItems.Add(new WorkshopMod(subscribedItemIds[i]));
            }
        }
    }

	public static void SendName()
	{
		if (!SteamManager.IsSteam)
		{
			return;
		}
		// Message layout is the PlayerName type followed by the persona name, sent reliably with
		// buffering.
		using (ByteBuilder byteBuilder = ByteBuilder.Get())
		{
			byteBuilder.Write(ServerMessageType.PlayerName);
			byteBuilder.Write(SteamFriends.GetPersonaName());
			ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
		}
	}

	/// <summary>
	/// Runs on application quit. A missing native library is logged instead of thrown.
	/// </summary>
	public static void Disable()
	{
		try
		{
			if (SteamManager.IsSteam)
			{
				SteamAPI.Shutdown();
				SteamManager.IsSteam = false;
				Log.Write("[SteamAPI] Succesfully shut down");
			}
		}
		catch (DllNotFoundException)
		{
			Log.Write("[SteamAPI] dll not found.");
		}
	}

	public static string IntIPToString(uint ip)
	{
		return string.Format("{0}.{1}.{2}.{3}", new object[]
		{
			(ip & 4278190080u) >> 24,
			(ip & 16711680u) >> 16,
			(ip & 65280u) >> 8,
			(ip & 255u)
		});
	}

	private static void InitCallBacks()
	{
		SteamManager.callbacks.Add(Callback<SteamServersConnected_t>.Create(new Callback<SteamServersConnected_t>.DispatchDelegate(SteamManager.OnSteamServersConnected)));
		SteamManager.callbacks.Add(Callback<SteamServerConnectFailure_t>.Create(new Callback<SteamServerConnectFailure_t>.DispatchDelegate(SteamManager.OnSteamServersConnectFailure)));
		SteamManager.callbacks.Add(Callback<SteamServersDisconnected_t>.Create(new Callback<SteamServersDisconnected_t>.DispatchDelegate(SteamManager.OnSteamServersDisconnected)));
		SteamManager.callbacks.Add(Callback<GSPolicyResponse_t>.Create(new Callback<GSPolicyResponse_t>.DispatchDelegate(SteamManager.OnGSPolicyResponse)));
		SteamManager.callbacks.Add(Callback<ValidateAuthTicketResponse_t>.Create(new Callback<ValidateAuthTicketResponse_t>.DispatchDelegate(SteamManager.OnValidateAuthTicketResponse)));
		SteamManager.callbacks.Add(Callback<P2PSessionRequest_t>.Create(new Callback<P2PSessionRequest_t>.DispatchDelegate(SteamManager.OnP2PSessionRequest)));
		SteamManager.callbacks.Add(Callback<P2PSessionConnectFail_t>.Create(new Callback<P2PSessionConnectFail_t>.DispatchDelegate(SteamManager.OnP2PSessionConnectFail)));
		SteamManager.callbacks.Add(Callback<GameRichPresenceJoinRequested_t>.Create(new Callback<GameRichPresenceJoinRequested_t>.DispatchDelegate(SteamManager.OnGameRichPresenceJoinRequested)));
		SteamManager.callbacks.Add(Callback<UserStatsReceived_t>.Create(new Callback<UserStatsReceived_t>.DispatchDelegate(SteamManager.StatsManager.OnUserStatsReceived)));
		SteamManager.callbacks.Add(Callback<UserStatsStored_t>.Create(new Callback<UserStatsStored_t>.DispatchDelegate(SteamManager.StatsManager.OnUserStatsStored)));
		SteamManager.callbacks.Add(Callback<GameServerChangeRequested_t>.Create(new Callback<GameServerChangeRequested_t>.DispatchDelegate(SteamManager.OnGameServerChangeRequested)));
        // Every installed item rebuilds the whole subscription list, which also clears any
        // HasLoadingIssue flags.
        SteamManager.callbacks.Add(Callback<ItemInstalled_t>.Create(item =>
        {
            ReadSubscribedItems();
        }));
	}

	/// <summary>
	/// Queues only the non-zero parts of the parsed connect string. If the main menu is loaded it
	/// connects at once; otherwise it reloads to the main menu and leaves the queued values set.
	/// </summary>
	private static void OnGameRichPresenceJoinRequested(GameRichPresenceJoinRequested_t t)
	{
		Log.Write<string>("[SteamAPI] OnGameJoinRequested: string=[{0}]", t.m_rgchConnect);
		ulong steamID;
		System.Net.IPEndPoint endPoint;
		if (GameManager.TryParseRichConnect(t.m_rgchConnect, out steamID, out endPoint))
		{
			if (steamID != 0uL)
			{
				GameManager.QueuedServerID = steamID;
			}
			if (endPoint.Port != 0)
			{
				GameManager.QueuedServerIP = endPoint;
			}
			if (GameSceneManager.IsMainMenuLoaded)
			{
				GameManager.StartNetworking(ConnectionScreen.EConnectionType.Steam);
				return;
			}
			GameManager.ReloadToMainMenu();
		}
	}

	private static void OnGameServerChangeRequested(GameServerChangeRequested_t t)
	{
		Log.Write<string>("OnGameServerChangeRequested:{0}", t.m_rgchServer);
		if (!t.m_rgchServer.Contains(":"))
		{
			return;
		}
		string[] hostAndPort = t.m_rgchServer.Split(new char[]
		{
			':'
		});
		GameManager.QueuedServerIP = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(hostAndPort[0]), (int)hostAndPort[1].ChangeType<ushort>());
		if (GameSceneManager.IsMainMenuLoaded)
		{
			GameManager.StartNetworking(ConnectionScreen.EConnectionType.Steam);
			return;
		}
		GameManager.ReloadToMainMenu();
    }

	private static void OnGSPolicyResponse(GSPolicyResponse_t t)
	{
		Log.Write<byte>("[SteamAPI] GSPolicyResponse: Use VAC = {0}", t.m_bSecure);
	}

	/// <summary>
	/// Builds a one-field OnDisconnect message and feeds it to ClientWrapper.ProcessMessage as if
	/// it came from the server, so a lost P2P session goes through the client's normal disconnect
	/// handling.
	/// </summary>
	private static void OnP2PSessionConnectFail(P2PSessionConnectFail_t t)
	{
		Log.Write<CSteamID, EP2PSessionError>("[SteamAPI] P2P connection failed/lost to {0} with error {1}", t.m_steamIDRemote, (EP2PSessionError)t.m_eP2PSessionError);
		using (ByteBuilder byteBuilder = ByteBuilder.Get())
		{
			byteBuilder.Write(ClientMessageType.OnDisconnect);
			MessageIn message;
			using (ByteReader byteReader = message.Reader = ByteReader.Get(byteBuilder.UsedMemoryStream.GetBuffer(), 0, (int)byteBuilder.UsedMemoryStream.Length))
			{
				message.Sender = NetworkID.Server;
				ClientWrapper.ProcessMessage(message);
			}
		}
	}

	private static void OnP2PSessionRequest(P2PSessionRequest_t t)
	{
		Log.Write<CSteamID>("[SteamAPI] P2P connection request from {0}", t.m_steamIDRemote);
	}

	private static void OnServerPingResponse(gameserveritem_t item)
	{
		Log.Write<string, string, CSteamID>("[SteamAPI] Ping to {0} at {1} succeeded! steamID = {2}", item.GetServerName(), item.m_NetAdr.GetQueryAddressString(), item.m_steamID);
	}

	private static void OnServerPingResponseFailed()
	{
		Log.Write("[SteamAPI] Ping failed =(");
	}

	private static void OnSteamServersConnected(SteamServersConnected_t t)
	{
		Log.Write<string>("[SteamAPI] Connected to steam servers with public IP = {0}", SteamManager.IntIPToString(SteamGameServer.GetPublicIP()));
	}

	private static void OnSteamServersConnectFailure(SteamServerConnectFailure_t t)
	{
		Log.WriteError<EResult>("[SteamAPI] Failed to connect to steam servers with error: {0}", t.m_eResult);
	}

	private static void OnSteamServersDisconnected(SteamServersDisconnected_t t)
	{
		Log.WriteError<EResult>("[SteamAPI] Lost connection to steam servers, error: {0}", t.m_eResult);
	}

	private static void OnValidateAuthTicketResponse(ValidateAuthTicketResponse_t t)
	{
		Log.Write("[SteamAPI] ValidateAuthTicketResponse");
	}
}
