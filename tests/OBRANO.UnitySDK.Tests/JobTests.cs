using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OBRANO.UnitySDK.Abstractions;
using OBRANO.UnitySDK.HostStandIn;
using OBRANO.UnitySDK.Models;
using UnityEngine;
using Xunit;

namespace OBRANO.UnitySDK.Tests
{
    /// <summary>One test a job of the SDK, each through the manager against the stand-in host.</summary>
    public class JobTests
    {
        [Fact]
        public async Task AttachesOnTheDesktopPipe()
        {
            await using var run = new StandInRun();
            var manager = await run.StartAsync();

            // A successful start leaves the manager connected and initialized. The client then
            // carries the app id, user and capabilities from the attach reply, and the save root
            // directory exists on disk.
            Assert.Equal(OBRANOConnectionState.Connected, manager.ConnectionState);
            Assert.True(manager.IsInitialized);
            Assert.Equal(StandInRun.AppId, manager.Client.AttachedAppId);
            Assert.Equal("stand-in-user", manager.Client.CurrentSession.UserId);
            Assert.True(manager.Client.CurrentSession.Capabilities.achievements);
            Assert.True(Directory.Exists(manager.RuntimeInfo.SaveRootPath));
            await manager.ShutdownAsync();
        }

        [Fact]
        public async Task AttachMistakesFail()
        {
            await using var run = new StandInRun();
            // App id 0 is rejected as missing, and the manager stays Disconnected.
            var noAppId = new OBRANOSessionManager(run.Config(appId: 0));
            Assert.Equal("APP_ID_REQUIRED", (await Assert.ThrowsAsync<IGPSDKException>(() => noAppId.InitializeAsync())).ErrorCode);
            Assert.Equal(OBRANOConnectionState.Disconnected, noAppId.ConnectionState);

            var blank = run.Config();
            // A whitespace-only endpoint is refused just like an empty one.
            blank.desktopPipeEndpoint = " ";
            await Assert.ThrowsAsync<IGPSDKException>(() => new OBRANOSessionManager(blank).InitializeAsync());

            // App id 7 does not match the host's app id, so the attach fails with a validation
            // error.
            var otherApp = await Assert.ThrowsAsync<IGPSDKException>(() => new OBRANOSessionManager(run.Config(appId: 7)).InitializeAsync());
            Assert.Equal("APP_ID_MISMATCH", otherApp.ErrorCode);
            Assert.Equal("validation", otherApp.Category);

            // A host that answers with protocol "2" is refused. The client is left unattached with
            // no session, and later commands fail with DESKTOP_SESSION_REQUIRED.
            await using var newerHost = new StandInRun(protocol: "2");
            var newer = new OBRANOSessionManager(newerHost.Config());
            Assert.Equal("DESKTOP_PROTOCOL_INCOMPATIBLE", (await Assert.ThrowsAsync<IGPSDKException>(() => newer.InitializeAsync())).ErrorCode);
            Assert.False(newer.Client.IsAttached);
            Assert.Null(newer.Client.CurrentSession);
            Assert.Equal("DESKTOP_SESSION_REQUIRED", (await Assert.ThrowsAsync<IGPSDKException>(() => newer.Client.PingAsync())).ErrorCode);
        }

        [Fact]
        public async Task AttachesThroughTheMobileBridge()
        {
            var host = new StandInHost(StandInRun.AppId);
            var config = ScriptableObject.CreateInstance<OBRANOConfig>();
            config.hostSessionPlatform = OBRANOHostSessionPlatform.Mobile;
            config.appId = StandInRun.AppId;
            var manager = new OBRANOSessionManager(config);
            MobileFrontEnd.Attach(host, manager.MobileBridge);

            await manager.InitializeAsync();

            Assert.Equal(OBRANOConnectionState.Connected, manager.ConnectionState);
            Assert.Equal("stand-in-user", manager.Client.CurrentSession.UserId);
            Assert.True((await IGPSDK.UnlockAchievementAsync(manager.Client, "mobile-win")).success);
            await manager.ShutdownAsync();
        }

