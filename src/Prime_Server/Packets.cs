namespace Prime_Server
{
    /// <summary>
    /// Client to server, numbered from 1 in the order that the handlers stand in DataReceiver.
    /// </summary>
    public enum ClientPackets
    {
        CHelloServer = 1,
        CLoaded,
        CConnectionVerified,
        CLogin,
        CLogout,
        CVerifyAccount,
        CRegister,
        CProfile,
        CProfileSearch,
        CFriendRequest,
        CFriendResponse,
        CProfileCreation,
        CChatMessage,
        CGetChatHistory,
        CCharacterCreation,
        CCharacterDeletion,
        CDisconnect,
        CImageUpdate,
        CImageSubmition,
        CCharacterMove,
    }

    /// <summary>
    /// Server to client, numbered from 1 in the order of first use in DataSender.
    /// </summary>
    public enum ServerPackets
    {
        SWelcomeMsg = 1,
        SLoggedIn,
        SUserNameTaken,
        SEmailTaken,
        SEmailAndUserTaken,
        SVerificationRequired,
        SSendVerificationStatus,
        SLoggedInBad,
        SNoLoginRights,
        SBanStatus,
        SSendDataCounts,
        SSendLoadAvatarData,
        SSendProfileSearch,
        SSendFriendRequest,
        SSendFriendRequestAccepted,
        SSendProfile,
        SSendSelfProfileCreated,
        SSendProfileAlreadyExists,
        SSendMessage,
        SSendMessageHistory,
    }
}
