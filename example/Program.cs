// The game's part: attach through the SDK's start, report achievements, read anti-addiction
// status, shut down. Start: dotnet run --project example -- APP_ID PIPE_NAME
using System;
using OBRANO.UnitySDK;
using OBRANO.UnitySDK.Models;
using UnityEngine;

var config = ScriptableObject.CreateInstance<OBRANOConfig>();
config.hostSessionPlatform = OBRANOHostSessionPlatform.Desktop;
// int.Parse throws if the first argument is not a whole number, and running with no arguments
// throws IndexOutOfRangeException before anything connects.
config.appId = int.Parse(args[0]);
config.desktopPipeEndpoint = args[1];
config.debugLogging = OBRANOLogLevel.Info;

var manager = new OBRANOSessionManager(config);
// Awaited so that initialization has finished before the session, connection state and runtime
// info below are read.
await manager.InitializeAsync();
var session = manager.Client.CurrentSession;
Console.WriteLine($"attached user={session.UserId} nickname={session.UserProfile?.nickname} state={manager.ConnectionState}");
Console.WriteLine("capabilities=" + Newtonsoft.Json.JsonConvert.SerializeObject(session.Capabilities));
Console.WriteLine("save root=" + manager.RuntimeInfo.SaveRootPath);

// Reports the same key twice; StandInHost keeps a set of unlocked keys per app, so its second
// answer has duplicated=True.
for (var attempt = 0; attempt < 2; attempt++)
{
    var unlock = await IGPSDK.UnlockAchievementAsync(manager.Client, "first-win");
    Console.WriteLine($"unlock success={unlock.success} duplicated={unlock.duplicated} message={unlock.message}");
}

// With StandInHost and no earlier progress for the key, the stored value starts at 0 and becomes
// 3.
var progress = await IGPSDK.ReportAchievementProgressAsync(manager.Client, "win-ten", 3, ProgressValueMode.Increment);
Console.WriteLine($"progress success={progress.success} message={progress.message}");
// StandInHost counts unlocked keys plus progress entries for the app, so after the steps above
// deletedCount is 1 + 1 = 2.
var cleared = await IGPSDK.ClearAchievementsAsync(manager.Client);
Console.WriteLine($"clear success={cleared.success} deleted={cleared.deletedCount}");

var status = await manager.Client.GetDesktopAntiAddictionStatusAsync();
Console.WriteLine($"anti-addiction state={status.ParsedState} canPlayNow={status.canPlayNow}");

await manager.ShutdownAsync();
Console.WriteLine("state=" + manager.ConnectionState);
