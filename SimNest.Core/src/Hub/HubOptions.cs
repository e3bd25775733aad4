/*
 * Holds the settings for the hub link and the payload for one command result. Both are plain
 * property bags with defaults.
 */
using System;

namespace SimNest.Core.Hub
{
    /// <summary>Tunables for the hub link.</summary>
    public sealed class HubOptions
    {
        /// <summary>Hub base URL.</summary>
        public string HubUrl { get; set; } = string.Empty;
        public string DeviceCode { get; set; } = string.Empty;
        /// <summary>
        /// Strings default to empty, so an unset token or device code is "" rather than null.
        /// </summary>
        public string DeviceToken { get; set; } = string.Empty;
        public string Version { get; set; } = "1.0.0";
        /// <summary>Keepalive period.</summary>
        public int PingIntervalMs { get; set; } = 15000;
        /// <summary>
        /// No pong within this window means the link is dead. With the defaults, the pong window
        /// spans three ping periods (45000 / 15000).
        /// </summary>
        public int PongTimeoutMs { get; set; } = 45000;
        public int HelloTimeoutMs { get; set; } = 10000;
        public int ReconnectMinMs { get; set; } = 1000;
        public int ReconnectMaxMs { get; set; } = 30000;
        /// <summary>How long saved-but-unacked frames wait before a repeat.</summary>
        public int ResendIntervalMs { get; set; } = 20000;
        /// <summary>Soft cap on a forwarded batch.</summary>
        public int SmsBatchSize { get; set; } = 50;
    }

    /// <summary>One response half of a gateway command.</summary>
    public sealed class CmdDoneEventArgs : EventArgs
    {
        public long CmdId { get; set; }
        public bool Ok { get; set; }
        /// <summary>
        /// Has no initializer, unlike Type, so it stays null until set.
        /// </summary>
        public string Error { get; set; }
        public string Type { get; set; } = string.Empty;
    }
}
