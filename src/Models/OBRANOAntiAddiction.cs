/*
 * Declares age bands and anti-addiction states as numbered enums starting at 0, and identity
 * document types as fixed string codes.
 */
using System;

namespace OBRANO.UnitySDK.Models
{
    [Serializable]
    public enum OBRANOAgeBand
    {
        /// <summary>
        /// Unknown is 0, the default for an unset OBRANOAgeBand.
        /// </summary>
        Unknown = 0,
        Under8 = 1,
        Age8To15 = 2,
        Age16To17 = 3,
        Adult = 4
    }

    [Serializable]
    public enum OBRANOAntiAddictionState
    {
        Disabled = 0,
        Allowed = 1,
        Blocked = 2,
        PendingRealName = 3,
        Verifying = 4,
        Failed = 5
    }

    public static class OBRANOAntiAddictionIdentityDocumentTypes
    {
        public const string CnIdCard = "CN_ID_CARD";
        public const string HkResidencePermit = "HK_RESIDENCE_PERMIT";
        public const string MoResidencePermit = "MO_RESIDENCE_PERMIT";
        public const string TwResidencePermit = "TW_RESIDENCE_PERMIT";
    }
}
