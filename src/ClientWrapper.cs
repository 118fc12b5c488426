/*
 * Holds the single active client network manager and turns the server's byte messages into calls
 * on game systems. One of the Initialize methods installs a manager (singleplayer listener,
 * loopback TCP or Steam) before each connection. Each Update call first replays messages deferred
 * from the previous call, then pulls messages from the manager, dispatches them by message type,
 * and finally lets the manager do its own upkeep. Meta messages pack several messages into one
 * compressed block; once a handler asks to stop, the rest of that block is copied aside until the
 * next Update. Send hands outgoing data to the manager and reloads to the main menu if sending
 * throws, and Release closes the manager when the application quits.
 */
using System;
using System.Collections.Generic;

using Welremex;
using Welremex.Networking;
using Networking = Welremex.Networking;
using Welremex.AI.Areas;

using Shared;
using Shared.Networking;
using SharedNetworking = Shared.Networking;
using ItemManagementAction = Shared.ItemManagementAction;

using ConnectionScreen = Scenes.ConnectionScreen;
using Scenes.ConnectionScreen;
using Localization = Welremex.UI.Localization;
using ControlledMeshes = Client.ControlledMeshes.ControlledMeshes;
using ColonySurvival.Client.UI.Ingame;
using UnityEngine;
using Client.Science;
using Client.NPCs;
using MelroRia;

public class ClientWrapper
{
    public const UInt16 LAN_DISCOVERY_PORT = 27101;
    public const UInt32 MAGIC_PACKET_HEADER = 0x8D8B28E1;

    /// <summary>
    /// Created lazily by Instance and cleared by Release; the static entry points all work through
    /// this one object.
    /// </summary>
    private static ClientWrapper instance;

    /// <summary>
    /// Active network manager, closed upon release
    /// </summary>
    private INetwork network = null;

    /// <summary>
    /// Closes the active manager before dropping the wrapper, so IsAlive turns false. A later
    /// Instance access builds a fresh wrapper, whose constructor registers this method for quit
    /// again.
    /// </summary>
    public static void Release() {
        if (instance != null) {
            if (instance.network != null) {
                instance.network.Close();
                instance.network = null;
            }
            instance = null;
        }
    }

    /// <summary>
    /// True only when a wrapper exists and a manager has been installed; CongestionTracker checks
    /// this before sending heartbeats.
    /// </summary>
    public static bool IsAlive {
        get
        {
            return instance != null && instance.network != null;
        }
    }

    /// <summary>
    /// Get the port of the singleplayer server, only when running on singleplayer
    /// </summary>
    public static int SinglePlayerPort {
        get
        {
            // Casts the active manager with as, so this is only meaningful after
            // InitializeAsSinglePlayer and while that manager's listener is still open; the
            // listener is dropped once the hosted server's connection is accepted.
            return (instance.network as NetworkSinglePlayer).ListenerPort;
        }
    }

    public ClientWrapper() {
        // Registers Release in the Last quit priority slot, so the network manager is closed
        // during application shutdown.
        Welremex.Application.OnQuit(ApplicationQuitPriority.Last, Release, "Closing networkwrapper");
    }

    /// <summary>
    /// Try to get specified manager from this wrapper
    /// </summary>
    public static bool TryGetManager<T>(out T result) where T : class, INetwork {
        // as T yields null when no manager is set or the active one is another type, so the bool
        // tells callers which transport is active. Going through Instance also creates the wrapper
        // if needed.
        result = Instance.network as T;
        return result != null;
    }

    private static ClientWrapper Instance {
        get {
            // Creates the wrapper on first use, which also runs the constructor's quit
            // registration.
            if (instance == null) {
                instance = new ClientWrapper();
            }
            return instance;
        }
    }

    /// <summary>
    /// Start networkmanager in singleplayer mode, call this before every connection (network managers will change during game)
    /// </summary>
    public static void InitializeAsSinglePlayer(Action OnConnectionComplete) {
        // Assigns over whatever manager was set. The callback is handed to the manager, which runs
        // it on the main thread once the hosted server connects to its listener.
        Instance.network = new NetworkSinglePlayer(OnConnectionComplete);
    }

