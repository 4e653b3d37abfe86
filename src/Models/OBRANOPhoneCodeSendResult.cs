/*
 * Result of sending a phone code. Its setters are internal, so game code can read these values but
 * cannot assign them.
 */
using System;

namespace OBRANO.UnitySDK.Models
{
    [Serializable]
    public sealed class OBRANOPhoneCodeSendResult
    {
        public bool Succeeded { get; internal set; }
        public bool IsTestAccount { get; internal set; }
        public string DevelopmentCode { get; internal set; } = string.Empty;
    }
}
