/*
 * Holds the in-memory settings model. AppConfig is the root, with nested SerialAtConfig,
 * SimBankConfig, task-rule and provider option objects, all taking their defaults from property
 * initializers. ConfigStore converts it to and from the file. AppConfig itself only derives file
 * paths from DataDir, parses the log level, checks a few rules in Validate and makes deep copies
 * through a JSON round trip. SerialAtConfig.ToOptions hands the serial settings over as
 * SerialAtOptions.
 */
using System.IO;
using SimNest.Core.Logging;
using SimNest.Core.Providers;
using SimNest.Core.Providers.SerialAt;

namespace SimNest.Core.Config
{
    /// <summary>SerialAt provider settings.</summary>
    public sealed class SerialAtConfig
    {
        /// <summary>Port name filters. Default <c>["CH34","USB","wch"]</c>.</summary>
        public System.Collections.Generic.List<string> PortFilter { get; set; }
            = new System.Collections.Generic.List<string> { "CH34", "USB", "wch" };

        /// <summary>Ports left alone entirely.</summary>
        public System.Collections.Generic.List<string> ExcludePorts { get; set; }
            = new System.Collections.Generic.List<string> { "COM33", "COM256" };

        public int BaudRate { get; set; } = 115200;

        public int CmdTimeoutMs { get; set; } = 10000;

        /// <summary>Inbox poll cadence.</summary>
        public int PollMs { get; set; } = 5000;

        public int MaxPorts { get; set; } = 128;

        public int CsqIntervalMs { get; set; } = 30000;

        public int UssdTimeoutMs { get; set; } = 30000;

        /// <summary>
        /// List.ToArray builds new arrays, so later edits to PortFilter or ExcludePorts do not
        /// reach options already created.
        /// </summary>
        public SerialAtOptions ToOptions()
        {
            return new SerialAtOptions
            {
                PortFilter = PortFilter.ToArray(),
                ExcludePorts = ExcludePorts.ToArray(),
                BaudRate = BaudRate,
                CmdTimeoutMs = CmdTimeoutMs,
                PollMs = PollMs,
                MaxPorts = MaxPorts,
                CsqIntervalMs = CsqIntervalMs,
                UssdTimeoutMs = UssdTimeoutMs,
            };
        }
    }

    /// <summary>The whole config file.</summary>
    public sealed class AppConfig
    {
        /// <summary>Hub WebSocket URL.</summary>
        public string HubUrl { get; set; } = string.Empty;

        /// <summary>Device code.</summary>
        public string DeviceCode { get; set; } = string.Empty;

        /// <summary>The device token — <see cref="ConfigStore"/> writes it to disk only in protected form.</summary>
        public string? DeviceToken { get; set; }

        /// <summary>`serial_at` (default) or `dangdangmao_api`.</summary>
        public string Provider { get; set; } = "serial_at";

        public SerialAtConfig SerialAt { get; set; } = new SerialAtConfig();

        public SimBankConfig SimBank { get; set; } = new SimBankConfig();

        public DangdangmaoOptions Dangdangmao { get; set; } = new DangdangmaoOptions();

        public TaskRuleConfig Tasks { get; set; } = new TaskRuleConfig();

        public int PollMs { get; set; } = 5000;

        public int PortsFullIntervalMs { get; set; } = 60000;

        public int PingIntervalMs { get; set; } = 15000;

        public int PongTimeoutMs { get; set; } = 45000;

        public int HelloTimeoutMs { get; set; } = 10000;

        public int ReconnectMinMs { get; set; } = 1000;

        public int ReconnectMaxMs { get; set; } = 30000;

        public int ResendIntervalMs { get; set; } = 20000;

        public int SmsBatchSize { get; set; } = 50;

        public int AckedRefsKeep { get; set; } = 5000;

        public string LogLevel { get; set; } = "info";

        public string UpdateUrl { get; set; } = "https://updates.example/updates/simnest/";