    /// <summary>
    /// Start networkmanager in localhost mode, call this before every connection (network managers will change during game)
    /// </summary>
    public static bool InitializeAsLocal() {
        // The loopback connection is attempted in the constructor. The manager is installed only
        // when that succeeded; otherwise the previous manager stays in place and false is
        // returned.
        var networkLocal = new NetworkLocal();
        if (networkLocal.IsConnected) {
            Instance.network = networkLocal;
            return true;
        }
        return false; // can't connect in this mode
    }

    /// <summary>
    /// Start networkmanager in steam mode, call this before every connection (network managers will change during game)
    /// </summary>
    public static void InitializeAsSteam(UInt64 serverID) {
        // The two Steam overloads differ only in which NetworkSteam constructor they call; both
        // replace the active manager.
        Instance.network = new NetworkSteam(serverID);
    }

    /// <summary>
    /// Start networkmanager in steam mode, call this before every connection (network managers will change during game)
    /// </summary>
    public static void InitializeAsSteam(TCPWrapper serverSocket) {
        Instance.network = new NetworkSteam(serverSocket);
    }

    /// <summary>
    /// Process the client message, this gets called for every type below.
    /// </summary>
    /// <param name="message"></param>
    /// <returns>false if the processing loop should stop</returns>
    public static bool ProcessMessage(Networking.MessageIn message)
    {
        // Any exception is logged and true is returned, so one bad packet does not stop Update
        // from reading the next one.
        try
        {
            // The first field of every packet is its type. MetaMessage wraps a batch; any other
            // type goes straight to the typed dispatcher with the reader positioned just after the
            // type.
            ClientMessageType type = message.Reader.ReadClientMessageType();
            if (type == ClientMessageType.MetaMessage)
            {
                return ProcessMetaMessage(message.Reader);
            }
            else
            {
                return ProcessMessage(type, message.Reader);
            }
        }
        catch (Exception error)
        {
            Log.WriteException("Error processing network packet:", error);
        }
        return true;
    }

    /// <summary>
    /// Holds copies of meta-message entries deferred to the next Update. Update drains it and sets
    /// it to null, and ProcessMetaMessage recreates it when needed.
    /// </summary>
    static Queue<byte[]> queuedMessages = new Queue<byte[]>();

    /// <summary>
    /// Meta messages contain lists of messages that should be processed on the same frame
    /// </summary>
    static bool postPhoneProcessing = false;
    /// <summary>
    /// The payload is one compressed block of length-prefixed messages ended by a zero length; for
    /// example, lengths 12, 40, 0 give two messages. While postPhoneProcessing is false, each
    /// message is dispatched at once. After a handler returns false (disconnect or refusal), the
    /// remaining messages are queued instead. The method returns true in every path, so the outer
    /// loop keeps reading.
    /// </summary>
    static bool ProcessMetaMessage(ByteReader data)
    {
        using (ByteReader compressedReader = data.ReadCompressed())
        {
            using(ByteBuilder builder = ByteBuilder.Get())
            using(ByteReader messageReader = ByteReader.Get())
            {
                int messageSize = (int)compressedReader.ReadVariableUInt();
				while (messageSize > 0)
				{
					if (postPhoneProcessing) {
                        // Deferred messages get their own arrays, because the shared builder
                        // buffer is overwritten by each message that follows.
                        byte[] buffer = compressedReader.ReadBytes(messageSize);
                        if (queuedMessages == null) {
                            queuedMessages = new Queue<byte[]>(3);
                        }
                        queuedMessages.Enqueue(buffer);
					} else {
                        // The builder's memory is reused for every message in the batch.
                        // EnsureCapacity must run before the read, and a handler must finish
                        // reading before the next message overwrites the buffer.
                        builder.EnsureCapacity(messageSize);
                        byte[] buffer = builder.UsedMemoryStream.GetBuffer();
                        compressedReader.ReadBytes(buffer, 0, messageSize);
                        messageReader.SetData(buffer, 0, messageSize);
                        if (!ProcessMessage(messageReader.ReadClientMessageType(), messageReader)) {
                            // The flag stays set until Update clears it, so later meta messages in
                            // the same frame are deferred as well.
                            postPhoneProcessing = true;
                        }
					}
                    messageSize = (int)compressedReader.ReadVariableUInt();
                }
            }
        }
        return true;
    }

