using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBRANO.UnitySDK.Abstractions;
using OBRANO.UnitySDK.Models;
using UnityEngine;

namespace OBRANO.UnitySDK
{
    /// <summary>
    /// Lifecycle of the desktop session channel; Bootstrapping and Disconnecting are the
    /// transitional states between the two stable ones.
    /// </summary>
    public enum OBRANOConnectionState
    {
        Disconnected,
        Bootstrapping,
        Connected,
        Disconnecting
    }

    /// <summary>
    /// Authorization progress as reported to the game; Revoked and Failed are distinct end states
    /// from Idle.
    /// </summary>
    public enum OBRANOAuthorizationState
    {
        Idle,
        Authorizing,
        AwaitingLogin,
        Authorized,
        Revoked,
        Failed
    }

    /// <summary>
    /// Raised after the desktop session channel changes connection state.
    /// </summary>
    [Serializable]
    public sealed class OBRANOConnectionChangedEvent
    {
        /// <summary>
        /// Gets a value indicating whether the desktop session channel is connected after the change.
        /// </summary>
        public bool IsConnected { get; }

        /// <summary>
        /// Gets a bounded SDK source identifier for the change.
        /// </summary>
        public string Source { get; }

        /// <summary>
        /// Gets a bounded SDK reason identifier for the change.
        /// </summary>
        public string Reason { get; }

        /// <summary>
        /// Initializes a connection change event using bounded SDK status values.
        /// </summary>
        /// <param name="isConnected">Connection state after the change.</param>
        /// <param name="source">Bounded SDK source identifier.</param>
        /// <param name="reason">Bounded SDK reason identifier.</param>
        public OBRANOConnectionChangedEvent(bool isConnected, string source, string reason)
        {
            IsConnected = isConnected;
            // Null source or reason is stored as an empty string so handlers never need a null
            // check.
            Source = source ?? string.Empty;
            Reason = reason ?? string.Empty;
        }
    }

    /// <summary>
    /// Raised after the SDK authorization or service certification state changes.
    /// </summary>
    [Serializable]
    public sealed class OBRANOAuthorizationChangedEvent
    {
        /// <summary>
        /// Gets the SDK authorization state.
        /// </summary>
        public OBRANOAuthorizationState State { get; }

        /// <summary>
        /// Gets whether official host login is currently required by this change.
        /// </summary>
        public bool IsRequired { get; }

        /// <summary>
        /// Gets the safe host-visible message for UI refresh and diagnostics.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Initializes an authorization change event from safe host-visible state.
        /// </summary>
        /// <param name="state">SDK authorization state.</param>
        /// <param name="isRequired">Whether official host login is required.</param>
        /// <param name="message">Safe host-visible status message.</param>
        public OBRANOAuthorizationChangedEvent(OBRANOAuthorizationState state, bool isRequired, string message)
        {
            // The message is normalized the same way below, so Message is never null.
            State = state;
            IsRequired = isRequired;
            Message = message ?? string.Empty;
        }
    }

    /// <summary>
    /// The start of the SDK: builds the transport for the configured host platform and the host
    /// session client over it, attaches, and starts the runtime extensions with itself as their
    /// context.
    /// </summary>
    public sealed class OBRANOSessionManager : IIGPRuntimeContext
    {
        private readonly List<IIGPRuntimeExtension> extensions;
        private readonly List<IIGPRuntimeExtension> startedExtensions = new List<IIGPRuntimeExtension>();
        private readonly CancellationTokenSource lifetimeCts = new CancellationTokenSource();

        public OBRANOSessionManager(OBRANOConfig config, IEnumerable<IIGPRuntimeExtension> extensions = null)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            this.extensions = (extensions ?? Enumerable.Empty<IIGPRuntimeExtension>()).OrderBy(extension => extension.InitializationOrder).ToList();
            IIGPHostSessionTransport transport;
            if (config.hostSessionPlatform == OBRANOHostSessionPlatform.Mobile)
            {
                MobileBridge = new OBRANOMobileHostSessionBridge();
                transport = new OBRANOMobileHostSessionTransport(MobileBridge);
            }
            else
            {
                transport = new OBRANODesktopNamedPipeTransport(config.desktopPipeEndpoint);
            }

