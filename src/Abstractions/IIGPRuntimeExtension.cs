/*
 * Contract for runtime extensions: an ordering key, an async initialize that reports success as a
 * bool, and an async shutdown.
 */
using System.Threading;
using System.Threading.Tasks;

namespace OBRANO.UnitySDK.Abstractions
{
    public interface IIGPRuntimeExtension
    {
        int InitializationOrder { get; }

        Task<bool> InitializeAsync(
            IIGPRuntimeContext context,
            CancellationToken cancellationToken = default);

        Task ShutdownAsync(CancellationToken cancellationToken = default);
    }
}
