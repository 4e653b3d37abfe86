// Part of the stand-in for the desktop host: its own small reader of the two client messages the
// SDK sends (field numbers of src/Generated/OBRANOProtoContracts.cs), and the one writer it needs
// for the anti-addiction push.
using System;
using System.Collections.Generic;
using System.Text;
using static OBRANO.UnitySDK.Generated.OBRANOProtoContracts.DesktopSession;

namespace OBRANO.UnitySDK.HostStandIn
{
    public static class ClientMessageReader
    {
        public sealed class CommandRequest
        {
            public string RequestId = string.Empty;
            public int Command;
            public string StringValue;
            public string ContentJson;
            public byte[] ContentBytes;
        }

        public sealed class ClientMessage
        {
            public OBRANODesktopSessionAttachRequest Attach;
            public CommandRequest Command;
        }

        public static ClientMessage Read(byte[] payload)
        {
            var message = new ClientMessage();
            foreach (var (field, value, bytes) in Fields(payload))
            {
                if (field == DesktopSessionClientMessage.Attach) message.Attach = ReadAttach(bytes);
                else if (field == DesktopSessionClientMessage.Command) message.Command = ReadCommand(bytes);
            }

            return message;
        }

        public static void WriteBytes(List<byte> buffer, int fieldNumber, byte[] value)
        {
            WriteVarint(buffer, (ulong)((fieldNumber << 3) | 2));
            WriteVarint(buffer, (ulong)value.Length);
            buffer.AddRange(value);
        }

        private static OBRANODesktopSessionAttachRequest ReadAttach(byte[] payload)
        {
            var request = new OBRANODesktopSessionAttachRequest();
            foreach (var (field, value, bytes) in Fields(payload))
            {
                switch (field)
                {
                    case DesktopSessionAttachRequest.ProtocolVersion: request.ProtocolVersion = Text(bytes); break;
                    case DesktopSessionAttachRequest.SdkVersion: request.SdkVersion = Text(bytes); break;
                    case DesktopSessionAttachRequest.Engine: request.Engine = Text(bytes); break;
                    case DesktopSessionAttachRequest.EngineVersion: request.EngineVersion = Text(bytes); break;
                    case DesktopSessionAttachRequest.AppId: request.AppId = (int)value; break;
                    case DesktopSessionAttachRequest.ExecutablePath: request.ExecutablePath = Text(bytes); break;
                    case DesktopSessionAttachRequest.ProcessId: request.ProcessId = (int)value; break;
                }
            }

            return request;
        }

        private static CommandRequest ReadCommand(byte[] payload)
        {
            var request = new CommandRequest();
            foreach (var (field, value, bytes) in Fields(payload))
            {
                switch (field)
                {
                    case DesktopSessionCommandRequest.RequestId: request.RequestId = Text(bytes); break;
                    case DesktopSessionCommandRequest.Command: request.Command = (int)value; break;
                    case DesktopSessionCommandRequest.StringValue: request.StringValue = Text(bytes); break;
                    case DesktopSessionCommandRequest.ContentJson: request.ContentJson = Text(bytes); break;
                    case DesktopSessionCommandRequest.ContentBytes: request.ContentBytes = bytes; break;
                }
            }

            return request;
        }

        private static string Text(byte[] bytes) => bytes == null ? null : Encoding.UTF8.GetString(bytes);

        /// <summary>Yields each field as its number with a varint value or length-delimited bytes.</summary>
        private static IEnumerable<(int Field, ulong Value, byte[] Bytes)> Fields(byte[] payload)
        {
            var offset = 0;
            while (offset < payload.Length)
            {
                var tag = ReadVarint(payload, ref offset);
                var field = (int)(tag >> 3);
                switch (tag & 7)
                {
                    case 0:
                        yield return (field, ReadVarint(payload, ref offset), null);
                        break;
                    case 2:
                        var length = (int)ReadVarint(payload, ref offset);
                        if (length < 0 || offset + length > payload.Length) throw new FormatException("Field length past the end");
                        yield return (field, 0, payload.AsSpan(offset, length).ToArray());
                        offset += length;
                        break;
                    default:
                        throw new FormatException("Unsupported wire type " + (tag & 7));
                }
            }
        }

        private static ulong ReadVarint(byte[] payload, ref int offset)
        {
            ulong result = 0;
            for (var shift = 0; offset < payload.Length && shift < 64; shift += 7)
            {
                var b = payload[offset++];
                result |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return result;
            }

            throw new FormatException("Truncated varint");
        }

        private static void WriteVarint(List<byte> buffer, ulong value)
        {
            while (value >= 0x80)
            {
                buffer.Add((byte)(value | 0x80));
                value >>= 7;
            }

            buffer.Add((byte)value);
        }
    }
}
