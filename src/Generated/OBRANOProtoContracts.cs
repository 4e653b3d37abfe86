/*
 * Fixed numbers for the messages of a desktop session protocol whose package name is held in
 * Package. Each nested static class stands for one message and maps each of its field names to a
 * field number, while DesktopSessionCommandType lists the command codes. Numbers belong to their
 * own class, so the same name can carry different numbers in different messages. Nothing here
 * holds state or runs code; every value is a compile-time constant.
 */
namespace OBRANO.UnitySDK.Generated
{
    internal static class OBRANOProtoContracts
    {
        internal static class DesktopSession
        {
            /// <summary>
            /// Package name shared by every message numbered below.
            /// </summary>
            public const string Package = "curio.desktop.sdk.session";

            /// <summary>
            /// Here AntiAddictionStatusJson is 1 and AntiAddictionEventJson is 2, while the attach
            /// response has fields of the same names at 14 and 15, so a reader must use the class
            /// of the message it is decoding.
            /// </summary>
            internal static class DesktopSessionAntiAddictionChangedEvent
            {
                public const int AntiAddictionStatusJson = 1;

                public const int AntiAddictionEventJson = 2;
            }

            internal static class DesktopSessionAttachRequest
            {
                public const int ProtocolVersion = 1;

                public const int SdkVersion = 2;

                public const int Engine = 3;

                public const int EngineVersion = 4;

                public const int AppId = 5;

                public const int ExecutablePath = 6;

                public const int ProcessId = 7;
            }

            /// <summary>
            /// The largest message, numbered 1 to 17 with no gaps; ChannelState is 11 and
            /// AttachState is 12 here, but 4 and 5 in DesktopSessionError.
            /// </summary>
            internal static class DesktopSessionAttachedResponse
            {
                public const int DesktopSessionId = 1;

                public const int UserId = 2;

                public const int AccountId = 3;

                public const int LoginState = 4;

                public const int AppId = 5;

                public const int Capabilities = 6;

                public const int ValidatedExecutablePath = 7;

                public const int InstallRoot = 8;

                public const int Message = 9;

                public const int UserProfile = 10;

                public const int ChannelState = 11;

                public const int AttachState = 12;

                public const int AttachSource = 13;

                public const int AntiAddictionStatusJson = 14;

                public const int AntiAddictionEventJson = 15;

                public const int DesktopProtocolVersion = 16;

                public const int ObranoSaveRoot = 17;
            }

            /// <summary>
            /// Numbers 2 and 4 are not listed, so the eight capabilities run 1, 3 and then 5 to 10;
            /// a number read here with no constant has no name in this class.
            /// </summary>
            internal static class DesktopSessionCapabilitySet
            {
                public const int Achievements = 1;

                public const int UserContext = 3;

                public const int GameAuthorization = 5;

                public const int AntiAddiction = 6;

                public const int LyingBottle = 7;

                public const int CloudArchive = 8;

                public const int Leaderboard = 9;

                public const int Share = 10;
            }

            /// <summary>
            /// Attach and Command take 1 and 2, the same numbers the server envelope gives Attached
            /// and CommandResult, so a number alone does not say which side sent the message.
            /// </summary>
            internal static class DesktopSessionClientMessage
            {
                public const int Attach = 1;

                public const int Command = 2;
            }

            /// <summary>
            /// StringValue, ContentJson and ContentBytes are payload fields at 3, 4 and 5; the
            /// response puts ContentJson and ContentBytes at 5 and 6, after RequestId, Success,
            /// Code and Message.
            /// </summary>
            internal static class DesktopSessionCommandRequest
            {
                public const int RequestId = 1;

                public const int Command = 2;

                public const int StringValue = 3;

                public const int ContentJson = 4;

                public const int ContentBytes = 5;
            }

            internal static class DesktopSessionCommandResponse
            {
                public const int RequestId = 1;

                public const int Success = 2;

                public const int Code = 3;

                public const int Message = 4;

                public const int ContentJson = 5;

                public const int ContentBytes = 6;
            }

            /// <summary>
            /// Numbers 4, 14 and 18 are not listed. ShareForward is another name for the share
            /// command: it and RequestDesktopShare both have the value 21 (the client's
            /// ShareForwardAsync sends RequestDesktopShare), so a value of 21 read from the wire
            /// matches both names.
            /// </summary>
            internal enum DesktopSessionCommandType : int
            {
                /// <summary>
                /// As the zero member, this is what default(DesktopSessionCommandType) and an unset
                /// field of this type hold.
                /// </summary>
                Unspecified = 0,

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
                /// Because two names share 21, ToString() or Enum.GetName on that value may return
                /// either name, so compare by value, not by name.
                /// </summary>
                ShareForward = RequestDesktopShare,
            }

            internal static class DesktopSessionDetachedEvent
            {
                public const int Reason = 1;
            }

            internal static class DesktopSessionError
            {
                public const int Code = 1;

                public const int Message = 2;

                public const int Category = 3;

                public const int ChannelState = 4;

                public const int AttachState = 5;
            }

            internal static class DesktopSessionServerMessage
            {
                public const int Attached = 1;

                public const int CommandResult = 2;

                public const int Detached = 3;

                public const int Error = 4;

                public const int AntiAddictionChanged = 5;
            }

            internal static class DesktopSessionUserProfile
            {
                public const int Nickname = 1;

                public const int DisplayTag = 2;

                public const int AvatarAvailable = 3;

                public const int AvatarVersion = 4;
            }
        }
    }
}
