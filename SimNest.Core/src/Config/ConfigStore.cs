/*
 * Loads and saves the settings file. Load reads the JSON into a private StoredConfig, maps it to
 * AppConfig with defaults for missing or non-positive values, then unprotects the stored token.
 * Any read or parse failure returns a default config instead of throwing. Save does the reverse,
 * protecting the token through the IDataProtector before writing through a temporary file. Both
 * pass the token to LogRedactor.RegisterSecret, and AppConfig.Clone reuses the same JsonOptions so
 * copies match the file format.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimNest.Core.Logging;
using SimNest.Core.Providers.SerialAt;

namespace SimNest.Core.Config
{
    /// <summary>
    /// Reads/writes the JSON config file. The device token never lands in that JSON in
    /// plaintext: it's protected by <see cref="IDataProtector"/> under
    /// <c>device_token_protected</c> on save and decrypted back into
    /// <see cref="AppConfig.DeviceToken"/> on load.
    /// </summary>
    public sealed class ConfigStore
    {
        // snake_case keys on disk.
        internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
        };

        /// <summary>
        /// Fixed at construction; Load and Save always use this file and its ".tmp" sibling.
        /// </summary>
        private readonly string _path;
        private readonly IDataProtector _protector;
        private readonly ILogger? _log;

        public ConfigStore(string path, IDataProtector protector, ILogger? log = null)
        {
            _path = path;
            _protector = protector;
            _log = log;
        }

        public string FilePath => _path;

        public static string DefaultDataDir()
        {
            // If the special folder resolves to empty, the temp directory is used so a data path
            // can still be built.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root))
            {
                root = System.IO.Path.GetTempPath();
            }
            return System.IO.Path.Combine(root, "SimNest");
        }

        public static string DefaultConfigPath()
        {
            return System.IO.Path.Combine(DefaultDataDir(), "config.json");
        }

        /// <summary>Missing file = fresh install; unreadable/garbled = logged and defaulted.</summary>
        public AppConfig Load()
        {
            // The default DataDir is the folder holding the config file: a path ending in
            // SimNest\config.json gives that SimNest folder. GetDirectoryName returns null for a
            // root path, and DefaultDataDir is used then.
            var config = new AppConfig { DataDir = System.IO.Path.GetDirectoryName(_path) ?? DefaultDataDir() };

            string text;
            try
            {
                text = File.ReadAllText(_path, Encoding.UTF8);
            }
            catch (FileNotFoundException)
            {
                // A missing file or folder counts as a first run and returns defaults without
                // logging. These early returns carry no token, so RegisterSecret is not called on
                // them.
                return config;
            }
            catch (DirectoryNotFoundException)
            {
                return config;
            }
            catch (Exception ex)
            {
                // Any other read failure, such as denied access, is logged as a warning and also
                // yields defaults.
                _log?.Warn("config: 读不动,按默认值启动 / unreadable, using defaults: " + ex.Message);
                return config;
            }

            StoredConfig? stored;
            try
            {
                // Names match case-insensitively but underscores still matter, so hub_url and
                // HUB_URL load while hubUrl does not.
                stored = JsonSerializer.Deserialize<StoredConfig>(text, JsonOptions);
            }
            catch (JsonException ex)
            {
                _log?.Error("config: 不是合法 JSON,按默认值启动 / invalid JSON, using defaults: " + ex.Message);
                return config;
            }

            // A file holding the literal null deserializes to null and is treated like a missing
            // file.
            if (stored == null)
            {
                return config;
            }

            config = stored.ToConfig();
            // A saved empty or absent data_dir falls back to the config file's folder, as at the
            // start of Load.
            if (string.IsNullOrEmpty(config.DataDir))
            {
                config.DataDir = System.IO.Path.GetDirectoryName(_path) ?? DefaultDataDir();
            }
            // Without a stored protected token, DeviceToken stays null.
            if (!string.IsNullOrEmpty(stored.DeviceTokenProtected))
            {
                try
                {
                    // On failure the exception is caught, DeviceToken stays null and the rest of
                    // the config is still returned, so CanConnectHub is false until a token is
                    // entered again.
                    config.DeviceToken = _protector.Unprotect(stored.DeviceTokenProtected!);
                }
                catch (Exception ex)
                {
                    // e.g. the config was moved to another Windows user profile.
                    _log?.Error("config: device token 解密失败(换过 Windows 用户?请在设置页重填)/ cannot decrypt device token: " + ex.Message);
                }
            }

            // Reached on every successful parse, whether or not a token was recovered.
            LogRedactor.RegisterSecret(config.DeviceToken);
            return config;
        }

        /// <summary>Writes via a temp file. The token, if present, is protected before it touches disk.</summary>
        public void Save(AppConfig config)
        {
            // From never sets DeviceTokenProtected. With an empty token, the key stays null and
            // WhenWritingNull omits it, so any earlier protected token disappears from the file.
            var stored = StoredConfig.From(config);
            if (!string.IsNullOrEmpty(config.DeviceToken))
            {
                // Protection runs before any file is touched, so a throwing protector leaves the
                // existing file unchanged.
                stored.DeviceTokenProtected = _protector.Protect(config.DeviceToken!);
            }

            var dir = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var tmp = _path + ".tmp";
            // The full JSON goes to the temporary file first, so a failure while writing leaves
            // the old config in place.
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored, JsonOptions), Encoding.UTF8);
            // File.Move in .NET Standard 2.0 has no overwrite option and throws when the target
            // exists, so the old file is deleted first. Between the two calls, only the .tmp file
            // holds the config.
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
            File.Move(tmp, _path);
            // Called after the write, so a newly entered token is passed on as well.
            LogRedactor.RegisterSecret(config.DeviceToken);
        }

        /// <summary>Same shape as <see cref="AppConfig"/> plus the protected token. Kept separate so the config/UI model is independent from the on-disk JSON.</summary>
        private sealed class StoredConfig
        {
            public string? HubUrl { get; set; }
            public string? DeviceCode { get; set; }
            public string? DeviceTokenProtected { get; set; }
            public string? Provider { get; set; }
            /// <summary>
            /// Plain ints, so a key missing from the file reads as 0, which ToConfig then replaces
            /// through Positive.
            /// </summary>
            public int PollMs { get; set; }
            public int PortsFullIntervalMs { get; set; }
            public int PingIntervalMs { get; set; }
            public int PongTimeoutMs { get; set; }
            public int HelloTimeoutMs { get; set; }
            public int ReconnectMinMs { get; set; }
            public int ReconnectMaxMs { get; set; }
            public int ResendIntervalMs { get; set; }
            public int SmsBatchSize { get; set; }
            public int AckedRefsKeep { get; set; }
            public string? LogLevel { get; set; }
            public string? UpdateUrl { get; set; }
            /// <summary>
            /// A missing key takes AppConfig's default: start_with_windows off, minimize_to_tray
            /// on.
            /// </summary>
            public bool StartWithWindows { get; set; }
            public bool MinimizeToTray { get; set; } = true;
            public string? Language { get; set; }
            public string? DataDir { get; set; }
            /// <summary>
            /// Nested sections reuse the model's own classes, so missing keys inside them keep
            /// those classes' initializer defaults.
            /// </summary>
            public SerialAtConfig? SerialAt { get; set; }
            public SimBankConfig? SimBank { get; set; }
            public SimNest.Core.Providers.DangdangmaoOptions? Dangdangmao { get; set; }
            public TaskRuleConfig? Tasks { get; set; }

            /// <summary>
            /// Nested objects are assigned by reference, not copied. The protected token is left
            /// for Save to fill in.
            /// </summary>
            public static StoredConfig From(AppConfig config)
            {
                return new StoredConfig
                {
                    HubUrl = config.HubUrl,
                    DeviceCode = config.DeviceCode,
                    Provider = config.Provider,
                    PollMs = config.PollMs,
                    PortsFullIntervalMs = config.PortsFullIntervalMs,
                    PingIntervalMs = config.PingIntervalMs,
                    PongTimeoutMs = config.PongTimeoutMs,
                    HelloTimeoutMs = config.HelloTimeoutMs,
                    ReconnectMinMs = config.ReconnectMinMs,
                    ReconnectMaxMs = config.ReconnectMaxMs,
                    ResendIntervalMs = config.ResendIntervalMs,
                    SmsBatchSize = config.SmsBatchSize,
                    AckedRefsKeep = config.AckedRefsKeep,
                    LogLevel = config.LogLevel,
                    UpdateUrl = config.UpdateUrl,
                    StartWithWindows = config.StartWithWindows,
                    MinimizeToTray = config.MinimizeToTray,
                    Language = config.Language,
                    DataDir = config.DataDir,
                    SerialAt = config.SerialAt,
                    SimBank = config.SimBank,
                    Dangdangmao = config.Dangdangmao,
                    Tasks = config.Tasks,
                };
            }

            public AppConfig ToConfig()
            {
                // A fresh AppConfig supplies the defaults, so they are defined only in the
                // AppConfig initializers.
                var defaults = new AppConfig();
                // An empty or whitespace provider falls back to serial_at. Null strings take
                // defaults, but an empty log_level or language is kept as is; ParsedLogLevel then
                // reads an empty level as Info.
                return new AppConfig
                {
                    HubUrl = HubUrl ?? string.Empty,
                    DeviceCode = DeviceCode ?? string.Empty,
                    Provider = string.IsNullOrWhiteSpace(Provider) ? defaults.Provider : Provider!,
                    PollMs = Positive(PollMs, defaults.PollMs),
                    PortsFullIntervalMs = Positive(PortsFullIntervalMs, defaults.PortsFullIntervalMs),
                    PingIntervalMs = Positive(PingIntervalMs, defaults.PingIntervalMs),
                    PongTimeoutMs = Positive(PongTimeoutMs, defaults.PongTimeoutMs),
                    HelloTimeoutMs = Positive(HelloTimeoutMs, defaults.HelloTimeoutMs),
                    ReconnectMinMs = Positive(ReconnectMinMs, defaults.ReconnectMinMs),
                    ReconnectMaxMs = Positive(ReconnectMaxMs, defaults.ReconnectMaxMs),
                    ResendIntervalMs = Positive(ResendIntervalMs, defaults.ResendIntervalMs),
                    SmsBatchSize = Positive(SmsBatchSize, defaults.SmsBatchSize),
                    AckedRefsKeep = Positive(AckedRefsKeep, defaults.AckedRefsKeep),
                    LogLevel = LogLevel ?? defaults.LogLevel,
                    UpdateUrl = UpdateUrl ?? defaults.UpdateUrl,
                    StartWithWindows = StartWithWindows,
                    MinimizeToTray = MinimizeToTray,
                    Language = Language ?? defaults.Language,
                    DataDir = DataDir ?? string.Empty,
                    SerialAt = SerialAt ?? new SerialAtConfig(),
                    SimBank = SimBank ?? new SimBankConfig(),
                    Dangdangmao = Dangdangmao ?? new SimNest.Core.Providers.DangdangmaoOptions(),
                    Tasks = Tasks ?? new TaskRuleConfig(),
                };
            }

            /// <summary>
            /// For example, poll_ms 0 or -5 becomes 5000, while 2000 is kept.
            /// </summary>
            private static int Positive(int value, int fallback)
            {
                return value > 0 ? value : fallback;
            }
        }
    }
}
