// A stand-in for the desktop host (the launcher), which is not rebuilt here: it holds the host's
// side of a session and answers the SDK from the state it keeps, through whichever front end
// (named pipe or mobile bridge) carries the payloads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBRANO.UnitySDK.Models;
using static OBRANO.UnitySDK.Generated.OBRANOProtoContracts.DesktopSession;

namespace OBRANO.UnitySDK.HostStandIn
{
    public sealed class StandInHost
    {
        private static readonly Dictionary<string, int> CapabilityFields = new Dictionary<string, int>
        {
            ["achievements"] = DesktopSessionCapabilitySet.Achievements,
            ["userContext"] = DesktopSessionCapabilitySet.UserContext,
            ["gameAuthorization"] = DesktopSessionCapabilitySet.GameAuthorization,
            ["antiAddiction"] = DesktopSessionCapabilitySet.AntiAddiction,
            ["lyingBottle"] = DesktopSessionCapabilitySet.LyingBottle,
            ["cloudArchive"] = DesktopSessionCapabilitySet.CloudArchive,
            ["leaderboard"] = DesktopSessionCapabilitySet.Leaderboard,
            ["share"] = DesktopSessionCapabilitySet.Share,
        };

        private static readonly byte[] PlaceholderPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

        private readonly object syncRoot = new object();
        private readonly int appId;
        private readonly string protocolVersion;
        private readonly OBRANODesktopCapabilitySet capabilities = new OBRANODesktopCapabilitySet();
        private readonly OBRANODesktopUserProfile userProfile = new OBRANODesktopUserProfile
        {
            nickname = "Stand-in Player",
            displayTag = "Stand-in Player#0001",
            avatarAvailable = true,
            avatarVersion = "1",
        };
        private readonly Action<string> log;
        private readonly Dictionary<int, HashSet<string>> unlocks = new Dictionary<int, HashSet<string>>();
        private readonly Dictionary<int, Dictionary<string, double>> progress = new Dictionary<int, Dictionary<string, double>>();
        private string antiAddictionStatusJson = JsonConvert.SerializeObject(new OBRANOAntiAddictionStatus
        {
            enabled = true,
            canPlayNow = true,
            state = "PendingRealName",
            reasonCode = "REAL_NAME_REQUIRED",
        });
        private Action<byte[]> sender;

        public StandInHost(int appId, string protocolVersion = OBRANOHostSessionProtocol.SupportedProtocolVersion, IEnumerable<string> without = null, Action<string> log = null)
        {
            this.appId = appId;
            this.protocolVersion = protocolVersion;
            this.log = log ?? (_ => { });
            var missing = new HashSet<string>(without ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var capability in CapabilityFields)
            {
                capabilities.SetCapability(capability.Value, !missing.Contains(capability.Key));
            }
        }

        /// <summary>A front end hands over the way back to the game when one connects.</summary>
        public void Connect(Action<byte[]> payloadSender)
        {
            lock (syncRoot)
            {
                sender = payloadSender;
            }
        }

        public void Disconnect()
        {
            lock (syncRoot)
            {
                sender = null;
            }
        }

        public void Receive(byte[] payload)
        {
            lock (syncRoot)
            {
                var message = ClientMessageReader.Read(payload);
                if (message.Attach != null)
                {
                    var request = message.Attach;
                    log($"<- attach appId={request.AppId} protocol={request.ProtocolVersion} sdk={request.SdkVersion} engine={request.Engine} {request.EngineVersion} exe={request.ExecutablePath} pid={request.ProcessId}");
                    HandleAttach(request);
                }
                else if (message.Command != null)
                {
                    var command = message.Command;
                    log($"<- command {(OBRANODesktopSessionCommandType)command.Command} request={command.RequestId} value={command.StringValue} json={command.ContentJson} bytes={command.ContentBytes?.Length ?? 0}");
                    var result = HandleCommand(command);
                    Send(OBRANOHostSessionProtocol.EncodeCommandResult(result), $"result {result.RequestId} success={result.Success} code={result.Code} message={result.Message} json={result.ContentJson} bytes={result.ContentBytes?.Length ?? 0}");
                }
                else
                {
                    log("<- unknown client message");
                }
            }
        }

        public void PushAntiAddiction(string statusJson)
        {
            lock (syncRoot)
            {
                antiAddictionStatusJson = statusJson;
                var inner = new List<byte>();
                ClientMessageReader.WriteBytes(inner, DesktopSessionAntiAddictionChangedEvent.AntiAddictionStatusJson, Encoding.UTF8.GetBytes(statusJson));
                var outer = new List<byte>();
                ClientMessageReader.WriteBytes(outer, DesktopSessionServerMessage.AntiAddictionChanged, inner.ToArray());
                Send(outer.ToArray(), "anti-addiction " + statusJson);
            }
        }

        public void PushOfflineMap(string json)
        {
            PushResult(OBRANOHostSessionProtocol.OfflineMapLaunchRequestId, OBRANOHostSessionProtocol.OfflineMapLaunchRequestedCode, json);
        }

