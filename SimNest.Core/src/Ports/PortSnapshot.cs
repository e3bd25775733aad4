/*
 * Holds one modem slot's last known state as a mutable record, with defaults for a slot that has
 * not been scanned yet. It also offers a copy and a change key. Clone makes a memberwise copy;
 * every field is a string, bool or (nullable) int, so the copy shares no mutable state with the
 * original. Fingerprint joins a subset of the fields with '|'. Two snapshots that differ only in
 * fields left out of that subset therefore produce the same key.
 */
using System;

namespace SimNest.Core.Ports
{
    /// <summary>
    /// A single slot's last-known state.
    /// </summary>
    public sealed class PortSnapshot
    {
        public string Com { get; set; } = string.Empty;
        public string Status { get; set; } = "offline";
        public string StateText { get; set; } = "init";
        public bool Enabled { get; set; } = true;
        public int? Index { get; set; }
        public int? Signal { get; set; }

        public string Iccid { get; set; }

        public string Imsi { get; set; }
        public string Msisdn { get; set; }
        public string Imei { get; set; }
        public string Carrier { get; set; }
        public string Country { get; set; }
        public int? Slot { get; set; }
        public string ModuleModel { get; set; }
        public string Path { get; set; }
        public string Operator { get; set; }
        public string LastSmsAt { get; set; }
        public int SmsInCount { get; set; }
        public int SmsOutCount { get; set; }
        public int ErrorCount { get; set; }
        public string LastError { get; set; }

        public PortSnapshot Clone()
        {
            return (PortSnapshot)MemberwiseClone();
        }

        /// <summary>
        /// Identity and radio fields joined into one string,
        /// used to decide whether a rescan is worth re-rendering.
        /// </summary>
        public string Fingerprint()
        {
            // Nulls become empty strings and numbers use invariant culture, so the key is the same
            // on every locale. Enabled, StateText, ModuleModel, Path, Operator, LastSmsAt, the
            // counters and LastError are not part of the key, so a change to any of them alone
            // leaves it unchanged.
            return string.Join("|",
                Com,
                Index?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                Status,
                Signal?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                Iccid ?? string.Empty,
                Imsi ?? string.Empty,
                Msisdn ?? string.Empty,
                Slot?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                Imei ?? string.Empty,
                Carrier ?? string.Empty,
                Country ?? string.Empty);
        }
    }
}
