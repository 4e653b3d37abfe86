// Part of the stand-in for the desktop host: the two front ends that carry its payloads. The
// desktop one serves the SDK's named pipe (4-byte length, then the payload), one game at a time;
// the mobile one plays the native side of an app behind the SDK's OBRANOMobileHostSessionBridge.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OBRANO.UnitySDK.HostStandIn
{
    public static class PipeFrontEnd
    {
        /// <summary>Serves the pipe until the token is cancelled, ready for the next game when one leaves.</summary>
        public static async Task RunAsync(StandInHost host, string pipeName, Action<string> log, CancellationToken cancellationToken)
        {
            using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                log("-- game connected");
                var writeLock = new object();
                host.Connect(payload =>
                {
                    var frame = new byte[4 + payload.Length];
                    BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
                    payload.CopyTo(frame, 4);
                    lock (writeLock)
                    {
                        try
                        {
                            pipe.Write(frame, 0, frame.Length);
                            pipe.Flush();
                        }
                        catch (IOException)
                        {
                            log("-- game gone before the send");
                        }
                    }
                });

                try
                {
                    var header = new byte[4];
                    while (await ReadExactAsync(pipe, header, cancellationToken))
                    {
                        var payload = new byte[BitConverter.ToInt32(header, 0)];
                        if (!await ReadExactAsync(pipe, payload, cancellationToken)) break;
                        host.Receive(payload);
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is OperationCanceledException)
                {
                }

                host.Disconnect();
                pipe.Disconnect();
                log("-- game left");
            }
        }

        private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken);
                if (read == 0) return false;
                offset += read;
            }

            return true;
        }
    }

    internal static class MobileFrontEnd
    {
        /// <summary>Sets the bridge's frame sender, answers through ReceiveFrame and marks it ready.</summary>
        public static void Attach(StandInHost host, OBRANOMobileHostSessionBridge bridge)
        {
            bridge.SetFrameSender(frameJson =>
            {
                var carrier = JObject.Parse(frameJson);
                if ((int?)carrier["version"] != 1 || (string)carrier["type"] != "ObranoHostFrame")
                {
                    throw new InvalidDataException("Not a host frame carrier");
                }

                host.Receive(Convert.FromBase64String((string)carrier["payload"]["protobufBase64"]));
            });
            host.Connect(payload => bridge.ReceiveFrame(new JObject
            {
                ["version"] = 1,
                ["type"] = "ObranoHostFrame",
                ["payload"] = new JObject { ["protobufBase64"] = Convert.ToBase64String(payload) },
            }.ToString()));
            bridge.MarkReady();
        }
    }
}
