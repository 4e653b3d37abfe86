/*
 * Checks the SDK's model and helper types directly, without a transport or host. It covers
 * capability sets addressed by field number, parsing of anti-addiction text into enums, the
 * error-code tables that map a code to category, HTTP status and message, and the log level
 * filter. The log configuration is static and shared across tests, so its test resets it to Off at
 * the end.
 */
using System.Linq;
using OBRANO.UnitySDK;
using OBRANO.UnitySDK.Models;
using Xunit;

namespace OBRANO.UnitySDK.Tests
{
    public class ModelTests
    {
        [Fact]
        public void CapabilitySetKeepsKnownFieldsFieldTwoAndOutsideNumbers()
        {
            var set = new OBRANODesktopCapabilitySet();
            // Field 1 maps to achievements and field 6 to antiAddiction. Field 2 and the numbers
            // 42 and -3 have no named field but are still kept.
            set.SetCapability(1, true);
            set.SetCapability(6, true);
            set.SetCapability(2, true);
            set.SetCapability(42, true);
            set.SetCapability(-3, true);
            // Clearing 42 removes it, so it is missing from the enabled list.
            set.SetCapability(42, false);

            Assert.True(set.achievements);
            Assert.True(set.antiAddiction);
            Assert.True(set.SupportsCapability(2));
            Assert.False(set.SupportsCapability(42));
            Assert.True(set.SupportsCapability(-3));
            Assert.False(set.SupportsCapability(3));
            // In this run the named and low fields come out first in ascending order (1, 2, 6),
            // followed by -3.
            Assert.Equal(new[] { 1, 2, 6, -3 }, set.GetEnabledCapabilityFields().ToArray());
        }

        [Fact]
        public void AntiAddictionStatusParsesIgnoringCaseAndFallsBackOnUnknownText()
        {
            // Parsing ignores case, so "pendingrealname" and "ADULT" still match their enum
            // values.
            var known = new OBRANOAntiAddictionStatus { state = "pendingrealname", ageBand = "ADULT" };
            // Unrecognised state text falls back to Disabled, and an empty age band to Unknown.
            var unknown = new OBRANOAntiAddictionStatus { state = "Sleeping", ageBand = "" };

            Assert.Equal(OBRANOAntiAddictionState.PendingRealName, known.ParsedState);
            Assert.Equal(OBRANOAgeBand.Adult, known.ParsedAgeBand);
            Assert.Equal(OBRANOAntiAddictionState.Disabled, unknown.ParsedState);
            Assert.Equal(OBRANOAgeBand.Unknown, unknown.ParsedAgeBand);
        }

        /// <summary>
        /// The lowercase "invalid_input" does not match INVALID_INPUT, so codes are compared by
        /// exact case; it and null both get runtime, 400 and "Unknown error".
        /// DESKTOP_SESSION_BRIDGE_ERROR has the channel category but no message of its own.
        /// </summary>
        [Theory]
        [InlineData("APP_ID_MISMATCH", "validation", 403, "App Id does not match")]
        [InlineData("INVALID_INPUT", "validation", 400, "Invalid request")]
        [InlineData("UNAUTHORIZED", "authorization", 401, "Unauthorized")]
        [InlineData("DESKTOP_SESSION_REQUIRED", "channel", 400, "Desktop session is required")]
        [InlineData("DESKTOP_SESSION_BRIDGE_ERROR", "channel", 400, "Unknown error")]
        [InlineData("DIRECT_REQUEST_TIMEOUT", "runtime", 400, "Direct API request timed out")]
        [InlineData("invalid_input", "runtime", 400, "Unknown error")]
        [InlineData(null, "runtime", 400, "Unknown error")]
        public void ErrorCodesGiveCategoryStatusAndMessage(string code, string category, int status, string message)
        {
            Assert.Equal(category, OBRANOErrorCodes.ResolveCategory(code));
            Assert.Equal(status, OBRANOErrorCodes.GetHTTPErrorCode(code));
            Assert.Equal(message, OBRANOErrorCodes.GetErrorMessage(code));
        }

        [Fact]
        public void LogLevelLetsThroughOnlyMessagesAtOrBelowIt()
        {
            try
            {
                OBRANOLog.Configure(OBRANOLogLevel.Warning);
                // Levels are ordered: Warning lets through Error and Warning but not Info. Off is
                // never logged, whatever level is configured.
                Assert.True(OBRANOLog.ShouldLog(OBRANOLogLevel.Error));
                Assert.True(OBRANOLog.ShouldLog(OBRANOLogLevel.Warning));
                Assert.False(OBRANOLog.ShouldLog(OBRANOLogLevel.Info));
                Assert.False(OBRANOLog.ShouldLog(OBRANOLogLevel.Off));

                OBRANOLog.Configure(OBRANOLogLevel.Off);
                Assert.False(OBRANOLog.ShouldLog(OBRANOLogLevel.Error));

                OBRANOLog.Configure(OBRANOLogLevel.Debug);
                Assert.True(OBRANOLog.ShouldLog(OBRANOLogLevel.Debug));
            }
            finally
            {
                // The level is static, so it is reset to Off to keep it from affecting other
                // tests.
                OBRANOLog.Configure(OBRANOLogLevel.Off);
            }
        }
    }
}
