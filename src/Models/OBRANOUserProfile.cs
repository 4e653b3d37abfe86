/*
 * Defines user profile models with public getters and internal setters. OBRANOUserSession stores
 * its own copy of the profile it is given.
 */
using System;

namespace OBRANO.UnitySDK.Models
{
    [Serializable]
    public sealed class OBRANOUserProfile
    {
        public string Id { get; internal set; } = string.Empty;
        public string Nickname { get; internal set; } = string.Empty;
        public int Discriminator { get; internal set; }
        public string DisplayTag { get; internal set; } = string.Empty;
        public string AvatarUrl { get; internal set; } = string.Empty;
        public string AvatarFrameUrl { get; internal set; } = string.Empty;

        /// <summary>
        /// Copies member by member. Every member is a string or an int, so the copy shares no
        /// mutable state with the source.
        /// </summary>
        internal OBRANOUserProfile Clone()
        {
            return new OBRANOUserProfile
            {
                Id = Id,
                Nickname = Nickname,
                Discriminator = Discriminator,
                DisplayTag = DisplayTag,
                AvatarUrl = AvatarUrl,
                AvatarFrameUrl = AvatarFrameUrl
            };
        }
    }

    [Serializable]
    public sealed class OBRANOPlayerProfileSummary
    {
        public string Id { get; internal set; } = string.Empty;
        public string Nickname { get; internal set; } = string.Empty;
        public string AvatarUrl { get; internal set; } = string.Empty;
        public string AvatarFrameUrl { get; internal set; } = string.Empty;
    }

    [Serializable]
    public sealed class OBRANOUserSession
    {
        public OBRANOUserProfile Profile { get; }

        /// <summary>
        /// Because the profile is cloned, later internal edits to the caller's profile do not reach
        /// the session. A null profile throws ArgumentNullException before anything is stored.
        /// </summary>
        internal OBRANOUserSession(OBRANOUserProfile profile)
        {
            Profile = profile?.Clone() ?? throw new ArgumentNullException(nameof(profile));
        }
    }
}
