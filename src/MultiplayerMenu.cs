/*
 * Builds a server browser: it gathers game servers from Steam matchmaking lists, from friends'
 * "connect" rich presence and from a UDP LAN probe, and merges them into one set of UI rows keyed
 * by IP and port. Every source ends in ReceivedItem, which creates or merges a row, applies
 * PassesFilter and keeps the shown and hidden counters in step. Selecting a row starts three Steam
 * queries whose callbacks fill the details panel. StartRefresh calls StopRefresh first, so the old
 * Steam request and LAN task are released before new ones begin. LAN results come from a worker
 * thread and are sent to the main thread before they touch any UI.
 */
using Welremex;
using Scenes.ConnectionScreen;
using Steamworks;
using System;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;
using Localization = Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.UI;

public class MultiplayerMenu : MonoBehaviour
{
	const uint SteamAppId = 0u; // placeholder for the Steam app id

	[SerializeField]
	ServerMenuItem ItemPrototype;

	[SerializeField]
	RectTransform ItemContainer;

	[SerializeField]
	Scrollbar ItemListScrollbar;

	[SerializeField]
	Text ServerCountHeader;

	[SerializeField]
	GameObject RefreshingListObject;

	[SerializeField]
	Text selectedName;

	[SerializeField]
	Text selectedPlayerCount;

	[SerializeField]
	Text selectedPing;

	[SerializeField]
	Text selectedAddress;

	[SerializeField]
	Text selectedColonistCount;

	[SerializeField]
	Text selectedPassworded;

	[SerializeField]
	Transform selectedModsPrototype;

	[SerializeField]
	Transform selectedModsParent;

	[SerializeField]
	Transform selectedPlayersPrototype;

	[SerializeField]
	Transform selectedPlayersParent;

	/// <summary>
	/// Rows keyed by endpoint and ordered by the endpoint's string form. A second report for the
	/// same IP and port merges into the existing row instead of adding one. This order is only for
	/// lookup; the order on screen comes from ReSortList.
	/// </summary>
	private Welremex.Collections.SortedList<IPEndPoint, ServerMenuItem> ActiveItems = new Welremex.Collections.SortedList<IPEndPoint, ServerMenuItem>(30, (IPEndPoint a, IPEndPoint b) => a.ToString().CompareTo(b.ToString()));
	/// <summary>
	/// ActiveShown plus ActiveHidden always equals ActiveItems.Count: every path that adds, shows
	/// or hides a row moves exactly one of the two counters.
	/// </summary>
	private int ActiveShown;
	private int ActiveHidden;

	/// <summary>
	/// The selection and its three pending Steam query handles. A handle is set back to Invalid
	/// once its query ends or is cancelled, so it is never cancelled twice.
	/// </summary>
	private ServerMenuItem SelectedItem;
	private HServerQuery SelectedPingQuery;
	private ISteamMatchmakingPingResponse SelectedPingResponse;
	private HServerQuery SelectedPlayerQuery;
	private ISteamMatchmakingPlayersResponse SelectedPlayerResponse;
	private HServerQuery SelectedRulesQuery;
	private ISteamMatchmakingRulesResponse SelectedRulesResponse;

	private HServerListRequest MatchmakerRequest;
	private ISteamMatchmakingServerListResponse MatchmakerDelegates;
	LANDiscoverer LANDiscovery;

	private bool showFull = true;
	private bool showEmpty = true;
	private bool showIncompatible = false;
	private bool showModded = true;
	private bool showPassworded = true;
	/// <summary>
	/// Defaults to Internet, the enum's zero value, so the first OnEnable requests the internet
	/// list.
	/// </summary>
	private EBrowseType BrowseType;
	/// <summary>
	/// Null until a sort button is used; until then ReSortList leaves rows in the order they
	/// arrived.
	/// </summary>
	private Comparison<ServerMenuItem> ActiveSorter;

	public static MultiplayerMenu Instance;
	/// <summary>
	/// Start runs after the first OnEnable, so Instance is not yet set during the first refresh.
	/// </summary>
	private void Start()
	{
		Instance = this;
	}
	void OnEnable()
	{
		StartRefresh();
	}
	void OnDisable()
	{
		StopRefresh();
	}
	private void OnDestroy()
	{
		if (Instance == this)
			Instance = null;
	}

