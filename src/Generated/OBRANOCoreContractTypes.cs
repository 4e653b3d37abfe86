/*
 * Holds the string type identifiers for two contract manifests, core and bridge. Each has a
 * manifest name, a version, a module path, one constant per type and an All array that lists the
 * same values. Core identifiers share the obrano.core. prefix, with events under
 * obrano.core.event., and bridge identifiers share obrano.bridge. The constants compile into
 * callers as literal values, while All is read at run time.
 */
namespace OBRANO.UnitySDK.Generated
{
    public static class OBRANOCoreContractTypes
    {
        /// <summary>
        /// The manifest name and version identify the id set as a whole; the per-type ids carry no
        /// version of their own.
        /// </summary>
        public const string ManifestName = "obrano-core-types";
        public const string ManifestVersion = "v1";
        /// <summary>
        /// The module path is a slash-separated name, distinct from the dotted type ids.
        /// </summary>
        public const string Module = "obrano/core";
        public const string RuntimeInfo = "obrano.core.runtime-info";
        public const string AchievementUnlockRequest = "obrano.core.achievement-unlock-request";
        public const string AchievementProgressRequest = "obrano.core.achievement-progress-request";
        public const string AchievementReportResult = "obrano.core.achievement-report-result";
        public const string AchievementClearResult = "obrano.core.achievement-clear-result";
        public const string ShareImage = "obrano.core.share-image";
        public const string ShareRequest = "obrano.core.share-request";
        public const string ShareResult = "obrano.core.share-result";
        public const string AntiAddictionRealNameSubmissionRequest = "obrano.core.anti-addiction.real-name-submit.request";
        public const string AntiAddictionAccountSummary = "obrano.core.anti-addiction.account-summary";
        /// <summary>
        /// From here on, ids carry the obrano.core.event. segment, which separates notification
        /// types from the request, result and data types above.
        /// </summary>
        public const string ConnectionChangedEvent = "obrano.core.event.connection-changed";
        public const string AuthorizationChangedEvent = "obrano.core.event.authorization-changed";
        public const string AntiAddictionChangedEvent = "obrano.core.event.anti-addiction-changed";
        public const string OfflineMapLaunchRequestedEvent = "obrano.core.event.offline-map-launch-requested";
        public const string GracefulShutdownRequestedEvent = "obrano.core.event.graceful-shutdown-requested";
        public const string DetachedEvent = "obrano.core.event.detached";
        public const string ErrorOccurredEvent = "obrano.core.event.error-occurred";
        public const string AchievementResultEvent = "obrano.core.event.achievement-result";
        /// <summary>
        /// Repeats the 18 core values as literals in declaration order instead of referencing the
        /// constants, so adding or renaming a constant needs a matching edit here.
        /// </summary>
        public static readonly string[] All = new[]
        {
            "obrano.core.runtime-info",
            "obrano.core.achievement-unlock-request",
            "obrano.core.achievement-progress-request",
            "obrano.core.achievement-report-result",
            "obrano.core.achievement-clear-result",
            "obrano.core.share-image",
            "obrano.core.share-request",
            "obrano.core.share-result",
            "obrano.core.anti-addiction.real-name-submit.request",
            "obrano.core.anti-addiction.account-summary",
            "obrano.core.event.connection-changed",
            "obrano.core.event.authorization-changed",
            "obrano.core.event.anti-addiction-changed",
            "obrano.core.event.offline-map-launch-requested",
            "obrano.core.event.graceful-shutdown-requested",
            "obrano.core.event.detached",
            "obrano.core.event.error-occurred",
            "obrano.core.event.achievement-result",
        };
    }

    /// <summary>
    /// Bridge ids describe the desktop-session wire messages: attach request and response,
    /// capability set, command request and result, detached event, error, and server message.
    /// </summary>
    public static class OBRANOBridgeContractTypes
    {
        public const string ManifestName = "obrano-bridge-types";
        public const string ManifestVersion = "v1";
        public const string Module = "obrano/bridge";
        public const string DesktopSessionAttachRequest = "obrano.bridge.desktop-session-attach-request";
        public const string DesktopSessionCapabilitySet = "obrano.bridge.desktop-session-capability-set";
        public const string DesktopSessionAttachResponse = "obrano.bridge.desktop-session-attach-response";
        public const string DesktopSessionCommandRequest = "obrano.bridge.desktop-session-command-request";
        public const string DesktopSessionCommandResult = "obrano.bridge.desktop-session-command-result";
        public const string DesktopSessionDetachedEvent = "obrano.bridge.desktop-session-detached-event";
        public const string DesktopSessionError = "obrano.bridge.desktop-session-error";
        public const string DesktopSessionServerMessage = "obrano.bridge.desktop-session-server-message";
        /// <summary>
        /// Lists the 8 bridge values as literals in the same order as the constants above; the two
        /// must be edited together.
        /// </summary>
        public static readonly string[] All = new[]
        {
            "obrano.bridge.desktop-session-attach-request",
            "obrano.bridge.desktop-session-capability-set",
            "obrano.bridge.desktop-session-attach-response",
            "obrano.bridge.desktop-session-command-request",
            "obrano.bridge.desktop-session-command-result",
            "obrano.bridge.desktop-session-detached-event",
            "obrano.bridge.desktop-session-error",
            "obrano.bridge.desktop-session-server-message",
        };
    }
}
