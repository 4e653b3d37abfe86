/*
 * Defines the Unity asset that holds the SDK's settings and the exception type the SDK throws. The
 * session manager reads the asset when it is built and when it initializes. The platform setting
 * chooses the transport, the pipe endpoint feeds the desktop transport, and debugLogging
 * configures the logger. appId, the executable path override and the auto-attach flag shape the
 * attach step. The exception carries an optional error code, category and two desktop state
 * strings alongside the message.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Serialization;

namespace OBRANO.UnitySDK
{
    /// <summary>
    /// Unity asset with SDK runtime settings.
    /// </summary>
    [CreateAssetMenu(fileName = "OBRANOConfig", menuName = "OBRANO/Config", order = 0)]
    public class OBRANOConfig : ScriptableObject
    {
        /// <summary>
        /// Defaults for the authorization failure fallback texts. The matching fields below start
        /// from these constants, so an asset left untouched shows these strings.
        /// </summary>
        public const string DefaultAuthorizationFailureFallbackTitle = "Network unavailable";
        public const string DefaultAuthorizationFailureFallbackMessage =
            "Network is currently unavailable. Please check your connection and try again.";
        public const string DefaultAuthorizationFailureFallbackHint =
            "Please check your network connection and retry authorization.";
        public const string DefaultAuthorizationFailureFallbackButtonText = "Retry";
        public const string DefaultAuthorizationFailureFallbackQuitButtonText = "Quit";

        /// <summary>
        /// Backend environment used by the SDK.
        /// </summary>
        [Header("SDK")]
        [Tooltip("Backend environment used by the SDK.")]
        public IGPSDKEnvironment sdkEnvironment;

        /// <summary>
        /// Optional SDK diagnostic log level.
        /// </summary>
        [Tooltip("Optional SDK diagnostic log level. Production builds should normally use Off.")]
        public OBRANOLogLevel debugLogging;

        /// <summary>
        /// Local host platform that supplies authenticated SDK capabilities and Hosted data-plane access.
        /// </summary>
        [Header("Host Session")]
        [Tooltip("Local host platform that supplies authenticated SDK capabilities and Hosted data-plane access.")]
        public OBRANOHostSessionPlatform hostSessionPlatform;

        /// <summary>
        /// Required application identifier used to attach host capabilities.
        /// </summary>
        [Tooltip("Required application identifier used to attach host capabilities.")]
        public int appId;

        [Header("Authorization Fallback")]
        public bool showAuthorizationFailureFallback = true;
        public string authorizationFailureFallbackTitle = DefaultAuthorizationFailureFallbackTitle;
        public string authorizationFailureFallbackMessage = DefaultAuthorizationFailureFallbackMessage;
        public string authorizationFailureFallbackHint = DefaultAuthorizationFailureFallbackHint;
        public string authorizationFailureFallbackButtonText = DefaultAuthorizationFailureFallbackButtonText;
        public string authorizationFailureFallbackQuitButtonText = DefaultAuthorizationFailureFallbackQuitButtonText;

        /// <summary>
        /// Read by InitializeAsync. When true, it attaches before starting extensions; when false,
        /// initialization skips attaching and AttachAsync must be called separately.
        /// </summary>
        [HideInInspector]
        public bool desktopSessionAutoAttach = true;

        /// <summary>
        /// Passed unchanged to the named pipe transport for every platform other than Mobile. A
        /// blank value makes that transport's ConnectAsync throw, and a leading \\.\pipe\ prefix is
        /// stripped before use.
        /// </summary>
        [HideInInspector]
        public string desktopPipeEndpoint = string.Empty;

        /// <summary>
        /// When not blank, this is sent as the attach request's executable path in place of the
        /// current process's main module file name. FormerlySerializedAs lets assets holding a
        /// value under desktopExecutablePathOverride still load into this field.
        /// </summary>
        [HideInInspector]
        [FormerlySerializedAs("desktopExecutablePathOverride")]
        public string desktopExecutablePathDebugOverride = string.Empty;

        [HideInInspector]
        public string desktopLaunchCommand = string.Empty;

        /// <summary>
        /// DEV-only Curio API base URL override used by direct Core capabilities.
        /// </summary>
        [Tooltip("DEV-only Curio API base URL override used by direct Core capabilities.")]
        [HideInInspector]
        public string curioApiBaseUrlDebugOverride = string.Empty;
    }

    /// <summary>
    /// Exception thrown by the OBRANO SDK.
    /// </summary>
    public class IGPSDKException : Exception
    {
        /// <summary>
        /// Each property stays null unless the constructor used sets it. The message-only and
        /// inner-exception constructors set none, and the code constructors set only ErrorCode. The
        /// category constructors set Category, but the three-argument one leaves both desktop
        /// states null.
        /// </summary>
        public string ErrorCode { get; }
        public string Category { get; }
        public string DesktopChannelState { get; }
        public string DesktopAttachState { get; }

        public IGPSDKException(string message) : base(message)
        {
        }

        public IGPSDKException(string message, string errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public IGPSDKException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public IGPSDKException(string message, string errorCode, string category)
            : this(message, errorCode, category, null, null)
        {
        }

        /// <summary>
        /// Keeps the inner exception but, unlike the category constructors, leaves Category unset.
        /// </summary>
        public IGPSDKException(string message, string errorCode, Exception innerException) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public IGPSDKException(
            string message,
            string errorCode,
            string category,
            string desktopChannelState,
            string desktopAttachState) : base(message)
        {
            ErrorCode = errorCode;
            Category = category;
            DesktopChannelState = desktopChannelState;
            DesktopAttachState = desktopAttachState;
        }
    }
}
