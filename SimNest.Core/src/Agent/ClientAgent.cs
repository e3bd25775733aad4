/*
 * Builds and wires the agent: a provider, persisted state, a hub client, a poller and a local task
 * runner, all sharing the same provider instance. Provider events flow outward: SMS go into a
 * bounded recent list and the SmsReceived event, while port changes and general events go to
 * subscribers or the hub. Hub events flow inward: Ready triggers a full ports snapshot and a
 * connected signal, PortsStale marks the ports stale, and AuthFailed and Disconnected are
 * re-raised. StartAsync runs after construction, and StopAsync and Dispose tear down in reverse.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.Config;
using SimNest.Core.Hub;
using SimNest.Core.Logging;
using SimNest.Core.Ports;
using SimNest.Core.Providers;
using SimNest.Core.Serial;
using SimNest.Core.State;
using SimNest.Core.Tasks;

namespace SimNest.Core.Agent;

/// <summary>
/// Turns a provider plus the Hub link into one running unit. The tray, the CLI and the tests each build
/// a provider/transport around this rather than reaching into the pieces.
/// </summary>
public sealed class ClientAgent : IDisposable
{
    private readonly AppConfig _config;
    private readonly ILogger _log;
    /// <summary>
    /// Guarded by _gate: OnSms appends and trims, and RecentSms copies.
    /// </summary>
    private readonly List<SmsMessage> _recentSms = new();
    private readonly object _gate = new();
    private bool _disposed;

    public ClientAgent(AppConfig config, ILogger? log = null, IModemProvider? provider = null,
        ISerialPortFactory? serial = null, IHubTransportFactory? transport = null, HttpClient? http = null)
    {
        _config = config;
        _log = log ?? NullLogger.Instance;
        // Registered first, before any component below is constructed with the logger.
        LogRedactor.RegisterSecret(config.DeviceToken);

        // An injected provider is used as is, and serial and http are then not used at all.
        Provider = provider ?? ProviderFactory.Create(config, serial, _log, http);
        // State is loaded in the constructor, so PendingCount already reflects the saved file when
        // StartAsync runs.
        State = new AgentState(config.StatePath, config.AckedRefsKeep, _log).Load();
        // A missing DeviceToken is passed as an empty string.
        Hub = new HubClient(new HubOptions
        {
            HubUrl = config.HubUrl,
            DeviceCode = config.DeviceCode,
            DeviceToken = config.DeviceToken ?? string.Empty,
            Version = Version,
            PingIntervalMs = config.PingIntervalMs,
            PongTimeoutMs = config.PongTimeoutMs,
            HelloTimeoutMs = config.HelloTimeoutMs,
            ReconnectMinMs = config.ReconnectMinMs,
            ReconnectMaxMs = config.ReconnectMaxMs,
            ResendIntervalMs = config.ResendIntervalMs,
            SmsBatchSize = config.SmsBatchSize,
        }, Provider, State, transport, _log);
        Poller = new Poller(Provider, Hub, State, new PollerOptions
        {
            PollMs = config.PollMs,
            PortsFullIntervalMs = config.PortsFullIntervalMs,
        }, _log);
        Rules = new LocalTaskRunner(Provider, config.Tasks, _log);

        // Ready ⇒ immediate full ports refresh.
        Hub.Ready += (_, _) => Poller.SendFullPortsAsync(CancellationToken.None);
        Hub.PortsStale += (_, _) => Poller.MarkPortsStale();
        Hub.AuthFailed += (_, message) => AuthFailed?.Invoke(this, message);
        Hub.Disconnected += (_, _) => ConnectionChanged?.Invoke(this, false);
        // Subscribed after the snapshot handler, so on Ready the full ports send starts before
        // ConnectionChanged(true) is raised; that send's task is not awaited.
        Hub.Ready += (_, _) => ConnectionChanged?.Invoke(this, true);

        // The hub send is started and not awaited, so the provider's event thread does not wait on
        // it.
        Provider.EventRaised += (_, value) => Hub.SendEventAsync(value, CancellationToken.None);
        Provider.SmsReceived += (_, sms) => OnSms(sms);
        Provider.PortChanged += (_, port) => PortChanged?.Invoke(this, port);
        Poller.PortsUpdated += (_, ports) => PortsUpdated?.Invoke(this, ports);
    }

    /// <summary>
    /// Version reported in Hello, derived from the assembly so the string cannot drift from the release.
    /// </summary>
    public static string Version => typeof(ClientAgent).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public IModemProvider Provider { get; }

    public HubClient Hub { get; }

    public Poller Poller { get; }

    public AgentState State { get; }

    public LocalTaskRunner Rules { get; }

    public AppConfig Config => _config;

    /// <summary>False only when there is genuinely nothing to dial — not a setting to turn off.</summary>
    public bool HubEnabled => _config.CanConnectHub;

    public bool Connected => Hub.Connected;

    /// <summary>Raised for every SMS the provider reports.</summary>
    public event EventHandler<SmsMessage>? SmsReceived;

    public event EventHandler<PortSnapshot>? PortChanged;

    public event EventHandler<IReadOnlyList<PortSnapshot>>? PortsUpdated;

    /// <summary>
    /// Raised with true when the hub reports Ready and false when it disconnects.
    /// </summary>
    public event EventHandler<bool>? ConnectionChanged;

    /// <summary>Terminal:a UI should make the tray red and stop offering "reconnect", not spin.</summary>
    public event EventHandler<string>? AuthFailed;

    /// <summary>SMS seen this session, oldest first. Bounded to the latest 2000.</summary>
    public IReadOnlyList<SmsMessage> RecentSms()
    {
        lock (_gate)
        {
            // Returns a copy, so the caller can iterate while new SMS keep arriving.
            return _recentSms.ToArray();
        }
    }

    private void OnSms(SmsMessage sms)
    {
        lock (_gate)
        {
            // Bounded: a chatty SIM must not grow the UI's list without limit.
            _recentSms.Add(sms);
            // Trims from the front: the 2001st message removes the oldest, keeping 2000.
            while (_recentSms.Count > 2000)
            {
                _recentSms.RemoveAt(0);
            }
        }

        // Raised outside the lock, so subscribers never run while _gate is held.
        SmsReceived?.Invoke(this, sms);
    }

    /// <summary>Bring the agent up: connect, initialise the provider, then start watching.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        _log.Info($"SimNest 客户端启动 / starting: device={(string.IsNullOrEmpty(_config.DeviceCode) ? "(未配置 / not configured)" : _config.DeviceCode)} "
            + $"provider={Provider.Name} hub={(string.IsNullOrEmpty(_config.HubUrl) ? "(未配置 / not configured)" : _config.HubUrl)}");

        if (State.PendingCount > 0)
        {
            _log.Info($"state: {State.PendingCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} 条短信等待重发 / unacked sms restored from state.json");
        }

        // The hub is started first, so it is already running when the init-failure event below is
        // sent.
        if (HubEnabled)
        {
            Hub.Start();
        }
        else
        {
            _log.Warn("hub: 没有配置 Hub 地址/设备码/token,按纯本地模式运行 / running in local-only mode");
        }

        // A provider init failure does not stop startup: it is logged, reported as
        // provider_unavailable, and the poller and rules still start.
        try
        {
            await Provider.InitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log.Error($"provider 初始化失败 / provider init failed: {e.Message}");
            await Hub.SendEventAsync(new AgentEvent
            {
                Level = "warn",
                Type = "provider_unavailable",
                Message = Provider.Name + ": " + e.Message,
            }, ct).ConfigureAwait(false);
        }

        Poller.Start();
        Rules.Start();
    }

    /// <summary>Stop everything and flush state.</summary>
    public async Task StopAsync()
    {
        // Shutdown runs roughly in reverse of startup: rules and poller first, then the hub, a
        // state flush, and the provider last.
        await Rules.StopAsync().ConfigureAwait(false);
        await Poller.StopAsync().ConfigureAwait(false);
        await Hub.StopAsync().ConfigureAwait(false);
        State.FlushIfDirty();
        await Provider.CloseAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Only the first Dispose does work; errors from StopAsync are logged so that Hub and
        // Provider are still disposed.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _log.Warn($"关闭时出错(忽略)/ shutdown failed (ignored): {e.Message}");
        }

        Hub.Dispose();
        Provider.Dispose();
    }
}
