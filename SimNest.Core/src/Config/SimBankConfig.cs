/*
 * Holds the SIM bank settings carried by AppConfig.SimBank and restored as a fresh default
 * instance when the file lacks them. As built by its initializer, ChannelMap compares keys
 * case-insensitively, so "com34" and "COM34" find the same channel.
 */
using System.Collections.Generic;

namespace SimNest.Core.Config
{
    /// <summary>SIM 卡池 / SIM bank settings.</summary>
    public sealed class SimBankConfig
    {
        /// <summary>Off by default.</summary>
        public bool Enabled { get; set; }

        /// <summary>Serial port the SIM bank is attached to.</summary>
        public string Port { get; set; } = "COM33";

        public int BaudRate { get; set; } = 115200;

        /// <summary>Channel count.</summary>
        public int Channels { get; set; } = 8;

        public int SlotsPerChannel { get; set; } = 32;

        /// <summary>Timeout for a single command.</summary>
        public int CommandTimeoutMs { get; set; } = 5000;

        /// <summary>Maps a COM port name (e.g. <c>"COM34"</c>) to a SIM bank channel.</summary>
        public Dictionary<string, int> ChannelMap { get; set; } = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
    }
}