        [Fact]
        public async Task ReportsAchievements()
        {
            await using var run = new StandInRun();
            var lines = new List<string>();
            // Keeps every line the host receives so the unlock's payload can be inspected
            // afterwards.
            run.OnLine = lines.Add;
            var manager = await run.StartAsync();

            var first = await IGPSDK.UnlockAchievementAsync(manager.Client, "first-win");
            var again = await IGPSDK.UnlockAchievementAsync(manager.Client, "first-win");
            // Set replaces the value with 4. Increment then adds 3, giving 7. The call without a
            // mode reports 1 and gets "wins=1", so it behaves as a set, not an add.
            var set = await IGPSDK.ReportAchievementProgressAsync(manager.Client, "wins", 4, ProgressValueMode.Set);
            var added = await IGPSDK.ReportAchievementProgressAsync(manager.Client, "wins", 3, "arena", ProgressValueMode.Increment);
            var plain = await IGPSDK.ReportAchievementProgressAsync(manager.Client, "wins", 1);
            var cleared = await IGPSDK.ClearAchievementsAsync(manager.Client);

            Assert.True(first.success);
            Assert.False(first.duplicated);
            // Unlocking the same id a second time still succeeds but is flagged as duplicated.
            Assert.True(again.duplicated);
            Assert.Equal("progress wins=4", set.message);
            Assert.Equal("progress wins=7", added.message);
            Assert.Equal("progress wins=1", plain.message);
            Assert.Equal(2, cleared.deletedCount);
            // The unlock line must carry app id 42 and a non-null occurredAt, so the SDK fills
            // both in before sending.
            Assert.Contains(lines, line => line.Contains("UnlockAchievement") && line.Contains("\"appId\":42") && !line.Contains("\"occurredAt\":null"));
            // A whitespace-only id is rejected with ArgumentException, not with an SDK error code.
            await Assert.ThrowsAsync<ArgumentException>(() => IGPSDK.UnlockAchievementAsync(manager.Client, " "));
            await manager.ShutdownAsync();

            await using var withoutAchievements = new StandInRun("1", "achievements");
            var refused = await withoutAchievements.StartAsync();
            var missing = await Assert.ThrowsAsync<IGPSDKException>(() => IGPSDK.UnlockAchievementAsync(refused.Client, "first-win"));
            Assert.Equal("DESKTOP_SESSION_CAPABILITY_MISSING", missing.ErrorCode);
            await refused.ShutdownAsync();
        }

        [Fact]
        public async Task PingsAndReadsCapabilities()
        {
            await using var run = new StandInRun("1", "leaderboard");
            var manager = await run.StartAsync();

            await manager.Client.PingAsync();
            var capabilities = await manager.Client.GetDesktopCapabilitiesAsync();

            // Only the withheld leaderboard capability is off; share stays on.
            Assert.True(capabilities.share);
            Assert.False(capabilities.leaderboard);
            await manager.ShutdownAsync();
        }

        [Fact]
        public async Task GameAuthorizationIsNeverGrantedByTheStandIn()
        {
            await using var run = new StandInRun();
            var manager = await run.StartAsync();

            var result = await manager.Client.RequestGameAuthorizationAsync(StandInRun.AppId);

            Assert.True(result.authorizationRequired);
            Assert.Equal(string.Empty, result.pipeName);
            await manager.ShutdownAsync();
        }

