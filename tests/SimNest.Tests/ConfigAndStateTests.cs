/*
 * Persistence rules: ConfigStore round-trips the settings with the device token on disk only in
 * protected form, and AgentState queues, acknowledges, forgets the oldest acknowledged references
 * and reloads its queue and cursor from its file, and NumbersStore keeps what concurrent callers
 * remember and never writes over a file it could not read.
 */
using System.Text;
using SimNest.Core.Config;
using SimNest.Core.Numbers;
using SimNest.Core.Providers;
using SimNest.Core.State;
using Xunit;

namespace SimNest.Tests;

public sealed class ConfigAndStateTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "simnest-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void ConfigRoundTripsWithTheTokenOnlyProtectedOnDisk()
    {
        var path = Path.Combine(_dir, "config.json");
        var store = new ConfigStore(path, new TestProtector());
        var config = new AppConfig { HubUrl = "ws://127.0.0.1:9/hub", DeviceCode = "dev-1", DeviceToken = "tok-plain-4711", PollMs = 2500 };
        config.SerialAt.ExcludePorts = new List<string> { "COM9" };

        store.Save(config);
        var text = File.ReadAllText(path);
        var loaded = store.Load();

        Assert.DoesNotContain("tok-plain-4711", text);
        Assert.Contains("\"device_token_protected\": \"" + new TestProtector().Protect("tok-plain-4711") + "\"", text);
        Assert.Equal(("ws://127.0.0.1:9/hub", "dev-1", "tok-plain-4711", 2500),
            (loaded.HubUrl, loaded.DeviceCode, loaded.DeviceToken, loaded.PollMs));
        Assert.Equal(new[] { "COM9" }, loaded.SerialAt.ExcludePorts);

        // Clearing the token removes the protected key from the file as well.
        loaded.DeviceToken = null;
        store.Save(loaded);
        Assert.DoesNotContain("device_token_protected", File.ReadAllText(path));
        Assert.Null(store.Load().DeviceToken);
    }

    [Fact]
    public void StateQueuesAcksAndReloads()
    {
        var path = Path.Combine(_dir, "state.json");
        var state = new AgentState(path).Load();

        Assert.Equal(2, state.Enqueue(new[] { Sms("a"), Sms("b"), Sms("a") }));
        Assert.Equal(1, state.Ack(new[] { "a", "x" }));
        // Acknowledged references, queued or not, are refused; queued ones are not added twice.
        Assert.Equal(1, state.Enqueue(new[] { Sms("a"), Sms("x"), Sms("b"), Sms("c") }));
        state.SetCursor(42);
        state.FlushIfDirty();

        var reloaded = new AgentState(path).Load();
        Assert.Equal(new[] { "b", "c" }, reloaded.Pending.Select(m => m.Ref));
        Assert.Equal(42, reloaded.Cursor);
        Assert.True(reloaded.IsAcked("a") && reloaded.IsAcked("x"));
    }

    [Fact]
    public void StateForgetsTheOldestAckedReferencesBeyondItsLimit()
    {
        var state = new AgentState(Path.Combine(_dir, "state.json"), keepAckedRefs: 2);

        state.Ack(new[] { "r1" });
        state.Ack(new[] { "r2" });
        state.Ack(new[] { "r3" });

        Assert.Equal(1, state.Enqueue(new[] { Sms("r1"), Sms("r2"), Sms("r3") }));
        Assert.Equal("r1", state.Pending.Single().Ref);
    }

    [Fact]
    public void NumbersStoreKeepsConcurrentEntriesAndLeavesAnUnreadableFile()
    {
        var store = new NumbersStore(Path.Combine(_dir, "numbers.json"));
        var writers = Enumerable.Range(0, 4).Select(t => new Thread(() =>
        {
            for (var i = 0; i < 25; i++) store.Remember("+86138000" + t + i.ToString("00"), "COM" + (t + 1), 1);
        })).ToList();
        writers.ForEach(w => w.Start());
        writers.ForEach(w => w.Join());
        Assert.Equal(100, store.All().Count);

        var bad = Path.Combine(_dir, "bad.json");
        File.WriteAllText(bad, "{ not json");
        new NumbersStore(bad).Remember("+8613800000001", "COM1", 1);
        Assert.Equal("{ not json", File.ReadAllText(bad));
    }

    private static SmsMessage Sms(string reference) => new() { Ref = reference, Com = "COM1", Body = "body " + reference };

    /// <summary>Reversible, visibly different transform standing in for DPAPI.</summary>
    private sealed class TestProtector : IDataProtector
    {
        public string Protect(string plaintext) => "p1:" + Convert.ToHexString(Encoding.UTF8.GetBytes(plaintext));
        public string Unprotect(string ciphertext) => Encoding.UTF8.GetString(Convert.FromHexString(ciphertext.Substring(3)));
    }
}
