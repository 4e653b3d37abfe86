/*
 * Defines the public SDK enums and version string, plus the internal message kinds and command
 * numbers used for the host session.
 */
namespace OBRANO.UnitySDK
{
    public enum IGPSDKEnvironment
    {
        PROD,
        DEV,
        PREVIEW
    }

    public enum OBRANOLogLevel
    {
        /// <summary>
        /// Values run from 0 to 4 in declaration order.
        /// </summary>
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }

    public static class OBRANOSdkVersion
    {
        /// <summary>
        /// Compiled into callers as a literal, so changing it requires rebuilding any code that
        /// reads it.
        /// </summary>
        public const string PackageVersion = "0.3.4";
    }

    internal enum OBRANODesktopSessionServerMessageType
    {
        Attached,
        CommandResult,
        Detached,
        Error,
        AntiAddictionChanged,
        OfflineMapLaunchRequested,
        GracefulShutdownRequested
    }

    public enum OBRANOHostSessionPlatform
    {
        Desktop,
        Mobile,
    }

    /// <summary>
    /// Every member has an explicit number and the sequence has gaps, so a new member needs its
    /// value chosen explicitly.
    /// </summary>
    internal enum OBRANODesktopSessionCommandType
    {
        PingDesktopSession = 1,
        UnlockAchievement = 2,
        ReportAchievementProgress = 3,
        GetDesktopCapabilities = 5,
        RequestGameAuthorization = 6,
        GetDesktopUserAvatarInfo = 7,
        GetDesktopUserAvatar = 8,
        GetDesktopAntiAddictionStatus = 9,
        GetDesktopAntiAddictionEvent = 10,
        GetDesktopAntiAddictionAgeRange = 11,
        GetDesktopAntiAddictionRemainingTime = 12,
        GetDesktopAntiAddictionProfile = 13,
        CreateDesktopAntiAddictionRealNameUrl = 15,
        ClearAchievements = 16,
        LyingBottleForward = 17,
        CloudArchiveForward = 19,
        LeaderboardForward = 20,
        RequestDesktopShare = 21,
        GetDesktopUserProfile = 22,
        GetDesktopPlayerProfiles = 23,
        SubmitDesktopAntiAddictionRealName = 24,
        /// <summary>
        /// ShareForward shares the value 21 with RequestDesktopShare, so the two compare equal, and
        /// ToString on 21 may return either name.
        /// </summary>
        ShareForward = RequestDesktopShare
    }
}
