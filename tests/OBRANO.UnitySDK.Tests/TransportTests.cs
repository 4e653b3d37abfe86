/*
 * Tests the two transports. The desktop named-pipe transport runs against a real
 * NamedPipeServerStream, where each frame is a four-byte length followed by the payload. The
 * mobile transport runs through a bridge that carries JSON strings holding base64 protobuf
 * payloads. The tests check framing in both directions, rejection of bad frames or carriers, the
 * order of Failed and Closed events, and waiting for readiness. Parallel test runs are disabled
 * for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OBRANO.UnitySDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBRANO.UnitySDK.Tests
{
    public class NamedPipeTransportTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own pipe name.
        /// </summary>
        private readonly string pipeName = "obrano-test-" + Guid.NewGuid().ToString("N");

        private async Task<(NamedPipeServerStream, OBRANODesktopNamedPipeTransport)> ConnectAsync()
        {
            // The server allows one instance, which is why the second connect in the close test
            // only works after the first server is disposed.
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Waiting for a connection starts before the client connects and is awaited
            // afterwards, so neither side blocks the other.
            var accepted = server.WaitForConnectionAsync();
            // The server takes the bare name, while the transport is given the full local pipe
            // path.
            var transport = new OBRANODesktopNamedPipeTransport(@"\\.\pipe\" + pipeName);
            await transport.ConnectAsync(CancellationToken.None);
            await accepted;
            return (server, transport);
        }

        [Fact]
        public async Task FramesGoBothWays()
        {
            var (server, transport) = await ConnectAsync();
            var received = new TaskCompletionSource<byte[]>();
            transport.PayloadReceived += payload => received.TrySetResult(payload);

            await transport.SendAsync(new byte[] { 1, 2, 3 }, CancellationToken.None);
            // Seven bytes is a four-byte length of 3 (03 00 00 00) followed by the payload 1, 2,
            // 3.
            var frame = new byte[7];
            await server.ReadExactlyAsync(frame);
            Assert.Equal(new byte[] { 3, 0, 0, 0, 1, 2, 3 }, frame);

            // A length of 2 followed by 9, 8 should reach PayloadReceived as just the two payload
            // bytes.
            await server.WriteAsync(new byte[] { 2, 0, 0, 0, 9, 8 });
            Assert.Equal(new byte[] { 9, 8 }, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            await transport.DisconnectAsync();
            server.Dispose();
        }

        [Fact]
        public async Task BlankEndpointIsRefused()
        {
            var transport = new OBRANODesktopNamedPipeTransport(" ");
            await Assert.ThrowsAsync<IGPSDKException>(() => transport.ConnectAsync(CancellationToken.None));
        }

        /// <summary>
        /// Each row sends only a length header. One is zero and one is 16 MiB plus one (16777217),
        /// and each must raise Failed with an IGPSDKException.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(16 * 1024 * 1024 + 1)]
        public async Task BadFrameLengthFromTheServerFails(int length)
        {
            var (server, transport) = await ConnectAsync();
            var failed = new TaskCompletionSource<Exception>();
            transport.Failed += exception => failed.TrySetResult(exception);

            await server.WriteAsync(BitConverter.GetBytes(length));

            Assert.IsType<IGPSDKException>(await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            server.Dispose();
        }

        [Fact]
        public async Task ServerClosingRaisesClosedOnceAndDisconnectRaisesNone()
        {
            var (server, transport) = await ConnectAsync();
            var closed = 0;
            var closedOnce = new TaskCompletionSource<bool>();
            // The result is true only if this is the first Closed event.
            transport.Closed += _ => closedOnce.TrySetResult(Interlocked.Increment(ref closed) == 1);
            server.Dispose();
            Assert.True(await closedOnce.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // The pause gives a duplicate Closed time to arrive before the count is checked.
            await Task.Delay(100);
            Assert.Equal(1, closed);
            Assert.False(transport.IsConnected);

            var (secondServer, second) = await ConnectAsync();
            var secondClosed = 0;
            second.Closed += _ => Interlocked.Increment(ref secondClosed);
            // A disconnect started by the client must not raise Closed, even after a 300 ms wait.
            await second.DisconnectAsync();
            await Task.Delay(300);
            Assert.Equal(0, secondClosed);
            secondServer.Dispose();
        }
    }

    public class MobileTransportTests
    {
        /// <summary>
        /// Builds a carrier whose version, type and base64 payload can each be set wrong on
        /// purpose.
        /// </summary>
        private static string Carrier(int version, string type, string base64) =>
            new JObject { ["version"] = version, ["type"] = type, ["payload"] = new JObject { ["protobufBase64"] = base64 } }.ToString();

        [Fact]
        public async Task CarrierJsonGoesBothWays()
        {
            var bridge = new OBRANOMobileHostSessionBridge();
            var sent = new List<string>();
            bridge.SetFrameSender(sent.Add);
            // Marking the bridge ready first lets ConnectAsync complete at once.
            bridge.MarkReady();
            var transport = new OBRANOMobileHostSessionTransport(bridge);
            byte[] received = null;
            transport.PayloadReceived += payload => received = payload;
            await transport.ConnectAsync(CancellationToken.None);

            await transport.SendAsync(new byte[] { 1, 2 }, CancellationToken.None);
            var carrier = JObject.Parse(Assert.Single(sent));
            Assert.Equal(1, (int)carrier["version"]);
            Assert.Equal("ObranoHostFrame", (string)carrier["type"]);
            // The bytes 1 and 2 encode in base64 as AQI=.
            Assert.Equal("AQI=", (string)carrier["payload"]["protobufBase64"]);

            bridge.ReceiveFrame(Carrier(1, "ObranoHostFrame", "BQ=="));
            // No await comes between ReceiveFrame and this check, so the payload is delivered
            // synchronously.
            Assert.Equal(new byte[] { 5 }, received);
        }

        [Theory]
        [InlineData(2, "ObranoHostFrame", "BQ==")]
        [InlineData(1, "OtherFrame", "BQ==")]
        [InlineData(1, "ObranoHostFrame", "not base64!")]
        public async Task BadCarrierFailsThenClosesOnce(int version, string type, string base64)
        {
            var bridge = new OBRANOMobileHostSessionBridge();
            bridge.MarkReady();
            var transport = new OBRANOMobileHostSessionTransport(bridge);
            var events = new List<string>();
            transport.Failed += _ => events.Add("failed");
            transport.Closed += _ => events.Add("closed");
            await transport.ConnectAsync(CancellationToken.None);

            bridge.ReceiveFrame(Carrier(version, type, base64));
            // After the failure, a close from the bridge still produces exactly one Closed, and it
            // comes after Failed.
            bridge.Close("later");

            Assert.Equal(new[] { "failed", "closed" }, events);
            Assert.False(transport.IsConnected);
        }

        [Fact]
        public async Task ConnectWaitsForMarkReadyAndFailsWhenClosedWhileWaiting()
        {
            var bridge = new OBRANOMobileHostSessionBridge();
            var transport = new OBRANOMobileHostSessionTransport(bridge);

            var waiting = transport.ConnectAsync(CancellationToken.None);
            // After 100 ms without MarkReady, the connect must still be pending.
            await Task.Delay(100);
            Assert.False(waiting.IsCompleted);
            bridge.MarkReady();
            await waiting.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(transport.IsConnected);

            var otherBridge = new OBRANOMobileHostSessionBridge();
            var closing = new OBRANOMobileHostSessionTransport(otherBridge).ConnectAsync(CancellationToken.None);
            await Task.Delay(50);
            // Closing the bridge while a connect waits for readiness fails that connect with the
            // DESKTOP_SESSION_REQUIRED error code.
            otherBridge.Close("gone");
            var error = await Assert.ThrowsAsync<IGPSDKException>(() => closing);
            Assert.Equal("DESKTOP_SESSION_REQUIRED", error.ErrorCode);
        }
    }
}
