/*
 * Holds the SDK's level-filtered logger and plain data shapes for authorization: a pipe request,
 * bootstrap and session payloads, offline license replies, token header and claim fields, and a
 * cached license record with its wrapping envelope. The logger keeps one process-wide level that
 * Configure sets. Each of the four level methods checks that level before formatting anything, so
 * a filtered message costs only that check. The data types carry no logic; their string fields
 * start as empty strings and a few flags start as true.
 */
using System;
using System.Threading;

namespace OBRANO.UnitySDK
{
    public static class OBRANOLog
    {
        /// <summary>
        /// Kept as an int rather than the enum so Volatile.Read and Volatile.Write can be used,
        /// which lets a level set on one thread be seen by loggers on other threads. It starts at
        /// Off, so nothing is written until Configure is called.
        /// </summary>
        private static int configuredLevel = (int)OBRANOLogLevel.Off;

        /// <summary>
        /// Created once when the class is first used and stamped into every line, so lines from one
        /// run can be told apart from another run's.
        /// </summary>
        public static string RunId { get; } = Guid.NewGuid().ToString("N");

        public static void Configure(OBRANOLogLevel level)
        {
            Volatile.Write(ref configuredLevel, (int)level);
        }

        public static void Debug(string scope, string path, string message)
        {
            if (!ShouldLog(OBRANOLogLevel.Debug))
            {
                return;
            }

            Write(OBRANOLogLevel.Debug, scope, path, message);
        }

        public static void Info(string scope, string path, string message)
        {
            if (!ShouldLog(OBRANOLogLevel.Info))
            {
                return;
            }

            Write(OBRANOLogLevel.Info, scope, path, message);
        }

        public static void Warning(string scope, string path, string message)
        {
            if (!ShouldLog(OBRANOLogLevel.Warning))
            {
                return;
            }

            Write(OBRANOLogLevel.Warning, scope, path, message);
        }

        public static void Error(string scope, string path, string message)
        {
            if (!ShouldLog(OBRANOLogLevel.Error))
            {
                return;
            }

            Write(OBRANOLogLevel.Error, scope, path, message);
        }

        public static bool ShouldLog(OBRANOLogLevel messageLevel)
        {
            var configured = (OBRANOLogLevel)Volatile.Read(ref configuredLevel);
            // A message passes only when logging is on, the message level is not itself Off, and
            // its numeric level is at or below the configured one.
            return configured != OBRANOLogLevel.Off && messageLevel != OBRANOLogLevel.Off && messageLevel <= configured;
        }

        public static string FormatValue(string value)
        {
            // Null, empty and whitespace values print as "-", so a key=value field never appears
            // empty.
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        private static void Write(OBRANOLogLevel level, string scope, string path, string message)
        {
            // The timestamp uses local time in round-trip "O" form. Scope and path go through
            // FormatValue, but the message is written as given.
            var text = $"[OBRANO SDK] timestamp={DateTimeOffset.Now:O} runId={RunId} level={level} scope={FormatValue(scope)} path={FormatValue(path)} {message}";
            // Error and Warning map to Unity's matching console calls; Debug, Info and any other
            // level go to plain Debug.Log.
            switch (level)
            {
                case OBRANOLogLevel.Error:
                    UnityEngine.Debug.LogError(text);
                    break;
                case OBRANOLogLevel.Warning:
                    UnityEngine.Debug.LogWarning(text);
                    break;
                default:
                    UnityEngine.Debug.Log(text);
                    break;
            }
        }
    }

    [Serializable]
    public sealed class OBRANOAuthorizationFailureInfo
    {
        public string code = string.Empty;
        public string message = string.Empty;
    }

    internal sealed class OBRANOAuthorizationPipeRequest
    {
        public string type = string.Empty;
        public string authToken = string.Empty;
        public string sessionToken = string.Empty;
        public string clientVersion = string.Empty;
    }

    internal sealed class OBRANOCoreLaunchContext
    {
        public int? appId;
        public string ipcPipeName = string.Empty;
    }

    internal sealed class OBRANOAuthorizationBootstrapPayload
    {
        public int gameId;
        public bool offlineMode;
        public string launchTicket = string.Empty;
        /// <summary>
        /// Defaults to true, as authorizationRequired does below, so an instance that never has
        /// these assigned reads as auto-auth on and authorization required.
        /// </summary>
        public bool autoAuth = true;
        public string deviceIdHash = string.Empty;
        public bool authorizationRequired = true;
        public string brokerToken = string.Empty;
        public string offlineLicensePublicKey = string.Empty;
        public string offlineLicenseKeyId = string.Empty;
        public string offlineLicenseAlgorithm = string.Empty;
    }

    internal sealed class OBRANOAuthorizationPolicy
    {
        public bool offlineSupported = false;
        public int refreshBeforeSeconds = 30;
    }

    internal sealed class OBRANOAuthorizationSessionResponse
    {
        public OBRANOAuthorizationPolicy policy;
        public string sessionToken = string.Empty;
        public string expiresAt = string.Empty;
    }

    internal sealed class OBRANOAuthorizationOfflineLicenseResponse
    {
        public OBRANOAuthorizationPolicy policy;
        public string offlineLicense = string.Empty;
        public string expiresAt = string.Empty;
    }

    internal sealed class OBRANOAuthorizationBootstrapEnvelope
    {
        /// <summary>
        /// The three envelopes share this ok/data/error/type shape and differ only in the type of
        /// data. data has no initializer, so it stays null until assigned, unlike the string
        /// fields.
        /// </summary>
        public bool ok = false;
        public OBRANOAuthorizationBootstrapPayload data;
        public string error = string.Empty;
        public string type = string.Empty;
    }

    internal sealed class OBRANOAuthorizationSessionEnvelope
    {
        public bool ok = false;
        public OBRANOAuthorizationSessionResponse data;
        public string error = string.Empty;
        public string type = string.Empty;
    }

    internal sealed class OBRANOAuthorizationOfflineLicenseEnvelope
    {
        public bool ok = false;
        public OBRANOAuthorizationOfflineLicenseResponse data;
        public string error = string.Empty;
        public string type = string.Empty;
    }

    internal sealed class OBRANOAuthorizationJwtHeader
    {
        public string alg = string.Empty;
        public string kid = string.Empty;
        public string typ = string.Empty;
    }

    internal sealed class OBRANOAuthorizationJwtPayload
    {
        public int gameId;
        public long exp;
        public string sub = string.Empty;
        public string lid = string.Empty;
        public string jti = string.Empty;
        public string type = string.Empty;
        public string deviceIdHash = string.Empty;
    }

    internal sealed class OBRANOAuthorizationCacheRecord
    {
        public int gameId;
        public string offlineLicense = string.Empty;
        public string expiresAt = string.Empty;
        public string deviceIdHash = string.Empty;
        public string publicKey = string.Empty;
        public string keyId = string.Empty;
        public string algorithm = string.Empty;
        public string clientVersion = string.Empty;
        public string savedAt = string.Empty;
    }

    internal sealed class OBRANOAuthorizationCacheEnvelope
    {
        public int version = 1;
        public string protection = string.Empty;
        public string payload = string.Empty;
    }
}
