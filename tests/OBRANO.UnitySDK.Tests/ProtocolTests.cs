/*
 * Tests the binary host-session protocol without a connection. Messages encoded with
 * OBRANOHostSessionProtocol must decode back to the same values, command results with reserved ids
 * must be recognised as host events, the attach request must have an exact byte layout, and
 * malformed input must throw. ClientMessageReader.WriteBytes builds a length-delimited server
 * payload by hand for cases the encoder does not produce.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OBRANO.UnitySDK;
using OBRANO.UnitySDK.HostStandIn;
using OBRANO.UnitySDK.Models;
using Xunit;

namespace OBRANO.UnitySDK.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void AttachResponseDecodesToTheValuesItWasEncodedFrom()
        {
            var capabilities = new OBRANODesktopCapabilitySet { achievements = true, share = true };
            // Achievements is field 1 and share is field 10, so with 12 the enabled list below is
            // 1, 10, 12.
            capabilities.SetCapability(12, true);
            var response = new OBRANODesktopSessionAttachResponse
            {
                DesktopSessionId = "session-1",
                UserId = "user-1",
                AppId = 300,
                Capabilities = capabilities,
                UserProfile = new OBRANODesktopUserProfile { nickname = "Nick", displayTag = "Nick#1", avatarAvailable = true },
                AntiAddictionStatus = new OBRANOAntiAddictionStatus { enabled = true, state = "Blocked", ageBand = "Age8To15" },
                DesktopProtocolVersion = "1",
                ObranoSaveRoot = "/saves",
            };

            // Encoding then decoding must give back an Attached message with every field intact.
            var message = OBRANOHostSessionProtocol.DecodeServerMessage(OBRANOHostSessionProtocol.EncodeAttachResponse(response));

            Assert.Equal(OBRANODesktopSessionServerMessageType.Attached, message.Type);
            var attached = message.Attached;
            Assert.Equal("session-1", attached.DesktopSessionId);
            Assert.Equal("user-1", attached.UserId);
            Assert.Equal(300, attached.AppId);
            Assert.Equal(new[] { 1, 10, 12 }, attached.Capabilities.GetEnabledCapabilityFields());
            Assert.Equal("Nick#1", attached.UserProfile.displayTag);
            Assert.True(attached.UserProfile.avatarAvailable);
            Assert.Equal(OBRANOAntiAddictionState.Blocked, attached.AntiAddictionStatus.ParsedState);
            Assert.Equal(OBRANOAgeBand.Age8To15, attached.AntiAddictionStatus.ParsedAgeBand);
            Assert.Equal("/saves", attached.ObranoSaveRoot);
        }

        [Fact]
        public void CommandResultDecodesWithItsBytes()
        {
            var encoded = OBRANOHostSessionProtocol.EncodeCommandResult(new OBRANODesktopSessionCommandResult
            {
                RequestId = "r1",
                Success = true,
                Code = "OK",
                Message = "done",
                ContentJson = "{\"a\":1}",
                ContentBytes = new byte[] { 1, 2, 3 },
            });

            var message = OBRANOHostSessionProtocol.DecodeServerMessage(encoded);

            Assert.Equal(OBRANODesktopSessionServerMessageType.CommandResult, message.Type);
            Assert.Equal("r1", message.CommandResult.RequestId);
            Assert.True(message.CommandResult.Success);
            Assert.Equal("done", message.CommandResult.Message);
            Assert.Equal("{\"a\":1}", message.CommandResult.ContentJson);
            // Binary content survives alongside the JSON body.
            Assert.Equal(new byte[] { 1, 2, 3 }, message.CommandResult.ContentBytes);
        }

        [Fact]
        public void HostRequestsDecodeToTheirOwnMessageTypes()
        {
            // Each host event is sent as a command result with a reserved request id and a
            // matching code.
            OBRANODesktopSessionServerMessage Decode(string requestId, string code, string json) =>
                OBRANOHostSessionProtocol.DecodeServerMessage(OBRANOHostSessionProtocol.EncodeCommandResult(
                    new OBRANODesktopSessionCommandResult { RequestId = requestId, Success = true, Code = code, ContentJson = json }));

            var map = Decode(OBRANOHostSessionProtocol.OfflineMapLaunchRequestId, OBRANOHostSessionProtocol.OfflineMapLaunchRequestedCode, "{\"appId\":7,\"mapPath\":\"/m\"}");
            Assert.Equal(OBRANODesktopSessionServerMessageType.OfflineMapLaunchRequested, map.Type);
            Assert.Equal(7, map.OfflineMapLaunchRequested.appId);
            Assert.Equal("/m", map.OfflineMapLaunchRequested.mapPath);

            // Malformed JSON still gives the offline-map type, with default values such as appId 0
            // instead of an exception.
            var badJson = Decode(OBRANOHostSessionProtocol.OfflineMapLaunchRequestId, OBRANOHostSessionProtocol.OfflineMapLaunchRequestedCode, "{not json");
            Assert.Equal(OBRANODesktopSessionServerMessageType.OfflineMapLaunchRequested, badJson.Type);
            Assert.Equal(0, badJson.OfflineMapLaunchRequested.appId);

            var shutdown = Decode(OBRANOHostSessionProtocol.GracefulShutdownRequestId, OBRANOHostSessionProtocol.GracefulShutdownRequestedCode, null);
            Assert.Equal(OBRANODesktopSessionServerMessageType.GracefulShutdownRequested, shutdown.Type);

            // The reserved id with any other code stays an ordinary command result, so the id and
            // the code must both match.
            var otherCode = Decode(OBRANOHostSessionProtocol.GracefulShutdownRequestId, "OTHER", null);
            Assert.Equal(OBRANODesktopSessionServerMessageType.CommandResult, otherCode.Type);
        }

        [Fact]
        public void AttachRequestBytesFollowTheContractFieldNumbers()
        {
            var encoded = OBRANOHostSessionProtocol.EncodeAttachRequest(new OBRANODesktopSessionAttachRequest
            {
                ProtocolVersion = "1",
                SdkVersion = "s",
                Engine = "U",
                EngineVersion = "v",
                AppId = 300,
                ExecutablePath = "p",
                ProcessId = 5,
            });

            // Client message field 1 (attach), then fields 1 to 7 of the attach request.
            var inner = new byte[]
            {
                0x0A, 1, (byte)'1', 0x12, 1, (byte)'s', 0x1A, 1, (byte)'U', 0x22, 1, (byte)'v',
                0x28, 0xAC, 0x02, 0x32, 1, (byte)'p', 0x38, 5,
            };
            // inner is 20 bytes, so its length fits the single byte written at index 1, right
            // after the outer field tag.
            var expected = new byte[2 + inner.Length];
            expected[0] = 0x0A;
            expected[1] = (byte)inner.Length;
            inner.CopyTo(expected, 2);
            Assert.Equal(expected, encoded);
        }

        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { 0x08, 0x80 })]
        [InlineData(new byte[] { 0x0A, 0x05, 0x01 })]
        [InlineData(new byte[] { 0x35, 1, 2, 3, 4 })]
        [InlineData(new byte[] { 0x30, 0x01, 0x3A, 0x01, 0x00 })]
        public void MalformedPayloadsThrow(byte[] payload)
        {
            // Each payload, the empty one included, must throw IGPSDKException rather than yield a
            // partial message.
            Assert.Throws<IGPSDKException>(() => OBRANOHostSessionProtocol.DecodeServerMessage(payload));
        }

        [Theory]
        [InlineData("[1,2]")]
        [InlineData("not json")]
        public void AntiAddictionStatusThatIsNotAJsonObjectGivesTheDefault(string json)
        {
            var inner = new List<byte>();
            // Puts the JSON into field 1 of the status, then wraps the status as field 5 of a
            // server message, which decodes as AntiAddictionChanged.
            ClientMessageReader.WriteBytes(inner, 1, Encoding.UTF8.GetBytes(json));
            var payload = new List<byte>();
            ClientMessageReader.WriteBytes(payload, 5, inner.ToArray());

            var message = OBRANOHostSessionProtocol.DecodeServerMessage(payload.ToArray());

            Assert.Equal(OBRANODesktopSessionServerMessageType.AntiAddictionChanged, message.Type);
            // JSON that is not an object gives the default status: play allowed, not enabled, and
            // state Disabled.
            Assert.True(message.AntiAddictionChanged.canPlayNow);
            Assert.False(message.AntiAddictionChanged.enabled);
            Assert.Equal(OBRANOAntiAddictionState.Disabled, message.AntiAddictionChanged.ParsedState);
        }
    }
}
