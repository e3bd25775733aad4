/*
 * Keeps the agent's durable queue of received SMS not yet accepted upstream, a bounded memory of
 * acknowledged references and an inbox cursor, and stores them as one snake_case JSON file. Load
 * runs once at startup; Enqueue and SetCursor only mark the state dirty for FlushIfDirty to write
 * later, while Ack writes at once. One lock covers every read and change of the lists, and Save
 * snapshots under it but writes the file outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimNest.Core.Logging;
using SimNest.Core.Providers;

namespace SimNest.Core.State
{
    /// <summary>
    /// 代理的本地状态:待回传的短信队列和上游收件箱游标 —— 进程重启后还在。
    ///
    /// The agent's local state: the queue of SMS still owed to the upstream and the
    /// inbox cursor — it survives a process restart.
    /// </summary>
    public sealed class AgentState
    {
        /// <summary>格式版本 —— 读到不认识的版本就当空状态 / Format version; an unknown one is an empty state.</summary>
        public const int Version = 1;

        private readonly string _path;
        private readonly int _keepAckedRefs;
        private readonly ILogger? _log;
        /// <summary>
        /// Set by every change and cleared when Save takes its snapshot, which lets FlushIfDirty
        /// skip needless writes.
        /// </summary>
        private bool _dirty;
        private readonly object _gate = new object();
        private readonly object _saveGate = new object();
        private readonly List<SmsMessage> _pending = new List<SmsMessage>();
        /// <summary>
        /// Acknowledged references oldest first, so trimming can drop the oldest; _ackedSet holds
        /// the same strings for fast lookup, and the two must always change together.
        /// </summary>
        private readonly List<string> _ackedRefs = new List<string>();
        private readonly HashSet<string> _ackedSet = new HashSet<string>(StringComparer.Ordinal);

        public AgentState(string path, int keepAckedRefs = 5000, ILogger? log = null)
        {
            _path = path;
            // Zero or a negative value falls back to 5000.
            _keepAckedRefs = keepAckedRefs > 0 ? keepAckedRefs : 5000;
            _log = log;
        }

        /// <summary>下一次从收件箱列表开始 / Where the next inbox scan starts.</summary>
        public long? Cursor { get; private set; }

        /// <summary>还没回传的短信 / SMS still owed to the upstream.</summary>
        public IReadOnlyList<SmsMessage> Pending
        {
            // Returns a copy, so callers can iterate while other threads enqueue or acknowledge.
            get { lock (_gate) return _pending.ToArray(); }
        }

        /// <summary>队列长度 / Queue length.</summary>
        public int PendingCount
        {
            get { lock (_gate) return _pending.Count; }
        }

        /// <summary>
        /// 从磁盘读回来,坏文件就当空的 / Load from disk; an unreadable file is treated as empty.
        /// </summary>
        public AgentState Load()
        {
            StoredState? stored;
            try
            {
                var text = File.ReadAllText(_path, Encoding.UTF8);
                stored = JsonSerializer.Deserialize<StoredState>(text, JsonOptions);
            }
            catch (FileNotFoundException)
            {
                // A missing file or folder is a normal first run and starts empty without a
                // warning.
                return this;
            }
            catch (DirectoryNotFoundException)
            {
                return this;
            }
            catch (Exception e)
            {
                _log?.Warn("state: 无法读取,按空状态启动 / unreadable, starting empty: " + e.Message);
                return this;
            }

            // A file with another format version, or a literal null, is ignored rather than
            // converted; the next Save replaces it with whatever is then in memory.
            if (stored == null || stored.Version != Version)
            {
                _log?.Warn("state: 版本不认识 / unknown version " + (stored == null ? "null" : stored.Version.ToString(CultureInfo.InvariantCulture)) + ", starting empty");
                return this;
            }

            lock (_gate)
            {
                Cursor = stored.InboxCursor;
                _pending.Clear();
                foreach (var item in stored.Pending ?? new List<SmsMessage>())
                    if (item != null && !string.IsNullOrEmpty(item.Ref)) _pending.Add(item);
                _ackedRefs.Clear();
                _ackedSet.Clear();
                foreach (var reference in stored.AckedRefs ?? new List<string>())
                {
                    // Duplicates in the file are kept once; no trimming happens here, so the list
                    // can exceed the limit until the next Ack.
                    if (_ackedSet.Add(reference)) _ackedRefs.Add(reference);
                }
            }
            return this;
        }

        /// <summary>
        /// 写临时文件再换掉 / Save: write a temp file then replace.
        /// </summary>
        public void Save()
        {
            // One writer at a time, each with its own fresh snapshot: two saves at once (the
            // poller's flush and an ack) would share the temp file and an older snapshot could win.
            lock (_saveGate)
            {
                StoredState stored;
                lock (_gate)
                {
                    // The lists are copied under the lock so that serialising and writing do not block
                    // Enqueue and Ack.
                    stored = new StoredState
                    {
                        Version = Version,
                        UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                        InboxCursor = Cursor,
                        AckedRefs = new List<string>(_ackedRefs),
                        Pending = new List<SmsMessage>(_pending),
                    };
                    // Cleared before the write, so a change made during the write marks the state
                    // dirty again and is saved on the next flush.
                    _dirty = false;
                }

                var tmp = _path + ".tmp";
                try
                {
                    var dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(tmp, JsonSerializer.Serialize(stored, JsonOptions), Encoding.UTF8);
                    // File.Move cannot overwrite here, so the old file is deleted first and the
                    // finished temporary file then takes its place.
                    if (File.Exists(_path)) File.Delete(_path);
                    File.Move(tmp, _path);
                }
                catch (Exception e)
                {
                    // 盘写不了也不能让监听挂掉 / A failed write must not kill the loops. The state
                    // stays dirty, so the next flush tries again.
                    lock (_gate) _dirty = true;
                    _log?.Error("state: 写盘失败 / write failed: " + e.Message);
                }
            }
        }

        /// <summary>推进游标 / Move the inbox cursor.</summary>
        public void SetCursor(long? cursor)
        {
            lock (_gate)
            {
                // Setting the value it already has does not mark the state dirty.
                if (cursor == Cursor) return;
                Cursor = cursor;
                _dirty = true;
            }
        }

        /// <summary>这条引用已经应答过了 / Whether this reference was already acknowledged.</summary>
        public bool IsAcked(string reference)
        {
            lock (_gate) return _ackedSet.Contains(reference);
        }

        /// <summary>
        /// 把新收到的短信排进队列,已回传过的、已排队的都跳过 / Queue new SMS, skipping anything
        /// already acknowledged or already queued.
        /// </summary>
        public int Enqueue(IReadOnlyList<SmsMessage> items)
        {
            var added = 0;
            lock (_gate)
            {
                foreach (var item in items ?? new SmsMessage[0])
                {
                    if (item == null || string.IsNullOrEmpty(item.Ref)) continue;
                    // Skips references already acknowledged or already queued; a repeat within the
                    // same batch is also caught because its first copy was just added. For a batch
                    // A, B, A with A acknowledged, only B is queued.
                    if (_ackedSet.Contains(item.Ref)) continue;
                    var queued = false;
                    foreach (var existing in _pending)
                    {
                        if (string.Equals(existing.Ref, item.Ref, StringComparison.Ordinal)) { queued = true; break; }
                    }
                    if (queued) continue;
                    // A clone is stored, so later changes to the caller's object do not alter the
                    // queued message.
                    _pending.Add(item.Clone());
                    added++;
                }
                if (added > 0) _dirty = true;
            }
            return added;
        }

        /// <summary>
        /// 上游应答的 ref 出队,同时记下来 —— 还飞着的上报再回来也不会被排成新的一条
        /// / The references the upstream acknowledged leave the queue and are remembered,
        /// so a report still in flight cannot re-enter it as a new message.
        /// </summary>
        public int Ack(IReadOnlyList<string> refs)
        {
            if (refs == null || refs.Count == 0) return 0;
            int removed;
            lock (_gate)
            {
                var set = new HashSet<string>(refs, StringComparer.Ordinal);
                var before = _pending.Count;
                _pending.RemoveAll(item => set.Contains(item.Ref));
                removed = before - _pending.Count;
                // Every reference is remembered, even one that was never queued, so Enqueue
                // refuses it if a report of it arrives later.
                foreach (var reference in set)
                {
                    if (_ackedSet.Add(reference)) _ackedRefs.Add(reference);
                }
                // Drops the oldest entries from the list and the set: with a limit of 5000 and
                // 5003 entries, the first 3 are forgotten and could be queued again.
                if (_ackedRefs.Count > _keepAckedRefs)
                {
                    var dropped = _ackedRefs.Count - _keepAckedRefs;
                    for (var i = 0; i < dropped; i++) _ackedSet.Remove(_ackedRefs[i]);
                    _ackedRefs.RemoveRange(0, dropped);
                }
                _dirty = true;
            }
            // Saves at once instead of waiting for a flush; the result counts queue entries
            // removed, not references received.
            Save();
            return removed;
        }

        /// <summary>有改动才写盘 / Save only when there is something to save.</summary>
        public void FlushIfDirty()
        {
            bool dirty;
            lock (_gate) dirty = _dirty;
            if (dirty) Save();
        }

        /// <summary>
        /// SnakeCaseLower writes InboxCursor as inbox_cursor and AckedRefs as acked_refs; null
        /// values such as an unset cursor are left out, and key case is ignored on read.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
        };

        private sealed class StoredState
        {
            public int Version { get; set; }
            public string? UpdatedAt { get; set; }
            public long? InboxCursor { get; set; }
            public List<string>? AckedRefs { get; set; }
            public List<SmsMessage>? Pending { get; set; }
        }
    }
}
