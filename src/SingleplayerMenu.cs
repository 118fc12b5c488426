/*
 * Drives the singleplayer and coop world menus. It switches between sub-panels, queues new,
 * workshop or loaded world options on GameManager, and starts networking once the chosen flow
 * completes. In Singleplayer mode a world starts as soon as its settings are confirmed. In Coop
 * mode CompleteWorldSettings and CompleteLoadSettings open the host settings panel (index 2)
 * instead, and CompleteHostSettings starts the session; that is why SetSubMenuIndex keeps queued
 * options only for index 2. SetType must run before these calls so State picks the mode. The
 * nested ModMenuManager builds the per-mod toggle list, links items to their dependencies and
 * keeps toggles, labels and a detail line in step with each entry's EnabledNew flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using static ModLoader;
using static ModLoader.ModInfoJSONContent;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.UI.Localization;
using Shared.Options;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Scenes;

public class SingleplayerMenu : MonoBehaviour{
    public GameObject mainButtons;
    public GameObject newWorldMenu;
    public Text newWorldExistsWarning;
    public LoadingMenu loadWorldMenu;
    public GameObject hostSettingsParent;
    public GameObject confirmDelete;
    public WorkshopSettingsBehaviour settingsWorkshop;
    public GenerateWorldSettingsBehaviour settingsGenerate;
    public HostingSettingsBehaviour hostSettingsMenu;
    public GameObject ModTextPrefab;
    public GameObject ModTogglePrefab;

    GameObject ActiveModConfig;
    /// <summary>
    /// Deferred work returned by a settings behaviour's GetOptions. Singleplayer runs it just
    /// before networking starts, while Coop keeps it until CompleteHostSettings.
    /// </summary>
    System.Action OnCompleteWorldAction;
    /// <summary>
    /// Replaced on every SpawnModSettings call with a non-null state, so GetModChangeItems needs
    /// such a call first.
    /// </summary>
    ModMenuManager ModListMenu;
    SceneStateMainMenu State;

    /// <summary>
    /// Each time the menu is shown it returns to the main buttons, and that also clears every
    /// queued world option.
    /// </summary>
    void OnEnable(){
        SetSubMenuIndex(-1);
    }

    public List<ModMenuManager.Item> GetModChangeItems()
    {
        return ModListMenu.Items;
    }

    public bool IsCoop()
    {
        return State == SceneStateMainMenu.Coop;
    }

    /// <summary>
    /// Maps a stored world state to how the load list treats it. In Singleplayer, 1 is loadable and
    /// any other value is marked Coop. In Coop, 2 is loadable and any other value is marked
    /// Singleplayer. These are the same 1 and 2 that WorkshopSettingsBehaviour writes to WorldType.
    /// </summary>
    public LoadingMenu.ELoadWorldState GetLoadWorldListItemState(int state)
    {
        if (State == SceneStateMainMenu.Singleplayer)
        {
            if (state == 1)
            {
                return LoadingMenu.ELoadWorldState.LoadableWorld;
            }
            return LoadingMenu.ELoadWorldState.Coop;
        }
        if (state == 2)
        {
            return LoadingMenu.ELoadWorldState.LoadableWorld;
        }
        return LoadingMenu.ELoadWorldState.Singleplayer;
    }

    public void CompleteWorldSettings()
    {
        // Cleared first so an action left over from an earlier attempt can never run for this
        // world.
        OnCompleteWorldAction = null;
        // The workshop panel being active decides which settings source is used; otherwise the
        // generated-world panel is read.
        if (settingsWorkshop.gameObject.activeInHierarchy)
        {
            if (!settingsWorkshop.CanMake())
            {
                // The warning stays visible and nothing new is queued, so the user can correct the
                // name or selection and press again.
                newWorldExistsWarning.gameObject.SetActive(true);
                return;
            }
            GameManager.QueuedWorkshopOptions = settingsWorkshop.GetOptions(ref OnCompleteWorldAction);
        }
        else
        {
            if (!settingsGenerate.CanMake())
            {
                newWorldExistsWarning.gameObject.SetActive(true);
                return;
            }
            GameManager.QueuedNewOptions = settingsGenerate.GetOptions(State, ref OnCompleteWorldAction);
        }
        newWorldExistsWarning.gameObject.SetActive(false);
        // Coop defers both the completion action and networking to CompleteHostSettings, after the
        // host settings panel has been filled in.
        if (State == SceneStateMainMenu.Coop)
        {
            SetSubMenuIndex(2);
            hostSettingsMenu.Reload();
            return;
        }
        // The action runs before networking so that, for example, a workshop world's files are
        // copied into the savegame folder before the session loads it.
        if (OnCompleteWorldAction != null)
        {
            OnCompleteWorldAction();
        }
        GameManager.QueuedHostOptions = GetSingleplayerHostingSettings();
        GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.Singleplayer);
    }

    /// <summary>
    /// Lazily creates the saved hosting collection and its Singleplayer entry, then saves once. The
    /// entry is built by deserializing an empty JSON object, so its fields take their
    /// deserialization defaults, and only NetworkType is set. Later calls return the stored
    /// instance without saving.
    /// </summary>
    static HostingSettingsData GetSingleplayerHostingSettings()
    {
        SavedVariables.Variables ret = SavedVariables.Get;

        SavedVariables.SavedHostingCollection settings = ret.SavedHostingSettings
            ?? (ret.SavedHostingSettings = new SavedVariables.SavedHostingCollection());

        if(settings.Singleplayer == null)
        {
            settings.Singleplayer = JSONHelper.DeserializeFromString<HostingSettingsData>("{}");
            settings.Singleplayer.NetworkType = EServerNetworkType.Singleplayer;
            ret.Serialize();
        }

        return settings.Singleplayer;
    }

    /// <summary>
    /// Queues only the world name. Coop then moves to host settings, while Singleplayer writes the
    /// world's mod state and starts at once.
    /// </summary>
    public void CompleteLoadSettings(string worldName)
    {
        GameManager.QueuedLoadOptions = new LoadWorldOptions()
        {
            WorldName = worldName
        };

        if (State == SceneStateMainMenu.Coop)
        {
            SetSubMenuIndex(2);
            hostSettingsMenu.Reload();
        }
        else
        {
            loadWorldMenu.SerializeModState(worldName, true);
            GameManager.QueuedHostOptions = GetSingleplayerHostingSettings();
            GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.Singleplayer);
        }
    }

    public void CompleteHostSettings()
    {
        // The first non-null name wins, checked in the order load, new, then workshop options.
        // SetSubMenuIndex clears all of them for every index but 2, so normally only the one set
        // by the previous step is present.
        string worldName = GameManager.QueuedLoadOptions?.WorldName ?? GameManager.QueuedNewOptions?.WorldName
            ?? GameManager.QueuedWorkshopOptions?.WorldName;

        if (worldName != null)
        {
            SavedVariables.Variables variables = SavedVariables.Get;
            SavedVariables.SavedHostingCollection settings = variables.SavedHostingSettings
                ?? (variables.SavedHostingSettings = new SavedVariables.SavedHostingCollection());

            Dictionary<string, HostingSettingsData> worlds = settings.Worlds
                ?? (settings.Worlds = new Dictionary<string, HostingSettingsData>());

            // Host settings are stored per world name and overwrite any earlier entry for that
            // name.
            worlds[worldName] = hostSettingsMenu.SettingsHost;
            variables.Serialize();

            // A loaded world gets its mod state written. A new or workshop world instead runs the
            // deferred action from CompleteWorldSettings, which creates or copies its files.
            if(GameManager.QueuedLoadOptions != null)
            {
                loadWorldMenu.SerializeModState(worldName, true);
            }
            else if(OnCompleteWorldAction != null)
            {
                OnCompleteWorldAction();
            }
            
            GameManager.QueuedHostOptions = hostSettingsMenu.SettingsHost;    
            GameManager.QueuedPassword = GameManager.QueuedHostOptions.ServerPassword;
            GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.SteamListen);
        }
        else
        {
            // Reached when no options are queued, for example after the panel was entered without
            // a world step or the queue was cleared.
            Log.WriteWarning("Worldname not set yet!");
        }
    }
    /// <summary>
    /// Index -1 shows the main buttons, 0 the new-world menu, 1 the load list, 2 host settings and
    /// 3 the delete confirmation; any other value hides them all.
    /// </summary>
    public void SetSubMenuIndex(int index)
    {
        // Host settings (2) is the step that consumes the options queued by the previous panel, so
        // every other index discards them.
        if(index != 2)
        {
            GameManager.QueuedLoadOptions = null;
            GameManager.QueuedNewOptions = null;
            GameManager.QueuedHostOptions = null;
            GameManager.QueuedWorkshopOptions = null;
        }
        mainButtons.SetActive(index == -1);
        newWorldMenu.SetActive(index == 0);
        newWorldExistsWarning.gameObject.SetActive(false);
        loadWorldMenu.SetActive(index == 1);
        hostSettingsParent.SetActive(index == 2);
        confirmDelete.SetActive(index == 3);
    }
    public void SetType(SceneStateMainMenu state)
    {
        this.State = state;
    }

    /// <summary>
    /// Walks children from last to first so indices stay valid. Only active children are destroyed,
    /// and inactive ones are left in place.
    /// </summary>
    public void ClearModSettings(RectTransform ContentParent)
    {
        for(int i = ContentParent.childCount; i >= 1; i--)
        {
            Transform child = ContentParent.GetChild(i - 1);
            if(child.gameObject.activeSelf)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Rebuilds the mod list for a world. It clears old rows, creates items for config entries and
    /// loaded mods, links dependencies, and then renders each row. A null state leaves the list
    /// empty and keeps the previous ModListMenu.
    /// </summary>
    public void SpawnModSettings(RectTransform ContentParent, ModLoadingState state, bool isNewWorld)
    {
        ClearModSettings(ContentParent);
        if (state == null)
        {
            return;
        }

        ModListMenu = new ModMenuManager(state, ModTextPrefab, isNewWorld, ContentParent);

        if(!isNewWorld)
        {
            // Entries may be null, in which case no missing-mod rows are added.
            if (state.WorldConfigFile.Entries != null)
            {
                //These are enabled in the config, but not in the current loaded mods... we automatically set them to removing
                foreach (ModLoadingState.ModConfigurationFile.Entry entry in state.WorldConfigFile.Entries.Where(entry => !entry.ModName.StartsWith("Colony Survival") 
                    && entry.Enabled && !state.TryGetModByName(entry.ModName, out var pair)))
                {
                    //Override value to default to false
                    entry.EnabledNew = false;
                    // This item has no Mod. UpdateObjectsToState will therefore keep it disabled
                    // and its toggle non-interactable, and it shows the last known version.
                    ModListMenu.Items.Add(new ModMenuManager.Item(ModListMenu, GameObject.Instantiate(ModTogglePrefab),
                        entry, ModLoadingState.ModConfigurationFile.EGetEntryResult.Missing));
                }
            }
        }

        // Descriptions whose name starts with "Colony Survival" are skipped, the same filter
        // applied to config entries above.
        foreach(var (modFile, mod) in state.ModDescriptions.Where(tuple => !tuple.Item2.name.StartsWith("Colony Survival")))
        {
            // A row is added only when GetEntry yields an entry, and the returned result code
            // becomes the item's EntryType.
            var result = state.WorldConfigFile.GetEntry(modFile, mod, true, out var entry);
            if (entry != null)
            {
                ModListMenu.Items.Add(new ModMenuManager.Item(ModListMenu, GameObject.Instantiate(ModTogglePrefab), mod, entry, result));
            }
        }

        // Linking runs after all items exist, so a dependency is found no matter where it appears
        // in the list.
        ModListMenu.ResolveDependencies();

        foreach (ModMenuManager.Item item in ModListMenu.Items)
        {
            // Passing false renders each row without re-walking followers, since this loop reaches
            // every item anyway. Items forced off still update their followers.
            item.UpdateObjectsToState(false);
        }
    }


    /// <summary>
    /// Owns the rows of one mod list. It holds the shared prefab, parent and new-world flag each
    /// Item reads, and tracks which row has its detail text open.
    /// </summary>
    public class ModMenuManager
    {
        public ModLoadingState ModState { get; }
        public GameObject TextPrefab { get; }
        public bool IsNewWorld { get; }
        public RectTransform ContentParent { get; }
        public List<Item> Items { get; } = new List<Item>();
        /// <summary>
        /// At most one item shows detail text. That text object always sits as the sibling directly
        /// after the item's Obj, and every lookup relies on this.
        /// </summary>
        public Item ActiveDetailedItem;

        public ModMenuManager(ModLoadingState state, GameObject textPrefab, bool isNewWorld, RectTransform contentParent)
        {
            this.ModState = state;
            this.TextPrefab = textPrefab;
            this.IsNewWorld = isNewWorld;
            this.ContentParent = contentParent;
        }

        /// <summary>
        /// Only items with Success, VersionChange or NewInstall get links. For each declared
        /// dependency, in order, exactly one entry is added to Dependencies, holding the found item
        /// or null, so Dependencies[i] lines up with Mod.dependencies[i]. A found item also records
        /// this one as a follower.
        /// </summary>
        public void ResolveDependencies()
        {
            foreach (Item item in Items)
            {
                switch (item.EntryType)
                {
                    case ModLoadingState.ModConfigurationFile.EGetEntryResult.Success:
                    case ModLoadingState.ModConfigurationFile.EGetEntryResult.VersionChange:
                    case ModLoadingState.ModConfigurationFile.EGetEntryResult.NewInstall:
                        if (item.Mod.dependencies != null)
                        {
                            foreach (ModInfoJSONContent.ModDescription.Dependency dependency in item.Mod.dependencies)
                            {
                                if (TryFindDependency(dependency, out var found))
                                {
                                    item.Dependencies.Add(found);
                                    found.Followers.Add(item);
                                }
                                else
                                {
                                    item.Dependencies.Add(null);
                                }
                            }
                        }
                        break;
                    case ModLoadingState.ModConfigurationFile.EGetEntryResult.Unknown:
                        //Do nothing
                        break;
                    case ModLoadingState.ModConfigurationFile.EGetEntryResult.Error:
                        //Do nothing
                        break;
                    case ModLoadingState.ModConfigurationFile.EGetEntryResult.Missing:
                        //Do nothing
                        break;
                    default:
                        Log.WriteWarning($"Unexpected mod entry result: {item.EntryType}");
                        break;
                }
            }
        }

        /// <summary>
        /// Linear search by exact name; the first match wins. Versions are not compared here, and
        /// items with no Mod (missing entries) are skipped.
        /// </summary>
        public bool TryFindDependency(ModInfoJSONContent.ModDescription.Dependency dependency, out Item foundItem)
        {
            foreach (Item item in Items)
            {
                if (item.Mod != null && item.Mod.name == dependency.name)
                {
                    foundItem = item;
                    return true;
                }
            }
            foundItem = null;
            return false;
        }

        /// <summary>
        /// One row of the mod list: the row GameObject, its loaded mod description if any, its
        /// config entry and how that entry was resolved.
        /// </summary>
        public class Item
        {
            public GameObject Obj { get; }
            public ModInfoJSONContent.ModDescription Mod { get; }
            public ModLoadingState.ModConfigurationFile.Entry Entry { get; }
            public ModLoadingState.ModConfigurationFile.EGetEntryResult EntryType { get; }
            public ModMenuManager Menu { get; }

            /// <summary>
            /// Items that list this one as a dependency; they are re-evaluated whenever this item's
            /// enabled state changes.
            /// </summary>
            public List<Item> Followers { get; } = new List<Item>();
            /// <summary>
            /// Parallel to Mod.dependencies, with null where no item matched. It stays empty for
            /// items ResolveDependencies skips.
            /// </summary>
            public List<Item> Dependencies { get; } = new List<Item>();

            public Item(ModMenuManager menu, GameObject obj, ModInfoJSONContent.ModDescription mod,
                ModLoadingState.ModConfigurationFile.Entry entry, ModLoadingState.ModConfigurationFile.EGetEntryResult entryType)
            {
                this.Menu = menu;
                this.Obj = obj;
                this.Mod = mod;
                this.Entry = entry;
                this.EntryType = entryType;
            }

            /// <summary>
            /// Used for config entries whose mod is not loaded, so Mod stays null.
            /// </summary>
            public Item(ModMenuManager menu, GameObject obj, ModLoadingState.ModConfigurationFile.Entry entry, ModLoadingState.ModConfigurationFile.EGetEntryResult entryType)
            {
                this.Menu = menu;
                this.Obj = obj;
                this.Entry = entry;
                this.EntryType = entryType;
            }


            /// <summary>
            /// Applies rules to the entry and then syncs the row's text, toggle, button and detail
            /// line to it. With nested true it also recurses into followers, so a change cascades
            /// down a dependency chain. For example, if A depends on B and C depends on A, turning
            /// B off disables A and then C.
            /// </summary>
            public void UpdateObjectsToState(bool nested)
            {
                bool dependenciesOkay = GetDependenciesOkay();

                //When no dependencies are okay, we disable the mod
                if ((Entry.EnabledNew && !dependenciesOkay) || Mod == null)
                {
                    // Only ever clears EnabledNew, so followers forced off are not switched back
                    // on when the dependency returns; their toggles just become interactable
                    // again.
                    Entry.EnabledNew = false;

                    foreach (Item follower in Followers)
                    {
                        follower.UpdateObjectsToState(true);
                    }
                }

                var text = Obj.GetComponent<TextMeshProUGUI>();
                text.SetText(GetItemText(Menu.IsNewWorld));

                // Passing true finds the toggle even if it is currently inactive.
                var toggle = Obj.GetComponentInChildren<Toggle>(true);
                //Don't change toggle state if it's not interactable due to a missing dependency
                toggle.interactable = dependenciesOkay && Mod != null && Mod.isoptional;
                // This runs before the old listener is removed. If it fires, newval equals
                // EnabledNew, so the guard inside the listener makes it a no-op.
                toggle.isOn = Entry.EnabledNew;

                // Rows are re-rendered repeatedly, so listeners are cleared to stop handlers
                // stacking up.
                toggle.onValueChanged.RemoveAllListeners();
                if (toggle.interactable)
                {
                    toggle.onValueChanged.AddListener(delegate (bool newval)
                    {
                        if (Entry.EnabledNew != newval)
                        {
                            Entry.EnabledNew = newval;
                            text.SetText(GetItemText(Menu.IsNewWorld));

                            // Followers re-check their dependencies against the new value and may
                            // be forced off.
                            foreach (Item follower in Followers)
                            {
                                follower.UpdateObjectsToState(true);
                            }

                            // An open detail line is refreshed so its dependency status matches
                            // the new state.
                            if (Menu.ActiveDetailedItem == this)
                            {
                                GameObject textObj = Menu.ActiveDetailedItem.Obj.transform.parent.GetChild(Menu.ActiveDetailedItem.Obj.transform.GetSiblingIndex() + 1).gameObject;
                                TextMeshProUGUI textMesh = textObj.GetComponent<TextMeshProUGUI>();
                                textMesh.SetText(GetDescriptionText(Menu.IsNewWorld));
                            }
                        }
                    });
                }

                var button = Obj.GetComponentInChildren<Button>(true);
                button.onClick.RemoveAllListeners();
                // Clicking the row's button closes any open detail line. It then either leaves
                // none open, if this row's own line was open, or opens this row's line.
                button.onClick.AddListener(() =>
                {
                    //Delete the old the detailed text
                    if (Menu.ActiveDetailedItem != null)
                    {
                        GameObject.Destroy(Menu.ActiveDetailedItem.Obj.transform.parent.GetChild(Menu.ActiveDetailedItem.Obj.transform.GetSiblingIndex() + 1).gameObject);
                    }
                    if (Menu.ActiveDetailedItem == this)
                    {
                        Menu.ActiveDetailedItem = null;
                    }
                    else
                    {
                        //Create a new active detailed text
                        GameObject textObj = GameObject.Instantiate(Menu.TextPrefab);
                        TextMeshProUGUI textMesh = textObj.GetComponent<TextMeshProUGUI>();
                        textMesh.SetText(GetDescriptionText(Menu.IsNewWorld));
                        textObj.transform.SetParent(Obj.transform.parent);
                        // Placed directly after the row so the GetSiblingIndex() + 1 lookups find
                        // it.
                        textObj.transform.SetSiblingIndex(Obj.transform.GetSiblingIndex() + 1);
                        textObj.SetActive(true);
                        Menu.ActiveDetailedItem = this;
                    }
                });

                //Parent it to the content parent
                Obj.transform.SetParent(Menu.ContentParent);
                Obj.SetActive(true);

                //Now also update the followers
                if (nested)
                {
                    foreach (Item follower in Followers)
                    {
                        follower.UpdateObjectsToState(true);
                    }
                }

                //Update active detailed text if needed
                if (Menu.ActiveDetailedItem == this)
                {
                    GameObject textObj = Menu.ActiveDetailedItem.Obj.transform.parent.GetChild(Menu.ActiveDetailedItem.Obj.transform.GetSiblingIndex() + 1).gameObject;
                    TextMeshProUGUI textMesh = textObj.GetComponent<TextMeshProUGUI>();
                    textMesh.SetText(GetDescriptionText(Menu.IsNewWorld));
                }
            }

            /// <summary>
            /// True when the mod has no declared dependencies. Otherwise every dependency must be
            /// linked, enabled, and have a parsable version at least the parsable minversion. For
            /// example, minversion 1.2 with a found version of 1.1 fails, while 1.2 passes because
            /// it is not newer.
            /// </summary>
            bool GetDependenciesOkay()
            {
                if (Mod == null || Mod.dependencies == null || Mod.dependencies.Length == 0)
                {
                    return true;
                }

                for (int i = 0; i < Mod.dependencies.Length; i++)
                {
                    //Null check: A dependency was missing
                    if (i >= Dependencies.Count || Dependencies[i] == null)
                    {
                        return false;
                    }

                    //Dependency needs to be enabled
                    if (!Dependencies[i].Entry.EnabledNew)
                    {
                        return false;
                    }

                    //Need to have a parsable version
                    if (!VersionTracker.Version.TryParse(Mod.dependencies[i].minversion, out var minVersion))
                    {
                        return false;
                    }

                    //Dependency version also needs to be parsable
                    if (!VersionTracker.Version.TryParse(Dependencies[i].Mod.version, out var foundVersion))
                    {
                        return false;
                    }

                    //Dependency version needs to be equal or higher than the required min version.
                    if (minVersion.IsNewerThan(foundVersion))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Appends at most one localized line describing how this mod changes for the world and
            /// returns whether it appended one. The cases are enabled to enabled with a version
            /// change (updated), enabled to disabled (disabled), and disabled to enabled (added);
            /// every other case adds nothing.
            /// </summary>
            public bool GetModsChangedString(StringBuilder builder)
            {
                if(Entry.Enabled)
                {
                    if (Entry.EnabledNew)
                    {
                        switch (EntryType)
                        {
                            case ModLoadingState.ModConfigurationFile.EGetEntryResult.VersionChange:
                                builder.AppendLine(Locale.GetTranslationFormat("singleplayermenu.modschanged.updated",
                                    Entry.ModName, Entry.ModVersionLastKnown, Mod.version));
                                return true;
                            case ModLoadingState.ModConfigurationFile.EGetEntryResult.Unknown:
                                return false;
                            default:
                                //Don't show any message if the mod isn't updated.
                                return false;
                        }
                    }
                    else
                    {
                        builder.AppendLine(Locale.GetTranslationFormat("singleplayermenu.modschanged.disabled", Entry.ModName));
                        return true;
                    }
                }
                else
                {
                    if(Entry.EnabledNew)
                    {
                        builder.AppendLine(Locale.GetTranslationFormat("singleplayermenu.modschanged.added", Entry.ModName));
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// Builds the row label with TextMeshPro rich-text color tags. For example, an updated
            /// mod with last known version 1.0 and current version 1.2 reads
            /// "&lt;color=yellow&gt;1.0-&gt;1.2&lt;/color&gt; Name".
            /// </summary>
            public StringBuilder GetItemText(bool isNewWorld)
            {
                StringBuilder builder = new StringBuilder();
                if(isNewWorld)
                {
                    //In a new world, the entry bool represents the overridden value for whether it's enabled
                    return builder.Append(Mod.version + " " + Entry.ModName);
                }
                if (Entry.Enabled)
                {
                    if (Entry.EnabledNew)
                    {
                        switch (EntryType)
                        {
                            case ModLoadingState.ModConfigurationFile.EGetEntryResult.VersionChange: //Mod updated
                                return builder.Append("<color=yellow>" + Entry.ModVersionLastKnown + "->" + Mod.version + "</color> " + Entry.ModName);
                            default:
                                return builder.Append(Mod.version + " " + Entry.ModName); //Normal install
                        }
                    }
                    else
                    {
                        return builder.Append("<color=red>[-]</color>" + Entry.ModVersionLastKnown + " " + Entry.ModName); //Was disabled by the user.
                    }
                }
                else
                {
                    if (Entry.EnabledNew)
                    {
                        return builder.Append("<color=green>[+]</color>" + Mod.version + " " + Entry.ModName); //New install
                    }
                    else
                    {
                        // Mod is null for entries of mods that are no longer loaded, so the last
                        // known version is shown instead.
                        return builder.Append((Mod?.version ?? Entry.ModVersionLastKnown)+ " " + Entry.ModName); //Not enabled (mod removed but stays in config regardless)
                    }
                }
            }

            /// <summary>
            /// Starts from the row label and adds one line per declared dependency, then the mod
            /// description.
            /// </summary>
            public StringBuilder GetDescriptionText(bool isNewWorld)
            {
                StringBuilder builder = GetItemText(isNewWorld);

                if (Mod != null && Mod.dependencies != null && Mod.dependencies.Length > 0)
                {
                    for (int i = 0; i < Mod.dependencies.Length; i++)
                    {
                        var dependency = Mod.dependencies[i];
                        //Null check: A dependency was missing
                        if (i >= Dependencies.Count || Dependencies[i] == null)
                        {
                            builder.AppendLine()
                                .Append("<color=red>").Append(Locale.GetTranslation("singleplayermenu.modslist.missingdependency")).Append("</color> >").Append(dependency.minversion).Append(" ").Append(dependency.name);
                            continue;
                        }
                        if (!VersionTracker.Version.TryParse(Mod.dependencies[i].minversion, out var minVersion)
                            || !VersionTracker.Version.TryParse(Dependencies[i].Mod.version, out var foundVersion)
                            || minVersion.IsNewerThan(foundVersion))
                        {
                            builder.AppendLine()
                                .Append("<color=red>").Append(Locale.GetTranslation("singleplayermenu.modslist.outdateddependency")).Append("</color> >").Append(dependency.minversion).Append(" ").Append(dependency.name);
                            continue;
                        }
                        if (!Dependencies[i].Entry.EnabledNew)
                        {
                            builder.AppendLine()
                                .Append("<color=yellow>").Append(Locale.GetTranslation("singleplayermenu.modslist.disableddependency")).Append("</color> >").Append(dependency.minversion).Append(" ").Append(dependency.name);
                            continue;
                        }
                        builder.AppendLine().Append(Locale.GetTranslation("singleplayermenu.modslist.requireddependency")).Append(" >").Append(dependency.minversion).Append(" ").Append(dependency.name);
                    }
                }

                if (Mod != null && Mod.description != null && !string.IsNullOrWhiteSpace(Mod.description))
                {
                    builder.AppendLine().Append(Mod.description);
                }
                
                return builder;
            }
        }
    }
}
