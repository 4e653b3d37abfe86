/*
 * Defines the SDK error-code table and the data models exchanged with the native desktop-session
 * bridge and the achievement calls. OBRANOErrorCodes maps an error code string to a category, an
 * HTTP status and a fixed English message through three independent switches, so each switch has
 * to be updated on its own. OBRANORuntimeInfo holds a save path that can be written once.
 * OBRANODesktopCapabilitySet keeps one bool per known capability and a set for any other field
 * number, and its three methods share that split. The remaining classes are serializable payloads
 * whose field defaults decide what an unset value reads as.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using static OBRANO.UnitySDK.Generated.OBRANOProtoContracts.DesktopSession;

namespace OBRANO.UnitySDK.Models
{
    /// <summary>
    /// Standard SDK error codes and their categories.
    /// </summary>
    public static class OBRANOErrorCodes
    {
        // HTTP Status Codes
        public const int HTTP_OK = 200;
        /// <summary>
        /// GetHTTPErrorCode returns only 400, 401 or 403 from these statuses.
        /// </summary>
        public const int HTTP_BAD_REQUEST = 400;
        public const int HTTP_UNAUTHORIZED = 401;
        public const int HTTP_FORBIDDEN = 403;
        public const int HTTP_NOT_FOUND = 404;
        public const int HTTP_CONFLICT = 409;
        public const int HTTP_TOO_MANY_REQUESTS = 429;

        // Error code strings
        public const string ERR_INVALID_INPUT = "INVALID_INPUT";
        public const string ERR_UNAUTHORIZED = "UNAUTHORIZED";
        public const string ERR_FORBIDDEN = "FORBIDDEN";
        public const string ERR_DESKTOP_SESSION_REQUIRED = "DESKTOP_SESSION_REQUIRED";
        public const string ERR_DESKTOP_USER_CONTEXT_REQUIRED = "DESKTOP_USER_CONTEXT_REQUIRED";
        public const string ERR_APP_ID_REQUIRED = "APP_ID_REQUIRED";
        public const string ERR_APP_ID_MISMATCH = "APP_ID_MISMATCH";
        public const string ERR_EXECUTABLE_PATH_REQUIRED = "EXECUTABLE_PATH_REQUIRED";
        public const string ERR_EXECUTABLE_PATH_NOT_ALLOWED = "EXECUTABLE_PATH_NOT_ALLOWED";
        public const string ERR_DESKTOP_SESSION_CAPABILITY_MISSING = "DESKTOP_SESSION_CAPABILITY_MISSING";
        public const string ERR_DESKTOP_PROTOCOL_INCOMPATIBLE = "DESKTOP_PROTOCOL_INCOMPATIBLE";
        public const string ERR_AUTHORIZATION_FAILED = "AUTHORIZATION_FAILED";
        public const string ERR_AUTHORIZATION_PIPE_REQUIRED = "AUTHORIZATION_PIPE_REQUIRED";
        public const string ERR_DIRECT_SESSION_REQUIRED = "DIRECT_SESSION_REQUIRED";
        public const string ERR_USER_SESSION_REQUIRED = "USER_SESSION_REQUIRED";
        public const string ERR_DIRECT_REFRESH_UNAVAILABLE = "DIRECT_REFRESH_UNAVAILABLE";
        public const string ERR_DIRECT_REQUEST_TIMEOUT = "DIRECT_REQUEST_TIMEOUT";
        public const string ERR_DIRECT_REQUEST_FAILED = "DIRECT_REQUEST_FAILED";
        public const string ERR_DIRECT_PROTOCOL = "DIRECT_PROTOCOL_ERROR";
        public const string ERR_DIRECT_API_URL_INVALID = "DIRECT_API_URL_INVALID";
        public const string ERR_DIRECT_PLATFORM_UNSUPPORTED = "DIRECT_PLATFORM_UNSUPPORTED";
        public const string ERR_ACCOUNT_CONTEXT_CONFLICT = "ACCOUNT_CONTEXT_CONFLICT";
        /// <summary>
        /// ResolveCategory returns these category names. Any code not listed in its switch,
        /// including null, falls to runtime.
        /// </summary>
        public const string CATEGORY_VALIDATION = "validation";
        public const string CATEGORY_AUTHORIZATION = "authorization";
        public const string CATEGORY_CHANNEL = "channel";
        public const string CATEGORY_RUNTIME = "runtime";

        /// <summary>
        /// Compares codes with ordinal, case-sensitive string equality, so a lowercase
        /// "unauthorized" resolves to runtime, not authorization. The timeout, request-failed and
        /// protocol codes appear in no arm and also land in runtime.
        /// </summary>
        public static string ResolveCategory(string errorCode)
        {
            // The bridge error code exists only as a literal inside this switch, with no constant.
            // GetErrorMessage has no arm for it and returns "Unknown error".
            return errorCode switch
            {
                ERR_APP_ID_REQUIRED or ERR_APP_ID_MISMATCH => CATEGORY_VALIDATION,
                ERR_EXECUTABLE_PATH_REQUIRED or ERR_EXECUTABLE_PATH_NOT_ALLOWED => CATEGORY_VALIDATION,
                ERR_DIRECT_PLATFORM_UNSUPPORTED or ERR_DESKTOP_PROTOCOL_INCOMPATIBLE => CATEGORY_VALIDATION,
                ERR_INVALID_INPUT or ERR_DIRECT_API_URL_INVALID => CATEGORY_VALIDATION,
                ERR_ACCOUNT_CONTEXT_CONFLICT or
                ERR_AUTHORIZATION_PIPE_REQUIRED or
                ERR_AUTHORIZATION_FAILED or
                ERR_UNAUTHORIZED or ERR_FORBIDDEN or
                ERR_DIRECT_SESSION_REQUIRED or ERR_USER_SESSION_REQUIRED or
                ERR_DIRECT_REFRESH_UNAVAILABLE => CATEGORY_AUTHORIZATION,
                ERR_DESKTOP_SESSION_REQUIRED or
                ERR_DESKTOP_USER_CONTEXT_REQUIRED or
                ERR_DESKTOP_SESSION_CAPABILITY_MISSING or
                "DESKTOP_SESSION_BRIDGE_ERROR" => CATEGORY_CHANNEL,
                _ => CATEGORY_RUNTIME,
            };
        }

        /// <summary>
        /// Each Is* helper recomputes the category through ResolveCategory, so the helpers always
        /// agree with it; there is no helper for runtime.
        /// </summary>
        public static bool IsValidationError(string errorCode)
        {
            return ResolveCategory(errorCode) == CATEGORY_VALIDATION;
        }

        public static bool IsDesktopChannelError(string errorCode)
        {
            return ResolveCategory(errorCode) == CATEGORY_CHANNEL;
        }

        public static bool IsAuthorizationError(string errorCode)
        {
            return ResolveCategory(errorCode) == CATEGORY_AUTHORIZATION;
        }

        /// <summary>
        /// Yields one of three statuses: 401 for UNAUTHORIZED, 403 for FORBIDDEN and two validation
        /// codes, and 400 for everything else, including null. Example: APP_ID_MISMATCH is a
        /// validation-category code but maps to 403, while APP_ID_REQUIRED maps to 400.
        /// </summary>
        public static int GetHTTPErrorCode(string errorCode)
        {
            return errorCode switch
            {
                ERR_UNAUTHORIZED => HTTP_UNAUTHORIZED,
                ERR_FORBIDDEN or ERR_APP_ID_MISMATCH or ERR_EXECUTABLE_PATH_NOT_ALLOWED => HTTP_FORBIDDEN,
                _ => HTTP_BAD_REQUEST,
            };
        }

        /// <summary>
        /// Returns a fixed English message for each code. Unmatched input, including null, yields
        /// "Unknown error" instead of throwing.
        /// </summary>
        public static string GetErrorMessage(string errorCode)
        {
            return errorCode switch
            {
                ERR_INVALID_INPUT => "Invalid request",
                ERR_UNAUTHORIZED => "Unauthorized",
                ERR_FORBIDDEN => "Forbidden",
                ERR_DESKTOP_SESSION_REQUIRED => "Desktop session is required",
                ERR_DESKTOP_USER_CONTEXT_REQUIRED => "Desktop user context is required",
                ERR_APP_ID_REQUIRED => "App Id is required",
                ERR_APP_ID_MISMATCH => "App Id does not match",
                ERR_EXECUTABLE_PATH_REQUIRED => "Executable path is required",
                ERR_EXECUTABLE_PATH_NOT_ALLOWED => "Executable path is not allowed",
                ERR_DESKTOP_SESSION_CAPABILITY_MISSING => "Desktop capability is unavailable",
                ERR_DESKTOP_PROTOCOL_INCOMPATIBLE => "Desktop protocol is incompatible",
                ERR_AUTHORIZATION_FAILED => "Authorization failed",
                ERR_AUTHORIZATION_PIPE_REQUIRED => "Authorization pipe is required",
                ERR_DIRECT_SESSION_REQUIRED => "Direct user sign-in is required",
                ERR_USER_SESSION_REQUIRED => "A signed-in user session is required",
                ERR_DIRECT_REFRESH_UNAVAILABLE => "Direct user session cannot be refreshed",
                ERR_DIRECT_REQUEST_TIMEOUT => "Direct API request timed out",
                ERR_DIRECT_REQUEST_FAILED => "Direct API request failed",
                ERR_DIRECT_PROTOCOL => "Direct API response is invalid",
                ERR_DIRECT_API_URL_INVALID => "Direct API URL is invalid",
                ERR_DIRECT_PLATFORM_UNSUPPORTED => "Direct API is unsupported on this platform",
                ERR_ACCOUNT_CONTEXT_CONFLICT => "Desktop and direct user contexts do not match",
                _ => "Unknown error",
            };
        }
    }

    /// <summary>
    /// Outcome of an unlock or progress report. message starts empty, so an omitted message reads
    /// as an empty string.
    /// </summary>
    [Serializable]
    public class AchievementReportResult
    {
        public bool success;
        public bool duplicated;
        public string message = string.Empty;
    }

    /// <summary>
    /// Outcome of a clear call; a default instance reads as failed with deletedCount zero.
    /// </summary>
    [Serializable]
    public class AchievementClearResult
    {
        public bool success;
        public int deletedCount;
        public string message = string.Empty;
    }

    /// <summary>
    /// Holds a save root path that code inside the SDK sets once. The internal constructor keeps
    /// game code from creating instances.
    /// </summary>
    public sealed class OBRANORuntimeInfo
    {
        private bool saveRootPathCommitted;
        private string saveRootPath = string.Empty;

        internal OBRANORuntimeInfo()
        {
        }

        public string SaveRootPath => saveRootPath;

        /// <summary>
        /// The first call wins: later calls return without any change, even when the first call
        /// stored an empty value. Null or whitespace is stored as empty and still counts as the
        /// commit, so Commit("  ") followed by Commit("saves") leaves SaveRootPath empty.
        /// </summary>
        internal void CommitSaveRootPath(string value)
        {
            if (saveRootPathCommitted)
            {
                return;
            }

            saveRootPath = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
            saveRootPathCommitted = true;
        }
    }
    
    // ==================== Desktop Session Payload Models ====================
    
    /// <summary>
    /// Desktop user context returned by the native desktop-session bridge
    /// </summary>
    [Serializable]
    public class OBRANODesktopUserContext
    {
        /// <summary>
        /// All three fields start as empty strings, so unset values read as empty.
        /// </summary>
        public string userId = string.Empty;
        public string accountId = string.Empty;
        public string loginState = string.Empty;
    }

    /// <summary>
    /// Desktop capability set returned by the native desktop-session bridge.
    /// </summary>
    [Serializable]
    public class OBRANODesktopCapabilitySet
    {
        /// <summary>
        /// Each bool mirrors one field number in the generated DesktopSessionCapabilitySet contract
        /// and defaults to false.
        /// </summary>
        public bool achievements;
        public bool userContext;

        /// <summary>
        /// Private, so it is reachable only through SupportsCapability and SetCapability with field
        /// number 4. JsonProperty lets Json.NET still read and write it under the name
        /// hostedBootstrap.
        /// </summary>
        [JsonProperty("hostedBootstrap")]
        private bool hostedBootstrap;

        public bool gameAuthorization;
        public bool antiAddiction;
        public bool lyingBottle;
        public bool cloudArchive;
        public bool leaderboard;
        public bool share;
        /// <summary>
        /// GetEnabledCapabilityFields scans the numbers 1 through 10 one by one; numbers outside
        /// that range are reported only from the set.
        /// </summary>
        private const int MinCapabilityFieldNumber = 1;
        private const int MaxKnownCapabilityFieldNumber = 10;
        /// <summary>
        /// Holds field numbers that have no named bool. It is private and not marked for JSON, so
        /// Json.NET leaves it out.
        /// </summary>
        private readonly HashSet<int> enabledCapabilityFields = new();

        /// <summary>
        /// A named number returns its bool, and 4 returns the private flag. Any other number,
        /// including zero or a negative, is looked up in the set, so it reads true only after
        /// SetCapability(n, true). Example: after SetCapability(12, true), SupportsCapability(12)
        /// returns true.
        /// </summary>
        public bool SupportsCapability(int fieldNumber)
        {
            switch (fieldNumber)
            {
                case DesktopSessionCapabilitySet.Achievements:
                    return achievements;
                case DesktopSessionCapabilitySet.UserContext:
                    return userContext;
                case 4:
                    return hostedBootstrap;
                case DesktopSessionCapabilitySet.GameAuthorization:
                    return gameAuthorization;
                case DesktopSessionCapabilitySet.AntiAddiction:
                    return antiAddiction;
                case DesktopSessionCapabilitySet.LyingBottle:
                    return lyingBottle;
                case DesktopSessionCapabilitySet.CloudArchive:
                    return cloudArchive;
                case DesktopSessionCapabilitySet.Leaderboard:
                    return leaderboard;
                case DesktopSessionCapabilitySet.Share:
                    return share;
                default:
                    return enabledCapabilityFields.Contains(fieldNumber);
            }
        }

        /// <summary>
        /// Routes numbers exactly as SupportsCapability does, so a number always reads back the
        /// value last written to it. An unnamed number is added to or removed from the set; adding
        /// it twice, or removing a number that is absent, changes nothing.
        /// </summary>
        internal void SetCapability(int fieldNumber, bool enabled)
        {
            switch (fieldNumber)
            {
                case DesktopSessionCapabilitySet.Achievements:
                    achievements = enabled;
                    break;
                case DesktopSessionCapabilitySet.UserContext:
                    userContext = enabled;
                    break;
                case 4:
                    hostedBootstrap = enabled;
                    break;
                case DesktopSessionCapabilitySet.GameAuthorization:
                    gameAuthorization = enabled;
                    break;
                case DesktopSessionCapabilitySet.AntiAddiction:
                    antiAddiction = enabled;
                    break;
                case DesktopSessionCapabilitySet.LyingBottle:
                    lyingBottle = enabled;
                    break;
                case DesktopSessionCapabilitySet.CloudArchive:
                    cloudArchive = enabled;
                    break;
                case DesktopSessionCapabilitySet.Leaderboard:
                    leaderboard = enabled;
                    break;
                case DesktopSessionCapabilitySet.Share:
                    share = enabled;
                    break;
                default:
                    if (enabled)
                    {
                        enabledCapabilityFields.Add(fieldNumber);
                    }
                    else
                    {
                        enabledCapabilityFields.Remove(fieldNumber);
                    }

                    break;
            }
        }

        /// <summary>
        /// Lazy iterator: state is read as enumeration proceeds, and changing the set while the
        /// second loop runs throws InvalidOperationException. The first loop yields, in ascending
        /// order, each number from 1 to 10 that SupportsCapability reports. The second loop adds
        /// only set entries outside that range, so no number is yielded twice. Entries from the set
        /// come out in HashSet order, which is unspecified.
        /// </summary>
        internal IEnumerable<int> GetEnabledCapabilityFields()
        {
            for (int fieldNumber = MinCapabilityFieldNumber;
                 fieldNumber <= MaxKnownCapabilityFieldNumber;
                 fieldNumber++)
            {
                if (SupportsCapability(fieldNumber))
                {
                    yield return fieldNumber;
                }
            }

            foreach (int fieldNumber in enabledCapabilityFields)
            {
                if (fieldNumber < MinCapabilityFieldNumber ||
                    fieldNumber > MaxKnownCapabilityFieldNumber)
                {
                    yield return fieldNumber;
                }
            }
        }
    }

    /// <summary>
    /// Desktop user profile returned by the native desktop-session bridge.
    /// </summary>
    [Serializable]
    public class OBRANODesktopUserProfile
    {
        public bool avatarAvailable;
        public string nickname = string.Empty;
        public string displayTag = string.Empty;
        public string avatarVersion = string.Empty;
    }

    /// <summary>
    /// Desktop user avatar metadata returned by the native desktop-session bridge.
    /// </summary>
    [Serializable]
    public class OBRANODesktopUserAvatarInfo
    {
        /// <summary>
        /// Dimensions and byte lengths are independent fields that default to zero; contentType and
        /// avatarVersion default to empty.
        /// </summary>
        public bool available;
        public int width;
        public int height;
        public int encodedByteLength;
        public int decodedByteLength;
        public string contentType = string.Empty;
        public string avatarVersion = string.Empty;
    }

    /// <summary>
    /// Desktop user avatar image returned by the native desktop-session bridge.
    /// </summary>
    [Serializable]
    public class OBRANODesktopUserAvatarImage
    {
        /// <summary>
        /// Both members start non-null, so a default image has empty info and a zero-length byte
        /// array.
        /// </summary>
        public OBRANODesktopUserAvatarInfo info = new();
        public byte[] pngBytes = Array.Empty<byte>();
    }

    /// <summary>
    /// Desktop authorization request result
    /// </summary>
    [Serializable]
    public class OBRANODesktopAuthorizationRequestResult
    {
        public bool offlineMode;
        /// <summary>
        /// Defaults to true, so a result built without this field reads as needing authorization;
        /// pipeName starts empty.
        /// </summary>
        public bool authorizationRequired = true;
        public string pipeName = string.Empty;
    }

    /// <summary>
    /// Desktop event payload for offline game map launch requests.
    /// </summary>
    [Serializable]
    public class OBRANODesktopOfflineMapLaunchRequestedEvent
    {
        public int appId;
        public int versionId;
        /// <summary>
        /// title and version default to null, unlike the map identifiers below, which default to
        /// empty.
        /// </summary>
        public string title;
        public string version;
        public string mapPublicId = string.Empty;
        public string mapPath = string.Empty;
    }

    // ==================== Anti-Addiction Payload Models ====================

    /// <summary>
    /// Anti-addiction real-name verification session returned by the native desktop-session bridge.
    /// </summary>
    [Serializable]
    public class OBRANOAntiAddictionRealNameWebSession
    {
        public string ticket = string.Empty;
        public string url = string.Empty;
        /// <summary>
        /// expiresAt is kept as a raw string and is not parsed here.
        /// </summary>
        public string expiresAt = string.Empty;
    }

    /// <summary>
    /// Desktop account-level anti-addiction summary returned by the native desktop-session bridge.
    /// </summary>
    [Serializable]
    public class OBRANOAntiAddictionAccountSummary
    {
        public bool isVerified;
        /// <summary>
        /// Nullable, so an absent value stays null instead of reading as false. The masked and
        /// reason strings also default to null, while verificationStatus defaults to empty.
        /// </summary>
        public bool? isMinor = null;
        public string identityDocumentType;
        public string realNameMasked;
        public string idCardMasked;
        public string failureReason;
        public string verificationStatus = string.Empty;
        public string verifiedAt;
    }

    /// <summary>
    /// Desktop anti-addiction status returned by the native desktop-session bridge.
    /// </summary>
    [Serializable]
    public class OBRANOAntiAddictionStatus
    {
        public bool enabled;
        public bool canPlayNow;
        /// <summary>
        /// state and ageBand are raw strings read through ParsedState and ParsedAgeBand; their
        /// defaults parse to Disabled and Unknown.
        /// </summary>
        public string state = "Disabled";
        public string reasonCode = string.Empty;
        public string reasonMessage = string.Empty;
        public string ageBand = "Unknown";
        public bool? isMinor = null;
        /// <summary>
        /// The timestamp fields stay as raw strings and are not parsed here.
        /// </summary>
        public string evaluatedAt = string.Empty;
        public string playableUntil = string.Empty;
        public string nextPlayableAt = string.Empty;
        public string nextStatusChangeAt = string.Empty;

        /// <summary>
        /// Parses state ignoring case, so "disabled" gives Disabled, and null or an unrecognised
        /// name falls back to Disabled instead of throwing. Enum.TryParse also accepts numeric
        /// strings and returns that number cast to the enum, even when no member has it.
        /// </summary>
        public OBRANOAntiAddictionState ParsedState
        {
            get
            {
                return Enum.TryParse(state, true, out OBRANOAntiAddictionState parsed)
                    ? parsed
                    : OBRANOAntiAddictionState.Disabled;
            }
        }

        /// <summary>
        /// Uses the same parsing rule as ParsedState, with Unknown as the fallback.
        /// </summary>
        public OBRANOAgeBand ParsedAgeBand
        {
            get
            {
                return Enum.TryParse(ageBand, true, out OBRANOAgeBand parsed)
                    ? parsed
                    : OBRANOAgeBand.Unknown;
            }
        }
    }
}