        public void PushShutdown()
        {
            PushResult(OBRANOHostSessionProtocol.GracefulShutdownRequestId, OBRANOHostSessionProtocol.GracefulShutdownRequestedCode, null);
        }

        public void PushNotification(string json)
        {
            PushResult(Guid.NewGuid().ToString("N"), "NOTIFICATION", json);
        }

        public void PushDetach(string reason)
        {
            lock (syncRoot)
            {
                Send(OBRANOHostSessionProtocol.EncodeDetached(reason), "detached " + reason);
            }
        }

        public void PushError(string code, string message)
        {
            lock (syncRoot)
            {
                Send(OBRANOHostSessionProtocol.EncodeError(code, message), $"error {code} {message}");
            }
        }

        private void PushResult(string requestId, string code, string json)
        {
            lock (syncRoot)
            {
                var result = new OBRANODesktopSessionCommandResult { RequestId = requestId, Success = true, Code = code, ContentJson = json };
                Send(OBRANOHostSessionProtocol.EncodeCommandResult(result), $"result {requestId} {code} {json}");
            }
        }

        private void HandleAttach(OBRANODesktopSessionAttachRequest request)
        {
            if (request.AppId != appId)
            {
                Send(OBRANOHostSessionProtocol.EncodeError(OBRANOErrorCodes.ERR_APP_ID_MISMATCH, $"App {request.AppId} is not app {appId}"), "error APP_ID_MISMATCH");
                return;
            }

            if (string.IsNullOrWhiteSpace(request.ExecutablePath))
            {
                Send(OBRANOHostSessionProtocol.EncodeError(OBRANOErrorCodes.ERR_EXECUTABLE_PATH_REQUIRED, "Executable path is required"), "error EXECUTABLE_PATH_REQUIRED");
                return;
            }

            var saveRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obrano-stand-in-saves", appId.ToString());
            System.IO.Directory.CreateDirectory(saveRoot);
            var response = new OBRANODesktopSessionAttachResponse
            {
                DesktopSessionId = Guid.NewGuid().ToString("N"),
                UserId = "stand-in-user",
                AccountId = "stand-in-account",
                LoginState = "LoggedIn",
                AppId = appId,
                Capabilities = capabilities,
                ValidatedExecutablePath = System.IO.Path.GetFullPath(request.ExecutablePath),
                UserProfile = userProfile,
                AntiAddictionStatus = JsonConvert.DeserializeObject<OBRANOAntiAddictionStatus>(antiAddictionStatusJson),
                ChannelState = "reachable",
                AttachState = "attached",
                DesktopProtocolVersion = protocolVersion,
                ObranoSaveRoot = saveRoot,
            };
            Send(OBRANOHostSessionProtocol.EncodeAttachResponse(response), $"attached session={response.DesktopSessionId} app={appId} protocol={protocolVersion} saveRoot={saveRoot}");
        }