	public ServerMenuItem GetSelected() { return SelectedItem; }
	/// <summary>
	/// Fills the panel at once from the cached row data, then starts live queries that replace it
	/// as replies arrive.
	/// </summary>
	public void SetSelected(ServerMenuItem item)
	{
		SelectedItem = item;
		UpdateSelectedMenu();
		RePingSelected();
	}
	/// <summary>
	/// Clears the mod and player rows, cancels any queries still pending from an earlier selection,
	/// and then starts ping, player and rules queries for the current selection. The response
	/// objects are made once and kept in fields, so later selections reuse the same callbacks.
	/// </summary>
	void RePingSelected()
	{
		ClearSelected();
		uint IP = NetworkSteam.IPToUint(SelectedItem.ServerItem.GameIP);
		ushort Port = SelectedItem.ServerItem.GamePort;

		if (SelectedPingQuery != HServerQuery.Invalid)
			SteamMatchmakingServers.CancelServerQuery(SelectedPingQuery);
		if (SelectedPlayerQuery != HServerQuery.Invalid)
			SteamMatchmakingServers.CancelServerQuery(SelectedPlayerQuery);
		if (SelectedRulesQuery != HServerQuery.Invalid)
			SteamMatchmakingServers.CancelServerQuery(SelectedRulesQuery);

		if (SelectedPingResponse == null)
		{
			SelectedPingResponse = new ISteamMatchmakingPingResponse(PingResponded, PingFailed);
			SelectedPlayerResponse = new ISteamMatchmakingPlayersResponse(PlayerResponded, PlayerCompleted, PlayerCompleted);
			SelectedRulesResponse = new ISteamMatchmakingRulesResponse(RulesResponded, RulesCompleted, RulesCompleted);
		}
		SelectedPingQuery = SteamMatchmakingServers.PingServer(IP, Port, SelectedPingResponse);
		SelectedPlayerQuery = SteamMatchmakingServers.PlayerDetails(IP, Port, SelectedPlayerResponse);
		SelectedRulesQuery = SteamMatchmakingServers.ServerRules(IP, Port, SelectedRulesResponse);
	}

	/// <summary>
	/// Reads only the cached summary; mod rows, player rows and colonist count are filled by the
	/// query callbacks instead.
	/// </summary>
	void UpdateSelectedMenu()
	{
		GameServerItem data = SelectedItem.ServerItem;

		selectedName.text = data.ServerName;
		selectedPlayerCount.text = $"{data.PlayersConnected} / {data.PlayersMax}";
		selectedPing.text = data.SuccesfullPing ? data.PingMS.ToString() : "???";
		selectedAddress.text = $"{data.GameIP}:{data.GamePort}";
		string key = data.HasPassword ? "general.yes" : "general.no";
		selectedPassworded.text = Localization.Locale.GetTranslation(key);	
	}

