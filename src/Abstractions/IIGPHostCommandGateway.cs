/*
 * Declares how runtime code reaches an attached host: attach state and app id, per-capability
 * checks, and an async command send that returns a session command result. Results pushed by the
 * host arrive through a separate internal event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OBRANO.UnitySDK.Abstractions
{
    public interface IIGPHostCommandGateway
    {
        bool IsAttached { get; }
        int AttachedAppId { get; }

        bool SupportsCapability(int capabilityFieldNumber);

        Task<OBRANODesktopSessionCommandResult> SendAsync(
            int commandType,
            int capabilityFieldNumber = 0,
            string contentJson = null,
            byte[] contentBytes = null,
            CancellationToken cancellationToken = default);
    }

    internal interface IIGPHostNotificationSource
    {
        event Action<OBRANODesktopSessionCommandResult> NotificationReceived;
    }
}
