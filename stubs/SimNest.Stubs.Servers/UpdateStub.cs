/*
 * Stand-in for the update server, for running and testing here. Serves a folder over HTTP at
 * http://127.0.0.1:<port>/ and answers /latest.json with {"version","url","sha256"}: the version
 * given at start, the name of the given file in that folder (relative, as UpdateChecker resolves
 * it against update_url) and the sha256 computed from that file at the time of the request.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace SimNest.Stubs.Servers;

public sealed class UpdateStub : IAsyncDisposable
{
    private readonly string _folder;
    private readonly string _version;
    private readonly string _file;
    private WebApplication? _app;

    public UpdateStub(string folder, string version, string file)
    {
        _folder = Path.GetFullPath(folder);
        _version = version;
        _file = file;
    }

    /// <summary>http://127.0.0.1:port/ — the agent's update_url.</summary>
    public string Url { get; private set; } = string.Empty;

    public async Task StartAsync(int port = 0)
    {
        var path = Path.Combine(_folder, _file);
        if (!File.Exists(path)) throw new FileNotFoundException("更新文件不存在 / update file missing", path);

        var app = StubHost.Create(port);
        app.MapGet("/latest.json", () =>
        {
            var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
            var body = JsonSerializer.Serialize(new { version = _version, url = Uri.EscapeDataString(_file), sha256 });
            return Results.Text(body, "application/json; charset=utf-8");
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(_folder),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        });
        await app.StartAsync();
        _app = app;
        Url = "http://127.0.0.1:" + StubHost.Port(app).ToString(CultureInfo.InvariantCulture) + "/";
    }

    public async ValueTask DisposeAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
