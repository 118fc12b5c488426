/*
 * Runs the main menu: it tracks which submenu is open in a static state and opens or closes each
 * one either by toggling a child object or by loading an extra scene. The static Instance and
 * QueuedSubMenu let other code clear the menu or request a submenu, and Update applies a queued
 * request only once the menu is back at Base. Start also handles joining a queued server, the
 * optional background image and disabling Steam-only buttons when Steam is absent.
 */
using Welremex;
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
    public class ManagementObject : MonoBehaviour
    {
        /// <summary>
        /// Shared across scene loads; LoadMainMenuSub only works from Base, and ClearMainMenuSub
        /// returns the state to it.
        /// </summary>
        private static SceneStateMainMenu currentState = SceneStateMainMenu.Unloaded;
        private static ManagementObject Instance;

        /// <summary>
        /// A request from other code to open a submenu; Update applies it when the state is Base,
        /// then resets it to Base.
        /// </summary>
        public static SceneStateMainMenu QueuedSubMenu = SceneStateMainMenu.Base;

        public MultiplayerMenu MultiPlayerParent;
        public SingleplayerMenu SinglePlayerParent;
        public ContentManager ContentManager;

        public Button[] SteamOnlyButtons;
        public RawImage BackgroundImage;
        public GameObject MainMenuButtons;

        Texture2D BackgroundTexture;

        void Start ()
        {
            currentState = SceneStateMainMenu.Base;

            ModLoader.Callbacks.OnMainMenuLoaded.Invoke ();

            //We need the parameter to never be 0, else we get a crash
            QualitySettings.vSyncCount = Welremex.Math.Max (SavedVariables.Get.VSync, 1);

            GameManager.Instance.SetVersionToAPI ();

            Instance = this;

            CursorWrapper.Unlock ();

            //We've received a steam destination to connect to, meaning we've just been invited
            if( GameManager.QueuedServerIP != null || GameManager.QueuedServerID != 0 )
            {
                GameManager.StartNetworking (global::Scenes.ConnectionScreen.EConnectionType.Steam);
                return;
            }

            //Load main menu background texture if exists.
            Log.Write ("Loading main menu background texture");

            if( System.IO.File.Exists ("gamedata/textures/main_bg.jpg") )
            {
                // 1x1 placeholder; LoadImage resizes it to the image read from disk.
                BackgroundTexture = new Texture2D (1, 1, TextureFormat.RGB24, false);
                ImageConversion.LoadImage (BackgroundTexture, System.IO.File.ReadAllBytes ("gamedata/textures/main_bg.jpg"));
                BackgroundTexture.name = ("gamedata/textures/main_bg.jpg");

                BackgroundImage.texture = BackgroundTexture;
                BackgroundImage.color = Color.white;
            }

            //Make sure we dump any assets loaded with the unloading of the save
            Welremex.Helpers.Helper.ForceGarbageCollect ();

            //If steam wasn't loaded, most of the menus are garbage so throw a warning and disable their parent menus.
            if( !SteamManager.IsSteam )
            {
                Log.WriteWarning ("Steam was not loaded");
                foreach( Button b in SteamOnlyButtons )
                    b.interactable = false;
            }
        }

        void Update ()
        {
            // Only applied from Base, so a queued request waits until any open submenu is cleared.
            if( QueuedSubMenu != SceneStateMainMenu.Base && currentState == SceneStateMainMenu.Base )
            {
                Log.WriteWarning ("Updating");
                LoadMainMenuSub (QueuedSubMenu);
                MainMenuButtons.SetActive (false);
                QueuedSubMenu = SceneStateMainMenu.Base;
            }
        }

        private void OnDestroy ()
        {
            Destroy (BackgroundTexture);
        }

        public static SceneStateMainMenu GetState ()
        {
            return currentState;
        }

        public void ClearMainMenuSubButtonCallback ()
        {
            ClearMainMenuSub ();
        }

        /// <summary>
        /// Returns true when the submenu was closed, or when the state is not a submenu, and false
        /// when a submenu refused to close.
        /// </summary>
        public bool ClearMainMenuSub ()
        {
            switch( currentState )
            {
                case SceneStateMainMenu.Multiplayer:
                    MultiPlayerParent.gameObject.SetActive (false);
                    MainMenuButtons.SetActive (true);
                    currentState = SceneStateMainMenu.Base;
                    return true;
                case SceneStateMainMenu.Settings:
                {
                    // The state returns to Base only in the unload callback, after the scene
                    // unload completes.
                    return GameSceneManager.TryUnloadSceneHelper (GameSceneManager.EScene.MainMenuSettings, op => { currentState = SceneStateMainMenu.Base; });
                }
                case SceneStateMainMenu.Singleplayer:
                case SceneStateMainMenu.Coop:
                    SinglePlayerParent.gameObject.SetActive (false);
                    MainMenuButtons.SetActive (true);
                    currentState = SceneStateMainMenu.Base;
                    return true;
                case SceneStateMainMenu.Info:
                    // The info screen gets the escape first; if it consumes it, the menu stays
                    // open and false is returned.
                    if( !InfoMenuManager.TryConsumeEscape () )
                    {
                        return GameSceneManager.TryUnloadSceneHelper (GameSceneManager.EScene.MainMenuInfo, op => { currentState = SceneStateMainMenu.Base; });
                    }
                    return false;
                case SceneStateMainMenu.ContentManager:
                    // Refused while a workshop upload is pending.
                    if( ContentManager.AllowsEscape () )
                    {
                        ContentManager.gameObject.SetActive (false);
                        MainMenuButtons.SetActive (true);
                        currentState = SceneStateMainMenu.Base;
                        return true;
                    }
                    return false;
                default:
                    Log.WriteError ("Can't clear main menu sub that isn't a sub: {0}", currentState);
                    return true;
            }
        }

        /// <summary>
        /// Opens a submenu, but only from Base; scene-based menus set the new state in their load
        /// callback, the others set it at once.
        /// </summary>
        public void LoadMainMenuSub (SceneStateMainMenu newState)
        {
            if( currentState != SceneStateMainMenu.Base )
            {
                Log.WriteError ("Can't load sub menu {0} when in menu: {1}", newState, currentState);
                return;
            }
            switch( newState )
            {
                case SceneStateMainMenu.Multiplayer:
                    currentState = newState;
                    MultiPlayerParent.gameObject.SetActive (true);
                    break;
                case SceneStateMainMenu.Settings:
                {
                    GameSceneManager.TryLoadSceneHelper (GameSceneManager.EScene.MainMenuSettings, op => { currentState = newState; });
                    break;
                }
                case SceneStateMainMenu.Info:
                {
                    GameSceneManager.TryLoadSceneHelper (GameSceneManager.EScene.MainMenuInfo, op => { currentState = newState; });
                    break;
                }
                case SceneStateMainMenu.Singleplayer:
                case SceneStateMainMenu.Coop:
                    currentState = newState;
                    SinglePlayerParent.SetType (newState);
                    SinglePlayerParent.gameObject.SetActive (true);
                    break;
                case SceneStateMainMenu.ContentManager:
                    currentState = newState;
                    ContentManager.gameObject.SetActive (true);
                    break;
                default:
                    Log.WriteError ("Can't load sub menu that isn't a sub menu: {0}", newState);
                    break;
            }
        }

        /// <summary>
        /// State values above Base count as submenus, so this depends on Base preceding every
        /// submenu in the enum.
        /// </summary>
        public static void TryClearMainMenuSub ()
        {
            if( currentState > SceneStateMainMenu.Base && Instance != null )
            {
                //Try to clear the main menu sub but return if we fail
                if( !Instance.ClearMainMenuSub () )
                    return;
            }

            //If the base instance is not destroyed (this can happen on multi-scene transitions), try to reactivate the buttons
            if( Instance != null )
            {
                Instance.ReactivateButtons ();
            }
        }

        public static void OnEscape ()
        {
            TryClearMainMenuSub ();
        }

        public void OpenManual ()
        {
            UnityEngine.Application.OpenURL ("file://" + Path.GetFullPath ("gamedata/help/manual.pdf"));
            // Stat name as stored in Steam stats.
            SteamManager.StatsManager.SetStat ("ManualOpened", 1);
        }

        public void ReactivateButtons ()
        {
            MainMenuButtons.SetActive (true);
        }

        //Takes an int so unity can call it from a ui object reference
        public void LoadMenuSub (int sceneStateMainMenuEnum)
        {
            LoadMainMenuSub ((SceneStateMainMenu)sceneStateMainMenuEnum);
            MainMenuButtons.SetActive (false);
        }

        public void Quit ()
        {
            Welremex.Application.QueueKill ();
        }
    }
}
