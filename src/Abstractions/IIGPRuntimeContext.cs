/*
 * Bundles what an extension receives at startup: config, initialized flag, lifetime token and host
 * gateway.
 */
using System.Threading;

namespace OBRANO.UnitySDK.Abstractions
{
    public interface IIGPRuntimeContext
    {
        OBRANOConfig Config { get; }
        bool IsInitialized { get; }
        CancellationToken LifetimeToken { get; }
        IIGPHostCommandGateway Host { get; }
    }
}
