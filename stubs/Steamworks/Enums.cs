// Stand-in for Steamworks.NET's enums: the members the client and this stand-in use, with Steam's values.
namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultInvalidParam = 8,
        k_EResultFileNotFound = 9
    }

    public enum EItemState
    {
        k_EItemStateNone = 0,
        k_EItemStateSubscribed = 1,
        k_EItemStateInstalled = 4,
        k_EItemStateNeedsUpdate = 8,
        k_EItemStateDownloading = 16,
        k_EItemStateDownloadPending = 32
    }

    public enum EItemUpdateStatus
    {
        k_EItemUpdateStatusInvalid,
        k_EItemUpdateStatusPreparingConfig,
        k_EItemUpdateStatusPreparingContent,
        k_EItemUpdateStatusUploadingContent,
        k_EItemUpdateStatusUploadingPreviewFile,
        k_EItemUpdateStatusCommittingChanges
    }

    public enum EFriendFlags
    {
        k_EFriendFlagImmediate = 4
    }

    /// <summary>Same values as the client's NetworkMessageReliability, which is cast to it.</summary>
    public enum EP2PSend
    {
        k_EP2PSendUnreliable,
        k_EP2PSendUnreliableNoDelay,
        k_EP2PSendReliable,
        k_EP2PSendReliableWithBuffering
    }

    /// <summary>
    /// Empty in this stub, unlike Steamworks.NET, whose enum names the P2P session error codes.
    /// </summary>
    public enum EP2PSessionError
    {
    }

    public enum EMatchMakingServerResponse
    {
        eServerFailedToRespond = 1,
        eNoServersListedOnMasterServer
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeCommunity
    }

    public enum EUserUGCList
    {
        k_EUserUGCList_Published
    }

    public enum EUGCMatchingUGCType
    {
        k_EUGCMatchingUGCType_Items
    }

    public enum EUserUGCListSortOrder
    {
        k_EUserUGCListSortOrder_CreationOrderDesc
    }
}
