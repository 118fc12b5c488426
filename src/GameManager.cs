/*
 * GameManager is the client's root Unity component. Start sets up the main thread, the working
 * directory, mod callbacks, a background log writer, client settings, fonts, Steam and hotkeys,
 * then loads the splash scenes. Update, FixedUpdate and LateUpdate then drive the client
 * subsystems in a fixed order each frame, draining ThreadManager's main-thread queue several times
 * per frame. Static fields hold the shared WorldContext and options queued between scenes. Static
 * helpers switch scenes, launch a local server process configured through a JSON file, parse a
 * connect string and apply heartbeat packets. Mod-loader callbacks reset client state whenever the
 * main menu loads.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ColonySurvival.Client.Physics;
using ColonySurvival.Client.UI.Ingame;
using Welremex.Helpers;
using Welremex.AI.Areas;
using MelroRia;
using Welremex.UI.Localization;
using UnityEngine;
using Welremex;
using Welremex.Threading;
using NPC;
using TMPro;
using Welremex.Tools;
using static ModLoader;
using Newtonsoft.Json;
using Scenes.ConnectionScreen;
using Steamworks;
using Random = System.Random;

/// <summary>
/// The ModManager attribute and the ModCallback tags on ClearCache, RefreshLocale and
/// OnMainMenuLoaded tie this class to ModLoader's OnQuit and OnMainMenuLoaded events.
/// </summary>
[ModLoader.ModManager]
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Mirrors gamedata/settings/client.json, which Start deserializes on a background task, with
    /// nested classes for nested JSON objects. Members missing from the JSON keep their defaults,
    /// so LANDiscoveryAddress keeps its initializer.
    /// </summary>
    public class ClientSettingsData
    {
        /// <summary>
        /// One fallback font group for FontConstructor. The names are tried in order as substrings
        /// of OS font paths. size becomes both atlas width and height, points the sampling point
        /// size, and padding the atlas padding.
        /// </summary>
        public struct FontSetting
        {
            public string[] names;
            public int size;
            public int points;
            public int padding;
        }

        public class WaterFogSettings
        {
            public float ColorA;
            public float ColorR;
            public float ColorG;
            public float ColorB;
            public float Density;
            public float End;
            public FogMode Mode;
            public float Start;
            public float StartDistance;
            public float UnderwaterAmbientMultiplier;
            public float UnderwaterSunMultiplier;
        }

        public class AdvancedVideoSettings
        {
            /// <summary>
            /// Holds three parallel arrays indexed by the same quality level. Each getter swaps a
            /// missing or too-short array for a default before indexing, so a partial JSON entry
            /// still yields values. The whole array is replaced: with three configured FilterModes,
            /// GetMode(5) discards all three and returns Bilinear.
            /// </summary>
            public class TextureQualityDescription
            {
                /// <summary>
                /// JsonProperty lets the serializer fill these private fields from JSON.
                /// </summary>
                [JsonProperty]FilterMode[] FilterModes; 
                [JsonProperty]int[] ResolutionPowers; 
                [JsonProperty]bool[] MipMaps; 

                public struct SettingCombo
                {
                    public FilterMode Filter;
                    public int Resolution;
                    public bool MipMaps;
                }
                
                /// <summary>
                /// The default has 8 entries, so after a fallback only indexes 0 to 7 are in range.
                /// </summary>
                public FilterMode GetMode(int idx)
                {
                    if(FilterModes == null || idx >= FilterModes.Length)
                        FilterModes = Enumerable.Repeat(FilterMode.Bilinear, 8).ToArray();
                    return FilterModes[idx];
                }
                
                public int GetResolutionPower(int idx)
                {
                    if(ResolutionPowers == null || idx >= ResolutionPowers.Length)
                        ResolutionPowers = Enumerable.Repeat(8, 7).Concat(Enumerable.Repeat(11, 1)).ToArray();
                    return ResolutionPowers[idx];
                }
                
                public bool GetMipMaps(int idx)
                {
                    if(MipMaps == null || idx >= MipMaps.Length)
                        MipMaps = Enumerable.Repeat(true, 8).ToArray();
                    return MipMaps[idx];
                }
                
                /// <summary>
                /// Each getter can fall back independently, so one combo may mix configured and
                /// default values.
                /// </summary>
                public SettingCombo GetCombo(int idx)
                {
                    return new SettingCombo()
                    {
                        Filter = this.GetMode(idx),
                        MipMaps = this.GetMipMaps(idx),
                        Resolution = this.GetResolutionPower(idx)
                    };
                }
            }

            public float AmbientOcclusionIntensity; 
            public float BloomIntensity; 
            public bool UseMeshMerging; 
            public TextureQualityDescription[] TextureQualities; 
        }

        public class MouseLookSettings
        {
            public float SpecialSensitivityX;
            public float SpecialSensitivityY;
            public float SpecialSmoothingX;
            public float SpecialSmoothingY;
        }
        
        /// <summary>
        /// Read by LateUpdate. CaptureInterface picks Unity's ScreenCapture with a size multiplier;
        /// otherwise the main camera renders off-screen at NoInterfaceResolutionX by
        /// NoInterfaceResolutionY.
        /// </summary>
        public class ScreenshotSettings
        {
            public bool CaptureInterface;
            public int CaptureInterfaceSizeMultiplier;
            /// <summary>
            /// Serves both as the file extension and as an exact, case-sensitive match against
            /// "png" or "jpg". Any other value logs a warning and writes no file.
            /// </summary>
            public string NoInterfaceFileType;
            public int NoInterfaceJPGQuality;
            public int NoInterfaceResolutionX;
            public int NoInterfaceResolutionY;
        }

        public int TCPConnectingTimeoutMS;
        /// <summary>
        /// Where MultiplayerMenu's LAN discovery sends its query.
        /// </summary>
        public string LANDiscoveryAddress = "255.255.255.255";
        public AdvancedVideoSettings AdvancedVideo;
        public MouseLookSettings MouseLook;
        public ScreenshotSettings Screenshots;

        public WaterFogSettings WaterFog;

        /// <summary>
        /// When absent from the JSON this stays null: FontConstructor logs a warning and adds no OS
        /// fonts.
        /// </summary>
        public FontSetting[] FallbackFonts;
    }

    /// <summary>
    /// The last fullscreen state Update saw. It is seeded in Start, so Update reacts only to
    /// changes.
    /// </summary>
    private bool wasFullscreen;
    /// <summary>
    /// Runs on the mod OnQuit event and recursively deletes pip_cs_cache under the system temp
    /// folder. GetTempPath ends in a separator, so plain concatenation forms the path.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "Clear temp file cache")]
    static void ClearCache()
    {
        string path = System.IO.Path.GetTempPath() + @"pip_cs_cache";
        if (Directory.Exists (path))
        {
            Directory.Delete(path, true);
        }
    }
    public static float ScreenshotMultiplier = 2.0f;
    /// <summary>
    /// The TakeScreenshot key sets this flag, and LateUpdate consumes it on the next frame.
    /// </summary>
    public static bool TakeScreenShot;
    /// <summary>
    /// Assigned first thing in Start. StartNetworking and StartServer go through it, so they need
    /// Start to have run.
    /// </summary>
    public static GameManager Instance;
    public DevConsole Console;
    public Shader LightShaderClose;
    public Shader LightShaderFar;
    public Mesh LightMesh;
    public Material NorseShadowingMaterial;
    public List<Material> LastMadeMaterial;
    public static int StockCrateSize = 50;
    public static int StockInitSize = 100;
    public Texture2D Crosshair;
    public Mesh RotationMesh;

    public Material AreaRenderingStandard;
    public Material AreaRenderingTransparent;
    public Material PBSSimpleStandard;
    public Material PBSSimpleTransparent;
    public Material BannerRenderingMaterial;
    public Material AreaHighlightMaterial;
    public Material UIDefault;
    public Material UIGrayScale;

    public GameManager.ClientSettingsData ClientSettings;

    public Material NPCIndicator;

    public TextMeshProUGUI VersionText;

    public Mesh UnitySphere;
    public Mesh UnityCube;

    public Font AverageSansFont;
    public Font DidactGothicFont;
    public Font NorseFont;
    public Font BackupFont;

    public TMP_FontAsset AverageSansTMP;
    public TMP_FontAsset DidactGothicTMP;
    public TMP_FontAsset NorseFontTMP;
    public TMP_FontAsset BackupFontsTMP;

    /// <summary>
    /// Written by OnApplicationFocus whenever the window gains or loses focus.
    /// </summary>
    public static bool IsFocused = true;

    public static IPEndPoint QueuedServerIP;
    public static ulong QueuedServerID;

    public static Shared.Options.NewWorldOptions QueuedNewOptions;

    public static Shared.Options.LoadWorldOptions QueuedLoadOptions;

    public static Shared.Options.WorkshopWorldOptions QueuedWorkshopOptions;

    public static Shared.Options.HostingSettingsData QueuedHostOptions;

    public static string QueuedPassword;

    /// <summary>
    /// Shared world state. Update ticks it every frame, ReloadToMainMenu clears it and
    /// OnMainMenuLoaded reinitializes it.
    /// </summary>
    public static WorldContext WorldContext;

    /// <summary>
    /// Created by the log thread on its first pass and kept open afterwards.
    /// </summary>
    static StreamWriter logWriter;

    /// <summary>
    /// Start is called once, when the object is instantiated in a scene.
    /// This will initialize all of our welremex singletons and load all constant data in the scene
    /// </summary>
    void Start()
    {
        // Recorded before anything can change the mode, so Update's first comparison fires only on
        // a real change.
        wasFullscreen = Screen.fullScreen;
        Instance = this;
        // Marks the calling Unity thread as the main thread for ThreadManager, whose queue Update
        // drains through ExecuteMainThread.
        ThreadManager.SetMainThread();
        // Must run before anything below resolves a relative path, such as the log file,
        // client.json or the mod loader.
        FixWorkingDirectory();
        // Creates the callback containers before ModLoader.Initialize and before the OnQuit hook
        // below invokes them.
        ModLoader.Callbacks.Create();

        {
            // Any thread can add lines to this concurrent queue, and one background thread writes
            // them to a file. The system description is queued first, so it heads every client
            // log.
            ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
            logs.Enqueue("Unity version: " + UnityEngine.Application.unityVersion);
            logs.Enqueue($"Renderer: {SystemInfo.graphicsDeviceVendorID}:{SystemInfo.graphicsDeviceID} ({SystemInfo.graphicsDeviceName}) running {SystemInfo.graphicsDeviceType}");
            logs.Enqueue($"Driver version {SystemInfo.graphicsDeviceVersion}, vram {SystemInfo.graphicsMemorySize} MB, shader level {SystemInfo.graphicsShaderLevel}");
            logs.Enqueue($"OS: {SystemInfo.operatingSystem} ({SystemInfo.operatingSystemFamily})");
            logs.Enqueue($"CPU: {SystemInfo.processorType} ({SystemInfo.processorCount} x {SystemInfo.processorFrequency} Mhz)");
            logs.Enqueue($"RAM: {SystemInfo.systemMemorySize} MB");
            logs.Enqueue("Commandline: " + Environment.CommandLine);
            logs.Enqueue("CurrentDirectory: " + Environment.CurrentDirectory);
            // Each pass opens the file if needed, drains the queue, flushes, then blocks on the
            // wrapper's AutoResetEvent until the log handler below signals again.
            ThreadSafeQuitWrapper thread = new ThreadSafeQuitWrapper("log", (wrapper) =>
            {
                if (logWriter == null)
                {
                    // One file per session, named by a full timestamp and resolved against the
                    // corrected working directory. Its path is handed to the console.
                    var path = $"gamedata/logs/client/{Welremex.Time.FullTimeStamp()}.txt";
                    IOHelper.CreateDirectoryFromFile(path);
                    logWriter = new StreamWriter(path);
                    Console.ClientLogPath = path;
                }
                while (logs.TryDequeue(out var log)) if (!string.IsNullOrWhiteSpace(log)) logWriter.WriteLine(log);
                logWriter.Flush();
                wrapper.AutoResetEvent.WaitOne();
                return true;
            }, ThreadSafeQuitWrapper.EQuitType.Manual, System.Threading.ThreadPriority.BelowNormal);
            // Unity raises this event on whichever thread logs, which is why the queue is
            // concurrent. Stack traces are added only for exceptions and asserts.
            UnityEngine.Application.logMessageReceivedThreaded += (str, stackTrace, type) =>
            {
                logs.Enqueue(str);
                if (type == LogType.Exception || type == LogType.Assert) logs.Enqueue(stackTrace);
                // An AutoResetEvent merges several Sets into one wake-up. No line is lost, because
                // the writer drains the whole queue on each pass.
                thread.AutoResetEvent.Set();
            };
            // Joins the log thread during application quit, so queued lines still reach the file.
            Welremex.Application.OnQuit(500_000, () => { thread.Join(); }, "Quit logging");
        }

        // Reads the settings on the thread pool while the version check, mod loader and chunk
        // manager initialize. Reading Result below blocks until it finishes and rethrows any
        // deserialization exception wrapped in an AggregateException.
        var clientSettingsTask = Task.Run(() => JSONHelper.Deserialize<GameManager.ClientSettingsData>(@"gamedata/settings/client.json"));

        VersionTrackerClient.CheckVersion();

        // Forwards application quit to the mods' OnQuit callbacks, which include ClearCache.
        Welremex.Application.OnQuit(0, () => ModLoader.Callbacks.OnQuit.Invoke(), "OnQuit");
        ModLoader.Initialize();
        ChunkManager.Initialize();
        // Must be assigned before FontConstructor, which reads FallbackFonts from it.
        ClientSettings = clientSettingsTask.Result;

        FontConstructor();

        // Steam and the keys of the static toggles are started here, once, like the rest of the client.
        SteamManager.Initialize();
        // These keys toggle static state outside any scene, so they are registered once here.
        InputManager.RegisterKeyDown(Shared.EInputKey.ToggleStats, DebugStats.Toggle);
        InputManager.RegisterKeyDown(Shared.EInputKey.TakeScreenshot, () => TakeScreenShot = true);
        InputManager.RegisterKeyDown(Shared.EInputKey.ToggleFocusPoint, SmoothMouseLook.ToggleFocusPoint);
        InputManager.RegisterKeyDown(Shared.EInputKey.ToggleExtraSmoothMouse, SmoothMouseLook.ToggleSpecialSmoothing);

        //this will bring us to the title screen
        GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.SplashScreens, replace: true);
    }

    /// <summary>
    /// Builds a chain of fallback fonts from the OS, then creates runtime TMP assets for the three
    /// bundled fonts. In each group, names are tried in order against every OS font path, and the
    /// first path that loads ends the group. The first loaded font becomes BackupFont and
    /// BackupFontsTMP, and later groups join BackupFontsTMP's fallback table. Example: groups A
    /// then B give the lookup chain bundled font, then A, then B.
    /// </summary>
    void FontConstructor()
    {
        try
        {
            if (ClientSettings.FallbackFonts != null)
            {
                string[] fonts = Font.GetPathsToOSFonts();
                foreach (var set in ClientSettings.FallbackFonts)
                {
                    bool success = false;
                    foreach (var name in set.names)
                    {
                        foreach (var f in fonts)
                        {
                            // A case-sensitive substring match on the full path, so a name such as
                            // abc also matches a file abcd.
                            if (f.Contains(name))
                            {
                                try
                                {
                                    var font = new Font(f) { name = f };
                                    if (BackupFont == null)
                                    {
                                        BackupFont = font;
                                    }
                                    TMP_FontAsset tmpFont = TMP_FontAsset.CreateFontAsset(font, set.points, set.padding, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, set.size, set.size);
                                    success = true;
                                    if (BackupFontsTMP == null)
                                    {
                                        BackupFontsTMP = tmpFont;
                                    }
                                    else
                                    {
                                        if(BackupFontsTMP.fallbackFontAssetTable == null)
                                        {
                                            BackupFontsTMP.fallbackFontAssetTable = new List<TMP_FontAsset>();
                                        }
                                        BackupFontsTMP.fallbackFontAssetTable.Add(tmpFont);
                                    }
                                    Log.Write("Loaded font " + f);
                                    // Leaves the path loop. success then leaves the names loop, so
                                    // each group contributes at most one font.
                                    break;
                                }
                                catch (Exception)
                                {
                                    // If the file fails to load, the next matching path is tried.
                                    continue;
                                }
                            }
                        }
                        if (success)
                            break;
                    }
                    if (!success)
                    {
                        Log.WriteWarning("Could not find one of these fonts: " + String.Join(", ", set.names));
                    }
                }
            }
            else
            {
                Log.WriteWarning("Missing fallback font settings!");
            }
            
            // Each bundled font uses a 32-point sampling size, padding 3 and a 512 by 512 atlas.
            AverageSansTMP = TMP_FontAsset.CreateFontAsset(AverageSansFont, 32, 3, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 512, 512);
            AverageSansTMP.name = "AverageSans TMP (runtime)";
            DidactGothicTMP = TMP_FontAsset.CreateFontAsset(DidactGothicFont, 32, 3, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 512, 512);
            DidactGothicTMP.name = "DidactGothic TMP (runtime)";
            NorseFontTMP = TMP_FontAsset.CreateFontAsset(NorseFont, 32, 3, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 512, 512);
            NorseFontTMP.name = "Norse TMP (runtime)";

            // Gives the Norse asset's material the preset properties of NorseShadowingMaterial.
            TMP_MaterialManager.CopyMaterialPresetProperties(NorseShadowingMaterial, NorseFontTMP.material);

            // These assignments replace any existing fallback table with a single entry,
            // BackupFontsTMP.
            AverageSansTMP.fallbackFontAssetTable = new List<TMP_FontAsset>() { BackupFontsTMP };
            DidactGothicTMP.fallbackFontAssetTable = new List<TMP_FontAsset>() { BackupFontsTMP };
            NorseFontTMP.fallbackFontAssetTable = new List<TMP_FontAsset>() { BackupFontsTMP };
        }
        catch (Exception e)
        {
            // Any exception above lands here, so every font step after the failing one is skipped.
            Log.WriteException("Exception loading fonts:", e);
        }
    }

    /// <summary>
    /// Ensure we are executing where the unity.exe/app is loaded. Our whole application relies on relative paths
    /// </summary>
    static void FixWorkingDirectory()
    {
        // arguments[0] is the launch path of the running executable.
        string[] arguments = Environment.GetCommandLineArgs();
        UnityEngine.Debug.LogFormat("Current directory: {0}, launch arg: {1}", Environment.CurrentDirectory, arguments[0]);
        // Inside the Unity editor the working directory is left unchanged.
        if (arguments[0].Contains("Unity.exe"))
        {
            UnityEngine.Debug.Log("Contains unity.exe, skipping fix working directory");
            return;
        }
        // Path.Combine returns arguments[0] unchanged when it is absolute; otherwise it is
        // resolved against the current directory.
        string workingDirectory = Path.Combine(Environment.CurrentDirectory, arguments[0]);
        switch (UnityEngine.Application.platform)
        {
            // The executable sits at X.app/Contents/MacOS/exe. GetParent gives MacOS, then three
            // Parent steps go to Contents, X.app and the folder holding X.app.
            case RuntimePlatform.OSXPlayer://root/colonysurvival.app/contents/macos/..
                workingDirectory = Directory.GetParent(workingDirectory).Parent.Parent.Parent.FullName;
                break;
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.LinuxPlayer:
                // On these platforms the working directory becomes the folder containing the
                // executable.
                workingDirectory = Directory.GetParent(workingDirectory).FullName;
                break;
            default:
                // On any other platform the current directory is left as it is.
                Log.WriteWarning("Unexpected platform: {0}", UnityEngine.Application.platform);
                return;
        }

        Environment.CurrentDirectory = workingDirectory;
        UnityEngine.Debug.LogFormat("New current directory: {0}", workingDirectory);
    }

    void OnApplicationFocus(bool focus)
    {
        IsFocused = focus;
    }

    void OnApplicationQuit()
    {
        // Application quit also shuts down Welremex.Application.
        Welremex.Application.Kill();
    }

    /// <summary>
    /// Execute the update loop on everything
    /// </summary>
    void Update()
    {
        // Handles a quit queued through Welremex.Application that Unity has not yet carried out.
        // The return skips every subsystem for this frame.
        if (Welremex.Application.IsQuitQueued && Welremex.Application.IsAlive)
        {
            //Unity somehow doesn't quit the whole app, and hence not all objects are cleaned up
            Welremex.Application.Kill();
            UnityEngine.Application.Quit();
            return;
        }

        // Acts only when entering fullscreen: it reapplies the saved resolution and refresh rate
        // from SavedVariables.
        bool isFullscreen = Screen.fullScreen;
        if (wasFullscreen != isFullscreen)
        {
            wasFullscreen = isFullscreen;
            //fullscreen gets reset on windowed transitions
            if(isFullscreen)
            {
                var vars = SavedVariables.Get;
                Screen.SetResolution(vars.ResolutionX, vars.ResolutionY, fullscreen: true, vars.RefreshRate);
            }
        }

        // The main-thread queue is drained three times per frame: before the mod callbacks, after
        // the cursor check and after hovering. Work queued mid-frame therefore runs within the
        // same frame. The last two drains are timed separately under the UnityThread graph, inside
        // the Scripts graph.
        ThreadManager.ExecuteMainThread();

        DebugStats.StartGraph(GraphType.Scripts);
        ModLoader.Callbacks.OnUpdateStart.Invoke();
        ModLoader.Callbacks.OnUpdate.Invoke();

        WorldContext.Update();

        CursorWrapper.CheckState();

        DebugStats.StartGraph(GraphType.UnityThread);
        ThreadManager.ExecuteMainThread();
        DebugStats.StopGraph(GraphType.UnityThread);
        SteamManager.Update();

        Client.ControlledMeshes.ControlledMeshes.UpdateRendering();

        PlayerController.UpdateStatic();
        PlayerBody.UpdateStatic();
        PlayerController.UpdateCameraOffset();

        InputManager.Update();
        ClientWrapper.Update();

        AudioManager.Update();

        // Hover detection runs only once a player body exists and a first-person scene is loaded.
        if (PlayerBody.IsLoaded && GameSceneManager.IsFirstPersonSceneLoaded)
        {
            Hovering.Update();
        }

        DebugStats.StartGraph(GraphType.UnityThread);
        ThreadManager.ExecuteMainThread();
        DebugStats.StopGraph(GraphType.UnityThread);
        ColonySurvival.Client.UI.Ingame.NPCIndicator.UpdateInstances();

        NPCManager.UpdateVisualPositions();
        DebugStats.StopGraph(GraphType.Scripts);
    }

    void FixedUpdate()
    {
        DebugStats.StartGraph(GraphType.Scripts);
        // At physics rate, passes the player's PositionFake to the world, when both exist.
        if (PlayerBody.Exists && WorldContext.World != null)
            WorldContext.World.UpdatePosition(PlayerBody.PositionFake);

        ColliderGeneration.Update();
        DebugStats.StopGraph(GraphType.Scripts);
    }

    void LateUpdate()
    {
        DebugStats.StartGraph(GraphType.Scripts);
        // Mod late-update callbacks and world lighting run between PrepareRender and
        // FinalizeRender.
        WorldRenderer.PrepareRender();
        ModLoader.Callbacks.OnLateUpdate.Invoke();
        WorldContext.World?.LightingManager.OnLateUpdate();
        WorldRenderer.FinalizeRender();

        if (TakeScreenShot)
        {
            // The flag is cleared before capturing, so a capture that throws is not retried every
            // frame.
            TakeScreenShot = false;
            // The path ends in a slash, so its directory part is the screenshots folder itself.
            IOHelper.CreateDirectoryFromFile(@"gamedata/screenshots/");

            if (ClientSettings.Screenshots.CaptureInterface)
            {
                // Names have one-second resolution, so two captures within the same second share a
                // name.
                string fileName = string.Format(@"gamedata/screenshots/screen_{0}.png", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                ScreenCapture.CaptureScreenshot(fileName, ClientSettings.Screenshots.CaptureInterfaceSizeMultiplier);
                Log.Write("Captured screenshot with interface: {0}", fileName);
            }
            else
            {
                string fileName = string.Format(@"gamedata/screenshots/screen_{0}.{1}", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), ClientSettings.Screenshots.NoInterfaceFileType);
                int width = ClientSettings.Screenshots.NoInterfaceResolutionX;
                int height = ClientSettings.Screenshots.NoInterfaceResolutionY;

                // Without the interface, only what Camera.main draws is captured: it renders into
                // a temporary texture of the configured size, and the pixels are read back from
                // there.
                var renderTexture = RenderTexture.GetTemporary(width, height);

                Camera.main.targetTexture = renderTexture;
                Camera.main.Render();

                // ReadPixels reads from RenderTexture.active, so this assignment has to come
                // first.
                RenderTexture.active = renderTexture;

                // RGB24 without mipmaps, so the saved image has no alpha.
                var screenShot = new Texture2D(width, height, TextureFormat.RGB24, false);
                screenShot.ReadPixels(new Rect(0, 0, width, height), 0, 0);

                // The camera's target is reset before the temporary texture is released, so the
                // camera never renders into a released texture.
                Camera.main.targetTexture = null;
                RenderTexture.ReleaseTemporary(renderTexture);

                byte[] bytes = null;
                if (ClientSettings.Screenshots.NoInterfaceFileType == "png")
                {
                    bytes = screenShot.EncodeToPNG();
                }
                else if (ClientSettings.Screenshots.NoInterfaceFileType == "jpg")
                {
                    bytes = screenShot.EncodeToJPG(ClientSettings.Screenshots.NoInterfaceJPGQuality);
                }
                else
                {
                    Log.WriteWarning("Unknown screenshot type: {0}, available are [png, jpg]", ClientSettings.Screenshots.NoInterfaceFileType);
                }
                // Texture2D is a native Unity object that garbage collection does not free. It is
                // destroyed whether or not encoding succeeded.
                Destroy(screenShot); // do not forget this!!
                // bytes stays null for an unknown file type, and then no file is written.
                if (bytes != null)
                {
                    File.WriteAllBytes(fileName, bytes);

                    Log.Write("Captured screenshot without interface: {0}", fileName);
                }
            }
        }
        DebugStats.StopGraph(GraphType.Scripts);
    }

    void ScanForHovers()
    {
        UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();
    }

    /// <summary>
    /// Builds the status text: version, Steam state, missing GPU features, graphics API version and
    /// platform. It then shows the text in white at size 18. Nothing happens when VersionText is
    /// unassigned.
    /// </summary>
    public void SetVersionToAPI()
    {
        if (VersionText == null)
            return;

        //other notifications shown here
        //attempt to describe the computer and connection status as best as possible

        StringBuilder sb = new StringBuilder();
        sb.AppendLine(VersionTrackerClient.CurrentVersion.ToString());

        // The overlay is checked only when Steam has loaded, because of the else-if.
        if (!SteamManager.IsSteam)
        {
            sb.AppendLine("Steam not loaded");
        }
        else if (!Steamworks.SteamUtils.IsOverlayEnabled())
        {
            sb.AppendLine("Steam overlay not active");
        }

        if (!SystemInfo.supports2DArrayTextures)
        {
            sb.AppendLine("No support for 2DArrayTextures");
        }
        if (!SystemInfo.supports3DTextures)
        {
            sb.AppendLine("No support for 3DTextures");
        }
        if (!SystemInfo.supportsComputeShaders)
        {
            sb.AppendLine("No support for ComputeShaders");
        }
        if (!SystemInfo.supportsInstancing)
        {
            sb.AppendLine("No support for Instancing");
        }

        sb.AppendLine(SystemInfo.graphicsDeviceVersion);
        sb.Append(UnityEngine.Application.platform.ToString());

        VersionText.fontSize = 18;

        VersionText.color = Color.white;
        VersionText.text = sb.ToString();
        VersionText.gameObject.SetActive(true);
    }

    /// <summary>
    /// Empties and hides the version text. Nothing happens when VersionText is unassigned.
    /// </summary>
    public void ClearVersion()
    {
        if (VersionText != null)
        {
            VersionText.text = "";
            VersionText.gameObject.SetActive(false);
        }
    }

    //launches the main meny, bringing the start menu with it
    public static void ReloadToMainMenu()
    {
        // The world is cleared before the scene swap. OnMainMenuLoaded reinitializes it once the
        // menu loads.
        WorldContext.Clear();

        GameSceneManager.SwapScenes(GameSceneManager.SCENES_TO_CLEAR_TO_MAIN, GameSceneManager.SCENES_TO_LOAD_TO_MAIN);
    }

    public static void StartNetworking(EConnectionType type)
    {
        // The callback hides the version text. The connection type is set only when SwapScenes
        // reports success.
        if (GameSceneManager.SwapScenes(
                GameSceneManager.SCENES_TO_CLEAR_TO_CONNECTING,
                GameSceneManager.SCENES_TO_LOAD_TO_CONNECTING,
        () =>
        {
            GameManager.Instance.ClearVersion();
        }))
        {
            ConnectionScreenManager.SetConnection(type);
        }
    }

    public static void SetCursorLock(bool state)
    {
        CursorWrapper.SetLock(state);
    }

    /// <summary>
    /// Launches the dedicated server as a child process configured through sp_options.json. It
    /// returns false on an unsupported platform or when the lock file is held, and throws
    /// FileNotFoundException when the process fails to start.
    /// </summary>
    public static bool StartServer(EConnectionType type, Shared.Options.NewWorldOptions newOptions, Shared.Options.LoadWorldOptions loadOptions, Shared.Options.WorkshopWorldOptions workshopOptions, Shared.Options.HostingSettingsData hostSettings)
    {
        // Workshop options replace loadOptions with one that carries only the world name.
        if (workshopOptions != null) loadOptions = new Shared.Options.LoadWorldOptions { WorldName = workshopOptions.WorldName };
        ProcessStartInfo startInfo = new ProcessStartInfo();

        switch (UnityEngine.Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor: startInfo.FileName = "colonyserver.exe"; break;
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer: startInfo.FileName = "colonyserver.app/Contents/MacOS/colonyserver"; break;
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.LinuxEditor:
                // On Linux the 64-bit binary is preferred when it exists in the working directory.
                if (File.Exists("colonyserver.x86_64"))
                    startInfo.FileName = "colonyserver.x86_64";
                else
                    startInfo.FileName = "colonyserver.x86";
                break;
            default:
                Log.WriteWarning("Unsupported platform: {0}", UnityEngine.Application.platform);
                return false;
        }

        try
        {
            // If another process holds the lock file open, this open with FileShare.None throws
            // IOException and the launch is refused. Otherwise the file is closed at once.
            IOHelper.CreateDirectoryFromFile(@"gamedata/savegames/serverlock");
            using (var file = File.Open("gamedata/savegames/serverLock", FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
            {
            }
        }
        catch (IOException)
        {
            Log.WriteWarning("Server already running (serverLock locked)");
            return false;
        }

        // The server receives this client's process ID as ParentProcessID.
        int processID;
        using (var currentProcess = Process.GetCurrentProcess())
            processID = currentProcess.Id;

        Shared.Options.ServerLaunchArguments args = new Shared.Options.ServerLaunchArguments
        {
            AutoLaunchArguments = new Shared.Options.ServerLaunchArguments.AutoLaunchArgs() { ParentProcessID = processID },
            ServerSettings = hostSettings,
            NewOptions = newOptions,
            LoadOptions = loadOptions
        };
        // args.ServerSettings is the caller's hostSettings object, so these cases write the port
        // and network type into it. Other connection types leave the settings as given.
        switch (type)
        {
            case EConnectionType.Singleplayer:
                args.AutoLaunchArguments.SinglePlayerPort = ClientWrapper.SinglePlayerPort;
                args.ServerSettings.NetworkType = Shared.Options.EServerNetworkType.Singleplayer;
                break;
            case EConnectionType.SteamListen:
                args.AutoLaunchArguments.SinglePlayerPort = ConnectionScreenSteamListen.SinglePlayerPort;
                args.ServerSettings.NetworkType = Shared.Options.EServerNetworkType.SteamListen;
                break;
        }

        // Workshop folders are passed on as mod locations.
        args.ModLocations = SteamManager.GetWorkshopFolders();

        // The command line below points the server at this file through +server.config.
        JSONHelper.Serialize(@"gamedata/savegames/sp_options.json", args);

        StringBuilder sb = new StringBuilder(256);
        sb.Append("-batchmode -nographics ");
        sb.Append(@"+server.config ""gamedata/savegames/sp_options.json""");
        // Shell execution is enabled only when the current directory contains an apostrophe.
        startInfo.UseShellExecute = Environment.CurrentDirectory.Contains("'");
        startInfo.FileName = Path.Combine(Environment.CurrentDirectory, startInfo.FileName);
        startInfo.WorkingDirectory = Environment.CurrentDirectory;
        startInfo.Arguments = sb.ToString();
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        Log.Write("Launching: {0}", startInfo.FileName);
        Log.Write("Args: {0}", startInfo.Arguments);
        // The console is told to start listening before the process starts.
        Instance.Console.OnStartListeningForServer();
        try
        {
            // The process handle is released at once, so this client keeps no reference to the
            // running server.
            Process.Start(startInfo).Dispose();
        }
        catch (Exception e)
        {
            Log.WriteException(e);
            // The original exception is logged, then replaced by a FileNotFoundException that
            // names the executable and working directory.
            throw new FileNotFoundException("fileName: " + startInfo.FileName + ", workingDir: " + startInfo.WorkingDirectory);
        }
        return true;
    }

    public static bool TryParseRichConnect(string str, out ulong steamID, out IPEndPoint ip)
    {
        ip = new IPEndPoint(0, 0);
        steamID = 0;
        if (str == null || !str.Contains("_ID_") || !str.Contains("_IP_") || !str.Contains("_P_"))
            return false;

        var arguments = str.Split(new[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < arguments.Length; i += 2)
        {
            switch (arguments[i])
            {
                case "ID": steamID = Extensions.ChangeType<ulong>(arguments[i + 1]); break;
                case "IP": ip.Address = IPAddress.Parse(SteamManager.IntIPToString(Extensions.ChangeType<uint>(arguments[i + 1]))); break;
                case "P": ip.Port = Extensions.ChangeType<int>(arguments[i + 1]); break;
                default: break;
            }
        }
        // Succeeds with a non-zero Steam ID, or with both a non-zero address and a non-zero port.
        return steamID != 0 || (!ip.Address.Equals(new IPAddress(0)) && ip.Port != 0);
    }

    public static void ReceiveHeartbeat(ByteReader data)
    {
        // The fields are read in a fixed order: f64 for the congestion tracker, s64 ticks, f32
        // time, then the flight permission. This order has to match the sender's write order.
        CongestionTracker.ReceivedHeartbeat(data.ReadF64());
        long ticks = data.ReadS64();
        float time = data.ReadF32();
        PlayerController.AllowsFlight = data.ReadBool();
        TimeCycle.UpdateTime(ticks, time);
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.refreshlocale")]
    static void RefreshLocale()
    {
        // Localization is reloaded from disk every time the main menu loads.
        Locale.RefreshLocaleFromDisk();
    }

    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.gamemanagerclear")]
    static void OnMainMenuLoaded()
    {
        // Resets item types, NPC types, actions, network bodies, the client connection, NPCs,
        // areas, the renderer and tool actions. WorldContext.Reinitialize comes last, so the next
        // world starts from fresh state.
        ItemTypesClient.Clear();
        Client.NPCs.NPCType.Reset();
        GameAction.Reset();
        NetworkBody.Clear();
        ClientWrapper.Release();

        NPCManager.Release();
        AreaTracker.Release();
        WorldRenderer.Release();
        ToolActionManager.Clear();
        WorldContext.Reinitialize();
    }
}
