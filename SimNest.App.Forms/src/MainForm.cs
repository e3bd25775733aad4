/*
 * Desktop window for the SimNest client: it shows and drives a ClientAgent through one tab per
 * area (overview, ports, SMS, sending, number reading, USSD, SIM bank, task rules, settings, logs,
 * updates) plus a tray icon. Agent, provider and logger events arrive through Ui, which moves them
 * onto the UI thread and drops them once the form is exiting or has no handle; OnHandleCreated
 * then redraws from the agent's current state. _portRows and _smsRows are the in-memory lists the
 * grids are redrawn from, and the port pickers, summary, port export and diagnostics also read
 * _portRows. Settings are read into a cloned AppConfig and validated, then written into the live
 * config, saved through ConfigStore and followed by a Hub reconnect. Button and Guarded wrap user
 * actions so that exceptions become an event line and a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SimNest.App.Windows;
using SimNest.Core.Agent;
using SimNest.Core.Config;
using SimNest.Core.Logging;
using SimNest.Core.Pdu;
using SimNest.Core.Ports;
using SimNest.Core.Providers;
using SimNest.Core.Update;

namespace SimNest.App.Forms
{
    /// <summary>
    /// Dispose releases only the clock and tray icon; the agent, store and logger handed to the
    /// constructor are not disposed here.
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly ClientAgent _agent;
        private readonly ConfigStore _store;
        private readonly RollingFileLogger _logger;

        /// <summary>
        /// Number of messages counted by AddSms since the day held in _smsDay. The reset happens
        /// inside AddSms, so after midnight the summary keeps the previous day's figure until the
        /// next message arrives.
        /// </summary>
        private int _smsToday;
        private DateTime _smsDay = DateTime.Today;
        /// <summary>
        /// Set by ExitApp and by any close that is not turned into a hide. Once true, Ui drops
        /// every callback and OnFormClosing no longer cancels the close.
        /// </summary>
        private bool _exiting;

        /// <summary>
        /// Not part of the form's Controls, so Dispose releases it explicitly; while visible it
        /// keeps the app reachable after the window is hidden to the tray.
        /// </summary>
        private readonly NotifyIcon _tray = new NotifyIcon();
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };

        // --- overview ---
        private readonly Label _hubStatus = new Label { AutoSize = true, Font = new Font(DefaultFont, FontStyle.Bold) };
        /// <summary>
        /// A MaximumSize height of 0 puts no limit on height, so with AutoSize the text wraps at
        /// 760 pixels and grows downward. UpdateSummary rewrites it on every clock tick.
        /// </summary>
        private readonly Label _summary = new Label { AutoSize = true, MaximumSize = new Size(760, 0) };
        /// <summary>
        /// Newest event first; AddEvent keeps at most 500 lines.
        /// </summary>
        private readonly ListBox _events = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };

        // --- ports ---
        private readonly DataGridView _ports = new DataGridView();
        /// <summary>
        /// Copy of the last port list the grid was drawn from. RenderPorts sorts it in place, so
        /// after any render its order is by Index, and the combos, CSV export and diagnostics
        /// follow that order.
        /// </summary>
        private readonly List<PortSnapshot> _portRows = new List<PortSnapshot>();
        /// <summary>
        /// Starts true. Read by Mask, so it affects the ports and SMS grids, the send log, the
        /// number table and the CSV exports; the ports toolbar flips it.
        /// </summary>
        private bool _maskNumbers = true;

        // --- sms ---
        private readonly DataGridView _inbox = new DataGridView();
        /// <summary>
        /// Received messages, newest first, capped at 2000 by AddSms. The SMS filter only hides
        /// rows in the grid; it never removes entries from this list.
        /// </summary>
        private readonly List<SmsMessage> _smsRows = new List<SmsMessage>();
        private readonly TextBox _smsFilter = new TextBox { Dock = DockStyle.Fill };

        // --- send ---
        private readonly ComboBox _sendPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        private readonly TextBox _sendTo = new TextBox { Width = 220 };
        private readonly TextBox _sendBody = new TextBox { Multiline = true, Height = 120, Width = 560, ScrollBars = ScrollBars.Vertical };
        private readonly Label _sendPreview = new Label { AutoSize = true, ForeColor = Color.DimGray };
        private readonly TextBox _sendLog = new TextBox { Multiline = true, ReadOnly = true, Height = 160, Width = 720, ScrollBars = ScrollBars.Vertical };

        // --- numbers ---
        private readonly DataGridView _numbers = new DataGridView();
        /// <summary>
        /// Optional known number used to seed mutual-SMS number reading; an empty box passes no
        /// seed at all.
        /// </summary>
        private readonly TextBox _numberSeed = new TextBox { Width = 220 };

        // --- ussd ---
        private readonly ComboBox _ussdPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        /// <summary>
        /// Not a drop-down list, so the user can type any code; RunUssdAsync reads its Text rather
        /// than SelectedItem.
        /// </summary>
        private readonly ComboBox _ussdCode = new ComboBox { Width = 220 };
        private readonly TextBox _ussdResult = new TextBox { Multiline = true, ReadOnly = true, Height = 220, Width = 720, ScrollBars = ScrollBars.Vertical };

        // --- sim bank ---
        private readonly Label _bankStatus = new Label { AutoSize = true };
        private readonly DataGridView _bankGrid = new DataGridView();
        /// <summary>
        /// A value of 0 is passed to the SIM bank as a null channel and reported as "all" in the
        /// event line.
        /// </summary>
        private readonly NumericUpDown _bankChannel = new NumericUpDown { Minimum = 0, Maximum = 64, Width = 60 };
        private readonly NumericUpDown _bankSlot = new NumericUpDown { Minimum = 0, Maximum = 256, Width = 70 };

        // --- settings ---
        private readonly TextBox _cfgHubUrl = new TextBox { Width = 380 };
        private readonly TextBox _cfgDevice = new TextBox { Width = 220 };
        /// <summary>
        /// Never filled from the config, so the stored token is not shown; an empty box on save
        /// keeps the stored token.
        /// </summary>
        private readonly TextBox _cfgToken = new TextBox { Width = 380, UseSystemPasswordChar = true };
        private readonly Label _cfgTokenState = new Label { AutoSize = true, ForeColor = Color.DimGray };
        private readonly ComboBox _cfgProvider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        private readonly TextBox _cfgFilter = new TextBox { Width = 380 };
        private readonly TextBox _cfgExclude = new TextBox { Width = 380 };
        private readonly CheckBox _cfgSimBank = new CheckBox { Text = "启用卡池 / enable SIM bank", AutoSize = true };
        private readonly TextBox _cfgSimBankPort = new TextBox { Width = 120 };
        private readonly CheckBox _cfgAutoStart = new CheckBox { Text = "开机自启(--headless)/ start with Windows", AutoSize = true };
        private readonly CheckBox _cfgTray = new CheckBox { Text = "关闭窗口时最小化到托盘 / minimize to tray", AutoSize = true };
        private readonly ComboBox _cfgLogLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        private readonly TextBox _cfgUpdateUrl = new TextBox { Width = 380 };

        // --- tasks ---
        private readonly CheckBox _ruleNoSignal = new CheckBox { Text = "无信号自动重启口 / restart on no signal", AutoSize = true };
        private readonly NumericUpDown _ruleNoSignalSec = new NumericUpDown { Minimum = 30, Maximum = 86400, Width = 90 };
        private readonly NumericUpDown _ruleNoSignalRetry = new NumericUpDown { Minimum = 1, Maximum = 20, Width = 60 };
        private readonly CheckBox _ruleNoSms = new CheckBox { Text = "长时间无短信自动重启口 / restart on no sms", AutoSize = true };
        private readonly NumericUpDown _ruleNoSmsHours = new NumericUpDown { Minimum = 1, Maximum = 240, Width = 70 };
        private readonly CheckBox _ruleRotate = new CheckBox { Text = "定时切到下一张卡 / rotate SIM", AutoSize = true };
        private readonly NumericUpDown _ruleRotateMin = new NumericUpDown { Minimum = 1, Maximum = 10080, Width = 80 };

        // --- logs ---
        private readonly ListBox _logView = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };

        // --- update ---
        private readonly Label _updateState = new Label { AutoSize = true, MaximumSize = new Size(700, 0) };

        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so its handler can touch controls without
        /// going through Ui.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = 1000 };

        /// <summary>
        /// Builds every page, fills the settings controls, subscribes to agent and logger events,
        /// then draws the current state and starts the one-second summary clock.
        /// </summary>
        public MainForm(ClientAgent agent, ConfigStore store, RollingFileLogger logger)
        {
            _agent = agent;
            _store = store;
            _logger = logger;

            Text = "SimNest 客户端 / Client " + ClientAgent.Version;
            Width = 1180;
            Height = 760;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 600);

            // BuildUi must run before LoadConfigIntoUi: SettingsPage adds the provider and
            // log-level items that LoadConfigIntoUi then selects from.
            BuildUi();
            BuildTray();
            LoadConfigIntoUi();

            // Agent events may be raised off the UI thread, so each handler goes through Ui;
            // anything raised before the handle exists is dropped and made up for in
            // OnHandleCreated.
            _agent.PortsUpdated += (s, ports) => Ui(() => UpdatePorts(ports));
            _agent.PortChanged += (s, port) => Ui(() => UpdateOnePort(port));
            _agent.SmsReceived += (s, sms) => Ui(() => AddSms(sms));
            _agent.ConnectionChanged += (s, connected) => Ui(() => UpdateHubStatus(connected));
            // An auth failure marks the Hub as disconnected in the status line and tells the user
            // to re-enter the token on the settings page.
            _agent.AuthFailed += (s, message) => Ui(() =>
            {
                UpdateHubStatus(false);
                AddEvent("error", "Hub 拒绝鉴权 / authentication rejected —— 去设置页重填 token");
            });
            // Provider events carry their own level string, which AddEvent puts in brackets in
            // front of the type and message.
            _agent.Provider.EventRaised += (s, value) => Ui(() => AddEvent(value.Level, value.Type + " " + value.Message));
            _logger.EntryWritten += (s, entry) => Ui(() => AppendLog(entry));

            // Replays the logger's recent entries; AppendLog inserts each at the top, so the last
            // entry returned by Recent ends up first in the view.
            foreach (var entry in _logger.Recent())
            {
                AppendLog(entry);
            }

            // Called directly rather than through Ui, because Ui would drop these calls while the
            // handle does not exist yet.
            UpdateHubStatus(_agent.Connected);
            UpdatePorts(_agent.Poller.LastPorts);

            // Refreshes counters that change without an event of their own, such as the unacked
            // count and the SIM bank state.
            _clock.Tick += (s, e) => UpdateSummary();
            _clock.Start();
        }

        /// <summary>
        /// Redraws hub status and ports once the handle exists, covering any updates that Ui
        /// dropped before it was created.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateHubStatus(_agent.Connected);
            UpdatePorts(_agent.Poller.LastPorts);
        }

        /// <summary>
        /// Runs an action on the UI thread: inline when already on it, otherwise posted with
        /// BeginInvoke without waiting. Calls made while exiting, after disposal or before the
        /// handle exists are dropped.
        /// </summary>
        private void Ui(Action action)
        {
            if (_exiting || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // The handle can be destroyed between the check above and the call, so disposal and
            // invalid-operation exceptions from Invoke are swallowed and the update is lost.
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        // ------------------------------------------------------------------
        // Layout helpers
        // ------------------------------------------------------------------
        private static Label Caption(string text)
        {
            // Label for use in a Row; the larger top margin lowers the text relative to the
            // controls beside it.
            return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 7, 3, 3) };
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            // Lays the given controls out left to right on one line without wrapping, sized to its
            // content.
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
            panel.Controls.AddRange(controls);
            return panel;
        }

        private static TableLayoutPanel Page()
        {
            // Single-column table: each Controls.Add stacks a new row beneath the previous one,
            // and AutoScroll adds scroll bars when the page is taller than the tab.
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new Padding(12) };
        }

        /// <summary>
        /// Returns the number masked by LogRedactor while _maskNumbers is set, otherwise unchanged;
        /// null becomes an empty string in both cases.
        /// </summary>
        private string Mask(string msisdn)
        {
            return _maskNumbers ? LogRedactor.MaskMsisdn(msisdn ?? string.Empty) : msisdn ?? string.Empty;
        }

        // ------------------------------------------------------------------
        // Pages
        // ------------------------------------------------------------------
        private void BuildUi()
        {
            // The order here fixes the tab indexes used by the ports context menu: Overview 0,
            // Ports 1, SMS 2, Send 3, Numbers 4, USSD 5.
            _tabs.TabPages.Add(OverviewPage());
            _tabs.TabPages.Add(PortsPage());
            _tabs.TabPages.Add(SmsPage());
            _tabs.TabPages.Add(SendPage());
            _tabs.TabPages.Add(NumbersPage());
            _tabs.TabPages.Add(UssdPage());
            _tabs.TabPages.Add(SimBankPage());
            _tabs.TabPages.Add(TasksPage());
            _tabs.TabPages.Add(SettingsPage());
            _tabs.TabPages.Add(LogsPage());
            _tabs.TabPages.Add(UpdatePage());
            Controls.Add(_tabs);
        }

        /// <summary>
        /// Tray icon with show, reconnect, rescan and exit; double-clicking the icon also shows the
        /// window.
        /// </summary>
        private void BuildTray()
        {
            _tray.Text = "SimNest";
            _tray.Icon = SystemIcons.Application;
            _tray.Visible = true;
            _tray.DoubleClick += (s, e) => ShowWindow();

            var menu = new ContextMenuStrip();
            menu.Items.Add("显示 / Show", null, (s, e) => ShowWindow());
            // Menu handlers are async void, so Reconnect and Rescan run through Guarded to turn
            // exceptions into a message instead of letting them escape.
            menu.Items.Add("重连 Hub / Reconnect", null, async (s, e) => await Guarded(ReconnectAsync).ConfigureAwait(true));
            menu.Items.Add("重新扫描端口 / Rescan ports", null, async (s, e) => await Guarded(RescanAsync).ConfigureAwait(true));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出 / Exit", null, (s, e) => ExitApp());
            _tray.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Show brings back a hidden window and setting Normal restores a minimized one before
        /// Activate brings it forward.
        /// </summary>
        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// _exiting is set before Application.Exit so that OnFormClosing does not hide the window
        /// instead of closing it and Ui stops delivering updates.
        /// </summary>
        private void ExitApp()
        {
            _exiting = true;
            _tray.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// A user close with MinimizeToTray on is cancelled and the window hidden; any other close
        /// (Windows shutdown, Application.Exit, or tray disabled) marks exiting, hides the tray
        /// icon and proceeds.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !_exiting && _agent.Config.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            _exiting = true;
            _tray.Visible = false;
            base.OnFormClosing(e);
        }

        private TabPage OverviewPage()
        {
            var page = new TabPage("总览 / Overview");
            var table = Page();
            // These lambdas go through Button, so the button is disabled while its action runs and
            // failures are reported through Guarded.
            var buttons = Row(
                Button("重连 Hub / Reconnect", async () => await ReconnectAsync().ConfigureAwait(true)),
                Button("重新扫描端口 / Rescan", async () => await RescanAsync().ConfigureAwait(true)),
                Button("立刻上报快照 / Push snapshot", async () => await _agent.Poller.SendFullPortsAsync(CancellationToken.None).ConfigureAwait(true)));

            table.Controls.Add(_hubStatus);
            table.Controls.Add(_summary);
            table.Controls.Add(buttons);
            table.Controls.Add(Caption("最近事件 / recent events"));
            // The event list sits in a fixed-height panel because the page is an auto-scrolling
            // table, where a Fill-docked list would have no height to fill.
            var events = new Panel { Dock = DockStyle.Top, Height = 320 };
            events.Controls.Add(_events);
            table.Controls.Add(events);
            page.Controls.Add(table);
            return page;
        }

        /// <summary>
        /// Button whose click disables it, runs the action through Guarded on the UI thread and
        /// re-enables it in finally, so a second click cannot start the same action twice.
        /// </summary>
        private Button Button(string text, Func<Task> action)
        {
            var button = new Button { Text = text, AutoSize = true, Margin = new Padding(0, 0, 8, 8) };
            button.Click += async (s, e) =>
            {
                button.Enabled = false;
                try
                {
                    await Guarded(action).ConfigureAwait(true);
                }
                finally
                {
                    button.Enabled = true;
                }
            };
            return button;
        }

        /// <summary>
        /// Wraps a synchronous action as an already-completed task so it gets the same disable and
        /// error handling.
        /// </summary>
        private Button Button(string text, Action action)
        {
            return Button(text, () =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// For buttons, menu and tray items and calls that nothing awaits: any exception is logged
        /// as an event and shown instead of escaping.
        /// </summary>
        private async Task Guarded(Func<Task> action)
        {
            try
            {
                // Resuming on the UI thread lets the catch block write the event and show the
                // message box directly.
                await action().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AddEvent("error", ex.Message);
                MessageBox.Show(ex.Message, "SimNest", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Three states: no Hub configured (orange, local-only), connected (green) or reconnecting
        /// (red), each with the configured Hub URL except the first.
        /// </summary>
        private void UpdateHubStatus(bool connected)
        {
            if (!_agent.HubEnabled)
            {
                _hubStatus.Text = "Hub:未配置 —— 纯本地模式 / local-only mode(去设置页填 Hub 地址与 token)";
                _hubStatus.ForeColor = Color.DarkOrange;
            }
            else
            {
                _hubStatus.Text = connected
                    ? "Hub:已连接 / connected —— " + _agent.Config.HubUrl
                    : "Hub:未连接(正在退避重连)/ reconnecting —— " + _agent.Config.HubUrl;
                _hubStatus.ForeColor = connected ? Color.ForestGreen : Color.Firebrick;
            }

            UpdateSummary();
        }

        /// <summary>
        /// Rebuilds the four summary lines from _portRows, the SMS counter, the agent's pending
        /// count and the SIM bank state; it runs on every clock tick and after port or hub changes.
        /// </summary>
        private void UpdateSummary()
        {
            // Online means Status is exactly "online" (ordinal, case-sensitive); a port counts as
            // having a SIM when its ICCID is non-empty and as having signal when Signal has any
            // value.
            int online = _portRows.Count(p => string.Equals(p.Status, "online", StringComparison.Ordinal));
            int withSim = _portRows.Count(p => !string.IsNullOrEmpty(p.Iccid));
            int withSignal = _portRows.Count(p => p.Signal != null);

            _summary.Text = string.Join(Environment.NewLine, new[]
            {
                "设备码 / device: " + (string.IsNullOrEmpty(_agent.Config.DeviceCode) ? "(未配置)" : _agent.Config.DeviceCode)
                    + "    版本 / version: " + ClientAgent.Version + "    provider: " + _agent.Provider.Name,
                "端口 / ports: " + _portRows.Count.ToString(CultureInfo.InvariantCulture)
                    + "    在线 " + online.ToString(CultureInfo.InvariantCulture)
                    + "    有卡 " + withSim.ToString(CultureInfo.InvariantCulture)
                    + "    有信号 " + withSignal.ToString(CultureInfo.InvariantCulture),
                "今日收到短信 / sms today: " + _smsToday.ToString(CultureInfo.InvariantCulture)
                    + "    待 Hub 确认 / unacked: " + _agent.State.PendingCount.ToString(CultureInfo.InvariantCulture),
                "卡池 / SIM bank: " + SimBankStateText()
            });
        }

        /// <summary>
        /// Any provider that is not a CompositeProvider means the SIM bank is off; otherwise the
        /// text reflects whether the bank on its control port was detected.
        /// </summary>
        private string SimBankStateText()
        {
            if (!(_agent.Provider is CompositeProvider composite))
            {
                return "未启用 / disabled";
            }

            if (!composite.SimBank.Detected)
            {
                return "未检测到 / not detected(" + composite.SimBank.Port + ")";
            }

            return "已握手 / detected(" + composite.SimBank.Port + ")";
        }

        /// <summary>
        /// Prepends a timestamped line in the form "HH:mm:ss [level] message" and trims the oldest
        /// lines from the bottom until at most 500 remain.
        /// </summary>
        private void AddEvent(string level, string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " [" + level + "] " + message;
            _events.Items.Insert(0, line);
            while (_events.Items.Count > 500)
            {
                _events.Items.RemoveAt(_events.Items.Count - 1);
            }
        }

        /// <summary>
        /// Restarts the Hub connection with the current config: without a Hub configured it only
        /// shows a message, otherwise it stops the client, copies URL, device code and token into
        /// its options and starts it again.
        /// </summary>
        private async Task ReconnectAsync()
        {
            if (!_agent.HubEnabled)
            {
                MessageBox.Show("还没配置 Hub 地址/设备码/token / Hub is not configured yet.", "SimNest");
                return;
            }

            AddEvent("info", "手动重连 Hub / manual reconnect");
            // The client is stopped before its options change so that Start uses the new values; a
            // null token is passed on as an empty string.
            await _agent.Hub.StopAsync().ConfigureAwait(true);
            _agent.Hub.Options.HubUrl = _agent.Config.HubUrl;
            _agent.Hub.Options.DeviceCode = _agent.Config.DeviceCode;
            _agent.Hub.Options.DeviceToken = _agent.Config.DeviceToken ?? string.Empty;
            _agent.Hub.Start();
        }

        /// <summary>
        /// Asks the provider to scan again, logs the total port count with how many were added and
        /// removed, and replaces the grid with the scanned items.
        /// </summary>
        private async Task RescanAsync()
        {
            var result = await _agent.Provider.ScanAsync(CancellationToken.None).ConfigureAwait(true);
            AddEvent("info", "重新扫描 / rescan: " + result.Ports.ToString(CultureInfo.InvariantCulture)
                + " 个口,新增 " + result.Added.Count.ToString(CultureInfo.InvariantCulture)
                + ",移除 " + result.Removed.Count.ToString(CultureInfo.InvariantCulture));
            UpdatePorts(result.Items);
        }

        // ------------------------------------------------------------------
        // Ports page
        // ------------------------------------------------------------------
        private TabPage PortsPage()
        {
            var page = new TabPage("端口 / Ports");
            _ports.Dock = DockStyle.Fill;
            _ports.ReadOnly = true;
            _ports.AllowUserToAddRows = false;
            _ports.AllowUserToDeleteRows = false;
            _ports.RowHeadersVisible = false;
            _ports.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _ports.MultiSelect = true;
            _ports.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Column 0 must stay COM: SelectedComs reads the port name from the first cell of each
            // selected row.
            foreach (var column in new[] { "COM", "序号/Idx", "状态/State", "信号/Sig", "号码/MSISDN", "ICCID", "运营商/Carrier", "国家", "卡位/Slot", "型号/Model", "收/In", "发/Out", "最近短信/Last" })
            {
                _ports.Columns.Add(column, column);
            }

            var menu = new ContextMenuStrip();
            // Each port action runs through Guarded; ForEachSelectedAsync reports per-port results
            // itself, so Guarded only sees the number read or failures outside the loop.
            menu.Items.Add("读号(互发短信)/ Read number", null, async (s, e) => await Guarded(() => ReadNumbersAsync(SelectedComs())).ConfigureAwait(true));
            menu.Items.Add("重启口 / Restart port", null, async (s, e) => await Guarded(() => ForEachSelectedAsync("重启 / restart", com => _agent.Provider.RebootPortAsync(com, CancellationToken.None))).ConfigureAwait(true));
            menu.Items.Add("启用 / Enable", null, async (s, e) => await Guarded(() => ForEachSelectedAsync("启用 / enable", com => _agent.Provider.SetPortEnabledAsync(com, true, CancellationToken.None))).ConfigureAwait(true));
            menu.Items.Add("禁用 / Disable", null, async (s, e) => await Guarded(() => ForEachSelectedAsync("禁用 / disable", com => _agent.Provider.SetPortEnabledAsync(com, false, CancellationToken.None))).ConfigureAwait(true));
            menu.Items.Add(new ToolStripSeparator());
            // Preselects the first selected port on the Send page (tab 3) and switches to it; with
            // no selection only the tab changes.
            menu.Items.Add("发短信 / Send SMS", null, (s, e) =>
            {
                var coms = SelectedComs();
                if (coms.Count > 0)
                {
                    _sendPort.SelectedItem = coms[0];
                }

                _tabs.SelectedIndex = 3;
            });
            // Same as Send SMS but for the USSD page at tab index 5.
            menu.Items.Add("USSD", null, (s, e) =>
            {
                var coms = SelectedComs();
                if (coms.Count > 0)
                {
                    _ussdPort.SelectedItem = coms[0];
                }

                _tabs.SelectedIndex = 5;
            });
            _ports.ContextMenuStrip = menu;

            var bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            bar.Items.Add(new ToolStripButton("刷新 / Reload", null, async (s, e) => await Guarded(RescanAsync).ConfigureAwait(true)));
            bar.Items.Add(new ToolStripButton("导出 CSV / Export", null, (s, e) => ExportPortsCsv()));
            // Only the ports grid is redrawn; the SMS grid picks up the new mask setting on its
            // next RenderSms.
            bar.Items.Add(new ToolStripButton("显示/隐藏号码 / Mask", null, (s, e) =>
            {
                _maskNumbers = !_maskNumbers;
                RenderPorts();
            }));

            page.Controls.Add(_ports);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Collects the COM names of the selected rows, skipping rows whose first cell is empty.
        /// </summary>
        private IReadOnlyList<string> SelectedComs()
        {
            var list = new List<string>();
            foreach (DataGridViewRow row in _ports.SelectedRows)
            {
                string com = row.Cells[0].Value as string;
                if (!string.IsNullOrEmpty(com))
                {
                    list.Add(com);
                }
            }

            // The list is reversed from the order SelectedRows enumerates, so coms[0] is the last
            // row that enumeration returns.
            list.Reverse();
            return list;
        }

        /// <summary>
        /// Runs the action on each selected port in turn, waiting for each before the next; a
        /// failure on one port is logged as a warning and the loop moves on. With nothing selected
        /// it only shows a prompt.
        /// </summary>
        private async Task ForEachSelectedAsync(string what, Func<string, Task> action)
        {
            IReadOnlyList<string> coms = SelectedComs();
            if (coms.Count == 0)
            {
                MessageBox.Show("先选中至少一个口 / select at least one port.", "SimNest");
                return;
            }

            foreach (string com in coms)
            {
                try
                {
                    await action(com).ConfigureAwait(true);
                    AddEvent("info", com + " " + what + " 完成 / done");
                }
                catch (Exception ex)
                {
                    AddEvent("warn", com + " " + what + " 失败 / failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Full replacement of the port list, followed by a redraw of the grid, the Send and USSD
        /// port pickers and the summary.
        /// </summary>
        private void UpdatePorts(IReadOnlyList<PortSnapshot> ports)
        {
            _portRows.Clear();
            _portRows.AddRange(ports);
            RenderPorts();
            RefreshPortCombos();
            UpdateSummary();
        }

        /// <summary>
        /// Replaces the port with the same COM name (case-insensitive) or appends it if new. The
        /// pickers are not rebuilt here, so a new port appears in them only after the next full
        /// UpdatePorts.
        /// </summary>
        private void UpdateOnePort(PortSnapshot port)
        {
            int idx = _portRows.FindIndex(p => string.Equals(p.Com, port.Com, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                _portRows[idx] = port;
            }
            else
            {
                _portRows.Add(port);
            }

            RenderPorts();
            UpdateSummary();
        }

        private void RenderPorts()
        {
            // Sorts by Index with a missing Index treated as 0, e.g. indexes 3, none, 1 become
            // none, 1, 3. List.Sort is unstable, so ports with equal keys have no fixed order
            // between them.
            _portRows.Sort((a, b) => (a.Index ?? 0) - (b.Index ?? 0));
            _ports.SuspendLayout();
            _ports.Rows.Clear();
            foreach (PortSnapshot p in _portRows)
            {
                // Rows.Add returns the new row's index, used just below to color the row by state;
                // missing values show as empty or "-" for signal.
                int i = _ports.Rows.Add(
                    p.Com,
                    p.Index?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    p.StateText,
                    p.Signal?.ToString(CultureInfo.InvariantCulture) ?? "-",
                    Mask(p.Msisdn),
                    p.Iccid ?? string.Empty,
                    p.Carrier ?? string.Empty,
                    p.Country ?? string.Empty,
                    p.Slot?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    p.ModuleModel ?? string.Empty,
                    p.SmsInCount.ToString(CultureInfo.InvariantCulture),
                    p.SmsOutCount.ToString(CultureInfo.InvariantCulture),
                    p.LastSmsAt ?? string.Empty);

                _ports.Rows[i].DefaultCellStyle.ForeColor = StateColor(p);
            }

            _ports.ResumeLayout();
        }

        /// <summary>
        /// ready is green, error red, nosim and nosignal orange, disabled gray; any other state
        /// text is black.
        /// </summary>
        private static Color StateColor(PortSnapshot port)
        {
            switch (port.StateText)
            {
                case "ready":
                    return Color.ForestGreen;
                case "error":
                    return Color.Firebrick;
                case "nosim":
                case "nosignal":
                    return Color.DarkOrange;
                case "disabled":
                    return Color.Gray;
                default:
                    return Color.Black;
            }
        }

        /// <summary>
        /// Refills the Send and USSD pickers from _portRows, keeping each picker's current port if
        /// it still exists, otherwise selecting the first; an empty port list leaves nothing
        /// selected.
        /// </summary>
        private void RefreshPortCombos()
        {
            string[] comList = _portRows.Select(p => p.Com).ToArray();
            foreach (ComboBox combo in new[] { _sendPort, _ussdPort })
            {
                string current = combo.SelectedItem as string;
                combo.Items.Clear();
                combo.Items.AddRange(comList.Cast<object>().ToArray());
                if (current != null && combo.Items.Contains(current))
                {
                    combo.SelectedItem = current;
                }
                else if (combo.Items.Count > 0)
                {
                    combo.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Writes _portRows as CSV after the user picks a file; cancelling the dialog writes
        /// nothing. MSISDN follows the current mask setting.
        /// </summary>
        private void ExportPortsCsv()
        {
            using (var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "ports.csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                var builder = new StringBuilder();
                // The export has an imsi column that the grid does not show; field order must
                // match this header. Null values add nothing, leaving an empty field between
                // commas.
                builder.Append("com,index,state,signal,msisdn,iccid,imsi,carrier,country,slot,model,sms_in,sms_out,last_sms_at\n");
                foreach (PortSnapshot p in _portRows)
                {
                    builder.Append(p.Com).Append(',')
                        .Append(p.Index?.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(p.StateText).Append(',')
                        .Append(p.Signal?.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(Mask(p.Msisdn)).Append(',')
                        .Append(p.Iccid).Append(',')
                        .Append(p.Imsi).Append(',')
                        .Append(p.Carrier).Append(',')
                        .Append(p.Country).Append(',')
                        .Append(p.Slot?.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(p.ModuleModel).Append(',')
                        .Append(p.SmsInCount.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(p.SmsOutCount.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(p.LastSmsAt).Append('\n');
                }

                // Encoding.UTF8 makes WriteAllText emit a byte-order mark at the start of the
                // file.
                File.WriteAllText(dialog.FileName, builder.ToString(), Encoding.UTF8);
                AddEvent("info", "端口表已导出 / ports exported: " + dialog.FileName);
            }
        }

        // ------------------------------------------------------------------
        // SMS page
        // ------------------------------------------------------------------
        private TabPage SmsPage()
        {
            var page = new TabPage("短信 / SMS");
            _inbox.Dock = DockStyle.Fill;
            _inbox.ReadOnly = true;
            _inbox.AllowUserToAddRows = false;
            _inbox.RowHeadersVisible = false;
            _inbox.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _inbox.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            foreach (var column in new[] { "时间/Time", "COM", "本机号/MSISDN", "发送方/From", "正文/Body", "验证码/OTP" })
            {
                _inbox.Columns.Add(column, column);
            }

            var bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            bar.Items.Add(new ToolStripLabel("过滤 / filter:"));
            var host = new ToolStripControlHost(_smsFilter) { AutoSize = false, Width = 260 };
            bar.Items.Add(host);
            bar.Items.Add(new ToolStripButton("应用 / Apply", null, (s, e) => RenderSms()));
            bar.Items.Add(new ToolStripButton("导出 CSV / Export", null, (s, e) => ExportSmsCsv()));

            page.Controls.Add(_inbox);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Inserts at the top, trims to 2000, counts the message for today, redraws with the
        /// current filter and logs sender and body length rather than the body.
        /// </summary>
        private void AddSms(SmsMessage sms)
        {
            _smsRows.Insert(0, sms);
            while (_smsRows.Count > 2000)
            {
                _smsRows.RemoveAt(_smsRows.Count - 1);
            }

            // The count starts again on the first message of a new day.
            if (_smsDay != DateTime.Today)
            {
                _smsDay = DateTime.Today;
                _smsToday = 0;
            }

            _smsToday++;
            RenderSms();
            AddEvent("info", sms.Com + " 收到短信 / sms from " + (sms.Sender ?? "?")
                + "(" + (sms.Body ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture) + " chars)");
        }

        /// <summary>
        /// Redraws the inbox from _smsRows with the filter box text; it runs on Apply and on every
        /// new message, so typing alone does not filter.
        /// </summary>
        private void RenderSms()
        {
            string filter = _smsFilter.Text.Trim();
            _inbox.SuspendLayout();
            _inbox.Rows.Clear();
            foreach (SmsMessage sms in _smsRows)
            {
                // A non-empty filter keeps a message when its body, sender or COM contains the
                // text, ignoring case; e.g. filter "bank" keeps a body "Your BANK code".
                if (filter.Length > 0 &&
                    (sms.Body ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (sms.Sender ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    sms.Com.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                _inbox.Rows.Add(sms.ReceivedAt, sms.Com, Mask(sms.Msisdn), sms.Sender ?? string.Empty, sms.Body ?? string.Empty, ExtractOtp(sms.Body));
            }

            _inbox.ResumeLayout();
        }

        /// <summary>
        /// Takes the first run of 4 to 8 digits not touching other digits, e.g. "Code 123456, valid
        /// 10 min" gives "123456" ("10" is too short); a 9-digit run matches nothing.
        /// </summary>
        private static string ExtractOtp(string body)
        {
            var match = System.Text.RegularExpressions.Regex.Match(body ?? string.Empty, @"(?<!\d)(\d{4,8})(?!\d)");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Writes all stored messages, not just those passing the filter, with the body quoted;
        /// MSISDN follows the mask setting.
        /// </summary>
        private void ExportSmsCsv()
        {
            using (var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "sms.csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                var builder = new StringBuilder();
                builder.Append("received_at,com,msisdn,sender,body,ref\n");
                foreach (SmsMessage sms in _smsRows)
                {
                    // Quotes inside the body are doubled, so He said "hi" becomes "He said ""hi"""
                    // in the file.
                    builder.Append(sms.ReceivedAt).Append(',')
                        .Append(sms.Com).Append(',')
                        .Append(Mask(sms.Msisdn)).Append(',')
                        .Append(sms.Sender).Append(",\"")
                        .Append((sms.Body ?? string.Empty).Replace("\"", "\"\"")).Append("\",")
                        .Append(sms.Ref).Append('\n');
                }

                File.WriteAllText(dialog.FileName, builder.ToString(), Encoding.UTF8);
                AddEvent("info", "短信已导出 / sms exported: " + dialog.FileName);
            }
        }

        // ------------------------------------------------------------------
        // Send page
        // ------------------------------------------------------------------
        private TabPage SendPage()
        {
            var page = new TabPage("发送 / Send");
            var table = Page();
            // Recalculates encoding and segment count on every edit; the direct call sets the
            // label before the first edit.
            _sendBody.TextChanged += (s, e) => UpdateSendPreview();
            UpdateSendPreview();

            table.Controls.Add(Row(Caption("端口 / port:"), _sendPort, Caption("   收件号(每行一个可批量)/ to:"), _sendTo));
            table.Controls.Add(Caption("正文 / body:"));
            table.Controls.Add(_sendBody);
            table.Controls.Add(_sendPreview);
            table.Controls.Add(Row(
                Button("发送 / Send", async () => await SendSmsAsync().ConfigureAwait(true)),
                Button("清空 / Clear", () => { _sendBody.Clear(); _sendTo.Clear(); })));
            table.Controls.Add(Caption("发送记录 / outbox"));
            table.Controls.Add(_sendLog);

            page.Controls.Add(table);
            return page;
        }

        /// <summary>
        /// Asks PduCodec for the segment plan of the body; the label shows per-segment character
        /// limits for single and multi-part messages of the chosen encoding.
        /// </summary>
        private void UpdateSendPreview()
        {
            var plan = PduCodec.PlanSegments(_sendBody.Text, false);
            string encoding = plan.Encoding == SmsEncoding.Ucs2 ? "UCS2(70/67)" : "GSM 7-bit(160/153)";
            _sendPreview.Text = "编码 / encoding: " + encoding
                + "    分段 / segments: " + plan.Segments.Count.ToString(CultureInfo.InvariantCulture)
                + "    字符 / chars: " + _sendBody.Text.Length.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sends the same body from one port to every listed number in turn; each result or failure
        /// is written to the outbox log, and one failure does not stop the rest.
        /// </summary>
        private async Task SendSmsAsync()
        {
            string com = _sendPort.SelectedItem as string;
            if (string.IsNullOrEmpty(com))
            {
                MessageBox.Show("先选一个端口 / pick a port.", "SimNest");
                return;
            }

            // Splits on newline, comma and semicolon; trimming also removes the carriage return of
            // CRLF lines, so "A\r\nB, C" yields A, B and C.
            string[] targets = _sendTo.Text.Split(new[] { '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            if (targets.Length == 0)
            {
                MessageBox.Show("填一个收件号码 / enter a destination number.", "SimNest");
                return;
            }

            foreach (string to in targets)
            {
                try
                {
                    SendResult result = await _agent.Provider.SendSmsAsync(com, to, _sendBody.Text, CancellationToken.None).ConfigureAwait(true);
                    AppendSendLog(com + " → " + Mask(to) + "  " + result.Segments.ToString(CultureInfo.InvariantCulture)
                        + " 段 " + result.Encoding + "  mr=" + (result.ProviderRef ?? "-") + "  OK");
                }
                catch (Exception ex)
                {
                    AppendSendLog(com + " → " + Mask(to) + "  失败 / failed: " + ex.Message);
                }
            }
        }

        private void AppendSendLog(string line)
        {
            _sendLog.AppendText(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine);
        }

        // ------------------------------------------------------------------
        // Numbers page
        // ------------------------------------------------------------------
        private TabPage NumbersPage()
        {
            var page = new TabPage("取号 / Numbers");
            var table = Page();
            _numbers.Height = 380;
            _numbers.Width = 900;
            _numbers.ReadOnly = true;
            _numbers.AllowUserToAddRows = false;
            _numbers.RowHeadersVisible = false;
            _numbers.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            foreach (var column in new[] { "COM", "号码/MSISDN", "来源/Source", "卡位/Slot", "说明/Note" })
            {
                _numbers.Columns.Add(column, column);
            }

            table.Controls.Add(Caption("PH 的卡 AT+CNUM 多半读不出来,所以用「互发短信取号」:选中的口往一个已知号码发一条带标记的短信,\n对端收到后把发送方号码写回这个口。至少需要一个已知号码来引导(下面可以手工填一个种子号)。"));
            table.Controls.Add(Row(
                Caption("种子号码 / seed number:"), _numberSeed,
                Button("对选中的口取号 / Read selected", async () => await ReadNumbersAsync(SelectedComs()).ConfigureAwait(true)),
                Button("对全部口取号 / Read all", async () => await ReadNumbersAsync(null).ConfigureAwait(true))));
            table.Controls.Add(Row(
                Button("导入 CSV / Import", ImportNumbers),
                Button("导出 CSV / Export", ExportNumbers)));
            table.Controls.Add(_numbers);

            page.Controls.Add(table);
            return page;
        }

        /// <summary>
        /// Reads numbers for the given ports, or for the call the Read all button makes with null,
        /// then replaces the number table with the results.
        /// </summary>
        private async Task ReadNumbersAsync(IReadOnlyList<string> coms)
        {
            string seed = _numberSeed.Text.Trim();
            IReadOnlyList<NumberReadResult> results;
            // A serial AT provider, directly or as the modem inside a composite provider, uses
            // mutual-SMS reading with the optional seed; any other provider uses its own
            // ReadNumberAsync, which takes no seed.
            if (_agent.Provider is SerialAtProvider serial)
            {
                results = await serial.ReadNumberByMutualSmsAsync(coms, seed.Length > 0 ? new[] { seed } : null, false, null, CancellationToken.None).ConfigureAwait(true);
            }
            else if (_agent.Provider is CompositeProvider composite && composite.Modem is SerialAtProvider modem)
            {
                results = await modem.ReadNumberByMutualSmsAsync(coms, seed.Length > 0 ? new[] { seed } : null, false, null, CancellationToken.None).ConfigureAwait(true);
            }
            else
            {
                results = await _agent.Provider.ReadNumberAsync(coms, CancellationToken.None).ConfigureAwait(true);
            }

            _numbers.Rows.Clear();
            foreach (NumberReadResult r in results)
            {
                _numbers.Rows.Add(r.Com, Mask(r.Msisdn), r.Source ?? "-", r.Slot?.ToString(CultureInfo.InvariantCulture) ?? "-", r.Error ?? string.Empty);
            }

            AddEvent("info", "取号完成 / number read done: " + results.Count.ToString(CultureInfo.InvariantCulture) + " 个口");
        }

        /// <summary>
        /// Only the composite provider has a numbers table; the count shown is what ImportCsv
        /// returns.
        /// </summary>
        private void ImportNumbers()
        {
            if (!(_agent.Provider is CompositeProvider composite))
            {
                MessageBox.Show("号码表只在启用卡池(composite)时有用 / numbers table needs the SIM bank provider.", "SimNest");
                return;
            }

            using (var dialog = new OpenFileDialog { Filter = "CSV|*.csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                int added = composite.Numbers.ImportCsv(File.ReadAllText(dialog.FileName, Encoding.UTF8));
                AddEvent("info", "号码表已导入 / numbers imported: " + added.ToString(CultureInfo.InvariantCulture) + " 条");
            }
        }

        /// <summary>
        /// Writes the composite provider's numbers table as returned by ExportCsv; other providers
        /// get a message and nothing is written.
        /// </summary>
        private void ExportNumbers()
        {
            if (!(_agent.Provider is CompositeProvider composite))
            {
                MessageBox.Show("号码表只在启用卡池(composite)时有用 / numbers table needs the SIM bank provider.", "SimNest");
                return;
            }

            using (var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "numbers.csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                File.WriteAllText(dialog.FileName, composite.Numbers.ExportCsv(), Encoding.UTF8);
                AddEvent("info", "号码表已导出 / numbers exported: " + dialog.FileName);
            }
        }

        // ------------------------------------------------------------------
        // USSD page
        // ------------------------------------------------------------------
        private TabPage UssdPage()
        {
            var page = new TabPage("USSD");
            var table = Page();
            // Preset codes for the drop-down; the first is also the initial text.
            _ussdCode.Items.AddRange(new object[] { "*143#", "*123#", "*121#", "*100#" });
            _ussdCode.Text = "*143#";
            table.Controls.Add(Row(
                Caption("端口 / port:"), _ussdPort,
                Caption("   指令 / code:"), _ussdCode,
                Button("执行 / Run", async () => await RunUssdAsync().ConfigureAwait(true))));
            table.Controls.Add(_ussdResult);

            page.Controls.Add(table);
            return page;
        }

        /// <summary>
        /// Errors are caught here and written into the result box instead of going to Guarded, so a
        /// failed USSD produces no message box.
        /// </summary>
        private async Task RunUssdAsync()
        {
            string com = _ussdPort.SelectedItem as string;
            if (string.IsNullOrEmpty(com))
            {
                MessageBox.Show("先选一个端口 / pick a port.", "SimNest");
                return;
            }

            try
            {
                UssdResult result = await _agent.Provider.UssdAsync(com, _ussdCode.Text.Trim(), CancellationToken.None).ConfigureAwait(true);
                // Status and DCS are shown as "-" when the provider returns none; the reply text
                // follows on its own line.
                _ussdResult.AppendText(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + com + " " + result.Code
                    + "  status=" + (result.Status?.ToString(CultureInfo.InvariantCulture) ?? "-")
                    + " dcs=" + (result.Dcs?.ToString(CultureInfo.InvariantCulture) ?? "-") + Environment.NewLine
                    + result.Text + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception ex)
            {
                _ussdResult.AppendText(com + " 失败 / failed: " + ex.Message + Environment.NewLine);
            }
        }

        // ------------------------------------------------------------------
        // SIM bank page
        // ------------------------------------------------------------------
        private TabPage SimBankPage()
        {
            var page = new TabPage("卡池 / SIM bank");
            var table = Page();
            _bankGrid.Height = 320;
            _bankGrid.Width = 520;
            _bankGrid.ReadOnly = true;
            _bankGrid.AllowUserToAddRows = false;
            _bankGrid.RowHeadersVisible = false;
            _bankGrid.Columns.Add("channel", "通道 / channel");
            _bankGrid.Columns.Add("slot", "当前卡位 / slot");
            _bankGrid.Columns.Add("com", "对应口 / port");

            table.Controls.Add(_bankStatus);
            table.Controls.Add(Row(
                Button("读卡位 / Read positions", async () => await ReadBankAsync().ConfigureAwait(true)),
                Caption("  通道:"), _bankChannel,
                Caption(" 卡位:"), _bankSlot,
                Button("切到指定卡 / Switch", async () => await BankActionAsync("switch").ConfigureAwait(true)),
                Button("下一张 / Next", async () => await BankActionAsync("next").ConfigureAwait(true)),
                Button("复位 / Reset", async () => await BankActionAsync("reset").ConfigureAwait(true))));
            table.Controls.Add(_bankGrid);

            UpdateBankStatus();
            page.Controls.Add(table);
            return page;
        }

        /// <summary>
        /// Status line for the SIM bank page: gray when the provider is not composite, green with
        /// channel and slot counts when detected, orange with the port when not.
        /// </summary>
        private void UpdateBankStatus()
        {
            if (!(_agent.Provider is CompositeProvider composite))
            {
                _bankStatus.Text = "卡池未启用 —— 去设置页勾上「启用卡池」并填控制口 / SIM bank disabled.";
                _bankStatus.ForeColor = Color.DimGray;
                return;
            }

            _bankStatus.Text = composite.SimBank.Detected
                ? "卡池已握手 / detected —— " + composite.SimBank.Port + "," + composite.SimBank.Channels.ToString(CultureInfo.InvariantCulture)
                    + " 通道 × " + composite.SimBank.SlotsPerChannel.ToString(CultureInfo.InvariantCulture) + " 卡位"
                : "没有检测到卡池 / not detected —— " + composite.SimBank.Port + "(握不上手就当没有卡池,功能置灰,不猜)";
            _bankStatus.ForeColor = composite.SimBank.Detected ? Color.ForestGreen : Color.DarkOrange;
        }

        /// <summary>
        /// Throws when the provider is not composite or the bank was not detected; the button's
        /// Guarded wrapper turns that into a message box.
        /// </summary>
        private CompositeProvider RequireBank()
        {
            if (!(_agent.Provider is CompositeProvider composite) || !composite.SimBank.Detected)
            {
                throw new InvalidOperationException("没有可用的卡池 / SIM bank not available");
            }

            return composite;
        }

        /// <summary>
        /// Reads the current slot of each channel, lists them by channel number and refreshes the
        /// status line.
        /// </summary>
        private async Task ReadBankAsync()
        {
            CompositeProvider composite = RequireBank();
            IReadOnlyDictionary<int, int> positions = await composite.SimBank.ReadPositionsAsync(CancellationToken.None).ConfigureAwait(true);
            _bankGrid.Rows.Clear();
            foreach (KeyValuePair<int, int> pair in positions.OrderBy(p => p.Key))
            {
                // Shows the first known port whose ChannelFor equals the channel, or an empty cell
                // when no port maps to it.
                string com = _portRows.FirstOrDefault(p => composite.ChannelFor(p.Com) == pair.Key)?.Com ?? string.Empty;
                _bankGrid.Rows.Add(pair.Key.ToString(CultureInfo.InvariantCulture), pair.Value.ToString(CultureInfo.InvariantCulture), com);
            }

            UpdateBankStatus();
        }

        /// <summary>
        /// Runs switch, next or reset on the chosen channel, then rereads positions so the grid
        /// shows the result.
        /// </summary>
        private async Task BankActionAsync(string action)
        {
            CompositeProvider composite = RequireBank();
            int channel = (int)_bankChannel.Value;
            int slot = (int)_bankSlot.Value;
            switch (action)
            {
                case "switch":
                    // Channel 0 is passed as null; e.g. channel 0 with slot 5 calls
                    // SwitchAsync(null, 5) and the event reads channel=all.
                    await composite.SimBank.SwitchAsync(channel != 0 ? channel : (int?)null, slot, CancellationToken.None).ConfigureAwait(true);
                    break;
                case "next":
                    await composite.SimBank.NextAsync(channel != 0 ? channel : (int?)null, CancellationToken.None).ConfigureAwait(true);
                    break;
                // Any action other than switch and next, including reset, lands here.
                default:
                    await composite.SimBank.ResetAsync(channel != 0 ? channel : (int?)null, CancellationToken.None).ConfigureAwait(true);
                    break;
            }

            AddEvent("info", "卡池 " + action + " 完成 / done(channel=" + (channel == 0 ? "all" : channel.ToString(CultureInfo.InvariantCulture)) + ")");
            await ReadBankAsync().ConfigureAwait(true);
        }

        // ------------------------------------------------------------------
        // Tasks page
        // ------------------------------------------------------------------
        private TabPage TasksPage()
        {
            var page = new TabPage("任务 / Tasks");
            var table = Page();
            // The save button below calls the same SaveConfigFromUi as the settings page, so it
            // also saves every field on the settings page.
            table.Controls.Add(Caption("规则默认全关:自动重启口是有副作用的操作,开之前想清楚。改完点保存立刻生效。"));
            table.Controls.Add(Row(_ruleNoSignal, Caption("  持续(秒):"), _ruleNoSignalSec, Caption(" 最多重试:"), _ruleNoSignalRetry));
            table.Controls.Add(Row(_ruleNoSms, Caption("  超过(小时):"), _ruleNoSmsHours));
            table.Controls.Add(Row(_ruleRotate, Caption("  每(分钟):"), _ruleRotateMin));
            table.Controls.Add(Button("保存规则 / Save rules", SaveConfigFromUi));

            page.Controls.Add(table);
            return page;
        }

        // ------------------------------------------------------------------
        // Settings page
        // ------------------------------------------------------------------
        private TabPage SettingsPage()
        {
            var page = new TabPage("设置 / Settings");
            var table = Page();
            // Item order matters: LoadConfigIntoUi falls back to index 0 (serial_at) for the
            // provider and index 1 (info) for the log level.
            _cfgProvider.Items.AddRange(new object[] { "serial_at", "dangdangmao_api" });
            _cfgLogLevel.Items.AddRange(new object[] { "debug", "info", "warn", "error" });

            table.Controls.Add(Caption("Hub"));
            table.Controls.Add(Row(Caption("地址 / url:"), _cfgHubUrl));
            table.Controls.Add(Row(Caption("设备码 / device:"), _cfgDevice));
            table.Controls.Add(Row(Caption("token:"), _cfgToken, _cfgTokenState));
            table.Controls.Add(Caption("token 用 DPAPI 按当前 Windows 用户加密后落盘,界面与日志里都看不到明文。"));
            table.Controls.Add(Caption(" "));
            table.Controls.Add(Caption("Provider"));
            table.Controls.Add(Row(Caption("provider:"), _cfgProvider));
            table.Controls.Add(Row(Caption("端口过滤(逗号分隔,留空=不过滤):"), _cfgFilter));
            table.Controls.Add(Row(Caption("排除端口(卡池控制口要排掉):"), _cfgExclude));
            table.Controls.Add(Row(_cfgSimBank, Caption("  控制口:"), _cfgSimBankPort));
            table.Controls.Add(Caption(" "));
            table.Controls.Add(Caption("系统"));
            table.Controls.Add(Row(_cfgAutoStart));
            table.Controls.Add(Row(_cfgTray));
            table.Controls.Add(Row(Caption("日志级别 / log level:"), _cfgLogLevel));
            table.Controls.Add(Row(Caption("更新地址 / update url:"), _cfgUpdateUrl));
            table.Controls.Add(Row(Button("保存 / Save", SaveConfigFromUi),
                Button("打开配置目录 / Open folder", () => OpenFolder(_agent.Config.DataDir))));
            table.Controls.Add(Caption("配置文件:" + _store.FilePath));
            table.Controls.Add(Caption("保存后 Hub 连接会按新配置重连;provider 与串口参数需要重启客户端才完全生效。"));

            page.Controls.Add(table);
            return page;
        }

        /// <summary>
        /// Copies the live config into the settings and task controls; the token is never shown,
        /// only whether one is stored.
        /// </summary>
        private void LoadConfigIntoUi()
        {
            AppConfig config = _agent.Config;
            _cfgHubUrl.Text = config.HubUrl;
            _cfgDevice.Text = config.DeviceCode;
            _cfgTokenState.Text = string.IsNullOrEmpty(config.DeviceToken) ? "(未配置 / not set)" : "(已配置 / configured)";
            _cfgProvider.SelectedItem = config.Provider;
            if (_cfgProvider.SelectedIndex < 0)
            {
                _cfgProvider.SelectedIndex = 0;
            }

            _cfgFilter.Text = string.Join(",", config.SerialAt.PortFilter);
            _cfgExclude.Text = string.Join(",", config.SerialAt.ExcludePorts);
            _cfgSimBank.Checked = config.SimBank.Enabled;
            _cfgSimBankPort.Text = config.SimBank.Port;
            // The autostart box reflects AutoStart.IsEnabled, not the StartWithWindows value in
            // the config.
            _cfgAutoStart.Checked = AutoStart.IsEnabled();
            _cfgTray.Checked = config.MinimizeToTray;
            _cfgLogLevel.SelectedItem = config.LogLevel;
            if (_cfgLogLevel.SelectedIndex < 0)
            {
                _cfgLogLevel.SelectedIndex = 1;
            }

            _cfgUpdateUrl.Text = config.UpdateUrl;

            _ruleNoSignal.Checked = config.Tasks.RestartOnNoSignal;
            // Stored values outside a control's range are clamped before assignment, since
            // NumericUpDown.Value throws for values outside Minimum and Maximum.
            _ruleNoSignalSec.Value = Clamp(config.Tasks.NoSignalSeconds, _ruleNoSignalSec);
            _ruleNoSignalRetry.Value = Clamp(config.Tasks.NoSignalMaxRetries, _ruleNoSignalRetry);
            _ruleNoSms.Checked = config.Tasks.RestartOnNoSms;
            _ruleNoSmsHours.Value = Clamp(config.Tasks.NoSmsHours, _ruleNoSmsHours);
            _ruleRotate.Checked = config.Tasks.RotateSim;
            _ruleRotateMin.Value = Clamp(config.Tasks.RotateMinutes, _ruleRotateMin);
        }

        /// <summary>
        /// Limits a value to the control's range, e.g. 10 seconds becomes 30 and 100000 becomes
        /// 86400 for the no-signal duration box.
        /// </summary>
        private static decimal Clamp(int value, NumericUpDown control)
        {
            return Math.Min(control.Maximum, Math.Max(control.Minimum, value));
        }

        private void SaveConfigFromUi()
        {
            // The page is read into a copy first and into the live config only once the copy
            // passes Validate.
            void ReadUi(AppConfig config)
            {
                config.HubUrl = _cfgHubUrl.Text.Trim();
                config.DeviceCode = _cfgDevice.Text.Trim();
                // An empty token box leaves the stored token as it is.
                if (_cfgToken.Text.Length > 0)
                {
                    config.DeviceToken = _cfgToken.Text.Trim();
                }

                config.Provider = _cfgProvider.SelectedItem as string ?? "serial_at";
                config.SerialAt.PortFilter = SplitList(_cfgFilter.Text);
                config.SerialAt.ExcludePorts = SplitList(_cfgExclude.Text);
                config.SimBank.Enabled = _cfgSimBank.Checked;
                config.SimBank.Port = _cfgSimBankPort.Text.Trim();
                config.MinimizeToTray = _cfgTray.Checked;
                config.LogLevel = _cfgLogLevel.SelectedItem as string ?? "info";
                config.UpdateUrl = _cfgUpdateUrl.Text.Trim();

                // Stored here and applied by AutoStart.Apply only after a successful save.
                config.StartWithWindows = _cfgAutoStart.Checked;

                config.Tasks.RestartOnNoSignal = _ruleNoSignal.Checked;
                config.Tasks.NoSignalSeconds = (int)_ruleNoSignalSec.Value;
                config.Tasks.NoSignalMaxRetries = (int)_ruleNoSignalRetry.Value;
                config.Tasks.RestartOnNoSms = _ruleNoSms.Checked;
                config.Tasks.NoSmsHours = (int)_ruleNoSmsHours.Value;
                config.Tasks.RotateSim = _ruleRotate.Checked;
                config.Tasks.RotateMinutes = (int)_ruleRotateMin.Value;
            }

            // While Validate reports problems, nothing is saved or changed in memory, and neither
            // the log level nor autostart is applied.
            AppConfig candidate = _agent.Config.Clone();
            ReadUi(candidate);
            IReadOnlyList<string> problems = candidate.Validate();
            if (problems.Count > 0)
            {
                MessageBox.Show(string.Join(Environment.NewLine, problems), "配置有问题 / invalid config", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            AppConfig config = _agent.Config;
            ReadUi(config);
            // A newly entered token is cleared from the box once it is taken.
            if (_cfgToken.Text.Length > 0)
            {
                _cfgToken.Clear();
                _cfgTokenState.Text = "(已配置 / configured)";
            }

            // Order after a valid read: save to disk, apply the log level, apply autostart, start
            // the rules on the updated task settings, then confirm and reconnect.
            _store.Save(config);
            _logger.Level = config.ParsedLogLevel;
            AutoStart.Apply(config.StartWithWindows, _logger);
            _agent.Rules.Start();
            AddEvent("info", "配置已保存 / settings saved");
            MessageBox.Show("已保存。Hub 会按新配置重连;换 provider 或串口参数请重启客户端。", "SimNest", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // This call is not awaited; Guarded shows a failure. When the Hub is not configured,
            // ReconnectAsync only shows its message and returns.
            _ = Guarded(ReconnectAsync);
        }

        /// <summary>
        /// Splits on comma, semicolon or space and drops empty parts, e.g. "COM3, COM4;COM5" gives
        /// COM3, COM4 and COM5.
        /// </summary>
        private static List<string> SplitList(string text)
        {
            return text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();
        }

        // ------------------------------------------------------------------
        // Logs & update
        // ------------------------------------------------------------------
        private TabPage LogsPage()
        {
            var page = new TabPage("日志 / Logs");
            var bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            bar.Items.Add(new ToolStripButton("打开日志目录 / Open folder", null, (s, e) => OpenFolder(_agent.Config.LogDir)));
            bar.Items.Add(new ToolStripButton("导出诊断包 / Export diagnostics", null, (s, e) => ExportDiagnostics()));
            bar.Items.Add(new ToolStripButton("清屏 / Clear", null, (s, e) => _logView.Items.Clear()));

            page.Controls.Add(_logView);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Newest log entry first; the view keeps at most 2000 lines. Clear only empties the view,
        /// not the log files.
        /// </summary>
        private void AppendLog(LogEntry entry)
        {
            _logView.Items.Insert(0, entry.ToString());
            while (_logView.Items.Count > 2000)
            {
                _logView.Items.RemoveAt(_logView.Items.Count - 1);
            }
        }

        /// <summary>
        /// Creates the folder if missing so Explorer has something to open, and quotes the path for
        /// spaces; if either step throws, the path is shown in a message box instead.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception)
            {
                MessageBox.Show(path, "SimNest");
            }
        }

        /// <summary>
        /// Writes a text file with version, provider, Hub settings, one line per port and the
        /// logger's recent entries; cancelling the dialog writes nothing.
        /// </summary>
        private void ExportDiagnostics()
        {
            using (var dialog = new SaveFileDialog { Filter = "文本 / text|*.txt", FileName = "simnest-diagnostics.txt" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                var builder = new StringBuilder();
                builder.AppendLine("SimNest diagnostics " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                builder.AppendLine("version=" + ClientAgent.Version + " provider=" + _agent.Provider.Name);
                // Only whether a token is set is written, never its value.
                builder.AppendLine("hub=" + _agent.Config.HubUrl + " device=" + _agent.Config.DeviceCode + " token=" + (string.IsNullOrEmpty(_agent.Config.DeviceToken) ? "(not set)" : "(set)"));
                builder.AppendLine("port_filter=" + string.Join(",", _agent.Config.SerialAt.PortFilter));
                builder.AppendLine();
                builder.AppendLine("--- ports ---");
                foreach (PortSnapshot port in _portRows)
                {
                    // MSISDN is always masked here, whatever the ports-page mask setting is.
                    builder.AppendLine(port.Com + " " + port.StateText + " signal=" + (port.Signal?.ToString(CultureInfo.InvariantCulture) ?? "-")
                        + " iccid=" + (port.Iccid ?? "-") + " msisdn=" + LogRedactor.MaskMsisdn(port.Msisdn ?? string.Empty) + " last_error=" + (port.LastError ?? "-"));
                }

                builder.AppendLine();
                builder.AppendLine("--- log tail ---");
                foreach (LogEntry entry in _logger.Recent())
                {
                    builder.AppendLine(entry.ToString());
                }

                // The whole report passes through LogRedactor.Strip before it is written.
                File.WriteAllText(dialog.FileName, LogRedactor.Strip(builder.ToString()), Encoding.UTF8);
                AddEvent("info", "诊断包已导出 / diagnostics exported: " + dialog.FileName);
            }
        }

        private TabPage UpdatePage()
        {
            var page = new TabPage("更新 / Update");
            var table = Page();
            _updateState.Text = "当前版本 / current: " + ClientAgent.Version;
            table.Controls.Add(_updateState);
            table.Controls.Add(Row(Button("检查更新 / Check", async () => await CheckUpdateAsync().ConfigureAwait(true))));
            table.Controls.Add(Caption("下载后会校验 sha256,对不上就不落盘 —— 更新源被换掉时装上去的就是别人的 exe。"));

            page.Controls.Add(table);
            return page;
        }

        /// <summary>
        /// Fetches the update manifest, compares versions, downloads and verifies the installer
        /// into the temp folder and, if the user agrees, starts it and exits; the HttpClient lives
        /// only for this check.
        /// </summary>
        private async Task CheckUpdateAsync()
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                var checker = new UpdateChecker(http, _logger);
                UpdateInfo info = await checker.GetLatestAsync(_agent.Config.UpdateUrl, CancellationToken.None).ConfigureAwait(true);
                // A null result means no usable manifest was found at the update URL, and the
                // status says so.
                if (info == null)
                {
                    _updateState.Text = "更新源没有可用的 latest.json / no update manifest";
                    return;
                }

                // When IsNewer reports the published version is not newer, the status shows both
                // versions and nothing is downloaded.
                if (!UpdateChecker.IsNewer(ClientAgent.Version, info.Version))
                {
                    _updateState.Text = "已是最新 / up to date(" + ClientAgent.Version + ",线上 " + info.Version + ")";
                    return;
                }

                _updateState.Text = "发现新版本 / new version: " + info.Version + " —— 正在下载…";
                // The file name carries the version, e.g. version 1.2.0 becomes
                // SimNest-Setup-1.2.0.exe in the temp folder.
                string target = Path.Combine(Path.GetTempPath(), "SimNest-Setup-" + info.Version + ".exe");
                await checker.DownloadAndVerifyAsync(info, target, CancellationToken.None).ConfigureAwait(true);
                _updateState.Text = "已下载并校验 / downloaded: " + target;
                // The installer is only started after DownloadAndVerifyAsync returns; answering no
                // leaves the file in place and the client running.
                if (MessageBox.Show("新版本 " + info.Version + " 已下载并校验通过,现在安装吗?(客户端会退出)", "SimNest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start(target);
                    ExitApp();
                }
            }
        }

        /// <summary>
        /// The clock and tray icon are not in the form's Controls, so they are released here;
        /// disposing the tray icon also removes it from the notification area.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _clock.Dispose();
                _tray.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
