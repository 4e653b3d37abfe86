/*
 * Tests the host session client's rules by attaching it to a scripted in-memory transport instead
 * of a real host. The transport decodes each payload the client sends, answers an attach with a
 * prepared encoded reply, and answers commands through a per-test function. Replies are pushed
 * synchronously from inside the send, so the client must already be listening for payloads before
 * it sends. Tests that need a command to stay pending pass no answer function, and can then push
 * late replies or close the transport by hand.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OBRANO.UnitySDK.HostStandIn;
using OBRANO.UnitySDK.Models;
using Xunit;

namespace OBRANO.UnitySDK.Tests
{
    /// <summary>The rules of the host session client, against a transport that the test scripts.</summary>
    public class ClientRuleTests
    {
        /// <summary>
        /// Attaches a client whose session grants only the achievements capability, with app id 42
        /// on both sides and protocol version "1". The attach reply is pushed during ConnectAsync,
        /// so the returned client is already attached.
        /// </summary>
        private static async Task<(OBRANOHostSessionClient, ScriptedTransport)> AttachAsync(Func<ClientMessageReader.CommandRequest, OBRANODesktopSessionCommandResult> answer = null, int timeoutMs = 5000)
        {
            var capabilities = new OBRANODesktopCapabilitySet { achievements = true };
            var transport = new ScriptedTransport(answer, OBRANOHostSessionProtocol.EncodeAttachResponse(
                new OBRANODesktopSessionAttachResponse { AppId = 42, Capabilities = capabilities, DesktopProtocolVersion = "1" }));
            var client = new OBRANOHostSessionClient(transport, timeoutMs);
            await client.ConnectAsync(new OBRANODesktopSessionAttachRequest { AppId = 42, ExecutablePath = "game" });
            return (client, transport);
        }

        /// <summary>
        /// With a 100 ms timeout and no answer function, the ping never gets a reply and has to
        /// fail by timing out.
        /// </summary>
        [Fact]
        public async Task CommandPastItsTimeoutFailsAndItsLateReplyBecomesANotification()
        {
            var (client, transport) = await AttachAsync(timeoutMs: 100);
            OBRANODesktopSessionCommandResult notified = null;
            client.NotificationReceived += result => notified = result;

            var error = await Assert.ThrowsAsync<IGPSDKException>(() => client.PingAsync());
            Assert.Equal("DESKTOP_SESSION_REQUIRED", error.ErrorCode);
            Assert.Contains("timed out", error.Message);

            // The reply reuses the timed-out request's id. Push raises the client's handler
            // synchronously, so the notification can be checked on the very next line.
            transport.Push(OBRANOHostSessionProtocol.EncodeCommandResult(new OBRANODesktopSessionCommandResult { RequestId = transport.LastRequestId, Success = true }));
            Assert.Equal(transport.LastRequestId, notified?.RequestId);
        }

        [Fact]
        public async Task FailedCommandWithoutCodeIsDesktopSessionRequired()
        {
            // The result leaves Success false and Code unset. ClearAchievements passes the
            // capability check because the helper grants achievements, so the failure comes only
            // from the host's result.
            var (client, _) = await AttachAsync(command => new OBRANODesktopSessionCommandResult { RequestId = command.RequestId });

            var error = await Assert.ThrowsAsync<IGPSDKException>(() => client.ClearAchievementsAsync());

            Assert.Equal("DESKTOP_SESSION_REQUIRED", error.ErrorCode);
            Assert.Equal("channel", error.Category);
        }

        [Fact]
        public async Task HostErrorDuringAttachFailsTheAttachWithItsStates()
        {
            // The host answers the attach with an error carrying a code, a message, no further
            // detail, a channel state and an attach state. Both states must reach the thrown
            // exception.
            var transport = new ScriptedTransport(null, OBRANOHostSessionProtocol.EncodeError("EXECUTABLE_PATH_NOT_ALLOWED", "no", null, "reachable", "rejected"));
            // No timeout is passed, so the client's default applies; the error reply arrives
            // before it could matter.
            var client = new OBRANOHostSessionClient(transport);

            var error = await Assert.ThrowsAsync<IGPSDKException>(() => client.ConnectAsync(new OBRANODesktopSessionAttachRequest { AppId = 42 }));

            Assert.Equal("EXECUTABLE_PATH_NOT_ALLOWED", error.ErrorCode);
            Assert.Equal("validation", error.Category);
            Assert.Equal("reachable", error.DesktopChannelState);
            Assert.Equal("rejected", error.DesktopAttachState);
            Assert.False(client.IsAttached);
        }

        [Fact]
        public async Task TransportClosingFailsPendingCommandsAndDetachesOnce()
        {
            var (client, transport) = await AttachAsync();
            var detached = 0;
            client.Detached += _ => detached++;

            // With no answer function this ping stays pending until the transport closes.
            var pending = client.PingAsync();
            transport.Close("host-gone");
            // The second close with the same reason must not raise Detached again.
            transport.Close("host-gone");

            Assert.Equal("DESKTOP_SESSION_REQUIRED", (await Assert.ThrowsAsync<IGPSDKException>(() => pending)).ErrorCode);
            Assert.Equal(1, detached);
            Assert.False(client.IsAttached);
        }

        [Fact]
        public async Task CapabilityIsCheckedByFieldNumberOrByCommandGroup()
        {
            // The session grants only achievements (field 1), and every command that gets past the
            // check succeeds.
            var (client, _) = await AttachAsync(command => new OBRANODesktopSessionCommandResult { RequestId = command.RequestId, Success = true });
            const int antiAddictionStatus = (int)OBRANODesktopSessionCommandType.GetDesktopAntiAddictionStatus;

            // An explicit field number overrides the command's group. Field 1 is granted, so this
            // anti-addiction command goes through.
            Assert.True((await client.SendAsync(antiAddictionStatus, capabilityFieldNumber: 1)).Success);
            // Ping passes with no field number, so it is not held back by any capability group.
            Assert.True((await client.SendAsync((int)OBRANODesktopSessionCommandType.PingDesktopSession)).Success);
            // Field 6 is not granted here, so the explicit number fails the check even for an
            // achievement command; the message names it as "field-6".
            var byField = await Assert.ThrowsAsync<IGPSDKException>(() => client.SendAsync((int)OBRANODesktopSessionCommandType.UnlockAchievement, capabilityFieldNumber: 6));
            // Without a field number the command's own group is checked, and antiAddiction is not
            // granted.
            var byGroup = await Assert.ThrowsAsync<IGPSDKException>(() => client.SendAsync(antiAddictionStatus));

            Assert.Equal("DESKTOP_SESSION_CAPABILITY_MISSING", byField.ErrorCode);
            Assert.Contains("field-6", byField.Message);
            Assert.Equal("DESKTOP_SESSION_CAPABILITY_MISSING", byGroup.ErrorCode);
            Assert.Contains("antiAddiction", byGroup.Message);
        }

        /// <summary>Answers the attach with the payload it is given and each command through the test's function.</summary>
        private sealed class ScriptedTransport : IIGPHostSessionTransport
        {
            /// <summary>
            /// Maps each decoded command to a result. A null function or a null result sends no
            /// reply, which leaves the command pending.
            /// </summary>
            private readonly Func<ClientMessageReader.CommandRequest, OBRANODesktopSessionCommandResult> answer;
            private readonly byte[] attachReply;

            public ScriptedTransport(Func<ClientMessageReader.CommandRequest, OBRANODesktopSessionCommandResult> answer, byte[] attachReply)
            {
                this.answer = answer;
                this.attachReply = attachReply;
            }

            public bool IsConnected { get; private set; }
            public string LastRequestId { get; private set; }
            public event Action<byte[]> PayloadReceived;
            /// <summary>
            /// Adding and removing handlers does nothing, so this transport never reports a
            /// failure.
            /// </summary>
            public event Action<Exception> Failed { add { } remove { } }
            public event Action<string> Closed;

            public Task ConnectAsync(CancellationToken cancellationToken)
            {
                IsConnected = true;
                return Task.CompletedTask;
            }

            public Task SendAsync(byte[] payload, CancellationToken cancellationToken)
            {
                // Decodes what the client sent, so the test also exercises the client's encoding.
                var message = ClientMessageReader.Read(payload);
                if (message.Attach != null)
                {
                    // The attach reply is pushed before SendAsync returns.
                    Push(attachReply);
                }
                else
                {
                    // Recorded before answering, so a test can build a late reply for a request
                    // that got none.
                    LastRequestId = message.Command.RequestId;
                    var result = answer?.Invoke(message.Command);
                    if (result != null) Push(OBRANOHostSessionProtocol.EncodeCommandResult(result));
                }

                return Task.CompletedTask;
            }

            public void Push(byte[] payload) => PayloadReceived?.Invoke(payload);

            /// <summary>
            /// Raises Closed directly and leaves IsConnected unchanged.
            /// </summary>
            public void Close(string reason) => Closed?.Invoke(reason);

            public Task DisconnectAsync()
            {
                IsConnected = false;
                return Task.CompletedTask;
            }

            public void Dispose()
            {
            }
        }
    }
}
