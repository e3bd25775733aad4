/*
 * Settings for the client-side automation rules, carried by AppConfig.Tasks and restored as a
 * fresh default instance when the file lacks them. Each rule stays off until its flag is set, and
 * its numeric defaults come only from these initializers.
 */
namespace SimNest.Core.Config
{
    /// <summary>客户端自动化规则 / client-side automation rules, checked every <see cref="CheckIntervalMs"/>.</summary>
    public sealed class TaskRuleConfig
    {
        /// <summary>无信号重启 — per-port: if signal doesn't come up within <see cref="NoSignalSeconds"/>, restart the port, up to <see cref="NoSignalMaxRetries"/> attempts. Off by default.</summary>
        public bool RestartOnNoSignal { get; set; }

        /// <summary>
        /// Seconds, not milliseconds, unlike most intervals in this configuration.
        /// </summary>
        public int NoSignalSeconds { get; set; } = 300;

        public int NoSignalMaxRetries { get; set; } = 3;

        /// <summary>无短信重启 — per-port: if no SMS has been received for <see cref="NoSmsHours"/> hours, restart the port. Off by default.</summary>
        public bool RestartOnNoSms { get; set; }

        /// <summary>
        /// Hours, while RotateMinutes uses minutes and CheckIntervalMs uses milliseconds.
        /// </summary>
        public int NoSmsHours { get; set; } = 6;

        /// <summary>定时换卡 — every <see cref="RotateMinutes"/> minutes, rotate the SIM. Off by default.</summary>
        public bool RotateSim { get; set; }

        public int RotateMinutes { get; set; } = 60;

        /// <summary>How often the rule check itself runs.</summary>
        public int CheckIntervalMs { get; set; } = 30000;
    }
}
