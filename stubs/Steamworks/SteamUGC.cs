// Stand-in for Steamworks.NET's SteamUGC (workshop): the folders under workshop/ in the working directory, named by item id, are the subscribed, installed items; a submitted update stores its files there; created items and their tags are kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public static class SteamUGC
    {
        static string Folder(PublishedFileId_t item) => Path.Combine("workshop", item.ToString());

        static bool IsInstalled(PublishedFileId_t item) => item != PublishedFileId_t.Invalid && Directory.Exists(Folder(item));

        /// <summary>The items whose folders are under workshop/, by id.</summary>
        static PublishedFileId_t[] Installed() => (Directory.Exists("workshop") ? Directory.GetDirectories("workshop") : new string[0])
            .Select(folder => ulong.TryParse(Path.GetFileName(folder), NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) ? new PublishedFileId_t(id) : PublishedFileId_t.Invalid)
            .Where(IsInstalled).Distinct().OrderBy(item => item).ToArray();

        public static uint GetNumSubscribedItems() => (uint)Installed().Length;

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            PublishedFileId_t[] items = Installed();
            uint count = Math.Min(Math.Min(cMaxEntries, (uint)pvecPublishedFileID.Length), (uint)items.Length);
            Array.Copy(items, pvecPublishedFileID, count);
            return count;
        }

        public static uint GetItemState(PublishedFileId_t nPublishedFileID) => (uint)(IsInstalled(nPublishedFileID) ? EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateInstalled : EItemState.k_EItemStateNone);

        /// <summary>The item's full folder path, the bytes of its files and its folder's last write time in Unix seconds.</summary>
        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            bool installed = IsInstalled(nPublishedFileID);
            DirectoryInfo folder = new DirectoryInfo(Folder(nPublishedFileID));
            punSizeOnDisk = installed ? (ulong)folder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length) : 0;
            pchFolder = installed ? folder.FullName : null;
            punTimeStamp = installed ? (uint)new DateTimeOffset(folder.LastWriteTimeUtc).ToUnixTimeSeconds() : 0;
            return installed;
        }

        /// <summary>An installed item is up to date, so this answers true with nothing to fetch; an unknown item fails.</summary>
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority) => IsInstalled(nPublishedFileID);

        /// <summary>The new id is past every handle and every item folder already there.</summary>
        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            SteamAPI.Local.LastHandle = Math.Max(SteamAPI.Local.LastHandle, Installed().LastOrDefault().m_PublishedFileId);
            PublishedFileId_t item = new PublishedFileId_t(++SteamAPI.Local.LastHandle);
            SteamAPI.Local.Items.Add(new SteamUGCDetails_t { m_nPublishedFileId = item, m_rgchTitle = "", m_rgchTags = "" });
            return CallResult<CreateItemResult_t>.Post(new CreateItemResult_t { m_eResult = EResult.k_EResultOK });
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
        {
            UGCUpdateHandle_t handle = new UGCUpdateHandle_t(++SteamAPI.Local.LastHandle);
            SteamAPI.Local.Updates[handle] = new Session.ItemUpdate { Item = nPublishedFileID };
            return handle;
        }

        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder)
        {
            if (SteamAPI.Local.Updates.TryGetValue(handle, out Session.ItemUpdate update))
                update.Content = pszContentFolder;
            return update != null;
        }

        public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags)
        {
            if (SteamAPI.Local.Updates.TryGetValue(updateHandle, out Session.ItemUpdate update))
                update.Tags = string.Join(",", pTags);
            return update != null;
        }

        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile)
        {
            if (!SteamAPI.Local.Updates.TryGetValue(handle, out Session.ItemUpdate update) || !File.Exists(pszPreviewFile))
                return false;
            update.Preview = pszPreviewFile;
            return true;
        }

        /// <summary>
        /// Applies the staged tags to an item the user created, and publishes its staged content folder's files (in place of
        /// the old ones) and preview file into the item's folder under workshop/; an unknown item or a missing content folder fails.
        /// </summary>
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            SteamAPI.Local.Updates.Remove(handle, out Session.ItemUpdate update);
            int index = update == null ? -1 : SteamAPI.Local.Items.FindIndex(d => d.m_nPublishedFileId == update.Item);
            EResult result = EResult.k_EResultOK;
            if (index < 0)
                result = EResult.k_EResultFileNotFound;
            else if (update.Content != null && !Directory.Exists(update.Content))
                result = EResult.k_EResultInvalidParam;
            else
            {
                if (update.Tags != null)
                    SteamAPI.Local.Items[index] = SteamAPI.Local.Items[index] with { m_rgchTags = update.Tags };
                if (update.Content != null || update.Preview != null)
                    Publish(update);
            }
            return CallResult<SubmitItemUpdateResult_t>.Post(new SubmitItemUpdateResult_t { m_eResult = result });
        }

        static void Publish(Session.ItemUpdate update)
        {
            string folder = Folder(update.Item);
            if (update.Content != null && Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            foreach (string file in update.Content == null ? new string[0] : Directory.GetFiles(update.Content, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(update.Content, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            if (update.Preview != null)
                File.Copy(update.Preview, Path.Combine(folder, Path.GetFileName(update.Preview)), true);
            // The folder makes it an installed item, which Steam announces.
            Callback<ItemInstalled_t>.Post(default);
        }

        /// <summary>Submits complete at the next RunCallbacks, so no progress is ever reported.</summary>
        public static EItemUpdateStatus GetItemUpdateProgress(UGCUpdateHandle_t handle, out ulong punBytesProcessed, out ulong punBytesTotal)
        {
            punBytesProcessed = 0;
            punBytesTotal = 0;
            return EItemUpdateStatus.k_EItemUpdateStatusInvalid;
        }

        /// <summary>The user's published list holds the items they created, newest first, 50 a page; other users publish nothing.</summary>
        public static UGCQueryHandle_t CreateQueryUserUGCRequest(AccountID_t unAccountID, EUserUGCList eListType, EUGCMatchingUGCType eMatchingUGCType, EUserUGCListSortOrder eSortOrder, AppId_t nCreatorAppID, AppId_t nConsumerAppID, uint unPage)
        {
            UGCQueryHandle_t handle = new UGCQueryHandle_t(++SteamAPI.Local.LastHandle);
            List<SteamUGCDetails_t> items = unAccountID == SteamAPI.Local.User.GetAccountID() ? SteamAPI.Local.Items : new List<SteamUGCDetails_t>();
            SteamAPI.Local.UGCQueries[handle] = items.AsEnumerable().Reverse().Skip(((int)unPage - 1) * 50).Take(50).ToArray();
            return handle;
        }

        public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
        {
            if (!SteamAPI.Local.UGCQueries.TryGetValue(handle, out SteamUGCDetails_t[] found))
                return SteamAPICall_t.Invalid;
            return CallResult<SteamUGCQueryCompleted_t>.Post(new SteamUGCQueryCompleted_t { m_handle = handle, m_unNumResultsReturned = (uint)found.Length });
        }

        public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
        {
            pDetails = default;
            if (!SteamAPI.Local.UGCQueries.TryGetValue(handle, out SteamUGCDetails_t[] found) || index >= found.Length)
                return false;
            pDetails = found[index];
            return true;
        }

        public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle) => SteamAPI.Local.UGCQueries.Remove(handle);
    }
}