	public void SetInternet()
	{
		if (BrowseType != EBrowseType.Internet)
		{
			BrowseType = EBrowseType.Internet;
			StartRefresh();
		}
	}
	public void SetLAN()
	{
		if (BrowseType != EBrowseType.LAN)
		{
			BrowseType = EBrowseType.LAN;
			StartRefresh();
		}
	}
	public void SetHistory()
	{
		if (BrowseType != EBrowseType.History)
		{
			BrowseType = EBrowseType.History;
			StartRefresh();
		}
	}
	public void SetFriends()
	{
		if (BrowseType != EBrowseType.Friends)
		{
			BrowseType = EBrowseType.Friends;
			StartRefresh();
		}
	}
	public void SetShowFull(bool state)
	{
		if (showFull != state)
		{
			showFull = state;
			StartRefresh();
		}
	}
	public void SetShowEmpty(bool state)
	{
		if (showEmpty != state)
		{
			showEmpty = state;
			StartRefresh();
		}
	}
	/// <summary>
	/// Only this filter is applied on the client alone, so it re-filters the current rows rather
	/// than sending a new Steam request.
	/// </summary>
	public void SetShowIncompatible(bool state)
	{
		if (showIncompatible != state)
		{
			showIncompatible = state;
			RefreshWithFilters();
		}
	}
	/// <summary>
	/// Passworded and modded are sent to Steam as tag filters, so a change needs a new request and
	/// refresh.
	/// </summary>
	public void SetShowPassworded(bool state)
	{
		if (showPassworded != state)
		{
			showPassworded = state;
			StartRefresh();
		}
	}
	public void SetShowModded(bool state)
	{
		if (showModded != state)
		{
			showModded = state;
			StartRefresh();
		}
	}
	public void SetSortPing(bool ascending)
	{
		// The descending versions name the lambda parameters (b, a), which swaps the operands and
		// reverses the order without a second comparison.
		if (ascending)
			ActiveSorter = (a, b) => a.ServerItem.PingMS.CompareTo(b.ServerItem.PingMS);
		else
			ActiveSorter = (b, a) => a.ServerItem.PingMS.CompareTo(b.ServerItem.PingMS);
		ReSortList();
	}
	public void SetSortPlayers(bool ascending)
	{
		if (ascending)
			ActiveSorter = (a, b) =>
			{
				// Ties on connected players are broken by max players, so a 3/10 server sorts
				// before a 3/20 server when ascending.
				int p = a.ServerItem.PlayersConnected.CompareTo(b.ServerItem.PlayersConnected);
				if (p != 0)
					return p;
				return a.ServerItem.PlayersMax.CompareTo(b.ServerItem.PlayersMax);
			};
		else
			ActiveSorter = (b, a) =>
			{
				int p = a.ServerItem.PlayersConnected.CompareTo(b.ServerItem.PlayersConnected);
				if (p != 0)
					return p;
				return a.ServerItem.PlayersMax.CompareTo(b.ServerItem.PlayersMax);
			};
		ReSortList();
	}
	public void SetSortVeresion(bool ascending)
	{
		if (ascending)
			ActiveSorter = (a, b) => a.ServerItem.ServerVersion.CompareTo(b.ServerItem.ServerVersion);
		else
			ActiveSorter = (b, a) => a.ServerItem.ServerVersion.CompareTo(b.ServerItem.ServerVersion);
		ReSortList();
	}
	public void SetSortName(bool ascending)
	{
		if (ascending)
			ActiveSorter = (a, b) => a.ServerItem.ServerName.CompareTo(b.ServerItem.ServerName);
		else
			ActiveSorter = (b, a) => a.ServerItem.ServerName.CompareTo(b.ServerItem.ServerName);
		ReSortList();
	}
	/// <summary>
	/// Refreshes the existing Steam request in place without clearing the rows, so known servers
	/// merge with fresh data. The LAN probe is restarted in every case, even with no Steam request
	/// active.
	/// </summary>
	public void StartRefreshQuick()
	{
		if (MatchmakerRequest != HServerListRequest.Invalid)
		{
			RefreshingListObject.SetActive(true);
			SteamMatchmakingServers.RefreshQuery(MatchmakerRequest);
			if (SelectedItem)
				RePingSelected();
		}
		RestartLANDiscovery();
	}
	/// <summary>
	/// Clears all rows and the selection, then starts the sources for the browse type: Internet
	/// also runs the LAN probe and the friends scan, Friends runs the friends scan, History uses
	/// Steam alone, and LAN uses the probe alone. The spinner stays on until a source's completion
	/// callback hides it.
	/// </summary>
	public void StartRefresh()
	{
		StopRefresh();
		ResetList();
		ItemListScrollbar.value = 1;
		// A new response object for each request; StopRefresh drops the old one together with its
		// request.
		MatchmakerDelegates = new ISteamMatchmakingServerListResponse(OnServerListResponseSuccess, OnServerListResponseFail, OnServerListRefreshComplete);
		MatchMakingKeyValuePair_t[] Args = GetMatchmakingArgs();
		switch (BrowseType)
		{
			case EBrowseType.Friends:
				FriendsRichPresenceDiscovery();
				MatchmakerRequest = SteamMatchmakingServers.RequestFriendsServerList(new AppId_t(SteamAppId), Args, (uint)Args.Length, MatchmakerDelegates);
				break;
			case EBrowseType.History:
				MatchmakerRequest = SteamMatchmakingServers.RequestHistoryServerList(new AppId_t(SteamAppId), Args, (uint)Args.Length, MatchmakerDelegates);
				break;
			case EBrowseType.Internet:
				RestartLANDiscovery();
				FriendsRichPresenceDiscovery();
				MatchmakerRequest = SteamMatchmakingServers.RequestInternetServerList(new AppId_t(SteamAppId), Args, (uint)Args.Length, MatchmakerDelegates);
				break;
			case EBrowseType.LAN:
				RestartLANDiscovery();
				break;
			default:
				Log.WriteWarning("Unexpected browse type: {0}", BrowseType);
				break;
		}
		RefreshingListObject.SetActive(true);
	}
	/// <summary>
	/// Builds the Steam server filter list. The gamedir entry is always present. Each hidden
	/// category adds one entry: a gametagsnor entry excludes servers carrying that tag, and
	/// hasplayers and notfull need no value. With all show flags true the array has one entry.
	/// </summary>
	MatchMakingKeyValuePair_t[] GetMatchmakingArgs() 
	{
		List<MatchMakingKeyValuePair_t> keyValues = new List<MatchMakingKeyValuePair_t>();
		keyValues.Add(new MatchMakingKeyValuePair_t { m_szKey = "gamedir", m_szValue = "Colony Survival" });
		if (!showPassworded)
			keyValues.Add(new MatchMakingKeyValuePair_t { m_szKey = "gametagsnor", m_szValue = "is_passworded" });
		if (!showModded)
			keyValues.Add(new MatchMakingKeyValuePair_t { m_szKey = "gametagsnor", m_szValue = "is_modded" });
		if (!showEmpty)
			keyValues.Add(new MatchMakingKeyValuePair_t { m_szKey = "hasplayers" });
		if (!showFull)
			keyValues.Add(new MatchMakingKeyValuePair_t { m_szKey = "notfull" });
		return keyValues.ToArray();
	}
	/// <summary>
	/// Adds a row for each immediate friend whose "connect" rich presence parses as a game address.
	/// The nickname set by the local user is preferred, then the persona name. These rows carry a
	/// lobby ID but no ping data.
	/// </summary>
	void FriendsRichPresenceDiscovery()
	{
		int FriendCount = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
		for (int i = 0; i < FriendCount; i++)
		{
			CSteamID friendID = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
			string friendPresence = SteamFriends.GetFriendRichPresence(friendID, "connect");

			if (GameManager.TryParseRichConnect(friendPresence, out ulong lobbyID, out IPEndPoint address))
			{
				ReceivedItem(new GameServerItem
				{
					ServerName = $"{SteamFriends.GetPlayerNickname(friendID) ?? SteamFriends.GetFriendPersonaName(friendID)}'s game",
					ServerID = lobbyID,
					GameIP = address.Address,
					GamePort = (ushort)address.Port,
				});
			}
		}
	}
	/// <summary>
	/// Closing the old discoverer first ensures only one LAN task is feeding rows at any time.
	/// </summary>
	void RestartLANDiscovery()
	{
		LANDiscovery?.Close();
		LANDiscovery = new LANDiscoverer(
			pingresult => {
				Log.Write($"LAN result from {pingresult.GameIP}:{pingresult.GamePort}");
				// Both callbacks run on the discoverer's worker thread, so UI work is queued to
				// the main thread. The null check uses Unity's destroyed-object comparison, so
				// results that arrive after the menu is destroyed are dropped.
				ThreadManager.InvokeOnMainThread(() =>
				{
					if (RefreshingListObject != null)
						ReceivedItem(pingresult);
				});
			},
			() => {
				Log.Write("Refresh complete");
				ThreadManager.InvokeOnMainThread(() =>
				{
					if (RefreshingListObject != null) 
					{
						ReSortList();
						RefreshingListObject.SetActive(false);
					}
				});
			});
	}

