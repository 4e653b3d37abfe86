using System;
using System.Collections.Concurrent;
using System.Net.Http;
using UnityEngine;

namespace OBRANO.UnitySDK
{
    /// <summary>
    /// Lifecycle of the desktop session channel; Bootstrapping and Disconnecting are the
    /// transitional states between the two stable ones.
    /// </summary>
    public enum OBRANOConnectionState
    {
        Disconnected,
        Bootstrapping,
        Connected,
        Disconnecting
    }

    /// <summary>
    /// Authorization progress as reported to the game; Revoked and Failed are distinct end states
    /// from Idle.
    /// </summary>
    public enum OBRANOAuthorizationState
    {
        Idle,
        Authorizing,
        AwaitingLogin,
        Authorized,
        Revoked,
        Failed
    }

    /// <summary>
    /// Raised after the desktop session channel changes connection state.
    /// </summary>
    [Serializable]
    public sealed class OBRANOConnectionChangedEvent
    {
        /// <summary>
        /// Gets a value indicating whether the desktop session channel is connected after the change.
        /// </summary>
        public bool IsConnected { get; }

        /// <summary>
        /// Gets a bounded SDK source identifier for the change.
        /// </summary>
        public string Source { get; }

        /// <summary>
        /// Gets a bounded SDK reason identifier for the change.
        /// </summary>
        public string Reason { get; }

        /// <summary>
        /// Initializes a connection change event using bounded SDK status values.
        /// </summary>
        /// <param name="isConnected">Connection state after the change.</param>
        /// <param name="source">Bounded SDK source identifier.</param>
        /// <param name="reason">Bounded SDK reason identifier.</param>
        public OBRANOConnectionChangedEvent(bool isConnected, string source, string reason)
        {
            IsConnected = isConnected;
            // Null source or reason is stored as an empty string so handlers never need a null
            // check.
            Source = source ?? string.Empty;
            Reason = reason ?? string.Empty;
        }
    }

    /// <summary>
    /// Raised after the SDK authorization or service certification state changes.
    /// </summary>
    [Serializable]
    public sealed class OBRANOAuthorizationChangedEvent
    {
        /// <summary>
        /// Gets the SDK authorization state.
        /// </summary>
        public OBRANOAuthorizationState State { get; }

        /// <summary>
        /// Gets whether official host login is currently required by this change.
        /// </summary>
        public bool IsRequired { get; }

        /// <summary>
        /// Gets the safe host-visible message for UI refresh and diagnostics.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Initializes an authorization change event from safe host-visible state.
        /// </summary>
        /// <param name="state">SDK authorization state.</param>
        /// <param name="isRequired">Whether official host login is required.</param>
        /// <param name="message">Safe host-visible status message.</param>
        public OBRANOAuthorizationChangedEvent(OBRANOAuthorizationState state, bool isRequired, string message)
        {
            // The message is normalized the same way below, so Message is never null.
            State = state;
            IsRequired = isRequired;
            Message = message ?? string.Empty;
        }
    }
}
