/*
 * Serves a StandInHost in the test process on a pipe named uniquely per instance, and builds a
 * desktop config that points the SDK at that pipe. Serving starts in the constructor, StartAsync
 * builds and initializes a session manager from that config, and DisposeAsync cancels the token
 * and awaits the serving task. Wait.For caps test waits at five seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OBRANO.UnitySDK.Abstractions;
using OBRANO.UnitySDK.HostStandIn;
using UnityEngine;

namespace OBRANO.UnitySDK.Tests
{
    /// <summary>The stand-in host served in-process on a pipe of its own, and a game's config for it.</summary>
    internal sealed class StandInRun : IAsyncDisposable
    {
        public const int AppId = 42;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Task serving;

        public StandInRun(string protocol = "1", params string[] without)
        {
            // The lambda reads OnLine each time a line arrives, so a handler set after
            // construction still receives lines.
            Host = new StandInHost(AppId, protocol, without, line => OnLine?.Invoke(line));
            // The front end's own log callback is discarded. Pipe is already set here because
            // property initializers run before the constructor body.
            serving = PipeFrontEnd.RunAsync(Host, Pipe, _ => { }, stop.Token);
        }

        public string Pipe { get; } = "obrano-test-" + Guid.NewGuid().ToString("N");
        public StandInHost Host { get; }
        public Action<string> OnLine { get; set; }

        /// <summary>
        /// The app id can be overridden so tests can present an id other than the one the host was
        /// built with.
        /// </summary>
        public OBRANOConfig Config(int appId = AppId)
        {
            var config = ScriptableObject.CreateInstance<OBRANOConfig>();
            config.hostSessionPlatform = OBRANOHostSessionPlatform.Desktop;
            config.appId = appId;
            config.desktopPipeEndpoint = Pipe;
            return config;
        }

        public async Task<OBRANOSessionManager> StartAsync(IEnumerable<IIGPRuntimeExtension> extensions = null)
        {
            var manager = new OBRANOSessionManager(Config(), extensions);
            await manager.InitializeAsync();
            return manager;
        }

        /// <summary>
        /// Cancelling first lets the serving task finish, so the await returns once the front end
        /// stops and surfaces any exception it ended with.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            await serving;
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Throws TimeoutException if the source is not completed within five seconds.
        /// </summary>
        public static Task<T> For<T>(TaskCompletionSource<T> source) => source.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
