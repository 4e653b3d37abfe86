/*
 * Hand-encodes and decodes desktop session messages in the protobuf wire format, taking field
 * numbers from the generated contract constants instead of a protobuf library. Each outgoing
 * message is built as an inner payload and then wrapped as one length-delimited field of an outer
 * client or server envelope. DecodeServerMessage walks the envelope until it finds the first field
 * it knows, decodes that payload, and maps certain command results onto offline-map-launch or
 * graceful-shutdown events. Anti-addiction status travels as JSON inside a bytes field and falls
 * back to a fixed default whenever it cannot be read. A separate bridge relays string frames
 * between one registered sender and the subscribed receive and close handlers, gated by a ready
 * flag and a completion source that is renewed on every close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OBRANO.UnitySDK.Models;
using Newtonsoft.Json;
using static OBRANO.UnitySDK.Generated.OBRANOProtoContracts.DesktopSession;

namespace OBRANO.UnitySDK
{
    /// <summary>
    /// Carries only the detach reason; it stays empty when the field is absent, because the decoder
    /// never assigns null.
    /// </summary>
    internal sealed class OBRANODesktopSessionDetachedEvent
    {
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Filled by DecodeError; every string defaults to empty because the encoder leaves out null or
    /// empty strings, so a missing field and an empty value look the same to the reader.
    /// </summary>
    internal sealed class OBRANODesktopSessionErrorResponse
    {
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string ChannelState { get; set; } = string.Empty;
        public string AttachState { get; set; } = string.Empty;
    }

    /// <summary>
    /// Client attach message. EncodeAttachRequest writes each string only when it is non-empty,
    /// always writes AppId, and writes ProcessId only when it is positive.
    /// </summary>
    public sealed class OBRANODesktopSessionAttachRequest
    {
        public string ProtocolVersion { get; set; } = string.Empty;
        public string SdkVersion { get; set; } = string.Empty;
        public string Engine { get; set; } = string.Empty;
        public string EngineVersion { get; set; } = string.Empty;
        public int AppId { get; set; }
        public string ExecutablePath { get; set; } = string.Empty;
        public int ProcessId { get; set; }
    }

    /// <summary>
    /// Attach reply, used both by EncodeAttachResponse and by DecodeAttachResponse; nested objects
    /// stay null when their field is missing from the payload.
    /// </summary>
    public sealed class OBRANODesktopSessionAttachResponse
    {
        public string DesktopSessionId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public string LoginState { get; set; } = string.Empty;
        public int AppId { get; set; }
        /// <summary>
        /// Left null after decoding when the field is absent; the encoder also leaves the field out
        /// when the set has no enabled capabilities.
        /// </summary>
        public OBRANODesktopCapabilitySet Capabilities { get; set; }
        public string ValidatedExecutablePath { get; set; } = string.Empty;
        public string InstallRoot { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public OBRANODesktopUserProfile UserProfile { get; set; }
        public string ChannelState { get; set; } = string.Empty;
        public string AttachState { get; set; } = string.Empty;
        public string AttachSource { get; set; } = string.Empty;
        /// <summary>
        /// Sent on the wire as JSON text in a length-delimited field; the decoder substitutes
        /// CreateDefaultAntiAddictionStatus for missing or unreadable JSON.
        /// </summary>
        public OBRANOAntiAddictionStatus AntiAddictionStatus { get; set; }
        /// <summary>
        /// A blank value is sent as SupportedProtocolVersion by EncodeAttachResponsePayload.
        /// </summary>
        public string DesktopProtocolVersion { get; set; } = string.Empty;
        public string ObranoSaveRoot { get; set; } = string.Empty;
    }

    /// <summary>
    /// Command reply shared by both directions. Success is always encoded, so a false value
    /// survives the round trip as an explicit 0.
    /// </summary>
    public sealed class OBRANODesktopSessionCommandResult
    {
        public string RequestId { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string ContentJson { get; set; } = string.Empty;
        /// <summary>
        /// Null when the field is absent; the encoder treats a null and a zero-length array alike
        /// and writes nothing for them.
        /// </summary>
        public byte[] ContentBytes { get; set; }
    }

    /// <summary>
    /// Decoded server message: Type says which single payload property is set, and all the others
    /// stay null. GracefulShutdownRequested sets no payload at all.
    /// </summary>
    internal sealed class OBRANODesktopSessionServerMessage
    {
        public OBRANODesktopSessionServerMessageType Type { get; set; }
        public OBRANODesktopSessionAttachResponse Attached { get; set; }
        public OBRANODesktopSessionCommandResult CommandResult { get; set; }
        public OBRANODesktopSessionDetachedEvent Detached { get; set; }
        public OBRANODesktopSessionErrorResponse Error { get; set; }
        public OBRANOAntiAddictionStatus AntiAddictionChanged { get; set; }
        public OBRANODesktopOfflineMapLaunchRequestedEvent OfflineMapLaunchRequested { get; set; }
    }

    internal static class OBRANOHostSessionProtocol
    {
        /// <summary>
        /// Written as DesktopProtocolVersion whenever an attach response leaves that value blank.
        /// </summary>
        public const string SupportedProtocolVersion = "1";
        /// <summary>
        /// Each request id and code pair marks a command result that DecodeServerMessage turns into
        /// a dedicated event. Both strings must match ordinally, so case differences do not match.
        /// </summary>
        public const string OfflineMapLaunchRequestId = "desktop-offline-map-launch";
        public const string OfflineMapLaunchRequestedCode = "OFFLINE_MAP_LAUNCH_REQUESTED";
        public const string GracefulShutdownRequestId = "desktop-graceful-shutdown";
        public const string GracefulShutdownRequestedCode = "GRACEFUL_SHUTDOWN_REQUESTED";
        /// <summary>
        /// Only these two wire types are produced, and SkipField accepts only these two; any other
        /// wire type makes decoding throw.
        /// </summary>
        private const int WireTypeVarint = 0;
        private const int WireTypeLengthDelimited = 2;

        /// <summary>
        /// Throws on a null request. Null or empty strings are left out of the payload rather than
        /// encoded as empty strings.
        /// </summary>
        public static byte[] EncodeAttachRequest(OBRANODesktopSessionAttachRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // The inner message is built in full first, because the outer field needs its byte
            // length as a prefix.
            var inner = new List<byte>();
            WriteStringField(inner, DesktopSessionAttachRequest.ProtocolVersion, request.ProtocolVersion);
            WriteStringField(inner, DesktopSessionAttachRequest.SdkVersion, request.SdkVersion);
            WriteStringField(inner, DesktopSessionAttachRequest.Engine, request.Engine);
            WriteStringField(inner, DesktopSessionAttachRequest.EngineVersion, request.EngineVersion);
            // AppId is written even when it is zero, so the inner payload is never empty and the
            // outer Attach field is always emitted.
            WriteVarintField(inner, DesktopSessionAttachRequest.AppId, (uint)request.AppId);
            WriteStringField(inner, DesktopSessionAttachRequest.ExecutablePath, request.ExecutablePath);
            if (request.ProcessId > 0) WriteVarintField(inner, DesktopSessionAttachRequest.ProcessId, (uint)request.ProcessId);

            var outer = new List<byte>();
            // WriteMessageField would silently drop an empty inner payload, which cannot happen
            // here because the AppId field is always present.
            WriteMessageField(outer, DesktopSessionClientMessage.Attach, inner.ToArray());
            return outer.ToArray();
        }

        /// <summary>
        /// No null check: a null requestId or null optional value is simply left out. The Command
        /// varint is always written, so the envelope field is never dropped.
        /// </summary>
        public static byte[] EncodeCommandRequest(string requestId, OBRANODesktopSessionCommandType command, string stringValue = null, string contentJson = null, byte[] contentBytes = null)
        {
            var inner = new List<byte>();
            WriteStringField(inner, DesktopSessionCommandRequest.RequestId, requestId);
            WriteVarintField(inner, DesktopSessionCommandRequest.Command, (uint)command);
            WriteStringField(inner, DesktopSessionCommandRequest.StringValue, stringValue);
            WriteStringField(inner, DesktopSessionCommandRequest.ContentJson, contentJson);
            // Raw bytes use the same length-delimited framing as strings and nested messages; null
            // or empty arrays are left out.
            if (contentBytes != null && contentBytes.Length > 0)
            {
                WriteMessageField(inner, DesktopSessionCommandRequest.ContentBytes, contentBytes);
            }

            var outer = new List<byte>();
            WriteMessageField(outer, DesktopSessionClientMessage.Command, inner.ToArray());
            return outer.ToArray();
        }

        /// <summary>
        /// Produces a server-side Attached envelope that DecodeServerMessage can read back.
        /// DesktopProtocolVersion is always written, so the inner payload is never empty.
        /// </summary>
        public static byte[] EncodeAttachResponse(OBRANODesktopSessionAttachResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            var inner = EncodeAttachResponsePayload(response);
            var outer = new List<byte>();
            WriteMessageField(outer, DesktopSessionServerMessage.Attached, inner);
            return outer.ToArray();
        }

        /// <summary>
        /// Success is always written by EncodeCommandResultPayload, so the inner payload never
        /// collapses to nothing.
        /// </summary>
        public static byte[] EncodeCommandResult(OBRANODesktopSessionCommandResult result)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            var inner = EncodeCommandResultPayload(result);
            var outer = new List<byte>();
            WriteMessageField(outer, DesktopSessionServerMessage.CommandResult, inner);
            return outer.ToArray();
        }

        /// <summary>
        /// If reason is null or empty, the inner payload is empty, WriteMessageField writes
        /// nothing, and the result is a zero-length array; DecodeServerMessage rejects such an
        /// array as an empty response.
        /// </summary>
        public static byte[] EncodeDetached(string reason)
        {
            var inner = new List<byte>();
            WriteStringField(inner, DesktopSessionDetachedEvent.Reason, reason);
            var outer = new List<byte>();
            WriteMessageField(outer, DesktopSessionServerMessage.Detached, inner.ToArray());
            return outer.ToArray();
        }

        /// <summary>
        /// Convenience overload; the null category and state values are left out of the encoded
        /// error.
        /// </summary>
        public static byte[] EncodeError(string code, string message)
        {
            return EncodeError(code, message, null, null, null);
        }

        /// <summary>
        /// With every argument null or empty, the inner payload is empty and the returned envelope
        /// is zero bytes long.
        /// </summary>
        public static byte[] EncodeError(string code, string message, string category, string channelState, string attachState)
        {
            var inner = new List<byte>();
            WriteStringField(inner, DesktopSessionError.Code, code);
            WriteStringField(inner, DesktopSessionError.Message, message);
            WriteStringField(inner, DesktopSessionError.Category, category);
            WriteStringField(inner, DesktopSessionError.ChannelState, channelState);
            WriteStringField(inner, DesktopSessionError.AttachState, attachState);
            var outer = new List<byte>();
            WriteMessageField(outer, DesktopSessionServerMessage.Error, inner.ToArray());
            return outer.ToArray();
        }

        /// <summary>
        /// Throws IGPSDKException on an empty payload, on malformed varints or lengths, on an
        /// unsupported wire type, or when no known envelope field is found.
        /// </summary>
        public static OBRANODesktopSessionServerMessage DecodeServerMessage(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                throw new IGPSDKException("Empty desktop session response");
            }

            int offset = 0;
            while (offset < payload.Length)
            {
                // The tag packs the field number into the upper bits and the wire type into the
                // low three bits; for example tag 0x22 gives field 4 and wire type 2.
                int tag = ReadVarint(payload, ref offset);
                int fieldNumber = tag >> 3;
                int wireType = tag & 0x7;
                // The first recognized field returns at once, so any bytes after it in the
                // envelope are never read.
                switch (fieldNumber)
                {
                    case DesktopSessionServerMessage.Attached:
                    {
                        // Known envelope fields are read as length-delimited without checking
                        // wireType against 2.
                        var inner = ReadLengthDelimited(payload, ref offset);
                        return new OBRANODesktopSessionServerMessage
                        {
                            Type = OBRANODesktopSessionServerMessageType.Attached,
                            Attached = DecodeAttachResponse(inner),
                        };
                    }
                    case DesktopSessionServerMessage.CommandResult:
                    {
                        var inner = ReadLengthDelimited(payload, ref offset);
                        var commandResult = DecodeCommandResult(inner);
                        // The special command results are tested before the generic case,
                        // offline-map launch first; a result that matches neither comes back as a
                        // plain CommandResult.
                        if (TryDecodeOfflineMapLaunchRequested(commandResult, out var offlineMapLaunchRequested))
                        {
                            return new OBRANODesktopSessionServerMessage
                            {
                                Type = OBRANODesktopSessionServerMessageType.OfflineMapLaunchRequested,
                                OfflineMapLaunchRequested = offlineMapLaunchRequested,
                            };
                        }
                        if (IsGracefulShutdownRequested(commandResult))
                        {
                            return new OBRANODesktopSessionServerMessage
                            {
                                Type = OBRANODesktopSessionServerMessageType.GracefulShutdownRequested,
                            };
                        }
                        return new OBRANODesktopSessionServerMessage
                        {
                            Type = OBRANODesktopSessionServerMessageType.CommandResult,
                            CommandResult = commandResult,
                        };
                    }
                    case DesktopSessionServerMessage.Detached:
                    {
                        var inner = ReadLengthDelimited(payload, ref offset);
                        return new OBRANODesktopSessionServerMessage
                        {
                            Type = OBRANODesktopSessionServerMessageType.Detached,
                            Detached = DecodeDetached(inner),
                        };
                    }
                    case DesktopSessionServerMessage.Error:
                    {
                        var inner = ReadLengthDelimited(payload, ref offset);
                        return new OBRANODesktopSessionServerMessage
                        {
                            Type = OBRANODesktopSessionServerMessageType.Error,
                            Error = DecodeError(inner),
                        };
                    }
                    case DesktopSessionServerMessage.AntiAddictionChanged:
                    {
                        var inner = ReadLengthDelimited(payload, ref offset);
                        return new OBRANODesktopSessionServerMessage
                        {
                            Type = OBRANODesktopSessionServerMessageType.AntiAddictionChanged,
                            AntiAddictionChanged = DecodeAntiAddictionChangedEvent(inner),
                        };
                    }
                    // Unknown envelope fields are skipped, so the scan goes on to later fields
                    // instead of failing.
                    default:
                        SkipField(payload, wireType, ref offset);
                        break;
                }
            }

            // Reached only when every field in the envelope was unknown and was skipped.
            throw new IGPSDKException("Unsupported desktop session response payload");
        }

        /// <summary>
        /// Fields may come in any order; when a field is repeated, the later value overwrites the
        /// earlier one. Unknown fields are skipped.
        /// </summary>
        private static OBRANODesktopSessionAttachResponse DecodeAttachResponse(byte[] payload)
        {
            var response = new OBRANODesktopSessionAttachResponse();
            int offset = 0;
            while (offset < payload.Length)
            {
                int tag = ReadVarint(payload, ref offset);
                int fieldNumber = tag >> 3;
                int wireType = tag & 0x7;
                switch (fieldNumber)
                {
                    case DesktopSessionAttachedResponse.DesktopSessionId: response.DesktopSessionId = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.UserId: response.UserId = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.AccountId: response.AccountId = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.LoginState: response.LoginState = ReadString(payload, ref offset); break;
                    // Read into an int as a varint, matching the encoder, which writes AppId only
                    // when it is positive.
                    case DesktopSessionAttachedResponse.AppId: response.AppId = ReadVarint(payload, ref offset); break;
                    // The nested capability message is copied out and decoded on its own, with its
                    // own offset starting at zero.
                    case DesktopSessionAttachedResponse.Capabilities: response.Capabilities = DecodeCapabilitySet(ReadLengthDelimited(payload, ref offset)); break;
                    case DesktopSessionAttachedResponse.ValidatedExecutablePath: response.ValidatedExecutablePath = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.InstallRoot: response.InstallRoot = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.Message: response.Message = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.UserProfile: response.UserProfile = DecodeUserProfile(ReadLengthDelimited(payload, ref offset)); break;
                    case DesktopSessionAttachedResponse.ChannelState: response.ChannelState = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.AttachState: response.AttachState = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.AttachSource: response.AttachSource = ReadString(payload, ref offset); break;
                    // This field holds JSON bytes rather than a nested protobuf message, so it
                    // goes through the lenient JSON decoder.
                    case DesktopSessionAttachedResponse.AntiAddictionStatusJson: response.AntiAddictionStatus = DecodeAntiAddictionStatus(ReadLengthDelimited(payload, ref offset)); break;
                    case DesktopSessionAttachedResponse.DesktopProtocolVersion: response.DesktopProtocolVersion = ReadString(payload, ref offset); break;
                    case DesktopSessionAttachedResponse.ObranoSaveRoot: response.ObranoSaveRoot = ReadString(payload, ref offset); break;
                    default: SkipField(payload, wireType, ref offset); break;
                }
            }
            return response;
        }

        /// <summary>
        /// Treats each varint field as a capability flag keyed by its field number: a value of 1
        /// enables it and any other value disables it. Non-varint fields are skipped, and field
        /// numbers that never appear are not passed to SetCapability.
        /// </summary>
        private static OBRANODesktopCapabilitySet DecodeCapabilitySet(byte[] payload)
        {
            var set = new OBRANODesktopCapabilitySet();
            int offset = 0;
            while (offset < payload.Length)
            {
                int tag = ReadVarint(payload, ref offset);
                int fieldNumber = tag >> 3;
                int wireType = tag & 0x7;
                if (wireType == WireTypeVarint)
                {
                    // Example: bytes 0x18 0x01 decode as tag 0x18, which is field 3 with wire type
                    // 0, followed by value 1, so SetCapability(3, true) is called.
                    set.SetCapability(fieldNumber, ReadVarint(payload, ref offset) == 1);
                }
                else
                {
                    SkipField(payload, wireType, ref offset);
                }
            }
            return set;
        }

        /// <summary>
        /// Reads the nested user profile; fields that are absent keep whatever value a new
        /// OBRANODesktopUserProfile starts with.
        /// </summary>
        private static OBRANODesktopUserProfile DecodeUserProfile(byte[] payload)
        {
            var profile = new OBRANODesktopUserProfile();
            int offset = 0;
            while (offset < payload.Length)
            {
                int tag = ReadVarint(payload, ref offset);
                int fieldNumber = tag >> 3;
                int wireType = tag & 0x7;
                switch (fieldNumber)
                {
                    case DesktopSessionUserProfile.Nickname: profile.nickname = ReadString(payload, ref offset); break;
                    case DesktopSessionUserProfile.DisplayTag: profile.displayTag = ReadString(payload, ref offset); break;
                    // Only an exact value of 1 counts as true; the encoder writes this field only
                    // when the avatar is available.
                    case DesktopSessionUserProfile.AvatarAvailable: profile.avatarAvailable = ReadVarint(payload, ref offset) == 1; break;
                    case DesktopSessionUserProfile.AvatarVersion: profile.avatarVersion = ReadString(payload, ref offset); break;
                    default: SkipField(payload, wireType, ref offset); break;
                }
            }
            return profile;
        }

        /// <summary>
        /// Same overwrite-on-repeat loop as the other decoders; ContentBytes receives its own copy
        /// of the bytes.
        /// </summary>
        private static OBRANODesktopSessionCommandResult DecodeCommandResult(byte[] payload)
        {
            var result = new OBRANODesktopSessionCommandResult();
            int offset = 0;
            while (offset < payload.Length)
            {
                int tag = ReadVarint(payload, ref offset);
                int fieldNumber = tag >> 3;
                int wireType = tag & 0x7;
                switch (fieldNumber)
                {
                    case DesktopSessionCommandResponse.RequestId: result.RequestId = ReadString(payload, ref offset); break;
                    case DesktopSessionCommandResponse.Success: result.Success = ReadVarint(payload, ref offset) == 1; break;
                    case DesktopSessionCommandResponse.Code: result.Code = ReadString(payload, ref offset); break;
                    case DesktopSessionCommandResponse.Message: result.Message = ReadString(payload, ref offset); break;
                    case DesktopSessionCommandResponse.ContentJson: result.ContentJson = ReadString(payload, ref offset); break;
                    case DesktopSessionCommandResponse.ContentBytes: result.ContentBytes = ReadLengthDelimited(payload, ref offset); break;
                    default: SkipField(payload, wireType, ref offset); break;
                }
            }
            return result;
        }

        /// <summary>
        /// The out value is always assigned, even when this returns false. Once the id, Success and
        /// code all match, it returns true even when ContentJson is blank, is the literal null, or
        /// fails to parse; each of those cases yields an empty event.
        /// </summary>
        private static bool TryDecodeOfflineMapLaunchRequested(OBRANODesktopSessionCommandResult result, out OBRANODesktopOfflineMapLaunchRequestedEvent offlineMapLaunchRequested)
        {
            offlineMapLaunchRequested = new OBRANODesktopOfflineMapLaunchRequestedEvent();
            if (!string.Equals(result.RequestId, OfflineMapLaunchRequestId, StringComparison.Ordinal))
            {
                return false;
            }

            if (!result.Success || !string.Equals(result.Code, OfflineMapLaunchRequestedCode, StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(result.ContentJson))
            {
                try
                {
                    offlineMapLaunchRequested = JsonConvert.DeserializeObject<OBRANODesktopOfflineMapLaunchRequestedEvent>(result.ContentJson)
                        ?? new OBRANODesktopOfflineMapLaunchRequestedEvent();
                }
                catch
                {
                    offlineMapLaunchRequested = new OBRANODesktopOfflineMapLaunchRequestedEvent();
                }
            }
            return true;
        }

        /// <summary>
        /// Requires Success, the graceful-shutdown request id and the graceful-shutdown code
        /// together; any content in the result is ignored.
        /// </summary>
        private static bool IsGracefulShutdownRequested(OBRANODesktopSessionCommandResult result)
        {
            return result.Success &&
                string.Equals(result.RequestId, GracefulShutdownRequestId, StringComparison.Ordinal) &&
                string.Equals(result.Code, GracefulShutdownRequestedCode, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the default status for null, empty or non-object payloads, and for JSON that
        /// deserializes to null or throws a JsonException. Other exception types are not caught.
        /// </summary>
        private static OBRANOAntiAddictionStatus DecodeAntiAddictionStatus(byte[] payload)
        {
            // The '{' pre-check makes arrays, scalars and other non-object bytes fall back to the
            // default before JSON parsing is attempted.
            if (payload == null || payload.Length == 0 || !LooksLikeJsonObject(payload))
            {
                return CreateDefaultAntiAddictionStatus();
            }

            var contentJson = Encoding.UTF8.GetString(payload);
            if (string.IsNullOrWhiteSpace(contentJson))
            {
                return CreateDefaultAntiAddictionStatus();
            }

            try
            {
                return JsonConvert.DeserializeObject<OBRANOAntiAddictionStatus>(contentJson) ?? CreateDefaultAntiAddictionStatus();
            }
            catch (JsonException)
            {
                return CreateDefaultAntiAddictionStatus();
            }
        }

        /// <summary>
        /// Returns as soon as the status JSON field is found. The event JSON field and unknown
        /// fields are skipped, and a payload without a status field yields the default status.
        /// </summary>
        private static OBRANOAntiAddictionStatus DecodeAntiAddictionChangedEvent(byte[] payload)
        {
            int offset = 0;
            while (offset < payload.Length)
            {
                int tag = ReadVarint(payload, ref offset);
                int fieldNumber = tag >> 3;
                int wireType = tag & 0x7;
                switch (fieldNumber)
                {
                    case DesktopSessionAntiAddictionChangedEvent.AntiAddictionStatusJson:
                        return DecodeAntiAddictionStatus(ReadLengthDelimited(payload, ref offset));
                    case DesktopSessionAntiAddictionChangedEvent.AntiAddictionEventJson:
                        SkipField(payload, wireType, ref offset);
                        break;
                    default:
                        SkipField(payload, wireType, ref offset);
                        break;
                }
            }

            return CreateDefaultAntiAddictionStatus();
        }

        /// <summary>
        /// Skips an optional UTF-8 byte order mark (EF BB BF) and then ASCII spaces, tabs, CR and
        /// LF. The result is true only when the next byte is '{': for example EF BB BF 20 7B gives
        /// true, while a payload made only of whitespace gives false.
        /// </summary>
        private static bool LooksLikeJsonObject(byte[] payload)
        {
            int offset = 0;
            if (payload.Length >= 3 && payload[0] == 0xEF && payload[1] == 0xBB && payload[2] == 0xBF)
            {
                offset = 3;
            }

            while (offset < payload.Length)
            {
                var current = payload[offset];
                if (current == ' ' || current == '\t' || current == '\r' || current == '\n')
                {
                    offset++;
                    continue;
                }

                return current == '{';
            }

            return false;
        }

        /// <summary>
        /// Fallback status used for every unreadable case: disabled, play allowed, state "Disabled"
        /// and age band "Unknown". A new instance is returned each time, so callers can change it
        /// freely.
        /// </summary>
        private static OBRANOAntiAddictionStatus CreateDefaultAntiAddictionStatus()
        {
            return new OBRANOAntiAddictionStatus
            {
                enabled = false,
                canPlayNow = true,
                state = "Disabled",
                ageBand = "Unknown",
            };
        }

        /// <summary>
        /// Only the Reason field is kept; it is read as a string without checking the wire type,
        /// and every other field is skipped.
        /// </summary>
        private static OBRANODesktopSessionDetachedEvent DecodeDetached(byte[] payload)
        {
            var result = new OBRANODesktopSessionDetachedEvent();
            int offset = 0;
            while (offset < payload.Length)
            {
                int tag = ReadVarint(payload, ref offset);
                int fieldNumber = tag >> 3;
                int wireType = tag & 0x7;
                if (fieldNumber == DesktopSessionDetachedEvent.Reason)
                {
                    result.Reason = ReadString(payload, ref offset);
                }
                else
                {
                    SkipField(payload, wireType, ref offset);
                }
            }
            return result;
        }

        /// <summary>
        /// Each known string field overwrites its property; fields that are absent stay empty.
        /// </summary>
        private static OBRANODesktopSessionErrorResponse DecodeError(byte[] payload)
        {
            var result = new OBRANODesktopSessionErrorResponse();
            int offset = 0;
            while (offset < payload.Length)
            {
                int tag = ReadVarint(payload, ref offset);
                int fieldNumber = tag >> 3;
                int wireType = tag & 0x7;
                switch (fieldNumber)
                {
                    case DesktopSessionError.Code: result.Code = ReadString(payload, ref offset); break;
                    case DesktopSessionError.Message: result.Message = ReadString(payload, ref offset); break;
                    case DesktopSessionError.Category: result.Category = ReadString(payload, ref offset); break;
                    case DesktopSessionError.ChannelState: result.ChannelState = ReadString(payload, ref offset); break;
                    case DesktopSessionError.AttachState: result.AttachState = ReadString(payload, ref offset); break;
                    default: SkipField(payload, wireType, ref offset); break;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the fields in declaration order; protobuf readers, DecodeAttachResponse among
        /// them, accept any order.
        /// </summary>
        private static byte[] EncodeAttachResponsePayload(OBRANODesktopSessionAttachResponse response)
        {
            var buffer = new List<byte>();
            WriteStringField(buffer, DesktopSessionAttachedResponse.DesktopSessionId, response.DesktopSessionId);
            WriteStringField(buffer, DesktopSessionAttachedResponse.UserId, response.UserId);
            WriteStringField(buffer, DesktopSessionAttachedResponse.AccountId, response.AccountId);
            WriteStringField(buffer, DesktopSessionAttachedResponse.LoginState, response.LoginState);
            // Zero or negative AppId values are left out, so the decoder leaves AppId at 0.
            if (response.AppId > 0) WriteVarintField(buffer, DesktopSessionAttachedResponse.AppId, (uint)response.AppId);
            if (response.Capabilities != null)
            {
                // A set with no enabled capabilities encodes as empty and is dropped by
                // WriteMessageField, so the reader ends up with a null Capabilities rather than an
                // empty set.
                WriteMessageField(buffer, DesktopSessionAttachedResponse.Capabilities, EncodeCapabilitySet(response.Capabilities));
            }
            WriteStringField(buffer, DesktopSessionAttachedResponse.ValidatedExecutablePath, response.ValidatedExecutablePath);
            WriteStringField(buffer, DesktopSessionAttachedResponse.InstallRoot, response.InstallRoot);
            WriteStringField(buffer, DesktopSessionAttachedResponse.Message, response.Message);
            if (response.UserProfile != null)
            {
                // A profile with every field empty and no avatar is dropped in the same way and
                // decodes as a null UserProfile.
                WriteMessageField(buffer, DesktopSessionAttachedResponse.UserProfile, EncodeUserProfile(response.UserProfile));
            }
            WriteStringField(buffer, DesktopSessionAttachedResponse.ChannelState, response.ChannelState);
            WriteStringField(buffer, DesktopSessionAttachedResponse.AttachState, response.AttachState);
            WriteStringField(buffer, DesktopSessionAttachedResponse.AttachSource, response.AttachSource);
            if (response.AntiAddictionStatus != null)
            {
                // Serialized with Json.NET and written as a string field. That uses the same
                // length-delimited framing that DecodeAntiAddictionStatus reads back as raw JSON
                // bytes.
                WriteStringField(buffer, DesktopSessionAttachedResponse.AntiAddictionStatusJson, JsonConvert.SerializeObject(response.AntiAddictionStatus));
            }
            // A blank version becomes SupportedProtocolVersion, which also guarantees the payload
            // is never empty.
            var desktopProtocolVersion = string.IsNullOrWhiteSpace(response.DesktopProtocolVersion) ? SupportedProtocolVersion : response.DesktopProtocolVersion;
            WriteStringField(buffer, DesktopSessionAttachedResponse.DesktopProtocolVersion, desktopProtocolVersion);
            WriteStringField(buffer, DesktopSessionAttachedResponse.ObranoSaveRoot, response.ObranoSaveRoot);
            return buffer.ToArray();
        }

        /// <summary>
        /// RequestId, Code, Message and ContentJson are left out when they are empty; Success
        /// always goes out as 1 or 0.
        /// </summary>
        private static byte[] EncodeCommandResultPayload(OBRANODesktopSessionCommandResult result)
        {
            var buffer = new List<byte>();
            WriteStringField(buffer, DesktopSessionCommandResponse.RequestId, result.RequestId);
            WriteVarintField(buffer, DesktopSessionCommandResponse.Success, result.Success ? 1u : 0u);
            WriteStringField(buffer, DesktopSessionCommandResponse.Code, result.Code);
            WriteStringField(buffer, DesktopSessionCommandResponse.Message, result.Message);
            WriteStringField(buffer, DesktopSessionCommandResponse.ContentJson, result.ContentJson);
            if (result.ContentBytes != null && result.ContentBytes.Length > 0)
            {
                WriteMessageField(buffer, DesktopSessionCommandResponse.ContentBytes, result.ContentBytes);
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Writes one varint field with value 1 for each enabled capability field number; disabled
        /// capabilities are not written at all.
        /// </summary>
        private static byte[] EncodeCapabilitySet(OBRANODesktopCapabilitySet capabilities)
        {
            var buffer = new List<byte>();
            foreach (var fieldNumber in capabilities.GetEnabledCapabilityFields())
            {
                WriteVarintField(buffer, fieldNumber, 1);
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// avatarAvailable is written only when it is true, which decodes back to the same bool
        /// because an absent field stays false.
        /// </summary>
        private static byte[] EncodeUserProfile(OBRANODesktopUserProfile profile)
        {
            var buffer = new List<byte>();
            WriteStringField(buffer, DesktopSessionUserProfile.Nickname, profile.nickname);
            WriteStringField(buffer, DesktopSessionUserProfile.DisplayTag, profile.displayTag);
            if (profile.avatarAvailable) WriteVarintField(buffer, DesktopSessionUserProfile.AvatarAvailable, 1);
            WriteStringField(buffer, DesktopSessionUserProfile.AvatarVersion, profile.avatarVersion);
            return buffer.ToArray();
        }

        /// <summary>
        /// Null and empty strings are both left out. The length prefix is the UTF-8 byte count, not
        /// the character count: "é" is written with length 2.
        /// </summary>
        private static void WriteStringField(List<byte> buffer, int fieldNumber, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            WriteTag(buffer, fieldNumber, WireTypeLengthDelimited);
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteVarint(buffer, (uint)bytes.Length);
            buffer.AddRange(bytes);
        }

        /// <summary>
        /// Always written, even for 0, which keeps fields such as Success and AppId present on the
        /// wire.
        /// </summary>
        private static void WriteVarintField(List<byte> buffer, int fieldNumber, uint value)
        {
            WriteTag(buffer, fieldNumber, WireTypeVarint);
            WriteVarint(buffer, value);
        }

        /// <summary>
        /// Null or empty payloads are treated as absent, so an empty nested message or bytes value
        /// is never emitted.
        /// </summary>
        private static void WriteMessageField(List<byte> buffer, int fieldNumber, byte[] value)
        {
            if (value == null || value.Length == 0) return;
            WriteTag(buffer, fieldNumber, WireTypeLengthDelimited);
            WriteVarint(buffer, (uint)value.Length);
            buffer.AddRange(value);
        }

        /// <summary>
        /// Example: field 2 with wire type 2 gives (2 &lt;&lt; 3) | 2 = 18, written as the single
        /// byte 0x12.
        /// </summary>
        private static void WriteTag(List<byte> buffer, int fieldNumber, int wireType)
        {
            WriteVarint(buffer, (uint)((fieldNumber << 3) | wireType));
        }

        /// <summary>
        /// Emits 7 bits per byte, least significant group first, and sets the high bit on every
        /// byte but the last. Example: 300 (0x12C) becomes 0xAC 0x02.
        /// </summary>
        private static void WriteVarint(List<byte> buffer, uint value)
        {
            while (value >= 0x80)
            {
                buffer.Add((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }
            buffer.Add((byte)value);
        }

        /// <summary>
        /// Reverses WriteVarint into an int and advances offset past the bytes it consumed. It
        /// throws if the buffer ends while a continuation bit is still set.
        /// </summary>
        private static int ReadVarint(byte[] buffer, ref int offset)
        {
            int result = 0;
            int shift = 0;
            while (offset < buffer.Length)
            {
                byte b = buffer[offset++];
                result |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return result;
                }
                shift += 7;
            }
            throw new IGPSDKException("Invalid protobuf varint");
        }

        private static byte[] ReadLengthDelimited(byte[] buffer, ref int offset)
        {
            int length = ReadVarint(buffer, ref offset);
            // A length that decodes as negative, or that runs past the end of the buffer, throws
            // before anything is copied.
            if (length < 0 || offset + length > buffer.Length)
            {
                throw new IGPSDKException("Invalid protobuf length-delimited field");
            }
            byte[] value = new byte[length];
            // Copies the bytes, so the returned array does not share storage with the source
            // buffer.
            Buffer.BlockCopy(buffer, offset, value, 0, length);
            offset += length;
            return value;
        }

        private static string ReadString(byte[] buffer, ref int offset)
        {
            var bytes = ReadLengthDelimited(buffer, ref offset);
            // Decodes the bytes as UTF-8, the same encoding WriteStringField uses.
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Lets decoders step over fields they do not know. Only varint and length-delimited fields
        /// can be skipped; any other wire type throws and stops the whole decode.
        /// </summary>
        private static void SkipField(byte[] buffer, int wireType, ref int offset)
        {
            switch (wireType)
            {
                case WireTypeVarint:
                    ReadVarint(buffer, ref offset);
                    return;
                case WireTypeLengthDelimited:
                    ReadLengthDelimited(buffer, ref offset);
                    return;
                default:
                    throw new IGPSDKException($"Unsupported protobuf wire type: {wireType}");
            }
        }
    }

    /// <summary>
    /// Process-local Mobile Host transport bridge. Frames are sent and received
    /// through these explicit frame methods.
    /// </summary>
    internal sealed class OBRANOMobileHostSessionBridge
    {
        /// <summary>
        /// Guards ready, readyCompletionSource, frameSender and both events. Callbacks and
        /// completions always run after the lock is released.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Set by MarkReady and cleared by Close; TryOpen, SendFrame and WaitUntilReadyAsync all
        /// check it under the lock.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Completes with true on MarkReady and with false on Close. Close then replaces it with a
        /// fresh source, so later waiters wait for the next MarkReady.
        /// </summary>
        private TaskCompletionSource<bool> readyCompletionSource = CreateReadyCompletionSource();
        /// <summary>
        /// Outgoing frame delegate; it can be set or cleared at any time, whether or not the bridge
        /// is ready.
        /// </summary>
        private Action<string> frameSender;
        /// <summary>
        /// Multicast handlers added by TryOpen; ReceiveFrame takes a snapshot and invokes every
        /// subscribed handler.
        /// </summary>
        private event Action<string> FrameReceived;
        /// <summary>
        /// Invoked by Close with the close reason; Close does not unsubscribe these handlers.
        /// </summary>
        private event Action<string> Closed;

        /// <summary>
        /// Replaces any earlier sender; passing null makes the next SendFrame throw.
        /// </summary>
        internal void SetFrameSender(Action<string> sender)
        {
            lock (syncRoot)
            {
                frameSender = sender;
            }
        }

        /// <summary>
        /// Subscribes the handlers only while the bridge is ready and otherwise returns false with
        /// nothing added. Opening twice with the same delegates subscribes them twice, so each
        /// frame then reaches them twice.
        /// </summary>
        internal bool TryOpen(Action<string> frameReceived, Action<string> closed)
        {
            lock (syncRoot)
            {
                if (!ready)
                {
                    return false;
                }

                FrameReceived += frameReceived;
                Closed += closed;
                return true;
            }
        }

        /// <summary>
        /// Removes one subscription of each handler; removing handlers that were never added has no
        /// effect.
        /// </summary>
        internal void Detach(Action<string> frameReceived, Action<string> closed)
        {
            lock (syncRoot)
            {
                FrameReceived -= frameReceived;
                Closed -= closed;
            }
        }

        /// <summary>
        /// Completes the current completion source after the lock is released; a second MarkReady
        /// leaves the already completed task unchanged.
        /// </summary>
        internal void MarkReady()
        {
            TaskCompletionSource<bool> completion;
            lock (syncRoot)
            {
                ready = true;
                completion = readyCompletionSource;
            }
            completion.TrySetResult(true);
        }

        /// <summary>
        /// Returns at once if the bridge is ready. Otherwise it waits for the current ready
        /// generation to complete or for cancellation, whichever comes first.
        /// </summary>
        internal async Task WaitUntilReadyAsync(CancellationToken cancellationToken)
        {
            Task<bool> readyTask;
            lock (syncRoot)
            {
                if (ready)
                {
                    return;
                }
                // Captures this generation's task; a Close during the wait completes it with
                // false, even though the field is then replaced.
                readyTask = readyCompletionSource.Task;
            }

            // The token is bridged into a task so that Task.WhenAny can race it; the registration
            // is disposed when the wait ends.
            var cancellationCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancellationCompletionSource.TrySetCanceled(cancellationToken)))
            {
                var completed = await Task.WhenAny(readyTask, cancellationCompletionSource.Task);
                if (completed == cancellationCompletionSource.Task)
                {
                    // Awaiting the canceled task rethrows as an OperationCanceledException, so
                    // cancellation reaches the caller.
                    await cancellationCompletionSource.Task;
                }

                // A false result means Close finished this generation before MarkReady did.
                if (!await readyTask)
                {
                    throw new IGPSDKException("Mobile Host transport closed before becoming ready", "DESKTOP_SESSION_REQUIRED");
                }
            }

            // Checks again under the lock: if MarkReady and then Close both run before this point,
            // readyTask is true but ready is false, so the wait still fails.
            lock (syncRoot)
            {
                if (!ready)
                {
                    throw new IGPSDKException("Mobile Host transport is no longer ready", "DESKTOP_SESSION_REQUIRED");
                }
            }
        }

        /// <summary>
        /// Throws when the bridge is not ready or has no sender. The sender runs after the lock is
        /// released, and its exceptions pass through to the caller.
        /// </summary>
        internal void SendFrame(string frameJson)
        {
            Action<string> sender;
            lock (syncRoot)
            {
                if (!ready)
                {
                    throw new IGPSDKException("Mobile Host transport is not ready", "DESKTOP_SESSION_REQUIRED");
                }
                sender = frameSender;
            }

            if (sender == null)
            {
                throw new IGPSDKException("No Mobile Host frame sender is registered", "DESKTOP_SESSION_REQUIRED");
            }
            sender(frameJson);
        }

        /// <summary>
        /// Does not check ready; it needs only at least one subscribed handler, so it still accepts
        /// frames after Close until the handlers are detached.
        /// </summary>
        internal void ReceiveFrame(string frameJson)
        {
            if (string.IsNullOrWhiteSpace(frameJson))
            {
                throw new ArgumentException("Mobile Host frame is required", nameof(frameJson));
            }

            Action<string> receiver;
            lock (syncRoot)
            {
                receiver = FrameReceived;
            }

            if (receiver == null)
            {
                throw new IGPSDKException("Mobile Host Session is not accepting frames", "DESKTOP_SESSION_REQUIRED");
            }
            receiver(frameJson);
        }

        /// <summary>
        /// Clears ready, completes the current generation with false and starts a new one. A blank
        /// reason is replaced with "mobile-host-session-closed".
        /// </summary>
        internal void Close(string reason)
        {
            Action<string> closed;
            TaskCompletionSource<bool> completion;
            lock (syncRoot)
            {
                ready = false;
                completion = readyCompletionSource;
                readyCompletionSource = CreateReadyCompletionSource();
                closed = Closed;
            }

            // Completed after the lock is released, so that continuations of WaitUntilReadyAsync
            // never run while the lock is held.
            completion.TrySetResult(false);

            closed?.Invoke(string.IsNullOrWhiteSpace(reason) ? "mobile-host-session-closed" : reason);
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the thread
        /// that calls TrySetResult.
        /// </summary>
        private static TaskCompletionSource<bool> CreateReadyCompletionSource()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
