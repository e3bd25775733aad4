/*
 * Keeps a table from phone number to COM port name and optional slot, keyed by the last ten digits
 * so that national and international forms of one number meet. Each public read goes through Load,
 * which rereads the JSON file when a path is set and otherwise copies the in-memory map. Each
 * change, one at a time, copies the map, updates it, swaps it into the cache under the lock and
 * rewrites the whole file, unless the file could not be read. The cached map is the fallback
 * whenever the file is missing or unreadable. CSV import feeds Remember row by row, and CSV export
 * reads All.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SimNest.Core.Logging;
using SimNest.Core.Ports;

namespace SimNest.Core.Numbers
{
    /// <summary>One remembered number.</summary>
    public sealed class NumberEntry
    {
        public string Msisdn { get; set; }
        public string Com { get; set; }
        /// <summary>
        /// Null when unknown; Lookup ignores entries whose slot is null or below 1.
        /// </summary>
        public int? Slot { get; set; }
        public string UpdatedAt { get; set; }
    }

    /// <summary>
    /// number -&gt; COM map, kept in a JSON file (or only in memory when no path is
    /// given). Every read reloads the file; every change rewrites it best-effort.
    /// </summary>
    public sealed class NumbersStore
    {
        private static readonly Regex NonDigits = new Regex(@"\D+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Properties are written in snake_case (msisdn, com, slot, updated_at, numbers) and read
        /// back case-insensitively.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
        };

        private readonly string? _path;
        private readonly ILogger? _log;
        private readonly object _gate = new object();
        /// <summary>
        /// One change at a time, from its Load to its Save, so none drops another's entry. Load
        /// takes it too.
        /// </summary>
        private readonly object _changeGate = new object();
        /// <summary>Set while the file exists but cannot be read, so Save does not write over it.</summary>
        private bool _unreadable;
        /// <summary>
        /// Holds the last map read or written. It is replaced whole rather than edited in place,
        /// and it is only touched under _gate.
        /// </summary>
        private Dictionary<string, NumberEntry> _numbers = new Dictionary<string, NumberEntry>(StringComparer.Ordinal);

        public NumbersStore(string? path, ILogger? log = null)
        {
            // An empty or blank path means memory-only mode; otherwise the path is resolved once
            // against the current directory at construction.
            _path = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
            _log = log;
        }

        public string? FilePath => _path;

        /// <summary>The numbering key: digits only, last 10 when longer.</summary>
        public static string PhoneKey(string? msisdn)
        {
            string digits = NonDigits.Replace(msisdn ?? string.Empty, string.Empty);
            if (digits.Length == 0) return string.Empty;
            // Example: "+86 138-0013-8000" and "13800138000" both give the key 3800138000.
            return digits.Length <= 10 ? digits : digits.Substring(digits.Length - 10);
        }

        /// <summary>Known COM for a number, null when unknown (the normal path); a hit requires a plausible slot.</summary>
        public NumberEntry? Lookup(string? msisdn)
        {
            string key = PhoneKey(msisdn);
            if (key.Length == 0) return null;
            if (!Load().TryGetValue(key, out var hit)) return null;
            // Entries missing a COM, or lacking a slot of 1 or more, read as unknown, so the
            // caller treats the number as new.
            if (hit == null || string.IsNullOrEmpty(hit.Com)) return null;
            if (hit.Slot == null || hit.Slot.Value < 1) return null;
            return new NumberEntry
            {
                Msisdn = string.IsNullOrEmpty(hit.Msisdn) ? msisdn! : hit.Msisdn,
                Com = ComName.Normalize(hit.Com),
                Slot = hit.Slot,
                UpdatedAt = hit.UpdatedAt,
            };
        }

        /// <summary>Remember number -&gt; com (+slot when known); a null slot keeps the old one.</summary>
        public NumberEntry? Remember(string? msisdn, string? com, int? slot)
        {
            string key = PhoneKey(msisdn);
            string normalized = ComName.Normalize(com);
            if (key.Length == 0 || normalized.Length == 0) return null;

            lock (_changeGate)
            {
                // Load returns a copy, so other readers only see the new entry once the map is
                // swapped into the cache below.
                var map = Load();
                map.TryGetValue(key, out var existing);
                var entry = new NumberEntry
                {
                    Msisdn = (msisdn ?? string.Empty).Trim(),
                    Com = normalized,
                    Slot = slot ?? existing?.Slot,
                    UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                };
                lock (_gate)
                {
                    map[key] = entry;
                    _numbers = map;
                }
                // Written after the cache lock is released. A write failure is only logged, and
                // the cached map still holds the change.
                Save(map);
                return entry;
            }
        }

        /// <summary>All entries, for inspection/export (sorted by com).</summary>
        public IReadOnlyList<NumberEntry> All()
        {
            var list = new List<NumberEntry>(Load().Values);
            // Sorted by COM, ordinal and case-insensitive; entries with the same COM come in no
            // guaranteed order.
            list.Sort((a, b) => string.Compare(a.Com, b.Com, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Seed from csv lines "msisdn,com,slot" (slot optional). Returns rows
        /// imported.
        /// </summary>
        public int ImportCsv(string? text)
        {
            int count = 0;
            foreach (string raw in (text ?? string.Empty).Split('\n'))
            {
                // Handles both LF and CRLF line endings.
                string line = raw.Trim().TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] parts = line.Split(',');
                if (parts.Length < 2) continue;
                // Rows whose first field has no digits are skipped. This drops the header line
                // that ExportCsv writes, so an export can be imported back.
                if (PhoneKey(parts[0]).Length == 0) continue;
                int? slot = null;
                // A missing or unparsable slot becomes null, which keeps any stored slot.
                if (parts.Length >= 3 && int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s))
                    slot = s;
                // Each accepted row runs a full Load and Save, so the file is rewritten once per
                // row. The updated_at column is ignored and replaced by the import time.
                if (Remember(parts[0].Trim(), parts[1].Trim(), slot) != null) count++;
            }
            return count;
        }

        /// <summary>The whole table as csv.</summary>
        public string ExportCsv()
        {
            var sb = new StringBuilder("msisdn,com,slot,updated_at\n");
            foreach (var entry in All())
                sb.Append(entry.Msisdn).Append(',').Append(entry.Com).Append(',')
                  .Append(entry.Slot?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append(',')
                  .Append(entry.UpdatedAt).Append('\n');
            return sb.ToString();
        }

        private Dictionary<string, NumberEntry> Load()
        {
            if (_path == null)
            {
                // In memory-only mode a copy is handed back, so callers can change it without
                // touching the cache.
                lock (_gate) return new Dictionary<string, NumberEntry>(_numbers, StringComparer.Ordinal);
            }
            // Under the change lock, so a read never meets a write half done and the flag belongs
            // to the change that reads it.
            lock (_changeGate)
            {
                try
                {
                    string text = File.ReadAllText(_path, Encoding.UTF8);
                    var file = JsonSerializer.Deserialize<NumbersFile>(text, JsonOptions);
                    var map = file?.Numbers ?? new Dictionary<string, NumberEntry>(StringComparer.Ordinal);
                    // A successful read replaces the cache, and a JSON null document yields an
                    // empty map.
                    lock (_gate) _numbers = new Dictionary<string, NumberEntry>(map, StringComparer.Ordinal);
                    _unreadable = false;
                }
                catch (FileNotFoundException) { _unreadable = false; /* first run: empty map */ }
                catch (DirectoryNotFoundException) { _unreadable = false; /* first run: empty map */ }
                catch (Exception ex)
                {
                    // On a bad read the cache is kept, so lookups keep working from the last good
                    // contents, and the file is left as it is for repair.
                    _unreadable = true;
                    _log?.Warn("numbers: 号码表读不动 / cannot read " + _path + ": " + ex.Message);
                }
            }
            // Always returns a copy, so callers may edit the result freely.
            lock (_gate) return new Dictionary<string, NumberEntry>(_numbers, StringComparer.Ordinal);
        }

        private void Save(Dictionary<string, NumberEntry> numbers)
        {
            if (_path == null || _unreadable) return;
            try
            {
                string? dir = Path.GetDirectoryName(_path);
                // Creates missing parent folders so that the first save to a new location
                // succeeds.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var file = new NumbersFile
                {
                    UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    Numbers = numbers,
                };
                // Rewrites the whole table with a file-level timestamp and a trailing newline.
                string text = JsonSerializer.Serialize(file, JsonOptions) + "\n";
                File.WriteAllText(_path, text, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _log?.Warn("numbers: 号码表写不动 / cannot write " + _path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Shape of the JSON file: a top-level updated_at plus the numbers object keyed by
        /// PhoneKey.
        /// </summary>
        private sealed class NumbersFile
        {
            public string UpdatedAt { get; set; }
            public Dictionary<string, NumberEntry> Numbers { get; set; }
        }
    }
}