    public static bool ProcessMessage(ClientMessageType type, ByteReader data)
    {
        // On the connection screen, every message restarts the timeout, and only the handshake and
        // setup types listed below get through. Any other type is dropped and true is returned, so
        // the loop continues.
        if (GameSceneManager.IsConnectingScreen)
        {
            ConnectionScreen.ConnectionScreenManager.RestartTimeout();
            switch (type)
            {
                case ClientMessageType.ConnectionRefused:
                case ClientMessageType.OnDisconnect:
                case ClientMessageType.ConnectionMade:
                case ClientMessageType.ConnectionAccepted:
                case ClientMessageType.ReceiveHeartBeat:
                case ClientMessageType.ReceiveTypeMapping:
                case ClientMessageType.ReceiveCraftingRecipes:
                case ClientMessageType.ReceiveServerPerClientSettings:
                case ClientMessageType.ReceiveTextureMapping:
                case ClientMessageType.ReceiveTypes:
                case ClientMessageType.ReceiveNPCTypes:
                case ClientMessageType.ReceiveCacheTable:
                case ClientMessageType.ReceiveCacheFile:
                case ClientMessageType.ReceiveLocalization:
                case ClientMessageType.ReceiveAudioMapping:
                case ClientMessageType.ReceiveResearchables:
                    break;
                case ClientMessageType.RequestPassword:
                    break;
                default:
                    return true;
            }
        }

        // A ref alias, so assignments such as Science, World or ActiveColony land in the context
        // GameManager holds.
        ref WorldContext worldContext = ref GameManager.WorldContext;

        // Handlers read their payload from data in field order. Most cases break and the method
        // returns true; only OnDisconnect and ConnectionRefused return false, which ends Update's
        // loop or defers the rest of a meta batch.
        switch (type)
        {
            case ClientMessageType.BufferFlush:
            case ClientMessageType.Dummy:
                return true;

            case ClientMessageType.RCONPacket:
                return true;

            case ClientMessageType.ReceiveHeartBeat:
                GameManager.ReceiveHeartbeat(data);
                return true;

            //map data
            case ClientMessageType.ReceiveChunkAir:
            case ClientMessageType.ReceiveChunkUniform:
            case ClientMessageType.ReceiveChunkSimple:
            case ClientMessageType.ReceiveChunkCompressed:
                ChunkManager.AddNetworkChunk(data);
                return true;

            case ClientMessageType.ReceiveServerPerClientSettings:
                ServerProvidedSettings.Initialize(data);
                return true;

            //blocks
            case ClientMessageType.ReceiveTypeMapping:
                // The old mapping is cleared before reading, so entries from an earlier mapping do
                // not remain.
                ItemTypes.Reset();
                ItemTypes.ReadTypesMapping(data);
                return true;

            // NPCs
            case ClientMessageType.ReceiveNPCTypes:
                NPCType.ParseSettings(data);
                return true;

            // crafting
            case ClientMessageType.ReceiveCraftingRecipes:
                // One compressed block holds the crafting interface mapping followed by the
                // recipes. Both are read from the same reader in that order.
                using (ByteReader reader = data.ReadCompressed()) {
                    ToolActionManager.ParseCraftingInterfaceMapping(reader);
                    Crafting.ReadRecipes(reader);
                    break;
                }
            
            case ClientMessageType.ReceiveCraftingRecipesColony:
                Crafting.ReadRecipesState(data);
                break;

            // research
            case ClientMessageType.ReceiveResearchables:
                // Builds a new ScienceManager from the payload, replacing any previous one in the
                // context.
                worldContext.Science = new ScienceManager(data);
                break;
            case ClientMessageType.HappinessUpdate:
                // These colony cases call through ActiveColony, so they rely on a ColonyData
                // message having set one.
                worldContext.ActiveColony.Happiness.OnNetworkUpdate(data);
                break;
            case ClientMessageType.ReceiveResearchablesPersonal:
                worldContext.ActiveColony.SetScience(data);
                break;
            case ClientMessageType.ReceiveResearchablesMask:
                worldContext.ActiveColony.SetScienceMask(data);
                break;

            // materials
            case ClientMessageType.ReceiveTextureMapping:
                // Water and terrain material setup read one after the other from the same
                // decompressed block, so their order here is fixed.
                using (ByteReader compressedReader = data.ReadCompressed())
                {
                    WaterMaterial.Initialize(compressedReader);
                    TerrainMaterial.Initialize(compressedReader);
                }
                break;
            case ClientMessageType.ReceiveTypes:
                ItemTypesClient.ReadTypes(data);
                break;

            //start world
            case ClientMessageType.ReceiveWorldData:
                // The multiplayer stat is recorded only when the active manager is the Steam one.
                if (instance.network is NetworkSteam)
                {
                    SteamManager.StatsManager.SetStat("JoinedMultiplayer", 1);
                }

                ToolActionManager.InitializeTools();

                // Payload order is position, look direction, two health floats, then a 32-bit
                // colony id; the reads below follow it exactly.
                Vector3 position = data.ReadVector3Single();
                Vector3 direction = data.ReadVector3Single();

                FloatingOrigin.SetOriginTo(position);

                PlayerBody.SetPosition(position, direction);

                PlayerBody.SetHealth(data.ReadF32(), data.ReadF32());

                int colonyID = data.ReadS32();

                // The world is created around the received position with the player's saved draw
                // distance.
                worldContext.World = new World(position, SavedVariables.Get.DrawDistance);
                break;

            //set position
            case ClientMessageType.ReceivePosition:
                PlayerBody.SetPosition(data.ReadVector3Single(), null);
                break;

            //set position and direction
            case ClientMessageType.ReceivePositionRotation:
                PlayerBody.SetPosition(data.ReadVector3Single(), data.ReadVector3Single());
                break;

            //block changed
            case ClientMessageType.BlockChange:
                // C# evaluates arguments left to right, so the position is read from the payload
                // before the block type.
                GameAction.ChangeBlockFromServer(worldContext.World, data.ReadVariableVector3Int(), data.ReadVariableUShort());
                break;

            case ClientMessageType.StockpileInventoryUpdate:
                // The player inventory comes first, then a count and the stockpile entries. The
                // stockpile part is read only when an active colony exists, and ReplayActions runs
                // after both are loaded.
                Inventory.LoadFromBytes(data);
                uint stockpileInventoryCount = data.ReadVariableUInt();
                if (worldContext.ActiveColony != null) {
                    worldContext.ActiveColony.Stockpile.LoadFromBytes(data, (int)stockpileInventoryCount);
                }
                ItemManagementAction.ActionQueue.ReplayActions();
                break;

            case ClientMessageType.ProcessedItemManagementAction:
                // The server acknowledges a queued item action by its variable-length id.
                ItemManagementAction.ActionQueue.AcknowledgedAction(data.ReadVariableUInt());
                break;

            case ClientMessageType.PlayAudio:
                AudioManager.Play(data);
                break;

            case ClientMessageType.NPCPosition:
                NPC.NPCManager.UpdatePosition(data);
                break;

            case ClientMessageType.NPCRemoval:
                // The NPC id arrives as a variable-length int and is cast to NPCIdentifier; the
                // ragdoll case reads it the same way.
                NPC.NPCManager.Remove((NPC.NPCIdentifier)data.ReadVariableInt());
                break;

            case ClientMessageType.NPCIndicator:
                NPCIndicator.Process(data);
                break;

            case ClientMessageType.NPCRagdoll:
                NPC.NPCManager.Ragdoll((NPC.NPCIdentifier)data.ReadVariableInt());
                break;

            case ClientMessageType.PlayerUpdate:
                NetworkBody.UpdateBytes(data);
                break;

            case ClientMessageType.ReceiveAreaData:
                AreaTracker.ProcessUpdate(data);
                break;

            case ClientMessageType.Chat:
                ChatBox.AddText(data);
                break;

            case ClientMessageType.ConnectionAccepted: {
                    NetworkSteam networkSteam;
                    // Only acts on Steam connections: reads the id (64 bits), token (32 bits) and
                    // app id (16 bits), and hands control to the main screen when SetAuthorized
                    // accepts them. With any other manager the payload is left unread.
                    if (TryGetManager(out networkSteam))
                    {
                        var id = data.ReadU64();
                        var token = data.ReadU32();
                        var appId = data.ReadU16();
                        if (networkSteam.SetAuthorized(id, token, appId))
                        {
                            ConnectionScreenSteam.OnAuthorized(); // hand over control to the main screen
                        }
                    }
                }
                break;

            case ClientMessageType.RequestPassword:
                ConnectionScreenManager.RequestPassword();
                break;

            case ClientMessageType.ConnectionMade:
                ConnectionScreenSteam.OnConnectionMade(data);
                break;

            case ClientMessageType.ColonyData:
                // 0 clears the active colony, 1 replaces the active colony's data, and 2 receives
                // data for all colonies. Other values change nothing, yet UpdateMainData still
                // runs with whichever colony is active.
                switch (data.ReadVariableInt())
                {
                    case 0:
                        worldContext.ActiveColony = null;
                        break;
                    case 1:
                        worldContext.ReceiveActiveColonyData(data);
                        break;
                    case 2:
                        worldContext.ReceiveAllColonyData(data);
                        break;
                }

                FirstPersonData.UpdateMainData(worldContext.ActiveColony);
                break;

            case ClientMessageType.ReceiveBiomeData:
                AudioManager.SetBiomes(data);
                break;

            //player health
            case ClientMessageType.SetPlayerHealth:
                // Two floats in the same order as the health pair in ReceiveWorldData.
                PlayerBody.SetHealth(data.ReadF32(), data.ReadF32());
                break;

            //receive force
            case ClientMessageType.ReceiveForce:
                PlayerBody.AddForce(data.ReadVector3Single());
                break;

            // set the game client side flight
            case ClientMessageType.SetFlight:
                PlayerController.AllowsFlight = data.ReadBool();
                break;

            // set networked names (mainly for /manageowner)
            case ClientMessageType.SetNetworkedName:
                NetworkBody.ProcessNames(data);
                break;

            // called when disconnected, to bring you back to the menu
            case ClientMessageType.OnDisconnect:
                Log.Write("Reloading to main menu because server told us to disconnect");
                GameManager.ReloadToMainMenu();
                // Returning false stops processing further messages this frame, since the game is
                // leaving the session.
                return false;

            case ClientMessageType.ConnectionRefused:
                ConnectionScreenManager.OnRefused(data);
                // Returning false here too, so nothing after a refusal is handled this frame.
                return false;

            case ClientMessageType.BlockChangeRequestResult:
                GameAction.OnMakeBlockResult(data);
                break;

            case ClientMessageType.ReceiveCacheTable: {
                    ConnectionScreenManager.ReceiveFileTable(data);
                }
                break;

            case ClientMessageType.ReceiveCacheFile: {
                    worldContext.Files.ReceiveFilePart(data);
                }
                break;

            case ClientMessageType.ReceiveAudioMapping:
                AudioManager.Initialize(data);
                break;

            case ClientMessageType.ReceiveLocalization:
                Localization.Locale.ReceiveLocaleFromServer(data);
                break;

            case ClientMessageType.MeshedObjectTable:
                ControlledMeshes.ReceiveTable(data);
                break;

            case ClientMessageType.MeshedObjectUpdate:
                ControlledMeshes.ReceiveUpdate(data);
                break;

            case ClientMessageType.ReceiveConstructionLimits:
                worldContext.ActiveColony.SetBuilderDiggerLimits(data);
                break;

            case ClientMessageType.SetNetworkUI:
                ProcessSetNetworkUI(data);
                break;

            case ClientMessageType.TriggerParticles:
                ParticleManager.ProcessTriggerParticles(data);
                break;

            case ClientMessageType.NPCDebug:
                Welremex.Tools.ToolJobs.OnNPCDebug(data);
                break;

            case ClientMessageType.PopupItemSelector:
                PopupItemSelector.ShowFromServer(data);
                break;

            case ClientMessageType.CommandToolSelection:
                Welremex.Tools.ToolJobs.OnServerTool(data);
                break;

            case ClientMessageType.ReceiveStatistics:
                InventoryStatistics.ReceiveStats(data);
                break;

            default:
                // Unknown types are logged but still return true, so later messages are processed.
                Log.WriteError("Unknown message type received. type = {0}", type);
                break;
        }
        return true;
    }

