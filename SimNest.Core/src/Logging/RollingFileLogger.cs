/*
 * Writes log entries to one file per UTC day, keeps the newest entries in an in-memory ring, and
 * raises an event for each entry. Write filters by level and strips secrets via LogRedactor. Then,
 * under one lock, it adds the entry to the ring and appends it to disk, so ring order matches file
 * order. Oversized day files are renamed to time-stamped parts, and old files are pruned. Console
 * echo and the event run after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SimNest.Core.Logging
{
    /// <summary>One log entry as kept in the GUI ring.</summary>
    public sealed class LogEntry
    {
        public LogEntry(DateTime utc, LogLevel level, string message)
        {
            Utc = utc;
            Level = level;
            Message = message;
        }

        public DateTime Utc { get; }
        public LogLevel Level { get; }
        public string Message { get; }

        public override string ToString()
            => Utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
               + " " + Level.ToString().ToUpperInvariant().PadRight(5) + " " + Message;
    }

    /// <summary>
    /// Daily-rolling file logger: <c>&lt;logdir&gt;/simnest-YYYYMMDD.log</c>, size-rolled to time-stamped
    /// parts, pruned to <see cref="KeepFiles"/> files. Thread-safe; each entry is redacted before it
    /// is written or published.
    /// </summary>
    public sealed class RollingFileLogger : ILogger
    {
        private readonly string _dir;
        private readonly object _gate = new object();
        /// <summary>
        /// Bounded to RingSize, with the oldest entries falling off first.
        /// </summary>
        private readonly Queue<LogEntry> _ring = new Queue<LogEntry>();

        /// <summary>Creates the logger and its directory.</summary>
        public RollingFileLogger(string dir, LogLevel level = LogLevel.Info, bool echoToConsole = false,
                                 long maxBytes = 8L * 1024 * 1024, int keepFiles = 10, int ringSize = 2000)
        {
            _dir = dir;
            Level = level;
            EchoToConsole = echoToConsole;
            MaxBytes = maxBytes;
            KeepFiles = keepFiles;
            RingSize = ringSize;
            // A failure here is reported only to stderr, and later appends then fail silently
            // inside Append.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { Console.Error.WriteLine("log: 无法创建日志目录 / cannot create log dir " + dir + ": " + ex.Message); }
        }

        public LogLevel Level { get; set; }
        public bool EchoToConsole { get; set; }
        public long MaxBytes { get; }
        public int KeepFiles { get; }
        public int RingSize { get; }
        public string DirectoryPath => _dir;

        /// <summary>Raised once per written entry, after the file append, always outside the file lock.</summary>
        public event EventHandler<LogEntry>? EntryWritten;

        public void Debug(string message) { Write(LogLevel.Debug, message); }
        public void Info(string message) { Write(LogLevel.Info, message); }
        public void Warn(string message) { Write(LogLevel.Warn, message); }
        public void Error(string message) { Write(LogLevel.Error, message); }

        /// <summary>Snapshot of the in-memory ring, oldest first.</summary>
        public IReadOnlyList<LogEntry> Recent()
        {
            lock (_gate) return new List<LogEntry>(_ring);
        }

        /// <summary>The file a write at this instant would append to (<c>simnest-YYYYMMDD.log</c>).</summary>
        public string CurrentPath => Path.Combine(_dir, "simnest-" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

        private void Write(LogLevel level, string message)
        {
            // Entries below the current threshold are dropped before redaction or timestamping.
            if (level < Level) return;
            // Secrets are stripped once here, so the ring, the file, the console and subscribers
            // all see the same redacted text.
            var entry = new LogEntry(DateTime.UtcNow, level, LogRedactor.Strip(message));
            lock (_gate)
            {
                _ring.Enqueue(entry);
                while (_ring.Count > RingSize) _ring.Dequeue();
                Append(entry);
            }
            if (EchoToConsole) Console.WriteLine(entry.ToString());
            // A throwing subscriber is reported to stderr and cannot break the caller's logging
            // call.
            try { EntryWritten?.Invoke(this, entry); }
            catch (Exception ex) { Console.Error.WriteLine("log: 订阅者抛异常 / subscriber threw: " + ex.Message); }
        }

        private void Append(LogEntry entry)
        {
            try
            {
                // The file name is taken per write, so the first entry after UTC midnight starts a
                // new file.
                string path = CurrentPath;
                // The size check happens before appending, so a file can exceed MaxBytes by one
                // entry before it is rolled.
                if (File.Exists(path) && new FileInfo(path).Length >= MaxBytes) Rotate(path);
                File.AppendAllText(path, entry.ToString() + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception)
            {
                // Disk/permission failure must never take down the core.
            }
        }

        private void Rotate(string path)
        {
            // Time-of-day suffix after the date: HHmmssfff.
            string stamp = DateTime.UtcNow.ToString("HHmmssfff", CultureInfo.InvariantCulture);
            // The day's file is renamed to simnest-<date>-<HHmmssfff>.log, and the next append
            // recreates the base name. If the move fails, pruning is skipped and writing continues
            // to the oversized file.
            try { File.Move(path, Path.Combine(_dir, Path.GetFileNameWithoutExtension(path) + "-" + stamp + ".log")); }
            catch (IOException) { return; }
            try
            {
                var names = new List<string>(Directory.GetFiles(_dir, "simnest-*.log"));
                // The glob matches both day files and parts. Ordinal order puts older dates first,
                // and within one day the parts sort ahead of the base file because '-' sorts
                // before '.'.
                names.Sort(StringComparer.Ordinal);
                // Deletes from the front until KeepFiles remain, counting parts and day files
                // together.
                for (int i = 0; i < names.Count - KeepFiles; i++)
                {
                    File.Delete(names[i]);
                }
            }
            catch (Exception)
            {
                // A failed prune is not worth taking the logger down for.
            }
        }
    }
}
