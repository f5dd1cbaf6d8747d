/*
 * Enumerates the message numbers Bifrost exchanges, grouped as connection control, communication
 * tests, version check and handshake, crypto tunnel, Yggdrasil login, session and log upload, and
 * launcher updates. Numbers leave gaps between groups, and 100 is the lowest number named for
 * custom RPC messages.
 */
namespace ZalvaNor.Bifrost
{
    /// <summary>
    /// Backed by ushort, so every message number lies in 0 to 65535 and fits in two bytes.
    /// </summary>
    public enum BifrostMessage : ushort
    {
        // General
        AutomaticallyAssignedMessageNumber = 0,
        EndConnectionWithoutError = 1,
        EndConnectionWithError = 2,
        MessageReceived = 3,
        MessageRepeatRequest = 4,
        // Bifrost Communication Test
        BifrostMessageTest1 = 8,
        BifrostMessageTest2 = 9,

        // Network communication establishment
        VersionCheckRequest = 10,
        VersionCheckReply = 11,
        VersionAccepted = 12,
        VersionFailed = 13,
        VersionCheckComplete = 14,
        /// <summary>
        /// Numbers 15 and 16 are not assigned; the handshake group resumes at 17.
        /// </summary>
        HandshakeCompleteRequest = 17,
        HandshakeAccepted = 18,
        HandshakeFailed = 19,
        CryptoTunnelRequest = 20,
        CryptoTunnelChallengeEncryption = 21,
        CryptoTunnelChallengeAccept = 22,

        // Yggdrasil
        YggTokenLoginRequest = 30,
        YggEmailPasswordLoginRequest = 31,
        YggLoginResponse = 32,
        YggUploadSessionData = 33,
        YggSessionUploadResponse = 34,
        YggFinishedSessionUploadMessage = 35,
        YggFinishedSessionUploadResponse = 36,
        YggDownloadLinkRequest = 37,
        YggDownloadLinkResponse = 38,
        YggHandshakeSuccess = 39,
        YggUploadSessionDataChunk = 40,
        YggLogsReadyForUpload = 41,
        YggLogUploadResponse = 42,
        YggUploadLogChunk = 43,
        YggLogUploadSuccess = 44,

        // Launcher
        LauncherStartHandshake = 50,
        LauncherHandshakeSuccess = 51,
        LauncherUpdateCommand = 52,
        LauncherUpdateProgress = 53,
        LauncherUpdateDownloadFinished = 54,
        LauncherInstallationProgress = 55,

        // Custom RPC
        MinimumCustomRPCMessageNumber = 100,
    }
}
