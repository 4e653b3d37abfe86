/*
 * Declares a room-access availability event and an async fetch of a hosted bootstrap context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OBRANO.UnitySDK
{
    internal interface IIGPMultiplayerAccessProvider
    {
        event Action RoomAccessAvailable;

        Task<HostedBootstrapContext> AcquireHostedBootstrapAsync(
            CancellationToken cancellationToken = default);
    }
}