	/// <summary>
	/// Releases the matchmaking request and cancels the three detail queries. Steam calls are
	/// skipped when Steam is not running, but the handles are still reset to Invalid.
	/// </summary>
	public void StopRefresh()
	{
		LANDiscovery?.Close();
		LANDiscovery = null;
		if (MatchmakerRequest != HServerListRequest.Invalid)
		{
			if (SteamManager.IsSteam)
				SteamMatchmakingServers.ReleaseRequest(MatchmakerRequest);
			MatchmakerRequest = HServerListRequest.Invalid;
			MatchmakerDelegates = null;
		}
		if (SelectedPingQuery != HServerQuery.Invalid)
		{
			if (SteamManager.IsSteam)
				SteamMatchmakingServers.CancelServerQuery(SelectedPingQuery);
			SelectedPingQuery = HServerQuery.Invalid;
		}
		if (SelectedPlayerQuery != HServerQuery.Invalid)
		{
			if (SteamManager.IsSteam)
				SteamMatchmakingServers.CancelServerQuery(SelectedPlayerQuery);
			SelectedPlayerQuery = HServerQuery.Invalid;
		}
		if (SelectedRulesQuery != HServerQuery.Invalid)
		{
			if (SteamManager.IsSteam)
				SteamMatchmakingServers.CancelServerQuery(SelectedRulesQuery);
			SelectedRulesQuery = HServerQuery.Invalid;
		}
		RefreshingListObject.SetActive(false);
	}

	public void ConnectLocalServer()
	{
		GameManager.StartNetworking(EConnectionType.LocalHost);
	}
	/// <summary>
	/// Queues the IP endpoint, the Steam ID or both, and connects only if at least one was set. A
	/// row with no IP and a zero ID does nothing.
	/// </summary>
	public void ConnectSelected()
	{
		if (SelectedItem)
		{
			bool hasEndpoint = false;

			if (SelectedItem.ServerItem.GameIP != null)
			{
				GameManager.QueuedServerIP = new IPEndPoint(SelectedItem.ServerItem.GameIP, SelectedItem.ServerItem.GamePort);
				hasEndpoint = true;
			}
			if (SelectedItem.ServerItem.ServerID != 0)
			{
				GameManager.QueuedServerID = SelectedItem.ServerItem.ServerID;
				hasEndpoint = true;
			}
			if (hasEndpoint)
				GameManager.StartNetworking(EConnectionType.Steam);
		}
	}

	/// <summary>
	/// Sorts a copy of the rows and sets each one's sibling index, so the layout order follows the
	/// sort while the keyed list is left unchanged. Hidden rows are placed as well, so they land in
	/// order when shown.
	/// </summary>
	void ReSortList()
	{
		if (ActiveSorter == null)
			return;
		List<ServerMenuItem> values = ActiveItems.CloneValues();
		values.Sort(ActiveSorter);
		for (int i = 0; i < values.Count; i++)
			values[i].transform.SetSiblingIndex(i);
	}

