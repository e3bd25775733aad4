/*
 * Starts the stand-in servers (Hub, vendor HTTP SIM box, update server) on 127.0.0.1 for running
 * here, prints their addresses and runs until SIGINT / SIGTERM. Options (all "--name value"):
 *   --hub-port 18801 --device DEV001 --token stub-token
 *   --vendor-port 11186
 *   --update-port 18803 --update-dir <folder> --update-version <x.y.z> --update-file <name>
 * The update server starts only when --update-dir is given. Port 0 picks a free port.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using SimNest.Stubs.Servers;

var options = new Dictionary<string, string>(StringComparer.Ordinal);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (!args[i].StartsWith("--", StringComparison.Ordinal))
    {
        Console.Error.WriteLine("参数格式 / expected --name value: " + args[i]);
        return 2;
    }
    options[args[i].Substring(2)] = args[i + 1];
}
if (args.Length % 2 != 0)
{
    Console.Error.WriteLine("参数缺值 / option without value: " + args[^1]);
    return 2;
}

string Opt(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;
int PortOpt(string name, int fallback) => int.Parse(Opt(name, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);

var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; stop.TrySetResult(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.TrySetResult(); });

await using var hub = new HubStub(Opt("device", "DEV001"), Opt("token", "stub-token"));
await hub.StartAsync(PortOpt("hub-port", 18801));
Console.WriteLine("hub: " + hub.Url + " (device " + Opt("device", "DEV001") + ")  control: POST " + hub.ControlUrl + "cmd/<type>, GET " + hub.ControlUrl + "frames");

await using var vendor = new VendorStub();
await vendor.StartAsync(PortOpt("vendor-port", 11186));
Console.WriteLine("vendor: " + vendor.Url + "/api.jsp  control: POST " + vendor.Url + "/sms");

UpdateStub? update = null;
if (options.TryGetValue("update-dir", out var folder))
{
    update = new UpdateStub(folder, Opt("update-version", "1.0.1"), Opt("update-file", "SimNest-Setup.exe"));
    await update.StartAsync(PortOpt("update-port", 18803));
    Console.WriteLine("update: " + update.Url + "latest.json");
}
else
{
    Console.WriteLine("update: 未启动,缺 --update-dir / not started, no --update-dir");
}

await stop.Task;
if (update != null) await update.DisposeAsync();
return 0;