        // ----- UI-only settings -----
        // Stored alongside the rest of the config but not used by the running loop.

        /// <summary>When true the window close button minimizes to the notification-area tray instead of exiting.</summary>
        public bool MinimizeToTray { get; set; } = true;

        /// <summary>`zh-CN` (default) or `en` — UI strings only.</summary>
        public string Language { get; set; } = "zh-CN";

        /// <summary>开机自动启动 / start with Windows; off by default. Independent of <see cref="MinimizeToTray"/>.</summary>
        public bool StartWithWindows { get; set; }

        /// <summary>Data directory for state, numbers and logs.</summary>
        public string DataDir { get; set; } = string.Empty;

        /// <summary>
        /// Recomputed on every read. With an empty DataDir, Path.Combine returns just "state.json",
        /// which resolves against the current working directory. ConfigStore.Load always fills
        /// DataDir, so that case does not arise after a load.
        /// </summary>
        public string StatePath => Path.Combine(DataDir, "state.json");

        public string NumbersPath => Path.Combine(DataDir, "numbers.json");

        public string LogDir => Path.Combine(DataDir, "logs");

        public LogLevel ParsedLogLevel
        {
            get
            {
                // Null falls back to "info". The input is trimmed and lowercased, so " WARN "
                // gives Warn, while any other text, such as "warning" or "trace", gives Info.
                switch ((LogLevel ?? "info").Trim().ToLowerInvariant())
                {
                    // The enum is qualified through Logging because, inside this class, LogLevel
                    // names the string property.
                    case "debug": return Logging.LogLevel.Debug;
                    case "warn": return Logging.LogLevel.Warn;
                    case "error": return Logging.LogLevel.Error;
                    default: return Logging.LogLevel.Info;
                }
            }
        }

        /// <summary>Hub URL + device code + token all populated = enough to even try connecting. UI gate only.</summary>
        public bool CanConnectHub => !string.IsNullOrWhiteSpace(HubUrl)
            && !string.IsNullOrWhiteSpace(DeviceCode)
            && !string.IsNullOrWhiteSpace(DeviceToken);

        /// <summary>Bilingual validation problems, empty if the config looks usable.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Validate()
        {
            var problems = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(HubUrl)
                && !HubUrl.StartsWith("ws://", System.StringComparison.OrdinalIgnoreCase)
                && !HubUrl.StartsWith("wss://", System.StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("hub_url 必须以 ws:// 或 wss:// 开头 / must start with ws:// or wss://:\"" + HubUrl + "\"");
            }
            // The match ignores case, so "Serial_AT" passes.
            if (!string.Equals(Provider, "serial_at", System.StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Provider, "dangdangmao_api", System.StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("provider 不认识 / unknown provider: \"" + Provider + "\"(serial_at | dangdangmao_api)");
            }
            // base_url is required only when that provider is selected.
            if (string.Equals(Provider, "dangdangmao_api", System.StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(Dangdangmao.BaseUrl))
            {
                problems.Add("dangdangmao.base_url 不能为空 / must not be empty(例如 http://127.0.0.1:11186)");
            }
            // Only PollMs is range-checked here; ConfigStore replaces non-positive intervals with
            // defaults on load.
            if (PollMs <= 0)
            {
                problems.Add("poll_ms 必须是正整数 / must be a positive integer");
            }
            return problems;
        }

        /// <summary>
        /// The round trip through ConfigStore.JsonOptions builds new nested objects, so editing the
        /// clone's lists does not touch the original, and DeviceToken is carried over in plain
        /// form. Computed properties such as StatePath are written but ignored on read. A null
        /// result falls back to a default config.
        /// </summary>
        public AppConfig Clone()
        {
            // JSON round-trip is the simplest faithful deep copy here.
            return System.Text.Json.JsonSerializer.Deserialize<AppConfig>(
                System.Text.Json.JsonSerializer.Serialize(this, ConfigStore.JsonOptions),
                ConfigStore.JsonOptions) ?? new AppConfig();
        }
    }
}
