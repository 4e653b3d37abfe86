/*
 * Connects to a local named pipe and exchanges length-prefixed binary frames over it. ConnectAsync
 * first tears down any earlier connection, then opens the pipe and starts a background read loop
 * that raises PayloadReceived once per complete frame. SendAsync writes one frame at a time under
 * a lock. DisconnectAsync snapshots and clears the shared pipe, cancellation source and read task
 * before closing anything, so a shutdown the caller asked for is not reported through Closed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace OBRANO.UnitySDK
{
    internal sealed class OBRANODesktopNamedPipeTransport : IIGPHostSessionTransport, IDisposable
    {
        private const int ConnectTimeoutMs = 5000;
        private const int MaxFramePayloadBytes = 16 * 1024 * 1024;
        private readonly string pipeEndpoint;
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private NamedPipeClientStream pipe;
        private CancellationTokenSource lifetimeCts;
        private Task readLoopTask;
        private bool disconnecting;

        internal OBRANODesktopNamedPipeTransport(string pipeEndpoint)
        {
            this.pipeEndpoint = pipeEndpoint ?? string.Empty;
        }

        public bool IsConnected { get; private set; }

        public event Action<byte[]> PayloadReceived;
        public event Action<Exception> Failed;
        public event Action<string> Closed;

        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(pipeEndpoint))
            {
                throw new IGPSDKException("OBRANO desktop session endpoint is missing");
            }

            await DisconnectAsync();
            var localPipe = new NamedPipeClientStream(
                ".",
                ExtractPipeName(pipeEndpoint),
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            var localLifetimeCts = new CancellationTokenSource();
            // Stored before connecting so that the catch path's DisconnectAsync finds and disposes
            // this pipe and source.
            pipe = localPipe;
            lifetimeCts = localLifetimeCts;

            try
            {
                // Connect(int) blocks for up to 5 seconds, so it runs on the thread pool. The
                // token can only stop that task from starting, hence the explicit check once it
                // returns.
                await Task.Run(() => localPipe.Connect(ConnectTimeoutMs), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                IsConnected = true;
                // Not awaited: the loop runs for the life of the connection and is awaited by
                // DisconnectAsync.
                readLoopTask = ReadLoopAsync(localPipe, localLifetimeCts.Token);
            }
            catch
            {
                await DisconnectAsync();
                throw;
            }
        }

        public async Task SendAsync(byte[] payload, CancellationToken cancellationToken)
        {
            var localPipe = pipe;
            if (!IsConnected || localPipe == null)
            {
                throw new IGPSDKException("OBRANO desktop session pipe is not connected");
            }
            if (payload == null || payload.Length == 0 || payload.Length > MaxFramePayloadBytes)
            {
                throw new IGPSDKException("Invalid desktop session payload length");
            }

            var frame = EncodeFrame(payload);
            await writeLock.WaitAsync(cancellationToken);
            try
            {
                await localPipe.WriteAsync(frame, 0, frame.Length, cancellationToken);
                await localPipe.FlushAsync(cancellationToken);
            }
            finally
            {
                writeLock.Release();
            }
        }

        public async Task DisconnectAsync()
        {
            // Fields are cleared before anything closes, so a send that starts now sees no pipe.
            // The flag stays set until the read loop has finished, which keeps that loop from
            // raising Closed.
            disconnecting = true;
            var localPipe = pipe;
            var localLifetimeCts = lifetimeCts;
            var localReadLoopTask = readLoopTask;
            pipe = null;
            lifetimeCts = null;
            readLoopTask = null;
            IsConnected = false;

            try
            {
                // Cancelling and then disposing the pipe breaks a ReadAsync that is waiting. Read
                // loop errors are swallowed here because this teardown causes them.
                localLifetimeCts?.Cancel();
                localPipe?.Dispose();
                if (localReadLoopTask != null)
                {
                    try { await localReadLoopTask; } catch { }
                }
            }
            finally
            {
                // Disposed only after the read loop has ended, since that loop still holds the
                // source's token.
                localLifetimeCts?.Dispose();
                disconnecting = false;
            }
        }

        /// <summary>
        /// Fire-and-forget: the write lock is disposed only after disconnection finishes, and any
        /// error from that disposal is ignored.
        /// </summary>
        public void Dispose()
        {
            // The SDK may call Dispose without awaiting async work.
            DisconnectAsync().ContinueWith(_ =>
            {
                try { writeLock.Dispose(); } catch { }
            }, TaskScheduler.Default);
        }

        private async Task ReadLoopAsync(Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var payload = await ReadFrameAsync(stream, cancellationToken);
                    // Null means the peer closed cleanly between frames; the loop ends and the
                    // finally block reports Closed.
                    if (payload == null) break;
                    PayloadReceived?.Invoke(payload);
                }
            }
            catch (OperationCanceledException)
            {
                // Disconnect requested.
            }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
            {
                // Disconnect disposed the pipe while the read loop was waiting.
            }
            catch (IOException) when (cancellationToken.IsCancellationRequested)
            {
                // Disconnect closed the pipe while ReadAsync was cancelling.
            }
            catch (Exception ex)
            {
                // Also reached when a PayloadReceived handler throws, which ends the loop. After
                // Failed, the finally block still raises Closed if the transport was connected.
                Failed?.Invoke(ex);
            }
            finally
            {
                // True only when the loop ended on its own. After DisconnectAsync, IsConnected is
                // already false and disconnecting is set.
                var shouldNotifyClosed = IsConnected && !disconnecting;
                IsConnected = false;
                if (shouldNotifyClosed)
                {
                    Closed?.Invoke("desktop-session-closed");
                }
            }
        }

        private static string ExtractPipeName(string endpoint)
        {
            const string prefix = @"\\.\pipe\";
            return endpoint.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? endpoint.Substring(prefix.Length)
                : endpoint;
        }

        private static byte[] EncodeFrame(byte[] payload)
        {
            var frame = new byte[4 + payload.Length];
            // The length prefix uses BitConverter's machine byte order, matching ReadFrameAsync.
            // For example, a 5-byte payload gives a 9-byte frame that starts 05 00 00 00 on a
            // little-endian machine.
            Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, frame, 0, 4);
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            return frame;
        }

        private static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
        {
            // End of stream before any header byte counts as a clean close and returns null.
            // Ending partway through a header or body throws.
            var header = await ReadExactAsync(stream, 4, cancellationToken, allowEndOfStream: true);
            if (header == null) return null;

            var length = BitConverter.ToInt32(header, 0);
            if (length <= 0 || length > MaxFramePayloadBytes)
            {
                throw new IGPSDKException("Invalid desktop session frame length");
            }

            return await ReadExactAsync(stream, length, cancellationToken, allowEndOfStream: false);
        }

        private static async Task<byte[]> ReadExactAsync(
            Stream stream,
            int length,
            CancellationToken cancellationToken,
            bool allowEndOfStream)
        {
            var buffer = new byte[length];
            var offset = 0;
            while (offset < length)
            {
                // ReadAsync may return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full; a result of 0 means end of stream.
                var read = await stream.ReadAsync(buffer, offset, length - offset, cancellationToken);
                if (read <= 0)
                {
                    if (offset == 0 && allowEndOfStream) return null;
                    throw new IGPSDKException("Unexpected end of desktop session stream");
                }
                offset += read;
            }

            return buffer;
        }
    }
}