        private OBRANODesktopSessionCommandResult HandleCommand(ClientMessageReader.CommandRequest command)
        {
            var content = string.IsNullOrWhiteSpace(command.ContentJson) ? new JObject() : JObject.Parse(command.ContentJson);
            var app = (int?)content["appId"] ?? appId;
            switch ((OBRANODesktopSessionCommandType)command.Command)
            {
                case OBRANODesktopSessionCommandType.PingDesktopSession:
                    return Success(command, null);
                case OBRANODesktopSessionCommandType.GetDesktopCapabilities:
                    return Success(command, capabilities);
                case OBRANODesktopSessionCommandType.RequestGameAuthorization:
                    // A licence check: the stand-in never grants it.
                    return Success(command, new OBRANODesktopAuthorizationRequestResult { authorizationRequired = true });
                case OBRANODesktopSessionCommandType.UnlockAchievement:
                {
                    var keys = unlocks.TryGetValue(app, out var held) ? held : unlocks[app] = new HashSet<string>();
                    var added = keys.Add(command.StringValue);
                    return Success(command, new AchievementReportResult { success = true, duplicated = !added, message = added ? "unlocked " + command.StringValue : "already unlocked " + command.StringValue });
                }
                case OBRANODesktopSessionCommandType.ReportAchievementProgress:
                {
                    var values = progress.TryGetValue(app, out var held) ? held : progress[app] = new Dictionary<string, double>();
                    var value = (double)content["progressValue"];
                    values.TryGetValue(command.StringValue, out var current);
                    values[command.StringValue] = (string)content["progressValueMode"] == "INCREMENT" ? current + value : value;
                    return Success(command, new AchievementReportResult { success = true, message = $"progress {command.StringValue}={values[command.StringValue]}" });
                }
                case OBRANODesktopSessionCommandType.ClearAchievements:
                {
                    var deleted = (unlocks.TryGetValue(app, out var keys) ? keys.Count : 0) + (progress.TryGetValue(app, out var values) ? values.Count : 0);
                    unlocks.Remove(app);
                    progress.Remove(app);
                    return Success(command, new AchievementClearResult { success = true, deletedCount = deleted, message = $"cleared {deleted}" });
                }
                case OBRANODesktopSessionCommandType.GetDesktopAntiAddictionStatus:
                    return new OBRANODesktopSessionCommandResult { RequestId = command.RequestId, Success = true, ContentJson = antiAddictionStatusJson };
                case OBRANODesktopSessionCommandType.CreateDesktopAntiAddictionRealNameUrl:
                {
                    var ticket = Guid.NewGuid().ToString("N");
                    return Success(command, new OBRANOAntiAddictionRealNameWebSession
                    {
                        ticket = ticket,
                        url = $"https://real-name.stand-in.invalid/verify?app={app}&ticket={ticket}",
                        expiresAt = DateTimeOffset.UtcNow.AddMinutes(10).ToString("O"),
                    });
                }
                case OBRANODesktopSessionCommandType.SubmitDesktopAntiAddictionRealName:
                {
                    var realName = (string)content["realName"];
                    var idCardNumber = (string)content["idCardNumber"];
                    if (string.IsNullOrWhiteSpace(realName) || string.IsNullOrWhiteSpace(idCardNumber))
                    {
                        return Failure(command, "Real name and identity number are required");
                    }

                    antiAddictionStatusJson = JsonConvert.SerializeObject(new OBRANOAntiAddictionStatus
                    {
                        enabled = true,
                        canPlayNow = true,
                        state = "Allowed",
                        ageBand = "Adult",
                        isMinor = false,
                        evaluatedAt = DateTimeOffset.UtcNow.ToString("O"),
                    });
                    return Success(command, new OBRANOAntiAddictionAccountSummary
                    {
                        isVerified = true,
                        isMinor = false,
                        identityDocumentType = (string)content["identityDocumentType"],
                        realNameMasked = realName.Substring(0, 1) + new string('*', realName.Length - 1),
                        idCardMasked = Mask(idCardNumber),
                        verificationStatus = "VERIFIED",
                        verifiedAt = DateTimeOffset.UtcNow.ToString("O"),
                    });
                }
                case OBRANODesktopSessionCommandType.GetDesktopUserAvatarInfo:
                    return Success(command, AvatarInfo());
                case OBRANODesktopSessionCommandType.GetDesktopUserAvatar:
                {
                    var result = Success(command, AvatarInfo());
                    result.ContentBytes = PlaceholderPng;
                    return result;
                }
                case OBRANODesktopSessionCommandType.GetDesktopUserProfile:
                    return Success(command, userProfile);
                case OBRANODesktopSessionCommandType.GetDesktopPlayerProfiles:
                {
                    var ids = content["userIds"]?.Values<string>() ?? Enumerable.Empty<string>();
                    return Success(command, new { profiles = ids.Select(id => new { id, nickname = "Player " + id }) });
                }
                case OBRANODesktopSessionCommandType.LyingBottleForward:
                case OBRANODesktopSessionCommandType.CloudArchiveForward:
                case OBRANODesktopSessionCommandType.LeaderboardForward:
                    if (string.IsNullOrWhiteSpace(command.ContentJson))
                    {
                        return Failure(command, "Content is required");
                    }

                    return new OBRANODesktopSessionCommandResult { RequestId = command.RequestId, Success = true, ContentJson = command.ContentJson };
                case OBRANODesktopSessionCommandType.RequestDesktopShare:
                    return new OBRANODesktopSessionCommandResult
                    {
                        RequestId = command.RequestId,
                        Success = true,
                        Message = $"shared {command.ContentBytes?.Length ?? 0} bytes",
                    };
                default:
                    return Failure(command, "Unsupported command " + command.Command);
            }
        }

        private static OBRANODesktopUserAvatarInfo AvatarInfo()
        {
            return new OBRANODesktopUserAvatarInfo
            {
                available = true,
                width = 1,
                height = 1,
                contentType = "image/png",
                encodedByteLength = PlaceholderPng.Length,
                decodedByteLength = 4,
                avatarVersion = "1",
            };
        }

        private static string Mask(string value)
        {
            return value.Length <= 4 ? new string('*', value.Length) : value.Substring(0, 2) + new string('*', value.Length - 4) + value.Substring(value.Length - 2);
        }

        private static OBRANODesktopSessionCommandResult Success(ClientMessageReader.CommandRequest command, object content)
        {
            return new OBRANODesktopSessionCommandResult
            {
                RequestId = command.RequestId,
                Success = true,
                ContentJson = content == null ? null : JsonConvert.SerializeObject(content),
            };
        }

        private static OBRANODesktopSessionCommandResult Failure(ClientMessageReader.CommandRequest command, string message)
        {
            return new OBRANODesktopSessionCommandResult
            {
                RequestId = command.RequestId,
                Code = OBRANOErrorCodes.ERR_INVALID_INPUT,
                Message = message,
            };
        }

        private void Send(byte[] payload, string description)
        {
            var target = sender;
            if (target == null)
            {
                log("-- no game connected: " + description);
                return;
            }

            log("-> " + description);
            target(payload);
        }
    }
}
