/*
 * Static entry points for reporting achievements. Each method rejects a null runtime client and
 * passes its arguments on to that client, first filling in an event id when the caller gave none.
 * The two progress overloads that take a non-nullable mode only reorder arguments and forward to
 * the nullable-mode overload, so the null check and the event id rule live in one place.
 */
using System;
using System.Threading.Tasks;
using OBRANO.UnitySDK.Abstractions;
using OBRANO.UnitySDK.Models;

namespace OBRANO.UnitySDK
{
    public static class IGPSDK
    {
        public static Task<AchievementReportResult> UnlockAchievementAsync(
            IIGPRuntimeClient runtimeClient,
            string achievementKey,
            string eventId = null,
            long? occurredAtUnixMs = null,
            int? appId = null)
        {
            if (runtimeClient == null) throw new ArgumentNullException(nameof(runtimeClient));
            return runtimeClient.UnlockAchievementAsync(
                achievementKey,
                ResolveAchievementEventId(eventId),
                occurredAtUnixMs,
                appId);
        }

        public static Task<AchievementReportResult> ReportAchievementProgressAsync(
            IIGPRuntimeClient runtimeClient,
            string achievementKey,
            double progressValue,
            string progressSourceKey = null,
            string eventId = null,
            long? occurredAtUnixMs = null,
            int? appId = null,
            ProgressValueMode? progressValueMode = null)
        {
            if (runtimeClient == null) throw new ArgumentNullException(nameof(runtimeClient));
            return runtimeClient.ReportAchievementProgressAsync(
                achievementKey,
                progressValue,
                progressSourceKey,
                ResolveAchievementEventId(eventId),
                occurredAtUnixMs,
                appId,
                progressValueMode);
        }

        /// <summary>
        /// Lets callers give the mode right after the value without naming it, with
        /// progressSourceKey then following as an optional argument.
        /// </summary>
        public static Task<AchievementReportResult> ReportAchievementProgressAsync(
            IIGPRuntimeClient runtimeClient,
            string achievementKey,
            double progressValue,
            ProgressValueMode progressValueMode,
            string progressSourceKey = null,
            string eventId = null,
            long? occurredAtUnixMs = null,
            int? appId = null)
        {
            return ReportAchievementProgressAsync(
                runtimeClient,
                achievementKey,
                progressValue,
                progressSourceKey,
                eventId,
                occurredAtUnixMs,
                appId,
                progressValueMode);
        }

        /// <summary>
        /// Same reordering, but with the source key placed before the mode instead of after it.
        /// </summary>
        public static Task<AchievementReportResult> ReportAchievementProgressAsync(
            IIGPRuntimeClient runtimeClient,
            string achievementKey,
            double progressValue,
            string progressSourceKey,
            ProgressValueMode progressValueMode,
            string eventId = null,
            long? occurredAtUnixMs = null,
            int? appId = null)
        {
            return ReportAchievementProgressAsync(
                runtimeClient,
                achievementKey,
                progressValue,
                progressSourceKey,
                eventId,
                occurredAtUnixMs,
                appId,
                progressValueMode);
        }

        /// <summary>
        /// appId is forwarded unchanged, including null, and no event id is attached to a clear.
        /// </summary>
        public static Task<AchievementClearResult> ClearAchievementsAsync(IIGPRuntimeClient runtimeClient, int? appId = null)
        {
            if (runtimeClient == null) throw new ArgumentNullException(nameof(runtimeClient));
            return runtimeClient.ClearAchievementsAsync(appId);
        }

        /// <summary>
        /// A blank id (null, empty or whitespace) becomes a fresh GUID in "N" form, which is 32 hex
        /// digits without hyphens; any other value is kept as given. Because each call makes a new
        /// GUID, a retry that must carry the same id has to pass it explicitly.
        /// </summary>
        private static string ResolveAchievementEventId(string eventId)
        {
            return string.IsNullOrWhiteSpace(eventId)
                ? Guid.NewGuid().ToString("N")
                : eventId;
        }
    }
}