	/// <summary>
	/// Recounts both counters from scratch rather than adjusting them, since every row's visibility
	/// may change.
	/// </summary>
	void RefreshWithFilters()
	{
		ActiveHidden = ActiveShown = 0;
		for (int i = 0; i < ActiveItems.Count; i++)
		{
			ServerMenuItem item = ActiveItems.GetValueAtIndex(i);
			bool filterState = PassesFilter(item.ServerItem);
			item.gameObject.SetActive(filterState);
			if (filterState)
				ActiveShown++;
			else
				ActiveHidden++;
		}
		UpdateServerCount();
	}
	/// <summary>
	/// The order of checks matters. With showIncompatible on, a server that gave no successful
	/// response passes before the full or empty checks. The version check applies only when ping
	/// data exists or there is no server ID, so friend rows with a lobby ID and no ping are not
	/// rejected for their default version.
	/// </summary>
	bool PassesFilter(GameServerItem item)
	{
		if (showIncompatible && !item.SuccesfullPing)
			return true;
		if (!showFull && item.PlayersConnected >= item.PlayersMax)
			return false;
		if (!showEmpty && item.PlayersConnected == 0)
			return false;
		if (!showIncompatible && (item.SuccesfullPing || item.ServerID == 0) && !VersionTrackerClient.IsConnectable(item.ServerVersion))
			return false;
		return true;
	}

	/// <summary>
	/// Destroys every row and resets the counters and the panel text, so a refresh starts with an
	/// empty count.
	/// </summary>
	void ResetList()
	{
		SelectedItem = null;
		selectedName.text = null;
		selectedPlayerCount.text = null;
		selectedPing.text = null;
		selectedAddress.text = null;
		selectedColonistCount.text = null;
		selectedPassworded.text = null;
		ClearSelected();
		for (int i = 0; i < ActiveItems.Count; i++)
			Destroy(ActiveItems.GetValueAtIndex(i).gameObject);
		ActiveItems.Clear();
		ActiveHidden = 0;
		ActiveShown = 0;
		UpdateServerCount();
	}

	/// <summary>
	/// Only active children are destroyed; the prototypes are kept inactive, so they survive, and
	/// the callbacks treat one remaining child as an empty list.
	/// </summary>
	void ClearSelected()
	{
		for (int i = 0; i < selectedModsParent.childCount; i++)
		{
			GameObject go = selectedModsParent.GetChild(i).gameObject;
			if (go.activeSelf) Destroy(go);
		}
		for (int i = 0; i < selectedPlayersParent.childCount; i++)
		{
			GameObject go = selectedPlayersParent.GetChild(i).gameObject;
			if (go.activeSelf) Destroy(go);
		}
		selectedColonistCount.text = null;
	}

	/// <summary>
	/// Steam calls this when the whole list request has finished; rows are sorted only then instead
	/// of on each arrival.
	/// </summary>
	void OnServerListRefreshComplete(HServerListRequest request, EMatchMakingServerResponse response)
	{
		ReSortList();
		RefreshingListObject.SetActive(false);
	}
	void OnServerListResponseSuccess(HServerListRequest request, int index)
	{
		ReceivedItem(new GameServerItem(SteamMatchmakingServers.GetServerDetails(request, index)));
	}
	void OnServerListResponseFail(HServerListRequest request, int index)
	{
		ReceivedItem(new GameServerItem(SteamMatchmakingServers.GetServerDetails(request, index)));
	}

	/// <summary>
	/// Merges or creates the row for the item's endpoint, then updates the counters from how its
	/// visibility changed. Example: a visible row whose new data now fails the filter is hidden, so
	/// ActiveShown goes down by 1 and ActiveHidden up by 1. A new row adds to one counter only.
	/// </summary>
	void ReceivedItem(GameServerItem item)
	{
		IPEndPoint ip = new IPEndPoint(item.GameIP, item.GamePort);
		ServerMenuItem menu;
		bool VisibleBefore, AlreadyExisted;
		if (ActiveItems.TryGetValue(ip, out menu))
		{
			VisibleBefore = menu.gameObject.activeSelf;
			AlreadyExisted = true;
			menu.AddData(item);
		}
		else
		{
			VisibleBefore = AlreadyExisted = false;
			// Instantiate copies the active state, so the prototype is enabled just for the copy
			// and then hidden again.
			ItemPrototype.gameObject.SetActive(true);
			menu = Instantiate(ItemPrototype, ItemContainer);
			ActiveItems.Add(ip, menu);
			ItemPrototype.gameObject.SetActive(false);
			menu.SetData(item);
		}
		bool FilterResult = PassesFilter(menu.ServerItem);
		menu.gameObject.SetActive(FilterResult);
		if (AlreadyExisted)
		{
			if (FilterResult != VisibleBefore)
			{
				if (FilterResult)
				{
					ActiveShown++;
					ActiveHidden--;
				}
				else
				{
					ActiveShown--;
					ActiveHidden++;
				}
			}
		}
		else if (FilterResult)
			ActiveShown++;
		else
			ActiveHidden++;
		UpdateServerCount();

		// Keeps the details panel in step when the ping reply or another source updates the
		// selected server.
		if (menu == SelectedItem)
			UpdateSelectedMenu();
	}

