/*
 * Declares the achievement calls a game makes: unlock, progress report and clear, each returning a
 * result model. App id, event id and timestamp parameters are optional nullable values.
 */
using System.Threading.Tasks;
using OBRANO.UnitySDK.Models;

namespace OBRANO.UnitySDK.Abstractions
{
    public interface IIGPRuntimeClient
    {
        Task<AchievementReportResult> UnlockAchievementAsync(
            string achievementKey,
            string eventId = null,
            long? occurredAtUnixMs = null,
            int? appId = null);

        /// <summary>
        /// Progress also takes an optional source key and value mode.
        /// </summary>
        Task<AchievementReportResult> ReportAchievementProgressAsync(
            string achievementKey,
            double progressValue,
            string progressSourceKey = null,
            string eventId = null,
            long? occurredAtUnixMs = null,
            int? appId = null,
            ProgressValueMode? progressValueMode = null);

        Task<AchievementClearResult> ClearAchievementsAsync(int? appId = null);
    }
}