        [Fact]
        public async Task ReadsAndFollowsAntiAddiction()
        {
            await using var run = new StandInRun();
            var manager = await run.StartAsync();
            var client = manager.Client;

            Assert.Equal(OBRANOAntiAddictionState.PendingRealName, (await client.GetDesktopAntiAddictionStatusAsync()).ParsedState);
            var web = await client.CreateDesktopAntiAddictionRealNameUrlAsync(StandInRun.AppId);
            Assert.Contains(web.ticket, web.url);
            // An empty name fails with INVALID_INPUT as an exception, not as an unsuccessful
            // result.
            var blank = await Assert.ThrowsAsync<IGPSDKException>(() => client.SubmitDesktopAntiAddictionRealNameAsync("", "110101199001011234", OBRANOAntiAddictionIdentityDocumentTypes.CnIdCard));
            Assert.Equal("INVALID_INPUT", blank.ErrorCode);
            var summary = await client.SubmitDesktopAntiAddictionRealNameAsync("Li Lei", "110101199001011234", OBRANOAntiAddictionIdentityDocumentTypes.CnIdCard);
            Assert.True(summary.isVerified);
            // The masked ID must not contain this digit run from the submitted number, so the
            // returned summary does not echo it in full.
            Assert.DoesNotContain("199001", summary.idCardMasked);
            var verified = await client.GetDesktopAntiAddictionStatusAsync();
            Assert.Equal(OBRANOAntiAddictionState.Allowed, verified.ParsedState);
            Assert.Equal(OBRANOAgeBand.Adult, verified.ParsedAgeBand);

            var changed = new TaskCompletionSource<OBRANOAntiAddictionStatus>();
            client.AntiAddictionChanged += status => changed.TrySetResult(status);
            // The pushed JSON names its state and age band in the same text form the status parser
            // reads.
            run.Host.PushAntiAddiction("{\"enabled\":true,\"canPlayNow\":false,\"state\":\"Blocked\",\"ageBand\":\"Age16To17\"}");
            var pushed = await Wait.For(changed);
            Assert.Equal(OBRANOAntiAddictionState.Blocked, pushed.ParsedState);
            // The event passes the same object the session now holds, so a handler sees exactly
            // what CurrentSession reports.
            Assert.Same(pushed, client.CurrentSession.AntiAddictionStatus);
            await manager.ShutdownAsync();
        }

        [Fact]
        public async Task ReadsUserData()
        {
            await using var run = new StandInRun();
            var manager = await run.StartAsync();
            var client = manager.Client;

            var info = await client.GetDesktopUserAvatarInfoAsync();
            var image = await client.GetDesktopUserAvatarAsync();
            var profile = await client.GetDesktopUserProfileAsync();
            var players = await client.GetDesktopPlayerProfilesAsync("{\"userIds\":[\"u1\",\"u2\"]}");

            Assert.Equal("image/png", info.contentType);
            // The first four bytes must be the PNG signature, and the length must equal
            // encodedByteLength from the same response.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.pngBytes.Take(4));
            Assert.Equal(image.info.encodedByteLength, image.pngBytes.Length);
            Assert.Equal("Stand-in Player", (string)JObject.Parse(profile.ContentJson)["nickname"]);
            // Profiles come back in the order the ids were requested.
            Assert.Equal(new[] { "u1", "u2" }, JObject.Parse(players.ContentJson)["profiles"].Select(player => (string)player["id"]));
            await manager.ShutdownAsync();
        }

        [Fact]
        public async Task ForwardsAndShares()
        {
            await using var run = new StandInRun();
            var manager = await run.StartAsync();
            var client = manager.Client;

            var bottle = await client.LyingBottleForwardAsync("{\"bottle\":1}");
            var archive = await client.CloudArchiveForwardAsync("{\"slot\":2}");
            // A whitespace-only body comes back as an unsuccessful result with INVALID_INPUT
            // instead of throwing, unlike the real-name submission above.
            var failed = await client.LeaderboardForwardAsync(" ");
            var shared = await client.RequestDesktopShareAsync("{}", new byte[] { 1, 2, 3 });
            var forwarded = await client.ShareForwardAsync("{}", new byte[] { 4, 5 });

            Assert.True(bottle.Success);
            Assert.Equal("{\"bottle\":1}", bottle.ContentJson);
            Assert.Equal("{\"slot\":2}", archive.ContentJson);
            Assert.False(failed.Success);
            Assert.Equal("INVALID_INPUT", failed.Code);
            Assert.Equal("shared 3 bytes", shared.Message);
            Assert.Equal("shared 2 bytes", forwarded.Message);
            await manager.ShutdownAsync();
        }

