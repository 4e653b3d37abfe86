// The stand-in for the desktop host as a program: serves the named pipe and reads pushes from its
// standard input. Start: dotnet run --project stubs/HostStandIn -- --pipe NAME --app-id N
// [--protocol V] [--without CAPABILITY,...]
using System;
using System.Threading;
using System.Threading.Tasks;
using OBRANO.UnitySDK.HostStandIn;

string pipe = null;
int appId = 0;
string protocol = "1";
string[] without = Array.Empty<string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--pipe": pipe = args[i + 1]; break;
        case "--app-id": appId = int.Parse(args[i + 1]); break;
        case "--protocol": protocol = args[i + 1]; break;
        case "--without": without = args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); break;
    }
}

if (string.IsNullOrWhiteSpace(pipe) || appId <= 0)
{
    Console.Error.WriteLine("usage: HostStandIn --pipe NAME --app-id N [--protocol V] [--without CAPABILITY,...]");
    return 2;
}

Action<string> log = line => Console.WriteLine(line);
var host = new StandInHost(appId, protocol, without, log);
using var stop = new CancellationTokenSource();
var serving = PipeFrontEnd.RunAsync(host, pipe, log, stop.Token);
log($"-- serving pipe {pipe} for app {appId}, protocol {protocol}");

string line;
while ((line = await Task.Run(Console.ReadLine)) != null)
{
    var parts = line.Trim().Split(' ', 2);
    var rest = parts.Length > 1 ? parts[1] : string.Empty;
    switch (parts[0])
    {
        case "anti-addiction": host.PushAntiAddiction(rest); break;
        case "offline-map": host.PushOfflineMap(rest); break;
        case "shutdown": host.PushShutdown(); break;
        case "detach": host.PushDetach(rest); break;
        case "error":
            var error = rest.Split(' ', 2);
            host.PushError(error[0], error.Length > 1 ? error[1] : string.Empty);
            break;
        case "notify": host.PushNotification(rest); break;
        case "quit": stop.Cancel(); break;
        case "": break;
        default: log("-- unknown line: " + line); break;
    }

    if (stop.IsCancellationRequested) break;
}

stop.Cancel();
await serving;
return 0;
