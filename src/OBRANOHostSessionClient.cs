/*
 * Keeps a request/response session with a desktop host over a pluggable transport. ConnectAsync
 * subscribes to transport events, sends an encoded attach request and waits for the host's
 * Attached message; after that, commands can be sent. Each command gets a fresh request id, and
 * its completion source is parked in a locked dictionary until a CommandResult with that id
 * arrives; results with unknown ids are raised as notifications instead. A transport failure or
 * close, or a host Detached or Error message, fails the pending attach and every parked command
 * with one exception. Typed wrappers build JSON content, check host capabilities and parse results
 * with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OBRANO.UnitySDK.Abstractions;
using OBRANO.UnitySDK.Models;
using Newtonsoft.Json;

namespace OBRANO.UnitySDK
{
    /// <summary>
    /// One instance serves three interfaces over a single transport. Its connection state lives in
    /// IsAttached, CurrentSession, attachCompletionSource and pendingRequests, which are changed
    /// both by caller methods and by transport event handlers.
    /// </summary>
    public sealed class OBRANOHostSessionClient : IDisposable, IIGPHostCommandGateway, IIGPHostNotificationSource, IIGPRuntimeClient
    {
        /// <summary>
        /// Thirty seconds, applied separately to the attach wait and to each command's wait for its
        /// reply.
        /// </summary>
        private const int DefaultCommandTimeoutMs = 30000;

        /// <summary>
        /// Guards only the pendingRequests dictionary; the other state fields are read and written
        /// without this lock.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Maps a 32-hex-digit request id to the source its caller awaits. An entry is added before
        /// the send and taken out in one of three ways: by a matching CommandResult, by
        /// SendCommandAsync's catch block, or all at once by FailPendingRequests.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<OBRANODesktopSessionCommandResult>> pendingRequests =
            new Dictionary<string, TaskCompletionSource<OBRANODesktopSessionCommandResult>>();
        private readonly IIGPHostSessionTransport transport;
        private readonly int commandTimeoutMs;
        /// <summary>
        /// Non-null only from ConnectAsync until the next DisconnectAsync. It is completed by an
        /// Attached message, or failed by a transport failure or close, a Detached or Error
        /// message, the timeout or the caller's cancellation.
        /// </summary>
        private TaskCompletionSource<OBRANODesktopSessionAttachResponse> attachCompletionSource;

        internal OBRANOHostSessionClient(IIGPHostSessionTransport transport, int commandTimeoutMs = DefaultCommandTimeoutMs)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            // Timeouts of zero or below fall back to the default: 0 becomes 30000, while 5000 is
            // kept as is.
            this.commandTimeoutMs = commandTimeoutMs > 0 ? commandTimeoutMs : DefaultCommandTimeoutMs;
        }

        /// <summary>
        /// Set to true only when the host's Attached message is handled. It is cleared by
        /// DisconnectAsync, by transport failure or close and by a Detached message, and
        /// SendCommandAsync refuses to send while it is false.
        /// </summary>
        public bool IsAttached { get; private set; }

        /// <summary>
        /// Assigned when the Attached message arrives and again after ConnectAsync validates the
        /// protocol version; AntiAddictionChanged pushes change its status in place.
        /// </summary>
        public OBRANODesktopSessionAttachResponse CurrentSession { get; private set; }

        /// <summary>
        /// The reason is the host's detach reason, the transport's close reason, or a fixed
        /// fallback string when either one is blank.
        /// </summary>
        public event Action<string> Detached;

        public event Action<IGPSDKException> ErrorOccurred;

        public event Action<OBRANOAntiAddictionStatus> AntiAddictionChanged;

        public event Action<OBRANODesktopSessionCommandResult> NotificationReceived;

        public event Action<OBRANODesktopOfflineMapLaunchRequestedEvent> OfflineMapLaunchRequested;

        /// <summary>宿主请求客户端主动退出。</summary>
        public event Action GracefulShutdownRequested;

        /// <summary>
        /// Zero when no session exists; the interface implementations below use it as the default
        /// appId.
        /// </summary>
        public int AttachedAppId => CurrentSession?.AppId ?? 0;

        /// <summary>
        /// 是否支持指定的能力字段号。<br/>
        /// 字段号来自 <c>OBRANODesktopCapabilitySet</c>。<br/>
        /// 传入 <c>0</c> 时直接放行。
        /// </summary>
        public bool SupportsCapability(int capabilityFieldNumber)
        {
            // Any field number of 0 or below passes. A positive one passes only if a session
            // exists and its capability set accepts it, so every positive number is rejected
            // before attach.
            return capabilityFieldNumber <= 0 || (CurrentSession?.Capabilities?.SupportsCapability(capabilityFieldNumber) ?? false);
        }

        /// <summary>
        /// 通用命令发送入口。<br/>
        /// <paramref name="commandType"/> 必须是 <see cref="OBRANODesktopSessionCommandType"/> 的枚举值。<br/>
        /// <paramref name="capabilityFieldNumber"/> 为 <see cref="OBRANODesktopCapabilitySet"/> 中 proto 能力字段号，可直接透传 enum value；为 <c>0</c> 时跳过能力校验。
        /// </summary>
        public Task<OBRANODesktopSessionCommandResult> SendAsync(int commandType, int capabilityFieldNumber = 0, string contentJson = null, byte[] contentBytes = null, CancellationToken cancellationToken = default)
        {
            // The int is cast to the enum as is, and its decimal text, such as "7", becomes the
            // name used in timeout and failure messages. Since throwOnFailure keeps its default of
            // true, a host reply with Success false throws here. A positive capability number
            // replaces the per-command capability switch.
            return SendCommandAsync((OBRANODesktopSessionCommandType)commandType, cancellationToken, contentJson: contentJson, contentBytes: contentBytes, commandDisplayName: commandType.ToString(), capabilityFieldNumber: capabilityFieldNumber);
        }

        /// <summary>
        /// Replaces any existing session. Success requires the host to answer with an Attached
        /// message carrying a supported protocol version within the timeout. Any failure leaves the
        /// client fully disconnected and rethrows.
        /// </summary>
        public async Task<OBRANODesktopSessionAttachResponse> ConnectAsync(OBRANODesktopSessionAttachRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A missing or zero appId is rejected before any transport activity.
            if (request.AppId <= 0)
            {
                throw new IGPSDKException("OBRANO appId is required for Host Session attach", "APP_ID_REQUIRED");
            }

            // Tearing down first unsubscribes the previous handlers, so they are not attached
            // twice, and fails commands still waiting on the old session.
            await DisconnectAsync();

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the transport event that calls TrySetResult.
            attachCompletionSource = new TaskCompletionSource<OBRANODesktopSessionAttachResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Handlers are subscribed before connecting, so an Attached message that arrives right
            // after the send is not missed.
            transport.PayloadReceived += HandleTransportPayloadReceived;
            transport.Failed += HandleTransportFailed;
            transport.Closed += HandleTransportClosed;

            try
            {
                await transport.ConnectAsync(cancellationToken);
                var attachPayload = OBRANOHostSessionProtocol.EncodeAttachRequest(request);
                await transport.SendAsync(attachPayload, cancellationToken);

                // The local copy keeps the callbacks and the await on this attempt's source even
                // if DisconnectAsync later sets the field to null.
                var attachWait = attachCompletionSource;
                // Two registrations race: the caller's cancellation cancels the wait, and the
                // timer fails it with an attach timeout. Because both use TrySet, the first one to
                // act wins. Disposing the registrations at the end of the block stops either from
                // firing afterwards.
                using (var timeoutCts = new CancellationTokenSource())
                using (cancellationToken.Register(() => attachWait.TrySetCanceled(cancellationToken)))
                using (timeoutCts.Token.Register(() => attachWait.TrySetException(CreateAttachTimeoutException())))
                {
                    // The timer starts only after the attach request has been sent, so connect and
                    // send time are not counted against it.
                    timeoutCts.CancelAfter(commandTimeoutMs);
                    var response = await attachWait.Task;
                    // By this point the Attached handler has already set IsAttached to true. If
                    // the version check throws, the catch below disconnects, which resets the
                    // flag.
                    ValidateDesktopProtocolVersion(response);
                    CurrentSession = response;
                    return response;
                }
            }
            catch
            {
                // Cancellation, timeout, version mismatch and send errors all unsubscribe and
                // disconnect before the original exception is rethrown.
                await DisconnectAsync();
                throw;
            }
        }

        public async Task PingAsync(CancellationToken cancellationToken = default)
        {
            // Ping has no case in the capability switch, so it is never gated. The result is
            // discarded, but a failed reply still throws.
            await SendCommandAsync(OBRANODesktopSessionCommandType.PingDesktopSession, cancellationToken);
        }

        public async Task<OBRANODesktopCapabilitySet> GetDesktopCapabilitiesAsync(CancellationToken cancellationToken = default)
        {
            // This command is not gated either. Empty content falls back to the capability set
            // received at attach time, or to a new empty set.
            var result = await SendCommandAsync(OBRANODesktopSessionCommandType.GetDesktopCapabilities, cancellationToken);
            if (string.IsNullOrWhiteSpace(result.ContentJson))
            {
                return CurrentSession?.Capabilities ?? new OBRANODesktopCapabilitySet();
            }

            // The fetched set is returned but not stored in CurrentSession, so capability checks
            // keep using the set from attach time.
            return JsonConvert.DeserializeObject<OBRANODesktopCapabilitySet>(result.ContentJson) ?? new OBRANODesktopCapabilitySet();
        }

        public async Task<OBRANODesktopAuthorizationRequestResult> RequestGameAuthorizationAsync(int? appId = null, CancellationToken cancellationToken = default)
        {
            // An appId is sent only when it is positive; null or 0 sends no content at all.
            var contentJson = appId.HasValue && appId.Value > 0
                ? JsonConvert.SerializeObject(new { appId = appId.Value })
                : null;
            var result = await SendCommandAsync(OBRANODesktopSessionCommandType.RequestGameAuthorization, cancellationToken, contentJson: contentJson);
            if (string.IsNullOrWhiteSpace(result.ContentJson))
            {
                return new OBRANODesktopAuthorizationRequestResult();
            }

            return JsonConvert.DeserializeObject<OBRANODesktopAuthorizationRequestResult>(result.ContentJson) ?? new OBRANODesktopAuthorizationRequestResult();
        }

        public async Task<OBRANODesktopSessionCommandResult> UnlockAchievementAsync(string achievementKey, string eventId = null, long? occurredAtUnixMs = null, int? appId = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(achievementKey))
            {
                throw new ArgumentException("Achievement key is required", nameof(achievementKey));
            }

            // Newtonsoft's default settings keep null members, so a missing occurredAt or appId is
            // sent as JSON null. A blank eventId is replaced with a new id on every call.
            var contentJson = JsonConvert.SerializeObject(new
            {
                eventId = ResolveAchievementEventId(eventId),
                occurredAt = occurredAtUnixMs,
                appId,
            });
            return await SendCommandAsync(OBRANODesktopSessionCommandType.UnlockAchievement, cancellationToken, achievementKey, contentJson, throwOnFailure: true);
        }

        public async Task<OBRANODesktopSessionCommandResult> ReportAchievementProgressAsync(string achievementKey, double progressValue, string progressSourceKey = null, string eventId = null, long? occurredAtUnixMs = null, int? appId = null, CancellationToken cancellationToken = default)
        {
            return await ReportAchievementProgressCoreAsync(achievementKey, progressValue, progressSourceKey, null, eventId, occurredAtUnixMs, appId, cancellationToken);
        }

        public async Task<OBRANODesktopSessionCommandResult> ReportAchievementProgressAsync(string achievementKey, double progressValue, string progressSourceKey, ProgressValueMode progressValueMode, string eventId = null, long? occurredAtUnixMs = null, int? appId = null, CancellationToken cancellationToken = default)
        {
            return await ReportAchievementProgressCoreAsync(achievementKey, progressValue, progressSourceKey, progressValueMode, eventId, occurredAtUnixMs, appId, cancellationToken);
        }

        private async Task<OBRANODesktopSessionCommandResult> ReportAchievementProgressCoreAsync(string achievementKey, double progressValue, string progressSourceKey, ProgressValueMode? progressValueMode, string eventId, long? occurredAtUnixMs, int? appId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(achievementKey))
            {
                throw new ArgumentException("Achievement key is required", nameof(achievementKey));
            }

            // A dictionary is used so that progressValueMode can be left out entirely for the
            // overload without a mode, rather than being sent as null.
            var payload = new Dictionary<string, object>
            {
                ["progressValue"] = progressValue,
                ["progressSourceKey"] = progressSourceKey,
                ["eventId"] = ResolveAchievementEventId(eventId),
                ["occurredAt"] = occurredAtUnixMs,
                ["appId"] = appId,
            };
            if (progressValueMode.HasValue)
            {
                // Maps the enum to the wire strings SET and INCREMENT; any other value throws
                // before anything is sent.
                payload["progressValueMode"] = SerializeProgressValueMode(progressValueMode.Value);
            }

            var contentJson = JsonConvert.SerializeObject(payload);
            return await SendCommandAsync(OBRANODesktopSessionCommandType.ReportAchievementProgress, cancellationToken, achievementKey, contentJson, throwOnFailure: true);
        }

        public async Task<OBRANODesktopSessionCommandResult> ClearAchievementsAsync(int? appId = null, CancellationToken cancellationToken = default)
        {
            // With appId 5 the content is {"appId":5}; null or 0 sends no content.
            var contentJson = appId.HasValue && appId.Value > 0 ? JsonConvert.SerializeObject(new { appId }) : null;
            return await SendCommandAsync(OBRANODesktopSessionCommandType.ClearAchievements, cancellationToken, contentJson: contentJson, throwOnFailure: true);
        }

        /// <summary>
        /// Fills in the current time and the attached app id when they are not given. Because the
        /// public method throws when Success is false, the fallback result built here only ever
        /// carries success true.
        /// </summary>
        async Task<AchievementReportResult> IIGPRuntimeClient.UnlockAchievementAsync(string achievementKey, string eventId, long? occurredAtUnixMs, int? appId)
        {
            var result = await UnlockAchievementAsync(achievementKey, eventId, occurredAtUnixMs ?? NowUnixMs(), appId ?? AttachedAppId);
            return ParseCommandPayload(result.ContentJson, () => new AchievementReportResult { success = result.Success, message = result.Message });
        }

        async Task<AchievementReportResult> IIGPRuntimeClient.ReportAchievementProgressAsync(string achievementKey, double progressValue, string progressSourceKey, string eventId, long? occurredAtUnixMs, int? appId, ProgressValueMode? progressValueMode)
        {
            // Passes the default token, so only the command timeout bounds this call.
            var result = await ReportAchievementProgressCoreAsync(achievementKey, progressValue, progressSourceKey, progressValueMode, eventId, occurredAtUnixMs ?? NowUnixMs(), appId ?? AttachedAppId, default);
            return ParseCommandPayload(result.ContentJson, () => new AchievementReportResult { success = result.Success, message = result.Message });
        }

        async Task<AchievementClearResult> IIGPRuntimeClient.ClearAchievementsAsync(int? appId)
        {
            // When no session exists, AttachedAppId is 0, so no content is built; the send itself
            // then fails because the client is not attached.
            var result = await ClearAchievementsAsync(appId ?? AttachedAppId);
            return ParseCommandPayload(result.ContentJson, () => new AchievementClearResult { success = result.Success, message = result.Message });
        }

        private static long NowUnixMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        private static string SerializeProgressValueMode(ProgressValueMode progressValueMode)
        {
            return progressValueMode switch
            {
                ProgressValueMode.Set => "SET",
                ProgressValueMode.Increment => "INCREMENT",
                _ => throw new ArgumentOutOfRangeException(nameof(progressValueMode), progressValueMode, "Unsupported achievement progress value mode"),
            };
        }

        private static string ResolveAchievementEventId(string eventId)
        {
            // The N format gives 32 hex digits without hyphens, the same form used for request
            // ids.
            return string.IsNullOrWhiteSpace(eventId) ? Guid.NewGuid().ToString("N") : eventId;
        }

        public async Task<OBRANOAntiAddictionStatus> GetDesktopAntiAddictionStatusAsync(CancellationToken cancellationToken = default)
        {
            var result = await SendCommandAsync(OBRANODesktopSessionCommandType.GetDesktopAntiAddictionStatus, cancellationToken, throwOnFailure: true);
            // If the host returns no payload, the cached status is used instead. That status comes
            // from attach and from later AntiAddictionChanged pushes.
            return ParseCommandPayload(result.ContentJson, () => CurrentSession?.AntiAddictionStatus ?? new OBRANOAntiAddictionStatus());
        }

        public async Task<OBRANOAntiAddictionRealNameWebSession> CreateDesktopAntiAddictionRealNameUrlAsync(int? appId = null, CancellationToken cancellationToken = default)
        {
            var contentJson = appId.HasValue && appId.Value > 0 ? JsonConvert.SerializeObject(new { appId = appId.Value }) : null;
            var result = await SendCommandAsync(OBRANODesktopSessionCommandType.CreateDesktopAntiAddictionRealNameUrl, cancellationToken, contentJson: contentJson, throwOnFailure: true);
            return ParseCommandPayload(result.ContentJson, () => new OBRANOAntiAddictionRealNameWebSession());
        }

        public async Task<OBRANOAntiAddictionAccountSummary> SubmitDesktopAntiAddictionRealNameAsync(string realName, string idCardNumber, string identityDocumentType, CancellationToken cancellationToken = default)
        {
            // The three strings are sent as they are; a null argument becomes JSON null.
            var contentJson = JsonConvert.SerializeObject(new
            {
                realName,
                identityDocumentType,
                idCardNumber,
            });
            var result = await SendCommandAsync(OBRANODesktopSessionCommandType.SubmitDesktopAntiAddictionRealName, cancellationToken, contentJson: contentJson, throwOnFailure: true);
            return ParseCommandPayload(result.ContentJson, () => new OBRANOAntiAddictionAccountSummary());
        }

        public async Task<OBRANODesktopSessionCommandResult> LyingBottleForwardAsync(string contentJson, CancellationToken cancellationToken = default)
        {
            // With throwOnFailure false, a host reply with Success false is returned for the
            // caller to inspect. Attach, capability, timeout and cancellation errors still throw.
            return await SendCommandAsync(OBRANODesktopSessionCommandType.LyingBottleForward, cancellationToken, contentJson: contentJson, throwOnFailure: false);
        }

        public async Task<OBRANODesktopSessionCommandResult> CloudArchiveForwardAsync(string contentJson, CancellationToken cancellationToken = default)
        {
            return await SendCommandAsync(OBRANODesktopSessionCommandType.CloudArchiveForward, cancellationToken, contentJson: contentJson, throwOnFailure: false);
        }

        public async Task<OBRANODesktopSessionCommandResult> LeaderboardForwardAsync(string contentJson, CancellationToken cancellationToken = default)
        {
            return await SendCommandAsync(OBRANODesktopSessionCommandType.LeaderboardForward, cancellationToken, contentJson: contentJson, throwOnFailure: false);
        }

        /// <summary>
        /// 请求宿主分享当前游戏的一份内容。<br/>
        /// 命令类型：<see cref="OBRANODesktopSessionCommandType.RequestDesktopShare"/>。<br/>
        /// <paramref name="contentJson"/> 描述结构化分享对象；<paramref name="contentBytes"/> 承载伴随的二进制内容。
        /// </summary>
        public async Task<OBRANODesktopSessionCommandResult> RequestDesktopShareAsync(string contentJson, byte[] contentBytes = null, CancellationToken cancellationToken = default)
        {
            return await SendCommandAsync(OBRANODesktopSessionCommandType.RequestDesktopShare, cancellationToken, contentJson: contentJson, contentBytes: contentBytes, throwOnFailure: false);
        }

        public async Task<OBRANODesktopSessionCommandResult> ShareForwardAsync(string contentJson, byte[] contentBytes = null, CancellationToken cancellationToken = default)
        {
            // Same command, capability check and failure handling as RequestDesktopShareAsync.
            return await RequestDesktopShareAsync(contentJson, contentBytes, cancellationToken);
        }

        public async Task<OBRANODesktopUserAvatarInfo> GetDesktopUserAvatarInfoAsync(CancellationToken cancellationToken = default)
        {
            var result = await SendCommandAsync(OBRANODesktopSessionCommandType.GetDesktopUserAvatarInfo, cancellationToken, throwOnFailure: true);
            return ParseCommandPayload(result.ContentJson, () => new OBRANODesktopUserAvatarInfo());
        }

        public async Task<OBRANODesktopSessionCommandResult> GetDesktopUserProfileAsync(CancellationToken cancellationToken = default)
        {
            // A failed reply is returned rather than thrown, unlike the avatar calls above and
            // below.
            return await SendCommandAsync(OBRANODesktopSessionCommandType.GetDesktopUserProfile, cancellationToken, throwOnFailure: false);
        }

        public async Task<OBRANODesktopSessionCommandResult> GetDesktopPlayerProfilesAsync(string contentJson, CancellationToken cancellationToken = default)
        {
            return await SendCommandAsync(OBRANODesktopSessionCommandType.GetDesktopPlayerProfiles, cancellationToken, contentJson: contentJson, throwOnFailure: false);
        }

        public async Task<OBRANODesktopUserAvatarImage> GetDesktopUserAvatarAsync(CancellationToken cancellationToken = default)
        {
            var result = await SendCommandAsync(OBRANODesktopSessionCommandType.GetDesktopUserAvatar, cancellationToken, throwOnFailure: true);
            // Metadata comes from the JSON content and the image from the binary content. Missing
            // bytes become an empty array, so pngBytes is never null.
            var info = ParseCommandPayload(result.ContentJson, () => new OBRANODesktopUserAvatarInfo());
            return new OBRANODesktopUserAvatarImage
            {
                info = info,
                pngBytes = result.ContentBytes ?? Array.Empty<byte>(),
            };
        }

        /// <summary>
        /// The order matters: state is cleared, the attach wait is cancelled and pending commands
        /// are failed before the handlers are removed. Then the transport is disconnected.
        /// ConnectAsync calls this both before attaching and on failure.
        /// </summary>
        public async Task DisconnectAsync()
        {
            IsAttached = false;
            CurrentSession = null;
            attachCompletionSource?.TrySetCanceled();
            attachCompletionSource = null;
            FailPendingRequests(new IGPSDKException("OBRANO Host Session closed"));
            transport.PayloadReceived -= HandleTransportPayloadReceived;
            transport.Failed -= HandleTransportFailed;
            transport.Closed -= HandleTransportClosed;
            await transport.DisconnectAsync();
        }

        public void Dispose()
        {
            // Does not wait. The transport is disposed in a continuation that runs whether the
            // disconnect completed or faulted.
            DisconnectAsync().ContinueWith(_ =>
            {
                try
                {
                    transport.Dispose();
                }
                catch
                {
                    // Best-effort cleanup only; lifetime/session state must still unwind locally.
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Shared send path. It checks that the client is attached, checks capabilities, registers
        /// a completion source under a new request id, sends, then waits for the reply, the
        /// caller's cancellation or the timeout, whichever comes first.
        /// </summary>
        private async Task<OBRANODesktopSessionCommandResult> SendCommandAsync(OBRANODesktopSessionCommandType command, CancellationToken cancellationToken, string stringValue = null, string contentJson = null, byte[] contentBytes = null, bool throwOnFailure = true, string commandDisplayName = null, int capabilityFieldNumber = 0)
        {
            // Both must hold: a connected transport that has not yet received Attached is refused.
            if (!transport.IsConnected || !IsAttached)
            {
                throw new IGPSDKException("OBRANO Host Session is not attached", "DESKTOP_SESSION_REQUIRED");
            }

            // Capabilities are checked before the request is registered, so a rejected command
            // leaves no pending entry.
            EnsureCommandCapability(command, capabilityFieldNumber);

            var requestId = Guid.NewGuid().ToString("N");
            var completionSource = new TaskCompletionSource<OBRANODesktopSessionCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Registration happens before the send, so a reply that arrives before SendAsync
            // returns still finds its entry.
            lock (syncRoot)
            {
                pendingRequests[requestId] = completionSource;
            }

            try
            {
                var requestPayload = OBRANOHostSessionProtocol.EncodeCommandRequest(requestId, command, stringValue, contentJson, contentBytes);
                await transport.SendAsync(requestPayload, cancellationToken);

                // The same race as the attach wait: the caller's cancellation against a
                // per-command timer started after the send.
                using (var timeoutCts = new CancellationTokenSource())
                using (cancellationToken.Register(() => completionSource.TrySetCanceled(cancellationToken)))
                using (timeoutCts.Token.Register(() => completionSource.TrySetException(CreateCommandTimeoutException(commandDisplayName ?? command.ToString()))))
                {
                    timeoutCts.CancelAfter(commandTimeoutMs);
                    var result = await completionSource.Task;
                    if (!result.Success && throwOnFailure)
                    {
                        // A blank host code becomes DESKTOP_SESSION_REQUIRED, and the category is
                        // derived from whichever code is used.
                        var code = string.IsNullOrWhiteSpace(result.Code) ? "DESKTOP_SESSION_REQUIRED" : result.Code;
                        throw new IGPSDKException(
                            string.IsNullOrWhiteSpace(result.Message)
                                ? "Host Session command failed: " + (commandDisplayName ?? command.ToString())
                                : result.Message,
                            code,
                            OBRANOErrorCodes.ResolveCategory(code));
                    }

                    return result;
                }
            }
            catch
            {
                // Cleans up after a send failure, timeout or cancellation. When the host itself
                // replied with a failure, the handler has already removed the entry, so this
                // Remove does nothing.
                lock (syncRoot)
                {
                    pendingRequests.Remove(requestId);
                }

                throw;
            }
        }

        /// <summary>
        /// Decoding and dispatch run synchronously inside the transport's event call.
        /// </summary>
        private void HandleTransportPayloadReceived(byte[] payload)
        {
            var message = OBRANOHostSessionProtocol.DecodeServerMessage(payload);
            HandleServerMessage(message);
        }

        /// <summary>
        /// Fails the attach wait and every pending command with the raw exception, then raises
        /// ErrorOccurred with an SDK exception.
        /// </summary>
        private void HandleTransportFailed(Exception exception)
        {
            attachCompletionSource?.TrySetException(exception);
            FailPendingRequests(exception);
            // The error is built before IsAttached is cleared, so the wrapped exception records
            // the state as "attached" when the failure came mid-session.
            var error = exception as IGPSDKException ?? new IGPSDKException(
                exception.Message,
                "DESKTOP_SESSION_BRIDGE_ERROR",
                "channel",
                "failed",
                IsAttached ? "attached" : "idle");
            ErrorOccurred?.Invoke(error);

            // Clearing the flag first means Detached is raised once per session, however many
            // failures or closes follow.
            if (IsAttached)
            {
                IsAttached = false;
                Detached?.Invoke("host-session-transport-failed");
            }
        }

        private void HandleTransportClosed(string reason)
        {
            // A blank close reason falls back to a fixed message, and the same exception is used
            // for the attach wait and for every pending command.
            var error = new IGPSDKException(string.IsNullOrWhiteSpace(reason) ? "OBRANO Host Session closed" : reason, "DESKTOP_SESSION_REQUIRED");
            attachCompletionSource?.TrySetException(error);
            FailPendingRequests(error);

            if (IsAttached)
            {
                IsAttached = false;
                Detached?.Invoke(string.IsNullOrWhiteSpace(reason) ? "host-session-closed" : reason);
            }
        }

        /// <summary>
        /// Dispatches one decoded host message: it completes or fails waiters, updates session
        /// state and raises the public events.
        /// </summary>
        private void HandleServerMessage(OBRANODesktopSessionServerMessage message)
        {
            switch (message.Type)
            {
                case OBRANODesktopSessionServerMessageType.Attached:
                    // An Attached message without a payload is ignored, so ConnectAsync keeps
                    // waiting until its timeout.
                    if (message.Attached == null)
                    {
                        return;
                    }

                    // IsAttached is set here, before ConnectAsync has validated the protocol
                    // version.
                    CurrentSession = message.Attached;
                    IsAttached = true;
                    attachCompletionSource?.TrySetResult(message.Attached);
                    break;
                case OBRANODesktopSessionServerMessageType.AntiAddictionChanged:
                    if (message.AntiAddictionChanged == null)
                    {
                        return;
                    }

                    // Updating the cached session keeps the fallback in
                    // GetDesktopAntiAddictionStatusAsync in step with pushed changes.
                    if (CurrentSession != null)
                    {
                        CurrentSession.AntiAddictionStatus = message.AntiAddictionChanged;
                    }

                    AntiAddictionChanged?.Invoke(message.AntiAddictionChanged);
                    break;
                case OBRANODesktopSessionServerMessageType.OfflineMapLaunchRequested:
                    if (message.OfflineMapLaunchRequested == null)
                    {
                        return;
                    }

                    OfflineMapLaunchRequested?.Invoke(message.OfflineMapLaunchRequested);
                    break;
                case OBRANODesktopSessionServerMessageType.GracefulShutdownRequested:
                    GracefulShutdownRequested?.Invoke();
                    break;
                case OBRANODesktopSessionServerMessageType.CommandResult:
                    if (message.CommandResult == null)
                    {
                        return;
                    }

                    // The entry is removed under the lock, but the source is completed outside it.
                    TaskCompletionSource<OBRANODesktopSessionCommandResult> completionSource = null;
                    lock (syncRoot)
                    {
                        if (pendingRequests.TryGetValue(message.CommandResult.RequestId, out completionSource))
                        {
                            pendingRequests.Remove(message.CommandResult.RequestId);
                        }
                    }

                    if (completionSource != null)
                    {
                        completionSource.TrySetResult(message.CommandResult);
                    }
                    else
                    {
                        // Results whose ids match no pending entry are raised as notifications.
                        // This includes late replies to commands that have already timed out,
                        // because their entries were removed.
                        NotificationReceived?.Invoke(message.CommandResult);
                    }

                    break;
                // Unlike the transport handlers, this raises Detached even when the client was not
                // attached.
                case OBRANODesktopSessionServerMessageType.Detached:
                    IsAttached = false;
                    attachCompletionSource?.TrySetException(new IGPSDKException(message.Detached?.Reason ?? "OBRANO Host Session detached", "DESKTOP_SESSION_REQUIRED"));
                    FailPendingRequests(new IGPSDKException(message.Detached?.Reason ?? "OBRANO Host Session detached", "DESKTOP_SESSION_REQUIRED"));
                    Detached?.Invoke(message.Detached?.Reason ?? "host-session-detached");
                    break;
                case OBRANODesktopSessionServerMessageType.Error:
                    // A missing code becomes DESKTOP_SESSION_REQUIRED. A blank category is derived
                    // from the code, and empty state strings become null.
                    var code = message.Error?.Code ?? "DESKTOP_SESSION_REQUIRED";
                    var error = new IGPSDKException(
                        message.Error?.Message ?? "OBRANO Host Session error",
                        code,
                        string.IsNullOrWhiteSpace(message.Error?.Category) ? OBRANOErrorCodes.ResolveCategory(code) : message.Error.Category,
                        string.IsNullOrEmpty(message.Error?.ChannelState) ? null : message.Error.ChannelState,
                        string.IsNullOrEmpty(message.Error?.AttachState) ? null : message.Error.AttachState);
                    attachCompletionSource?.TrySetException(error);
                    FailPendingRequests(error);
                    ErrorOccurred?.Invoke(error);
                    break;
                default:
                    // An unknown message type throws back into the transport's event call.
                    throw new IGPSDKException(string.Format("Unsupported Host Session message type: {0}", message.Type));
            }
        }

        /// <summary>
        /// Copies and clears the entries under the lock, then fails each source outside it with the
        /// same exception instance. A command whose reply arrives later is then treated as a
        /// notification.
        /// </summary>
        private void FailPendingRequests(Exception error)
        {
            List<TaskCompletionSource<OBRANODesktopSessionCommandResult>> pending;
            lock (syncRoot)
            {
                pending = new List<TaskCompletionSource<OBRANODesktopSessionCommandResult>>(pendingRequests.Values);
                pendingRequests.Clear();
            }

            foreach (var completionSource in pending)
            {
                completionSource.TrySetException(error);
            }
        }

        private static IGPSDKException CreateCommandTimeoutException(string command)
        {
            // The state fields say the channel was reachable and attached when the timeout hit;
            // the attach variant below says "attaching".
            return new IGPSDKException("Host Session command timed out: " + command, "DESKTOP_SESSION_REQUIRED", "channel", "reachable", "attached");
        }

        private static IGPSDKException CreateAttachTimeoutException()
        {
            return new IGPSDKException("Host Session attach timed out", "DESKTOP_SESSION_REQUIRED", "channel", "reachable", "attaching");
        }

        /// <summary>
        /// Blank content, or JSON that deserializes to null such as the text null, yields the
        /// fallback. Malformed JSON throws from the deserializer.
        /// </summary>
        private static T ParseCommandPayload<T>(string contentJson, Func<T> fallbackFactory)
        {
            if (!string.IsNullOrWhiteSpace(contentJson))
            {
                var payload = JsonConvert.DeserializeObject<T>(contentJson);
                if (payload != null)
                {
                    return payload;
                }
            }

            return fallbackFactory();
        }

        private static void ValidateDesktopProtocolVersion(OBRANODesktopSessionAttachResponse response)
        {
            // A missing version and a different version are reported under the same code, but with
            // different messages.
            if (string.IsNullOrWhiteSpace(response.DesktopProtocolVersion))
            {
                throw new IGPSDKException(
                    "Host Session 协议版本缺失，请升级宿主",
                    "DESKTOP_PROTOCOL_INCOMPATIBLE",
                    "validation",
                    "reachable",
                    "rejected");
            }

            // Needs an exact ordinal match, so "1.0" and "1.0.0" count as incompatible.
            if (!string.Equals(response.DesktopProtocolVersion, OBRANOHostSessionProtocol.SupportedProtocolVersion, StringComparison.Ordinal))
            {
                throw new IGPSDKException(
                    "SDK 和 Host Session 协议版本不兼容，请升级 SDK 或宿主",
                    "DESKTOP_PROTOCOL_INCOMPATIBLE",
                    "validation",
                    "reachable",
                    "rejected");
            }
        }

        /// <summary>
        /// A positive field number is checked on its own and skips the switch. Otherwise the
        /// command's type picks the capability flag. Command types not listed, such as ping and
        /// capability queries, pass. With no session, capabilities is null, so every listed command
        /// is rejected.
        /// </summary>
        private void EnsureCommandCapability(OBRANODesktopSessionCommandType command, int capabilityFieldNumber = 0)
        {
            var capabilities = CurrentSession?.Capabilities;
            if (capabilityFieldNumber > 0)
            {
                if (capabilities?.SupportsCapability(capabilityFieldNumber) != true)
                {
                    throw new IGPSDKException(
                        $"Host Session capability is not available: field-{capabilityFieldNumber}",
                        "DESKTOP_SESSION_CAPABILITY_MISSING",
                        "validation");
                }

                return;
            }

            var supported = true;
            var name = string.Empty;

            switch (command)
            {
                case OBRANODesktopSessionCommandType.UnlockAchievement:
                case OBRANODesktopSessionCommandType.ReportAchievementProgress:
                case OBRANODesktopSessionCommandType.ClearAchievements:
                    supported = capabilities?.achievements == true;
                    name = "achievements";
                    break;
                case OBRANODesktopSessionCommandType.RequestGameAuthorization:
                    supported = capabilities?.gameAuthorization == true;
                    name = "gameAuthorization";
                    break;
                case OBRANODesktopSessionCommandType.GetDesktopUserAvatarInfo:
                case OBRANODesktopSessionCommandType.GetDesktopUserAvatar:
                case OBRANODesktopSessionCommandType.GetDesktopUserProfile:
                case OBRANODesktopSessionCommandType.GetDesktopPlayerProfiles:
                    supported = capabilities?.userContext == true;
                    name = "userContext";
                    break;
                case OBRANODesktopSessionCommandType.GetDesktopAntiAddictionStatus:
                case OBRANODesktopSessionCommandType.GetDesktopAntiAddictionEvent:
                case OBRANODesktopSessionCommandType.GetDesktopAntiAddictionAgeRange:
                case OBRANODesktopSessionCommandType.GetDesktopAntiAddictionRemainingTime:
                case OBRANODesktopSessionCommandType.GetDesktopAntiAddictionProfile:
                case OBRANODesktopSessionCommandType.CreateDesktopAntiAddictionRealNameUrl:
                case OBRANODesktopSessionCommandType.SubmitDesktopAntiAddictionRealName:
                    supported = capabilities?.antiAddiction == true;
                    name = "antiAddiction";
                    break;
                case OBRANODesktopSessionCommandType.LyingBottleForward:
                    supported = capabilities?.lyingBottle == true;
                    name = "lyingBottle";
                    break;
                case OBRANODesktopSessionCommandType.CloudArchiveForward:
                    supported = capabilities?.cloudArchive == true;
                    name = "cloudArchive";
                    break;
                case OBRANODesktopSessionCommandType.LeaderboardForward:
                    supported = capabilities?.leaderboard == true;
                    name = "leaderboard";
                    break;
                case OBRANODesktopSessionCommandType.RequestDesktopShare:
                    supported = capabilities?.share == true;
                    name = "share";
                    break;
            }

            if (!supported)
            {
                throw new IGPSDKException(
                    "Host Session capability is not available: " + name,
                    "DESKTOP_SESSION_CAPABILITY_MISSING",
                    "validation");
            }
        }
    }
}