        [Fact]
        public async Task ReceivesHostEvents()
        {
            await using var run = new StandInRun();
            var manager = await run.StartAsync();
            var client = manager.Client;
            var map = new TaskCompletionSource<OBRANODesktopOfflineMapLaunchRequestedEvent>();
            var shutdown = new TaskCompletionSource<bool>();
            var notification = new TaskCompletionSource<OBRANODesktopSessionCommandResult>();
            var error = new TaskCompletionSource<IGPSDKException>();
            var changed = new TaskCompletionSource<OBRANOConnectionChangedEvent>();
            client.OfflineMapLaunchRequested += request => map.TrySetResult(request);
            client.GracefulShutdownRequested += () => shutdown.TrySetResult(true);
            client.NotificationReceived += result => notification.TrySetResult(result);
            client.ErrorOccurred += exception => error.TrySetResult(exception);
            manager.ConnectionChanged += change => changed.TrySetResult(change);

            run.Host.PushOfflineMap("{\"appId\":42,\"mapPublicId\":\"map-1\"}");
            Assert.Equal("map-1", (await Wait.For(map)).mapPublicId);
            run.Host.PushShutdown();
            await Wait.For(shutdown);
            run.Host.PushNotification("{\"note\":1}");
            Assert.Equal("{\"note\":1}", (await Wait.For(notification)).ContentJson);
            // A host error reaches ErrorOccurred with the authorization category, and the
            // connection stays Connected.
            run.Host.PushError("FORBIDDEN", "not now");
            var hostError = await Wait.For(error);
            Assert.Equal("FORBIDDEN", hostError.ErrorCode);
            Assert.Equal("authorization", hostError.Category);
            Assert.Equal(OBRANOConnectionState.Connected, manager.ConnectionState);

            // Only an explicit detach disconnects. The change event carries the host's reason, and
            // the state becomes Disconnected.
            run.Host.PushDetach("launcher-exit");
            var change = await Wait.For(changed);
            Assert.False(change.IsConnected);
            Assert.Equal("launcher-exit", change.Reason);
            Assert.Equal(OBRANOConnectionState.Disconnected, manager.ConnectionState);
            await manager.ShutdownAsync();
        }

        [Fact]
        public async Task StartsExtensionsInOrderAndStopsThemInReverse()
        {
            await using var run = new StandInRun();
            var log = new List<string>();
            var first = new RecordingExtension(1, true, log);
            // Extensions are passed out of order (3, 2, 1) and are started by ascending
            // InitializationOrder. Extension 3 returns false from InitializeAsync.
            var manager = await run.StartAsync(new[] { new RecordingExtension(3, false, log), new RecordingExtension(2, true, log), first });

            Assert.Equal(new[] { "start 1", "start 2", "start 3" }, log);
            // The context handed to extensions is the manager itself.
            Assert.Same(manager, first.Context);
            var status = await first.Context.Host.SendAsync((int)OBRANODesktopSessionCommandType.GetDesktopAntiAddictionStatus, capabilityFieldNumber: 6);
            Assert.True(status.Success);
            var missing = await Assert.ThrowsAsync<IGPSDKException>(() => first.Context.Host.SendAsync((int)OBRANODesktopSessionCommandType.PingDesktopSession, capabilityFieldNumber: 4));
            Assert.Equal("DESKTOP_SESSION_CAPABILITY_MISSING", missing.ErrorCode);

            await manager.ShutdownAsync();
            // Stops run in reverse start order and skip extension 3, whose start returned false,
            // so only 2 and then 1 are stopped.
            Assert.Equal(new[] { "start 1", "start 2", "start 3", "stop 2", "stop 1" }, log);
        }

        [Fact]
        public async Task ShutdownStopsEverythingAndFailsPendingCommands()
        {
            await using var run = new StandInRun();
            var log = new List<string>();
            var manager = await run.StartAsync(new[] { new RecordingExtension(1, true, log) });
            var received = new TaskCompletionSource<bool>();
            using var gate = new ManualResetEventSlim();
            // The handler blocks the host's handling of the ping for up to five seconds, which
            // keeps the ping in flight while ShutdownAsync runs.
            run.OnLine = line =>
            {
                if (line.Contains("PingDesktopSession"))
                {
                    received.TrySetResult(true);
                    gate.Wait(TimeSpan.FromSeconds(5));
                }
            };
            var changed = new TaskCompletionSource<OBRANOConnectionChangedEvent>();
            manager.ConnectionChanged += change => changed.TrySetResult(change);

            var pending = manager.Client.PingAsync();
            await Wait.For(received);
            await manager.ShutdownAsync();
            // Released only after shutdown, so the host cannot answer the ping before the manager
            // fails it.
            gate.Set();

            await Assert.ThrowsAsync<IGPSDKException>(() => pending);
            // Only the started extension is stopped, exactly once.
            Assert.Equal(new[] { "start 1", "stop 1" }, log);
            Assert.False(manager.Client.IsAttached);
            Assert.Equal("shutdown", (await Wait.For(changed)).Reason);
            Assert.Equal(OBRANOConnectionState.Disconnected, manager.ConnectionState);
            // Shutdown cancels the lifetime token and clears IsInitialized, in addition to
            // detaching with the reason "shutdown".
            Assert.True(manager.LifetimeToken.IsCancellationRequested);
            Assert.False(manager.IsInitialized);
        }