	public static void ProcessSetNetworkUI(Welremex.ByteReader reader)
	{
        // The first variable-length int selects the action: 0 closes the server menu, 1 reads an
        // identifier string and routes the rest of the payload to the matching UI, and any other
        // value is ignored.
        int success = reader.ReadVariableInt();
        switch (success)
        {
            case 0://close menus
                PopupServer.CloseNetworkMenu();
                break;
            case 1:
                string popupIdentifier = reader.ReadString();
                
                switch (popupIdentifier)
                {
                    case "tooltip":
                        InventoryHover.SetServerAugmented(popupIdentifier, reader);
                        break;

                    case "server_popup":
                        PopupServer.SetNetworkMenu(popupIdentifier, reader);
                        break;

                    case "inventory_manage_colony":
                        // The colony menu takes the payload when it is active, otherwise the
                        // no-colony menu does. If neither is active, the payload is not read.
                        InventoryColonyMenu colonyMenu = InventoryColonyMenu.Instance;
                        if (colonyMenu != null && colonyMenu.isActiveAndEnabled)
                        {
                            colonyMenu.SetMenu(popupIdentifier, reader);
                        }
                        else
                        {
                            InventoryNoColonyMenu noColonyMenu = InventoryNoColonyMenu.Instance;
                            if (noColonyMenu != null && noColonyMenu.isActiveAndEnabled)
                            {
                                noColonyMenu.SetMenu(popupIdentifier, reader);
                            }
                        }
                        break;
                    default:
                        // An unrecognised identifier only logs a warning; its payload is left
                        // unread.
                        Log.WriteWarning("Unexpected networkUI identifier: {0}", popupIdentifier);
                        break;
                }
                break;
            default:
                break;
        }
    }
	
