/*
 * Declares a disposable byte-payload channel to a host: connect, send and disconnect, plus events
 * for received payloads, failures, and closure with a reason string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OBRANO.UnitySDK
{
    internal interface IIGPHostSessionTransport : IDisposable
    {
        bool IsConnected { get; }
        event Action<byte[]> PayloadReceived;
        event Action<Exception> Failed;
        event Action<string> Closed;

        Task ConnectAsync(CancellationToken cancellationToken);
        Task SendAsync(byte[] payload, CancellationToken cancellationToken);
        Task DisconnectAsync();
    }
}