        [Fact]
        public async Task ErrorCodeOfAFailedAttachHasItsCategoryStatusAndMessage()
        {
            await using var run = new StandInRun();

            var error = await Assert.ThrowsAsync<IGPSDKException>(() => new OBRANOSessionManager(run.Config(appId: 7)).InitializeAsync());

            // The attach error's code resolves through OBRANOErrorCodes to a validation error,
            // HTTP 403 and the message for a mismatched app id.
            Assert.True(OBRANOErrorCodes.IsValidationError(error.ErrorCode));
            Assert.Equal(OBRANOErrorCodes.HTTP_FORBIDDEN, OBRANOErrorCodes.GetHTTPErrorCode(error.ErrorCode));
            Assert.Equal("App Id does not match", OBRANOErrorCodes.GetErrorMessage(error.ErrorCode));
        }

        [Fact]
        public async Task FailedAttachIsLoggedAtTheConfiguredLevel()
        {
            await using var run = new StandInRun();
            var config = run.Config();
            // An empty endpoint makes InitializeAsync fail, which gives a failure to log.
            config.desktopPipeEndpoint = string.Empty;
            var errors = new StringWriter();
            var output = new StringWriter();
            // Console is process-wide, so the real writers are kept and restored in finally.
            // Without this, later tests would write into these StringWriters.
            var originalError = Console.Error;
            var originalOutput = Console.Out;
            Console.SetError(errors);
            Console.SetOut(output);
            try
            {
                config.debugLogging = OBRANOLogLevel.Error;
                await Assert.ThrowsAsync<IGPSDKException>(() => new OBRANOSessionManager(config).InitializeAsync());
                // The same failure at level Off must write nothing.
                config.debugLogging = OBRANOLogLevel.Off;
                await Assert.ThrowsAsync<IGPSDKException>(() => new OBRANOSessionManager(config).InitializeAsync());
            }
            finally
            {
                Console.SetError(originalError);
                Console.SetOut(originalOutput);
            }

            // A single line in total shows that the Error run logged once and the Off run logged
            // nothing.
            var line = Assert.Single(errors.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.StartsWith("[OBRANO SDK] ", line);
            Assert.Contains("level=Error scope=host-session path=attach", line);
            // Failures go only to standard error, never to standard output.
            Assert.Equal(string.Empty, output.ToString());
        }

        private sealed class RecordingExtension : IIGPRuntimeExtension
        {
            /// <summary>
            /// Becomes the result of InitializeAsync; false marks the extension as not started.
            /// </summary>
            private readonly bool starts;
            private readonly List<string> log;

            public RecordingExtension(int order, bool starts, List<string> log)
            {
                InitializationOrder = order;
                this.starts = starts;
                this.log = log;
            }

            public int InitializationOrder { get; }
            public IIGPRuntimeContext Context { get; private set; }

            public Task<bool> InitializeAsync(IIGPRuntimeContext context, CancellationToken cancellationToken = default)
            {
                // Writes "start N" or "stop N", where N is the order, so one list records the
                // sequence across all extensions.
                log.Add("start " + InitializationOrder);
                Context = context;
                return Task.FromResult(starts);
            }

            public Task ShutdownAsync(CancellationToken cancellationToken = default)
            {
                log.Add("stop " + InitializationOrder);
                return Task.CompletedTask;
            }
        }
    }
}