    /// <summary>
    /// Any exception from the manager's send is treated as a lost connection: it is logged and the
    /// game reloads to the main menu.
    /// </summary>
    public static void Send(ByteBuilder data, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering) {
        try {
            Instance.network.Send(data, reliability);
        } catch (Exception) {
            Log.Write("Reloading to main menu because we couldn't send data");
            GameManager.ReloadToMainMenu();
        }
    }

    /// <summary>
    /// Same handling as the ByteBuilder overload, for a raw array with an explicit length.
    /// </summary>
    public static void Send(byte[] data, int dataLength, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering) {
        try {
            Instance.network.Send(data, dataLength, reliability);
        } catch (Exception) {
            Log.Write("Reloading to main menu because we couldn't send data");
            GameManager.ReloadToMainMenu();
        }
    }

    public static void Update()
    {
        // Nothing to do until a manager is installed.
        if (instance == null || instance.network == null)
            return;

        // Clearing the flag each frame means a handler's stop request defers messages only for the
        // rest of the frame it happened in.
        postPhoneProcessing = false;

        // Deferred messages run before anything new from the network, so their order is kept.
        // Their return values are ignored, and the queue is dropped afterwards.
        if (queuedMessages != null) {
            while (queuedMessages.Count > 0) {
                using (ByteReader reader = ByteReader.Get(queuedMessages.Dequeue())) {
                    ProcessMessage(reader.ReadClientMessageType(), reader);
                }
            }
            queuedMessages = null;
        }

        // One pooled reader is reused for every message this frame; TryGetMessage fills it in
        // place through the ref.
        Networking.MessageIn message = default(Networking.MessageIn);
        message.Sender = NetworkID.Invalid;
        using(message.Reader = ByteReader.Get())
        {
            while (instance.network.TryGetMessage(ref message))
            {
                try
                {
                    // A false result (disconnect or refusal) leaves any further messages unread
                    // this frame.
                    if (!ProcessMessage(message))
                        break;
                }
                catch (Exception error)
                {
                    Log.WriteException("Caught exception in processing messages:", error);
                }
            }
        }

        // Manager upkeep runs after reading. For the singleplayer manager, this is where the
        // hosted server's connection is accepted and the completion callback is scheduled.
        instance.network.OnUpdate();
    }
}