	void UpdateServerCount()
	{
		ServerCountHeader.text = $"{Localization.Locale.GetTranslation("multiplayermenu.servers")} ({ActiveShown}/{ActiveItems.Count})";
	}

	/// <summary>
	/// The ping reply is merged through ReceivedItem like any list result, which also refreshes the
	/// panel for the selection.
	/// </summary>
	void PingResponded(gameserveritem_t item)
	{
		ReceivedItem(new GameServerItem(item));
		SelectedPingQuery = HServerQuery.Invalid;
	}
	void PingFailed()
	{
		SelectedPingQuery = HServerQuery.Invalid;
	}
	/// <summary>
	/// Adds one player row with name, score and time played. Example: timePlayed 3725 gives 0 days
	/// and 1 hour, so the text is "1h 2m 5s"; 45 gives "45s".
	/// </summary>
	void PlayerResponded(string playerName, int score, float timePlayed)
	{
		selectedPlayersPrototype.gameObject.SetActive(true);
		Transform item = Instantiate(selectedPlayersPrototype, selectedPlayersParent);
		item.GetChild(0).GetComponent<Text>().text = playerName;
		item.GetChild(1).GetComponent<Text>().text = score.ToString();
		TimeSpan duration = TimeSpan.FromSeconds(timePlayed);
		string text;
		if (duration.Days > 0)
			text = $"{duration.Days}d {duration.Hours}h {duration.Minutes}m {duration.Seconds}s";
		else if (duration.Hours > 0)
			text = $"{duration.Hours}h {duration.Minutes}m {duration.Seconds}s";
		else if (duration.Minutes > 0)
			text = $"{duration.Minutes}m {duration.Seconds}s";
		else
			text = $"{duration.Seconds}s";
		item.GetChild(2).GetComponent<Text>().text = text;
		selectedPlayersPrototype.gameObject.SetActive(false);
	}
	/// <summary>
	/// Runs when the player query succeeds or fails. If no player row was added, it adds a single
	/// "none" row.
	/// </summary>
	void PlayerCompleted()
	{
		if (selectedPlayersParent.childCount == 1)
		{
			selectedPlayersPrototype.gameObject.SetActive(true);
			Transform item = Instantiate(selectedPlayersPrototype, selectedPlayersParent);
			item.GetChild(0).GetComponent<Text>().text = Localization.Locale.GetTranslation("general.none");
			selectedPlayersPrototype.gameObject.SetActive(false);
		}
		SelectedPlayerQuery = HServerQuery.Invalid;
	}
	/// <summary>
	/// Rules whose names start with "_MOD:" become mod rows with the name after the prefix and the
	/// rule value. A "_COLONISTCOUNT" rule fills the colonist count; any other rule is only logged.
	/// </summary>
	void RulesResponded(string rule, string value)
	{
		const string modKey = "_MOD:";
		if (rule.StartsWith(modKey))
		{
			selectedModsPrototype.gameObject.SetActive(true);
			Transform item = Instantiate(selectedModsPrototype, selectedModsParent);
			item.GetChild(0).GetComponent<Text>().text = rule.Substring(modKey.Length);
			item.GetChild(1).GetComponent<Text>().text = value;
			selectedModsPrototype.gameObject.SetActive(false);
		}
		else if (rule.StartsWith("_COLONISTCOUNT"))
		{
			selectedColonistCount.text = value;
		}
		else
			Log.Write("Received unexpected rule: {0} -> {1}", rule, value);
	}
	void RulesCompleted()
	{
		if (selectedModsParent.childCount == 1)
		{
			selectedModsPrototype.gameObject.SetActive(true);
			Transform item = Instantiate(selectedModsPrototype, selectedModsParent);
			item.GetChild(0).GetComponent<Text>().text = Localization.Locale.GetTranslation("general.none");
			selectedModsPrototype.gameObject.SetActive(false);
		}
		SelectedRulesQuery = HServerQuery.Invalid;
	}

	enum EBrowseType
	{
		Internet = 0,
		LAN = 1,
		Friends = 2,
		History = 3
	}