            Client = new OBRANOHostSessionClient(transport);
            Client.Detached += reason => SetConnectionState(OBRANOConnectionState.Disconnected, reason);
        }

        public OBRANOConfig Config { get; }
        public bool IsInitialized { get; private set; }
        public CancellationToken LifetimeToken => lifetimeCts.Token;
        public IIGPHostCommandGateway Host => Client;
        public OBRANOHostSessionClient Client { get; }
        public OBRANORuntimeInfo RuntimeInfo { get; } = new OBRANORuntimeInfo();
        public OBRANOConnectionState ConnectionState { get; private set; }
        public event Action<OBRANOConnectionChangedEvent> ConnectionChanged;

        /// <summary>
        /// The in-process bridge of the Mobile platform, for the native side of the app to feed;
        /// null on Desktop.
        /// </summary>
        internal OBRANOMobileHostSessionBridge MobileBridge { get; }

        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            OBRANOLog.Configure(Config.debugLogging);
            if (Config.desktopSessionAutoAttach)
            {
                await AttachAsync(cancellationToken);
            }

            IsInitialized = true;
            foreach (var extension in extensions)
            {
                if (await extension.InitializeAsync(this, cancellationToken))
                {
                    startedExtensions.Add(extension);
                }
                else
                {
                    OBRANOLog.Warning("runtime", "extension", "extension=" + extension.GetType().Name + " started=false");
                }
            }
        }

        public async Task AttachAsync(CancellationToken cancellationToken = default)
        {
            ConnectionState = OBRANOConnectionState.Bootstrapping;
            try
            {
                using var process = Process.GetCurrentProcess();
                var response = await Client.ConnectAsync(new OBRANODesktopSessionAttachRequest
                {
                    ProtocolVersion = OBRANOHostSessionProtocol.SupportedProtocolVersion,
                    SdkVersion = OBRANOSdkVersion.PackageVersion,
                    Engine = "Unity",
                    EngineVersion = Application.unityVersion,
                    AppId = Config.appId,
                    ExecutablePath = string.IsNullOrWhiteSpace(Config.desktopExecutablePathDebugOverride)
                        ? process.MainModule?.FileName
                        : Config.desktopExecutablePathDebugOverride,
                    ProcessId = process.Id,
                }, cancellationToken);
                RuntimeInfo.CommitSaveRootPath(response.ObranoSaveRoot);
                OBRANOLog.Info("host-session", "attach", $"session={OBRANOLog.FormatValue(response.DesktopSessionId)} appId={response.AppId} userId={OBRANOLog.FormatValue(response.UserId)}");
                SetConnectionState(OBRANOConnectionState.Connected, "attached");
            }
            catch (Exception exception)
            {
                OBRANOLog.Error("host-session", "attach", $"code={OBRANOLog.FormatValue((exception as IGPSDKException)?.ErrorCode)} message={exception.Message}");
                ConnectionState = OBRANOConnectionState.Disconnected;
                throw;
            }
        }

        public async Task ShutdownAsync()
        {
            for (int index = startedExtensions.Count - 1; index >= 0; index--)
            {
                await startedExtensions[index].ShutdownAsync();
            }

            startedExtensions.Clear();
            ConnectionState = OBRANOConnectionState.Disconnecting;
            await Client.DisconnectAsync();
            SetConnectionState(OBRANOConnectionState.Disconnected, "shutdown");
            lifetimeCts.Cancel();
            IsInitialized = false;
        }

        private void SetConnectionState(OBRANOConnectionState state, string reason)
        {
            ConnectionState = state;
            ConnectionChanged?.Invoke(new OBRANOConnectionChangedEvent(state == OBRANOConnectionState.Connected, "host-session", reason));
        }
    }
}
