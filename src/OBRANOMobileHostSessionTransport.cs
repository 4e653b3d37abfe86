/*
 * Carries protobuf byte payloads to and from a mobile host through OBRANOMobileHostSessionBridge.
 * Each payload is wrapped in a JSON envelope holding a version, a type tag and the bytes in
 * base64. ConnectAsync registers HandleFrameReceived and HandleClosed with the bridge, and both
 * handlers check IsConnected first, so that flag gates all inbound traffic. An inbound frame is
 * size-checked, validated and decoded before PayloadReceived fires; any failure raises Failed and
 * closes the session. Only HandleClosed raises Closed; DisconnectAsync does not.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OBRANO.UnitySDK.Models;
using Newtonsoft.Json;

namespace OBRANO.UnitySDK
{
    internal sealed class OBRANOMobileHostSessionTransport : IIGPHostSessionTransport
    {
        /// <summary>
        /// Both directions accept a decoded payload of 1 byte up to 16 MiB (16,777,216 bytes).
        /// </summary>
        private const int MaxFramePayloadBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Base64 of a 16 MiB payload takes 4 × ceil(16,777,216 / 3) = 22,369,624 characters. This
        /// limit leaves 512 more characters for the JSON around it and is checked before parsing.
        /// </summary>
        private const int MaxCarrierCharacters = 22370136;
        /// <summary>
        /// Written into every outgoing frame and required to match exactly on incoming ones;
        /// CarrierType is compared the same way, by ordinal comparison.
        /// </summary>
        private const int CarrierVersion = 1;
        private const string CarrierType = "ObranoHostFrame";

        private readonly OBRANOMobileHostSessionBridge bridge;

        internal OBRANOMobileHostSessionTransport(OBRANOMobileHostSessionBridge bridge)
        {
            this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        public bool IsConnected { get; private set; }
        public event Action<byte[]> PayloadReceived;
        public event Action<Exception> Failed;
        public event Action<string> Closed;

        /// <summary>
        /// Disconnects first so that handlers from an earlier connection are detached. IsConnected
        /// becomes true before TryOpen because both handlers ignore calls while it is false;
        /// otherwise a frame or close delivered during TryOpen would be dropped. If TryOpen fails,
        /// the flag is reset and an exception with a channel-category error code is thrown.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            await DisconnectAsync();
            await bridge.WaitUntilReadyAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            IsConnected = true;
            if (!bridge.TryOpen(HandleFrameReceived, HandleClosed))
            {
                IsConnected = false;
                throw new IGPSDKException(
                    "Mobile Host Session transport closed while connecting",
                    OBRANOErrorCodes.ERR_DESKTOP_SESSION_REQUIRED);
            }
        }

        /// <summary>
        /// This method is not async, so a cancellation, a disconnected state or a bad length throws
        /// directly to the caller instead of through the returned task. The frame is serialized and
        /// handed to the bridge before the completed task is returned.
        /// </summary>
        public Task SendAsync(byte[] payload, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsConnected)
            {
                throw new IGPSDKException(
                    "Mobile Host Session transport is not connected",
                    OBRANOErrorCodes.ERR_DESKTOP_SESSION_REQUIRED);
            }

            if (payload == null || payload.Length == 0 || payload.Length > MaxFramePayloadBytes)
            {
                throw new IGPSDKException("Invalid Mobile Host Session payload length");
            }

            MobileHostFrame frame = new MobileHostFrame
            {
                version = CarrierVersion,
                type = CarrierType,
                payload = new MobileHostFramePayload
                {
                    protobufBase64 = Convert.ToBase64String(payload)
                }
            };
            bridge.SendFrame(JsonConvert.SerializeObject(frame));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Calling this again does nothing. It passes the same two handler methods that were given
        /// to TryOpen and raises no Closed event.
        /// </summary>
        public Task DisconnectAsync()
        {
            if (IsConnected)
            {
                IsConnected = false;
                bridge.Detach(HandleFrameReceived, HandleClosed);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The discarded task is already complete, because DisconnectAsync does all its work
        /// synchronously.
        /// </summary>
        public void Dispose()
        {
            _ = DisconnectAsync();
        }

        /// <summary>
        /// Any exception in the try block raises Failed and then closes with the protocol-error
        /// reason. This includes a null frameJson, a Json.NET error and an exception thrown by a
        /// PayloadReceived subscriber. Example: a frame with version 2 fails validation, so Failed
        /// fires and Closed reports mobile-host-session-protocol-error.
        /// </summary>
        private void HandleFrameReceived(string frameJson)
        {
            if (!IsConnected)
            {
                return;
            }

            try
            {
                if (frameJson.Length > MaxCarrierCharacters)
                {
                    throw new IGPSDKException("Mobile Host Session frame is too large");
                }

                MobileHostFrame frame = JsonConvert.DeserializeObject<MobileHostFrame>(frameJson);
                if (frame == null ||
                    frame.version != CarrierVersion ||
                    !string.Equals(frame.type, CarrierType, StringComparison.Ordinal) ||
                    frame.payload == null ||
                    string.IsNullOrWhiteSpace(frame.payload.protobufBase64))
                {
                    throw new IGPSDKException("Invalid Mobile Host Session frame");
                }

                byte[] payload;
                try
                {
                    // Bad base64 is rewrapped with a descriptive message before it reaches the
                    // outer catch.
                    payload = Convert.FromBase64String(frame.payload.protobufBase64);
                }
                catch (FormatException exception)
                {
                    throw new IGPSDKException(
                        "Invalid Mobile Host Session protobuf payload",
                        exception);
                }

                if (payload.Length == 0 || payload.Length > MaxFramePayloadBytes)
                {
                    throw new IGPSDKException("Invalid Mobile Host Session payload length");
                }
                PayloadReceived?.Invoke(payload);
            }
            catch (Exception exception)
            {
                Failed?.Invoke(exception);
                HandleClosed("mobile-host-session-protocol-error");
            }
        }

        /// <summary>
        /// IsConnected is cleared first, so this runs only once per connection even if both the
        /// bridge and a protocol error trigger it. The bridge is detached before Closed subscribers
        /// run.
        /// </summary>
        private void HandleClosed(string reason)
        {
            if (!IsConnected)
            {
                return;
            }

            IsConnected = false;
            bridge.Detach(HandleFrameReceived, HandleClosed);
            Closed?.Invoke(reason);
        }

        /// <summary>
        /// Json.NET writes the field names as they are, so version, type, payload and
        /// protobufBase64 are the keys on the wire.
        /// </summary>
        [Serializable]
        private sealed class MobileHostFrame
        {
            public int version;
            public string type = string.Empty;
            public MobileHostFramePayload payload;
        }

        [Serializable]
        private sealed class MobileHostFramePayload
        {
            public string protobufBase64 = string.Empty;
        }
    }
}
