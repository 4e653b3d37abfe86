/*
 * Immutable holder for the room, app and credential values that a hosted session starts from. Each
 * value is set once in the constructor and exposed read-only.
 */
namespace OBRANO.UnitySDK
{
    internal sealed class HostedBootstrapContext
    {
        internal string RoomId { get; }
        internal int AppId { get; }
        internal string LaunchTicket { get; }
        internal string BootstrapEndpoint { get; }
        internal string BootstrapSecret { get; }
        internal string GeneratedAt { get; }

        internal HostedBootstrapContext(
            string roomId,
            int appId,
            string launchTicket,
            string bootstrapEndpoint,
            string bootstrapSecret,
            string generatedAt)
        {
            RoomId = roomId;
            AppId = appId;
            LaunchTicket = launchTicket;
            BootstrapEndpoint = bootstrapEndpoint;
            BootstrapSecret = bootstrapSecret;
            GeneratedAt = generatedAt;
        }

        public override string ToString()
        {
            // Prints only AppId and RoomId. The launch ticket, bootstrap endpoint, secret and
            // generation time never appear in this text, so logging the object leaves them out.
            return $"HostedBootstrapContext(AppId={AppId}, RoomId={RoomId}, Credentials=[REDACTED])";
        }
    }
}