	/// <summary>
	/// One server's known state, held as a value. Several sources can describe the same server, and
	/// AddData merges them.
	/// </summary>
	public struct GameServerItem
	{
		public IPAddress GameIP;
		public ushort GamePort;
		public VersionTracker.Version ServerVersion;
		public ulong ServerID;
		public string ServerName;
		public int PlayersConnected, PlayersMax;
		public bool HasPassword, IsMarkedModded;

		public int PingMS;
		public bool SuccesfullPing;

		/// <summary>
		/// Reads a LAN data reply; the read order must match the layout the server writes. PingMS
		/// starts at -1 for the caller to set, and SuccesfullPing is true because a reply arrived.
		/// </summary>
		public GameServerItem(IPAddress point, ByteReader reader)
		{
			PingMS = -1;
			SuccesfullPing = true;
			GameIP = point;
			GamePort = reader.ReadU16();
			ServerVersion = new VersionTracker.Version(
				reader.ReadVariableInt(), reader.ReadVariableInt(), 
				reader.ReadVariableInt(), reader.ReadVariableInt());
			ServerID = reader.ReadU64();
			ServerName = reader.ReadString();
			PlayersConnected = reader.ReadVariableInt();
			PlayersMax = reader.ReadVariableInt();
			HasPassword = reader.ReadBool();
			IsMarkedModded = reader.ReadBool();
		}
		/// <summary>
		/// Converts a Steam server entry. If the server gave no successful response, only address,
		/// port and ping are kept and the name becomes "???".
		/// </summary>
		public GameServerItem(gameserveritem_t inner)
		{
			// Zeroes every field first, so fields skipped in the no-response branch are still
			// assigned, as a struct constructor requires.
			this = default(GameServerItem);
			GameIP = IPAddress.Parse(SteamManager.IntIPToString(inner.m_NetAdr.GetIP()));
			GamePort = inner.m_NetAdr.GetConnectionPort();
			PingMS = inner.m_nPing;
			SuccesfullPing = inner.m_bHadSuccessfulResponse;

			if (inner.m_bHadSuccessfulResponse)
			{
				int sversion = inner.m_nServerVersion;
				// Splits the number into four parts by decimal digit groups of 3, 2, 2 and 2 from
				// the right. Example: 1234567 gives [3]=567, [2]=34, [1]=12 and [0]=0. Values at
				// or below the threshold leave the default version.
				if (sversion > 600000)
				{
					ServerVersion = default(VersionTracker.Version);
					ServerVersion[3] = sversion % 1000;
					sversion /= 1000;
					ServerVersion[2] = sversion % 100;
					sversion /= 100;      
					ServerVersion[1] = sversion % 100;
					sversion /= 100;
					ServerVersion[0] = sversion % 100;
				}
				ServerID = inner.m_steamID.m_SteamID;
				ServerName = inner.GetServerName();
				PlayersConnected = inner.m_nPlayers;
				PlayersMax = inner.m_nMaxPlayers;
				HasPassword = inner.m_bPassword;
				IsMarkedModded = inner.GetGameTags().Contains("is_modded");
			}
			else
				ServerName = "???";
		}

		/// <summary>
		/// Identity fields take the new value only when it is non-null or non-zero. Status fields
		/// are copied only from data that had a successful ping, so a failed or address-only report
		/// never erases live player counts.
		/// </summary>
		public void AddData(GameServerItem other)
		{
			GameIP = other.GameIP ?? GameIP;
			GamePort = other.GamePort > 0 ? other.GamePort : GamePort;
			ServerID = other.ServerID > 0 ? other.ServerID : ServerID;
			ServerName = other.ServerName ?? ServerName;
			if (other.SuccesfullPing)
			{
				ServerVersion = other.ServerVersion;
				PlayersConnected = other.PlayersConnected;
				PlayersMax = other.PlayersMax;
				HasPassword = other.HasPassword;
				IsMarkedModded = other.IsMarkedModded;
				PingMS = other.PingMS;
				SuccesfullPing = true;
			}
		}
	}

	/// <summary>
	/// Runs one timed LAN scan on a background task. It broadcasts a probe, each responder replies
	/// with a port, and the server at that port is probed directly for a compressed status block.
	/// Each parsed status is passed to foundServer. onComplete fires only when the scan times out;
	/// a cancelled scan ends without it.
	/// </summary>
	class LANDiscoverer
	{
		const double TimeoutSeconds = 3;
		const int PingPort = 27101;
		const uint PingMagic = 2377855521u;
		Task ResponseReader;
		CancellationTokenSource ResponseCancelToken;

