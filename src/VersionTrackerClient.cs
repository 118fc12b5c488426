/*
 * Holds the client's version and uses it for Steam search filtering and connectability checks.
 * CheckVersion registers upgrade steps for older client versions before handing the version file
 * path and current version to VersionTracker. The registered steps delete obsolete files and
 * folders, record each deletion in the node they receive, and may queue the changelog to open in
 * the main menu.
 */
using System;
using System.IO;
using Welremex;
using Welremex.JSON;

public static class VersionTrackerClient
{
    public static VersionTracker.Version CurrentVersion = new VersionTracker.Version(0, 7, 3, 3);

    /// <summary>
    /// If the indexer returns components in order, this reads "GameVersion=0.7.3"; the fourth
    /// component is left out.
    /// </summary>
    public static string SteamSearchVersion = $"GameVersion={CurrentVersion[0]}.{CurrentVersion[1]}.{CurrentVersion[2]}";

    /// <summary>
    /// A peer can connect when its version is a sub-version of the current one or newer than it.
    /// </summary>
    public static bool IsConnectable(VersionTracker.Version v) => v.IsSubVersionOf(CurrentVersion) || v.IsNewerThan(CurrentVersion);

    public static void CheckVersion()
    {
        // The updaters are registered before VersionTracker.CheckVersion runs, so they are known
        // when it compares against the stored version file.
        VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 7, 0, 0), delegate (JSONNode storedNode)
        {
            QueueChangelog("0.7.0.0"); //0.7.0.0 from the new format
            DeleteIfExists(storedNode, "gamedata/savegames/client.json"); //Delete the client settings save file
            DeleteIfExists(storedNode, "gamedata/savegames/donotshowquickstart");//New place for the tutorials
        });
        VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 7, 1, 0), delegate (JSONNode storedNode)
        {
            var dirInfo = new DirectoryInfo("gamedata/cache");
            if (dirInfo.Exists)
            {
                dirInfo.Delete(true);
                storedNode.AddToArray(new JSONNode(NodeType.Object).SetAs("Deleted gamedata/cache"));
            }
        });
        VersionTracker.CheckVersion("gamedata/savegames/clientversion.json", CurrentVersion);
    }

    /// <summary>
    /// Deletes only an existing file and appends a "Deleted &lt;path&gt;" object to the node, so
    /// the node lists only what was actually removed.
    /// </summary>
    static void DeleteIfExists(JSONNode node, string path)
    {
        if(File.Exists(path))
        {
            File.Delete(path);
            node.AddToArray(new JSONNode(NodeType.Object).SetAs("Deleted " + path));
        }
    }

    /// <summary>
    /// Sets queued main-menu state: the info menu at index 2, the changelog for this version, and
    /// the Info submenu. UnQueueChangelog resets the same three values.
    /// </summary>
    static void QueueChangelog(string version)
    {
        InfoMenuManager.QueuedOpen = 2;
        ChangelogMenuManager.QueuedLog = version;
        ColonySurvival.Client.Scenes.MainMenu.Base.ManagementObject.QueuedSubMenu
            = ColonySurvival.Client.Scenes.MainMenu.Base.SceneStateMainMenu.Info;
    }

    public static void UnQueueChangelog()
    {
        InfoMenuManager.QueuedOpen = -1;
        ChangelogMenuManager.QueuedLog = null;
        ColonySurvival.Client.Scenes.MainMenu.Base.ManagementObject.QueuedSubMenu
            = ColonySurvival.Client.Scenes.MainMenu.Base.SceneStateMainMenu.Base;
    }
}
