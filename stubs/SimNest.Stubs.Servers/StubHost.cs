/*
 * Shared start-up for the stand-in servers: one Kestrel app listening on 127.0.0.1 only (port 0
 * picks a free port), with framework logging kept to warnings.
 */
using System.Net;

namespace SimNest.Stubs.Servers;

internal static class StubHost
{
    public static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
        return builder.Build();
    }

    /// <summary>The port actually bound, read after StartAsync.</summary>
    public static int Port(WebApplication app) => new Uri(app.Urls.First()).Port;
}
