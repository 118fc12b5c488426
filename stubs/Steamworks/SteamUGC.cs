// Stand-in for Steamworks.NET's SteamUGC (workshop): nothing subscribed or installed; items the user creates and updates are kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public static class SteamUGC
    {
        public static uint GetNumSubscribedItems() => 0;

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries) => 0;

        public static uint GetItemState(PublishedFileId_t nPublishedFileID) => (uint)EItemState.k_EItemStateNone;

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            punSizeOnDisk = 0;
            pchFolder = null;
            punTimeStamp = 0;
            return false;
        }

        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority) => false;

        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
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

        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) => SteamAPI.Local.Updates.ContainsKey(handle) && File.Exists(pszPreviewFile);

        /// <summary>Applies the staged tags to an item the user created; an unknown item or a missing content folder fails.</summary>
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            SteamAPI.Local.Updates.Remove(handle, out Session.ItemUpdate update);
            int index = update == null ? -1 : SteamAPI.Local.Items.FindIndex(d => d.m_nPublishedFileId == update.Item);
            EResult result = EResult.k_EResultOK;
            if (index < 0)
                result = EResult.k_EResultFileNotFound;
            else if (update.Content != null && !Directory.Exists(update.Content))
                result = EResult.k_EResultInvalidParam;
            else if (update.Tags != null)
                SteamAPI.Local.Items[index] = SteamAPI.Local.Items[index] with { m_rgchTags = update.Tags };
            return CallResult<SubmitItemUpdateResult_t>.Post(new SubmitItemUpdateResult_t { m_eResult = result });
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