		public LANDiscoverer(Action<GameServerItem> foundServer, Action onComplete)
		{
			ResponseCancelToken = new CancellationTokenSource();
			CancellationToken token = ResponseCancelToken.Token;
			ResponseReader = Task.Run(() =>
			{
				Dictionary<IPEndPoint, long> pingTimes = new Dictionary<IPEndPoint, long>();
				Stopwatch stopwatch = Stopwatch.StartNew();
				IPEndPoint broadcast = new IPEndPoint(IPAddress.Parse(GameManager.Instance.ClientSettings.LANDiscoveryAddress), PingPort);
				byte[] ping;
				using (var builder = Welremex.ByteBuilder.Get())
				{
					builder.Write(PingMagic);
					ping = builder.ToArray();
				}
				// Two sockets keep the broadcast answers (index 0) apart from the direct data
				// replies (index 1), so each reply is parsed by its own format.
				// Bound to free ports, as both sockets start receiving before their first send.
				using (UdpClient whereRUp = new UdpClient(0))
				using (UdpClient pinger = new UdpClient(0))
				{
					pinger.EnableBroadcast = true;
					int lastPingedSecond = -1;

					// One receive is kept pending on each socket. The array index shows which
					// socket answered.
					var receivers = new Task<UdpReceiveResult>[]
					{
						pinger.ReceiveAsync(),
						whereRUp.ReceiveAsync()
					};
					while (true)
					{
						if (stopwatch.Elapsed.TotalSeconds > TimeoutSeconds)
						{
							onComplete();
							break;
						}
						if (token.IsCancellationRequested)
							break;

						// Re-broadcasts whenever the whole-second count changes, which gives about
						// one probe per second during the three-second window.
						if ((int)stopwatch.Elapsed.TotalSeconds != lastPingedSecond)
						{
							lastPingedSecond = (int)stopwatch.Elapsed.TotalSeconds;
							pinger.Send(ping, ping.Length, broadcast);
						}

						// Waits at most 50 ms so the timeout and the broadcast timing are checked
						// often. It returns -1 on timeout and throws on cancellation, which ends
						// the task.
						int index = Task.WaitAny(receivers, 50, token);
						if (index >= 0)
						{
							UdpReceiveResult received = receivers[index].Result;
							if (index == 0)
							{
								// The receive is re-armed before parsing, so a malformed packet
								// that hits continue or throws does not stop this socket from
								// listening.
								receivers[0] = pinger.ReceiveAsync();

								if (received.Buffer.Length >= 4)
								{
									try
									{
										using (ByteReader statusRequest = ByteReader.Get(received.Buffer))
										{
											if (statusRequest.ReadU32() != PingMagic)
												continue;

											// The reply gives the port to probe directly. The
											// sender's address is kept and its port is replaced
											// before the direct probe, and the send time is stored
											// under that endpoint.
											ushort port = statusRequest.ReadU16();
											received.RemoteEndPoint.Port = port;
											whereRUp.Send(ping, ping.Length, received.RemoteEndPoint);
											pingTimes[received.RemoteEndPoint] = Welremex.Time.MillisecondsSinceStart;
											Log.Write($"Found LAN server at {received.RemoteEndPoint}");
										}
									}
									catch (Exception ex)
									{
										Log.WriteException(ex);
									}
								}
							}
							else if (index == 1)
							{
								receivers[1] = whereRUp.ReceiveAsync();

								if (received.Buffer.Length >= 4)
								{
									try
									{
										using (ByteReader status = ByteReader.Get(received.Buffer))
										{
											if (status.ReadU32() != PingMagic)
												continue;

											// Round trip in milliseconds from the stored send time
											// of the direct probe to this reply for the same
											// endpoint.
											int pingtime = (int)(Welremex.Time.MillisecondsSinceStart - pingTimes.GetValueOrDefault(received.RemoteEndPoint, 0L));
											using (ByteReader data = status.ReadCompressed())
											{
												GameServerItem item = new GameServerItem(received.RemoteEndPoint.Address, data) { PingMS = pingtime };
												foundServer(item);
											}
											Log.Write($"Pinged LAN server at {received.RemoteEndPoint} for data");
										}
									}
									catch (Exception ex)
									{
										Log.WriteException(ex);
									}
								}
							}
						}
					}
				}
			}, token);
		}

		/// <summary>
		/// Blocks until the task exits. WaitAny observes the token, so this is usually quick.
		/// Cancellation exceptions are expected here and not logged; any other error is logged
		/// before the token and task are disposed.
		/// </summary>
		public void Close()
		{
			ResponseCancelToken.Cancel();
			try
			{
				ResponseReader.Wait();
			}
			catch (Exception ex)
			{
				if (!(ex is OperationCanceledException || ex is TaskCanceledException || (ex is AggregateException ae && ae.InnerException is TaskCanceledException)))
					Log.WriteException("Exception in LANDiscoverer: ", ex);
			}
			ResponseCancelToken.Dispose();
			ResponseReader.Dispose();
		}
	}
}
