/*
 * A Windows Forms window for reading and writing a board's network settings over a serial port
 * through a BoardClient. The user picks a port or demo mode and connects, which loads the stored
 * settings into four inputs. They can then edit the inputs, save with a verified read-back and
 * reboot the device so the settings take effect. Every device action runs through RunAsync, which
 * drops overlapping clicks, reports failures and recalculates the UI. The flags dirty,
 * pendingReboot, responseUnconfirmed and lastRead feed RefreshState, the one place that derives
 * button enablement and status text. Log only enqueues to a concurrent queue, and a 100 ms form
 * timer drains that queue into the log box.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PC_MAIN
{
    public sealed class Form_Main : Form
    {
        /// <summary>
        /// Shared palette: Amber marks warnings or pending steps, Green marks a confirmed device
        /// response, and Muted marks idle or explanatory text.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(27, 43, 65);
        private static readonly Color Blue = Color.FromArgb(38, 99, 218);
        private static readonly Color Muted = Color.FromArgb(108, 123, 143);
        private static readonly Color Green = Color.FromArgb(18, 129, 98);
        private static readonly Color Amber = Color.FromArgb(174, 109, 20);

        /// <summary>
        /// Buffer between Log and DrainLogs; it is concurrent, so Log can be called from
        /// BoardClient's Trace event without touching any control.
        /// </summary>
        private readonly ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// A System.Windows.Forms timer, so its Tick and therefore DrainLogs run on the UI thread.
        /// </summary>
        private readonly Timer logTimer = new Timer();
        private ComboBox ports;
        private CheckBox demo;
        private Button refreshButton, connectButton, readButton, saveButton, rebootButton, importButton, exportButton;
        private TextBox localIP, gateway, serverIP, logBox;
        private NumericUpDown serverPort;
        private Label subtitle, connectionState, deviceState, readbackState, configHint;
        private ToolStripStatusLabel statusText, logCount;
        /// <summary>
        /// Null while disconnected; ConnectAsync assigns it only after OpenAsync succeeds, and
        /// Disconnect or OnFormClosed clears it before disposing.
        /// </summary>
        private BoardClient client;
        /// <summary>
        /// Set for the whole of a RunAsync call; RunAsync ignores new operations while it is true,
        /// and RefreshState disables most controls.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set once in OnFormClosed; every UI-touching path checks it so late async continuations
        /// do nothing after the form is gone.
        /// </summary>
        private bool closing;
        /// <summary>
        /// True only inside Fill, so that programmatic writes to the inputs do not count as user
        /// edits in InputChanged.
        /// </summary>
        private bool filling;
        /// <summary>
        /// True when the inputs were edited or imported since the last Fill from the device; it
        /// blocks reboot and changes the hint text.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Set after a verified save and cleared only by a successful post-reboot read or
        /// Disconnect.
        /// </summary>
        private bool pendingReboot;
        /// <summary>
        /// Set only by PreparePreviewAsync; it suppresses message boxes and shortens the reboot
        /// wait.
        /// </summary>
        private bool previewMode;
        /// <summary>
        /// Set when any RunAsync operation fails and cleared by the next successful ApplyRead;
        /// RefreshState then shows the amber warning.
        /// </summary>
        private bool responseUnconfirmed;
        /// <summary>
        /// Running count of drained log lines; it is not reduced when the box trims old lines and
        /// is reset only by the clear button.
        /// </summary>
        private int totalLogs;
        /// <summary>
        /// lastRead and lastReadAt are set together in ApplyRead and cleared together in
        /// Disconnect; RefreshState reads lastReadAt.Value whenever lastRead is non-null.
        /// </summary>
        private NetworkConfig lastRead;
        private DateTime? lastReadAt;
        private TableLayoutPanel networkBody;
        private Control configCard, stateCard;
        /// <summary>
        /// layoutReady stops ReflowNetwork from running before BuildLayout has finished;
        /// reflowingNetwork stops re-entry while the table is being rebuilt.
        /// </summary>
        private bool layoutReady, reflowingNetwork;

        public Form_Main()
        {
            // Controls must exist before Fill writes to them. Events are hooked after Fill so the
            // default values do not reach InputChanged.
            BuildLayout();
            Fill(NetworkConfig.Defaults());
            HookEvents();
            RefreshPorts();
            logTimer.Interval = 100;
            logTimer.Tick += delegate { DrainLogs(); };
            logTimer.Start();
            // Only queued here; it appears in the log box on the first timer tick.
            Log("INFO  请连接采集板 USB，选择串口后连接。保存参数后需重启设备生效。");
            RefreshState();
        }

        private void HookEvents()
        {
            refreshButton.Click += delegate { RefreshPorts(); };
            connectButton.Click += async delegate
            {
                // The same button toggles: while a client exists it disconnects at once without
                // the busy guard, otherwise it starts a guarded connect.
                if (client != null) Disconnect();
                else await RunAsync("连接设备", ConnectAsync);
            };
            readButton.Click += async delegate { await RunAsync("读取参数", LoadAsync); };
            saveButton.Click += async delegate { await RunAsync("保存参数", SaveAsync); };
            rebootButton.Click += async delegate
            {
                // A reboot applies what is stored in EEPROM, so rebooting while the inputs show
                // unsaved values would leave the screen and the device out of step.
                if (dirty)
                {
                    ShowError("界面有尚未保存的修改。请先保存，或读取设备参数后再重启。");
                    return;
                }
                await RunAsync("重启设备", RebootAsync);
            };
            importButton.Click += delegate { ImportProfile(); };
            exportButton.Click += delegate { ExportProfile(); };
            localIP.TextChanged += InputChanged;
            gateway.TextChanged += InputChanged;
            serverIP.TextChanged += InputChanged;
            serverPort.ValueChanged += InputChanged;
            demo.CheckedChanged += delegate { RefreshState(); };
        }

        /// <summary>
        /// Opens a new client, publishes it, and reads the stored settings so the inputs match the
        /// device. Any exception propagates to RunAsync for reporting.
        /// </summary>
        private async Task ConnectAsync()
        {
            bool useDemo = demo.Checked;
            string port = ports.SelectedItem as string;
            // Demo mode may run with no port selected, so the null port is passed straight to the
            // client.
            if (!useDemo && string.IsNullOrEmpty(port))
                throw new InvalidOperationException("没有可用串口。请连接 USB 后点击“刷新”。");

            var next = new BoardClient(port, useDemo);
            next.Trace += Log;
            try
            {
                // If opening fails, the half-built client is disposed and the exception is
                // rethrown so RunAsync still reports it.
                await next.OpenAsync();
            }
            catch
            {
                next.Dispose();
                throw;
            }
            // The form may have closed during the await; the new client is then discarded instead
            // of being stored.
            if (closing) { next.Dispose(); return; }
            client = next;
            SetStatus(useDemo ? "演示连接成功，所有数据均为模拟数据。" : "串口已打开，正在读取设备参数。");
            // If this read throws, the client stays assigned; RunAsync disconnects it only when
            // IsOpen reports false.
            ApplyRead(await client.ReadAsync());
            SetStatus(useDemo ? "演示设备已响应；此模式不连接实际设备。" : "设备已响应，已读取 EEPROM 保存参数。");
        }

        private void Disconnect()
        {
            // The field is cleared before Dispose so that RefreshState sees a disconnected state
            // even if Dispose throws.
            BoardClient current = client;
            client = null;
            if (current != null)
            {
                current.Trace -= Log;
                try { current.Dispose(); }
                catch (Exception ex) { Log("ERROR  关闭串口：" + ex.Message); }
            }
            // Read history and reboot state belong to the old connection, so all of it is reset.
            lastRead = null;
            lastReadAt = null;
            pendingReboot = false;
            responseUnconfirmed = false;
            SetStatus("串口已断开。");
            RefreshState();
        }

        /// <summary>
        /// Guards, reports and resets around one device action. A second click while busy returns
        /// at once and is not queued. On failure it logs, sets the status, marks the response
        /// unconfirmed, drops a client whose port has closed and shows a warning, unless the form
        /// is closing.
        /// </summary>
        private async Task RunAsync(string operation, Func<Task> action)
        {
            if (busy || closing) return;
            busy = true;
            RefreshState();
            SetStatus("正在" + operation + "…");
            try { await action(); }
            catch (Exception ex)
            {
                if (!closing)
                {
                    Log("ERROR  " + operation + "：" + ex.Message);
                    SetStatus(operation + "失败：" + ex.Message);
                    // Set before RefreshState runs in finally, so the amber "unconfirmed" text
                    // survives the refresh.
                    responseUnconfirmed = true;
                    deviceState.Text = "设备应答未确认 · 请检查连接";
                    deviceState.ForeColor = Amber;
                    // Only a closed port leads to a disconnect; a timeout on an open port keeps
                    // the connection so the user can retry.
                    if (client != null && !client.IsOpen) Disconnect();
                    ShowError(ex.Message);
                }
            }
            finally
            {
                // Runs on success and failure alike, so the controls are always re-enabled unless
                // the form is closing.
                busy = false;
                if (!closing) RefreshState();
            }
        }

        /// <summary>
        /// client is non-null here because the read, save and reboot buttons are enabled only while
        /// the port is open.
        /// </summary>
        private async Task LoadAsync()
        {
            NetworkConfig config = await client.ReadAsync();
            ApplyRead(config);
            SetStatus("已读取设备保存参数。运行中的网络参数以重启后的连接情况为准。");
        }

        /// <summary>
        /// ReadInputs validates before anything is sent, so bad input fails without touching the
        /// device. The UI is filled from the configuration the client read back, not from the one
        /// it asked for.
        /// </summary>
        private async Task SaveAsync()
        {
            NetworkConfig requested = ReadInputs();
            NetworkConfig verified = await client.SaveVerifiedAsync(requested);
            // Set before ApplyRead so that the RefreshState inside it already shows the "needs
            // reboot" hint.
            pendingReboot = true;
            ApplyRead(verified);
            SetStatus("保存成功：EEPROM 读回一致。请点击“重启设备”使参数生效。");
        }

        /// <summary>
        /// Sends reboot, waits for the board to come back, then reads again to prove it answers. If
        /// that read fails, pendingReboot stays true and RunAsync reports the error.
        /// </summary>
        private async Task RebootAsync()
        {
            await client.RebootAsync();
            deviceState.Text = "重启指令已发送 · 等待设备";
            connectionState.Text = "● 等待设备重新就绪";
            connectionState.ForeColor = Amber;
            SetStatus("重启命令无应答，10 秒后尝试读取设备。");
            // Demo or preview waits 300 ms; a real device waits 10000 ms before the confirming
            // read.
            await Task.Delay(previewMode || demo.Checked ? 300 : 10000);
            if (closing) return;
            ApplyRead(await client.ReadAsync());
            pendingReboot = false;
            SetStatus("设备已恢复响应。请在采集上位机检查 TCP 连接，确认网络参数生效。");
        }

        /// <summary>
        /// The single place a device read is accepted. It clears the failure mark, timestamps the
        /// read, refills the inputs (which clears dirty), logs the values and refreshes.
        /// </summary>
        private void ApplyRead(NetworkConfig config)
        {
            if (closing) return;
            responseUnconfirmed = false;
            lastRead = config;
            lastReadAt = DateTime.Now;
            Fill(config);
            Log("INFO  设备参数：" + config.LocalIP + " → " + config.ServerIP + ":" + config.ServerPort);
            RefreshState();
        }

        /// <summary>
        /// Writes the configuration to the inputs under the filling flag and marks them clean.
        /// </summary>
        private void Fill(NetworkConfig config)
        {
            filling = true;
            localIP.Text = config.LocalIP;
            gateway.Text = config.Gateway;
            serverIP.Text = config.ServerIP;
            // NumericUpDown throws when Value falls outside Minimum to Maximum, so the port is
            // clamped first: 70000 becomes 65535 and -1 becomes 0.
            serverPort.Value = Math.Max(0, Math.Min(65535, config.ServerPort));
            filling = false;
            dirty = false;
        }

        /// <summary>
        /// Builds a configuration from trimmed input text and runs Validate on it before returning.
        /// </summary>
        private NetworkConfig ReadInputs()
        {
            var config = new NetworkConfig
            {
                LocalIP = localIP.Text.Trim(),
                Gateway = gateway.Text.Trim(),
                ServerIP = serverIP.Text.Trim(),
                ServerPort = (int)serverPort.Value
            };
            config.Validate();
            return config;
        }

        private void InputChanged(object sender, EventArgs args)
        {
            // Ignores the TextChanged and ValueChanged events raised by Fill's own writes.
            if (filling) return;
            dirty = true;
            RefreshState();
        }

        /// <summary>
        /// Rebuilds the port list and keeps the previous choice when that port still exists,
        /// otherwise it selects the first port. If enumeration throws, the list stays empty and the
        /// error is logged.
        /// </summary>
        private void RefreshPorts()
        {
            string selected = ports.SelectedItem as string;
            ports.Items.Clear();
            try
            {
                string[] found = SerialPort.GetPortNames()
                    .OrderBy(n => n.Length).ThenBy(n => n).ToArray();
                ports.Items.AddRange(found);
                if (selected != null && ports.Items.Contains(selected)) ports.SelectedItem = selected;
                else if (ports.Items.Count > 0) ports.SelectedIndex = 0;
            }
            catch (Exception ex) { Log("ERROR  枚举串口：" + ex.Message); }
        }

        /// <summary>
        /// Recomputes all enablement and state text from the fields, so handlers only change fields
        /// and then call this.
        /// </summary>
        private void RefreshState()
        {
            if (closing) return;
            // A client whose port has closed counts as disconnected, even before Disconnect clears
            // the field.
            bool open = client != null && client.IsOpen;
            bool isDemo = open && demo.Checked;
            connectButton.Text = open ? "断开连接" : "连接设备";
            connectButton.Enabled = !busy;
            refreshButton.Enabled = !busy && !open;
            ports.Enabled = !busy && !open && !demo.Checked;
            demo.Enabled = !busy && !open;
            readButton.Enabled = saveButton.Enabled = rebootButton.Enabled = open && !busy;
            // Inputs, import and export stay usable while disconnected, so a profile can be
            // prepared offline; only busy locks them.
            localIP.Enabled = gateway.Enabled = serverIP.Enabled = serverPort.Enabled = exportButton.Enabled = importButton.Enabled = !busy;
            subtitle.Text = demo.Checked ? "演示模式 · 模拟数据，不连接实际设备" : "USB 网络参数配置 · AD7779 八通道以太网采集板";
            subtitle.ForeColor = demo.Checked ? Color.FromArgb(255, 206, 109) : Color.FromArgb(174, 191, 211);
            connectionState.Text = isDemo ? "● 演示设备已连接" : open ? "● 串口已打开" : "● 未连接设备";
            connectionState.ForeColor = isDemo ? Amber : open ? Green : Muted;
            // Order of precedence: not open, then failed response, then a successful read, then
            // open but not yet read.
            deviceState.Text = !open ? "尚未连接 · 等待 USB 配置"
                : responseUnconfirmed ? "设备应答未确认 · 请重试读取"
                : lastReadAt.HasValue ? (isDemo ? "演示设备已响应（模拟）" : "最近读取成功 · 设备曾应答")
                : "串口已打开 · 等待设备应答";
            deviceState.ForeColor = responseUnconfirmed && open ? Amber : open && lastReadAt.HasValue ? Green : Muted;
            readbackState.Text = lastRead == null ? "暂无参数读回记录"
                : "上次成功读回 " + lastReadAt.Value.ToString("HH:mm:ss") + "\r\n" +
                  lastRead.LocalIP + " → " + lastRead.ServerIP + ":" + lastRead.ServerPort;
            // An unsaved edit outranks a pending reboot, because the reboot cannot proceed until
            // the edit is saved or discarded.
            configHint.Text = dirty ? "有尚未保存的修改，点击“保存到设备”写入并校验。"
                : pendingReboot ? "已保存并校验；网络参数需重启设备后生效。"
                : "读取的是 EEPROM 保存参数；保存后需要重启设备。";
            configHint.ForeColor = dirty || pendingReboot ? Amber : Muted;
        }

        /// <summary>
        /// Loads a JSON profile into the inputs only; Fill clears dirty, so dirty is set again
        /// afterwards to show that nothing has been written to the device.
        /// </summary>
        private void ImportProfile()
        {
            using (var dialog = new OpenFileDialog { Filter = "网络配置 (*.json)|*.json", Title = "导入网络配置" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Fill(NetworkConfig.Import(dialog.FileName));
                    dirty = true;
                    RefreshState();
                    SetStatus("配置已填入界面，尚未写入设备。");
                }
                catch (Exception ex) { ShowError("导入失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Validates the inputs before opening the dialog, so invalid values abort the export; a
        /// validation or write exception appears as an export error.
        /// </summary>
        private void ExportProfile()
        {
            try
            {
                NetworkConfig config = ReadInputs();
                using (var dialog = new SaveFileDialog
                {
                    Filter = "网络配置 (*.json)|*.json",
                    FileName = "AD7779_" + config.LocalIP.Replace('.', '_') + ".json"
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    NetworkConfig.Export(dialog.FileName, config);
                    SetStatus("网络配置已导出：" + dialog.FileName);
                }
            }
            catch (Exception ex) { ShowError("导出失败：" + ex.Message); }
        }

        /// <summary>
        /// Drains the queue first so lines still waiting for the timer are included. The file holds
        /// only what the box still holds, which is at most the last 2000 lines.
        /// </summary>
        private void ExportLogs()
        {
            DrainLogs();
            using (var dialog = new SaveFileDialog
            {
                Filter = "文本日志 (*.txt)|*.txt",
                FileName = "AD7779_USB_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // new UTF8Encoding(true) writes a byte order mark, so the Chinese text opens
                // correctly in editors that guess the encoding.
                try { File.WriteAllText(dialog.FileName, logBox.Text, new UTF8Encoding(true)); }
                catch (Exception ex) { ShowError("导出日志失败：" + ex.Message); }
            }
        }

        private void ShowHelp()
        {
            MessageBox.Show(this,
                "1. 连接采集板 USB，选择串口并连接。固定 115200 / 8N1，无流控。\r\n" +
                "2. 连接后自动读取设备保存的网络参数。服务器 IP 应填写采集电脑 IP。\r\n" +
                "3. 保存到设备后自动读回校验，再点击重启设备使网络配置生效。\r\n" +
                "4. 打开采集上位机的 TCP 服务端，端口应与此处服务器端口一致。\r\n\r\n" +
                "当前协议：掩码 255.255.255.0、本地端口 5000 固定；网关、服务器 IP 的前两段随本地 IP。\r\n" +
                "采样率由采集上位机通过 TCP 设置。本工具不通过 USB 获取实时 ADC / TCP 状态。\r\n\r\n" +
                "RGB：蓝常亮=启动；蓝慢闪=等待 TCP；绿慢闪=TCP 已连接且 ADC 数据有效；\r\n" +
                "黄闪=连接期间检测到丢样或 ADC 告警；红快闪=检测到故障；紫短亮=USB 指令活动。\r\n" +
                "绿灯不代表采样率已达到设定值，请同时查看采集上位机的实收速率和丢样计数。",
                "AD7779 配置工具 · 使用帮助", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Public entry point that connects in demo mode with no dialogs. It drains the logs at
        /// once so the log box is filled without waiting for a timer tick.
        /// </summary>
        public async Task PreparePreviewAsync()
        {
            previewMode = true;
            // Setting Checked raises CheckedChanged, which runs RefreshState before the connect
            // starts.
            demo.Checked = true;
            await RunAsync("演示连接", ConnectAsync);
            DrainLogs();
        }

        private void ShowError(string message)
        {
            // Preview runs and a closing form never block on a modal box; the message still
            // reaches the log through the callers.
            if (!previewMode && !closing) MessageBox.Show(this, message, "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Every status message is also logged, so the log box holds the full history while the
        /// status strip shows only the latest.
        /// </summary>
        private void SetStatus(string message)
        {
            if (closing) return;
            statusText.Text = message;
            Log("INFO  " + message);
        }

        private void Log(string message)
        {
            // The timestamp is taken when the message is queued, not when it is shown, so batched
            // lines keep their true times.
            logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message);
        }

        /// <summary>
        /// Appends all queued lines in one call and trims the box to the newest 2000 lines. For
        /// example, 2003 lines drop the oldest 3. It then scrolls to the end.
        /// </summary>
        private void DrainLogs()
        {
            if (closing) return;
            string message;
            var append = new StringBuilder();
            while (logQueue.TryDequeue(out message))
            {
                append.AppendLine(message);
                totalLogs++;
            }
            if (append.Length == 0) return;
            logBox.AppendText(append.ToString());
            string[] lines = logBox.Lines;
            if (lines.Length > 2000) logBox.Lines = lines.Skip(lines.Length - 2000).ToArray();
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
            logCount.Text = totalLogs + " 条记录";
        }

        /// <summary>
        /// closing is set first so that pending async continuations stop touching controls. The
        /// timer stops before disposal, and client errors are ignored because the window is already
        /// gone.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closing = true;
            logTimer.Stop();
            logTimer.Dispose();
            BoardClient current = client;
            client = null;
            if (current != null)
            {
                current.Trace -= Log;
                try { current.Dispose(); } catch { }
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// UseMnemonic is false, so an ampersand in the text is shown as is rather than as an
        /// access-key marker.
        /// </summary>
        private Label LabelOf(string text, float size, Color color, bool bold)
        {
            return new Label
            {
                Text = text, AutoSize = false, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = color,
                Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                Margin = new Padding(0), UseMnemonic = false
            };
        }

        private Label FlowLabel(string text, float size = 9f)
        {
            Label label = LabelOf(text, size, Ink, false);
            DesktopLayout.AutoText(label);
            return label;
        }

        /// <summary>
        /// With GrowAndShrink and a MinimumSize, the button never gets narrower than width but
        /// widens for longer text.
        /// </summary>
        private Button ButtonOf(string text, int width, bool primary)
        {
            var button = new Button
            {
                Text = text, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(width, 34), Width = width, Height = 34,
                Padding = new Padding(6, 0, 6, 0), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Blue : Color.White,
                ForeColor = primary ? Color.White : Ink,
                UseVisualStyleBackColor = false, Margin = new Padding(0, 2, 8, 2),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = primary ? Blue : Color.FromArgb(205, 215, 228);
            return button;
        }

        /// <summary>
        /// MaxLength 15 is the length of the longest dotted IPv4 address, 255.255.255.255.
        /// </summary>
        private TextBox InputOf()
        {
            return new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right, BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 6, 0, 6), Font = new Font("Microsoft YaHei UI", 10f), MaxLength = 15
            };
        }

        /// <summary>
        /// Only a single-column table gets a column style here; callers with more columns add their
        /// own.
        /// </summary>
        private static TableLayoutPanel Table(int columns, int rows)
        {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = new Padding(0), Padding = new Padding(0) };
            if (columns == 1) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            return table;
        }

        /// <summary>
        /// A one-column table whose rows all size to their content, so it grows with wrapped
        /// labels.
        /// </summary>
        private static TableLayoutPanel AutoRows(int rows)
        {
            var table = Table(1, rows);
            table.AutoSize = true;
            table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            for (int i = 0; i < rows; i++) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            return table;
        }

        /// <summary>
        /// Builds the whole control tree and assigns the control fields that the other methods use,
        /// so it must run before any of them.
        /// </summary>
        private void BuildLayout()
        {
            DesktopLayout.Begin(this);
            Text = "AD7779 采集板配置工具"; Font = new Font("Microsoft YaHei UI", 9f);
            // An icon extraction failure is ignored, which leaves the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = StudioTheme.Background;
            ForeColor = Ink;

            // Root rows: header, connection bar, tabs taking the remaining height, status strip.
            var root = Table(1, 4);
            root.Padding = new Padding(12, 0, 12, 0);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var header = Table(2, 1);
            header.AutoSize = true;
            header.BackColor = Ink;
            header.Margin = new Padding(0, 0, 0, 8);
            header.Padding = new Padding(18, 10, 12, 10);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var headerText = AutoRows(2);
            Label title = LabelOf("AD7779 采集板配置工具", 17f, Color.White, true);
            DesktopLayout.WrapText(title, headerText, 0);
            subtitle = LabelOf("", 9f, Color.FromArgb(174, 191, 211), false);
            DesktopLayout.WrapText(subtitle, headerText, 0);
            headerText.Controls.Add(title, 0, 0);
            headerText.Controls.Add(subtitle, 0, 1);
            header.Controls.Add(headerText, 0, 0);
            var headerActions = DesktopLayout.Flow(false);
            var helpButton = ButtonOf("使用帮助", 92, false);
            helpButton.BackColor = Ink;
            helpButton.ForeColor = Color.White;
            helpButton.Click += delegate { ShowHelp(); };
            var version = FlowLabel("V1.1.1", 9f); version.ForeColor = Color.LightSteelBlue;
            headerActions.Controls.Add(helpButton);
            headerActions.Controls.Add(version);
            header.Controls.Add(headerActions, 1, 0);
            root.Controls.Add(header, 0, 0);

            var connection = new StudioCard { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(10, 5, 10, 5) };
            var connectionFlow = DesktopLayout.Flow(true);
            ports = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 112, Margin = new Padding(0, 4, 8, 4) };
            refreshButton = ButtonOf("刷新", 62, false); connectButton = ButtonOf("连接设备", 100, true);
            demo = new CheckBox { Text = "演示模式", AutoSize = true, Margin = new Padding(0, 8, 12, 4) };
            Label baud = FlowLabel("115200 / 8N1", 9f); baud.ForeColor = Muted;
            connectionState = FlowLabel("", 9f); connectionState.ForeColor = Muted;
            connectionFlow.Controls.AddRange(new Control[] { DesktopLayout.Group(FlowLabel("串口", 9f), ports), refreshButton, connectButton, demo, baud, connectionState });
            connection.Controls.Add(connectionFlow);
            root.Controls.Add(connection, 0, 1);

            var tabs = new TabControl { Dock = DockStyle.Fill, Multiline = true };
            root.Controls.Add(tabs, 0, 2);

            var network = new TabPage("网络参数与状态") { BackColor = BackColor, Padding = new Padding(4) };
            var logs = new TabPage("操作记录") { BackColor = BackColor, Padding = new Padding(4) };
            tabs.TabPages.Add(network);
            tabs.TabPages.Add(logs);

            // Starts with the same 60/40 two-column arrangement as ReflowNetwork's wide case; the
            // final ReflowNetwork call rebuilds it only if the width requires stacking.
            networkBody = Table(2, 1);
            networkBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            networkBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            networkBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            configCard = BuildConfigCard();
            stateCard = BuildStateCard();
            networkBody.Controls.Add(configCard, 0, 0);
            networkBody.Controls.Add(stateCard, 1, 0);
            // The callback is evaluated through DesktopLayout.Px with 790 while stacked and 420
            // side by side, so it follows the current reflow.
            DesktopLayout.ScrollPage(network, networkBody, () => DesktopLayout.Px(
                networkBody.ColumnCount == 1 ? 790 : 420));
            // Each size change re-checks the column count; ReflowNetwork returns at once when
            // nothing needs to change.
            networkBody.ClientSizeChanged += delegate { ReflowNetwork(); };

            var logTable = Table(1, 2);
            logTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            logTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var logButtons = DesktopLayout.Flow(true);
            Label logTitle = FlowLabel("操作记录", 11f);
            importButton = ButtonOf("导入配置", 88, false); exportButton = ButtonOf("导出配置", 88, false);
            var exportLog = ButtonOf("导出日志", 88, false); exportLog.Click += delegate { ExportLogs(); };
            var clearLog = ButtonOf("清空", 64, false);
            // Queued lines are discarded too, so they do not reappear on the next tick; the count
            // restarts at zero.
            clearLog.Click += delegate { string ignored; while (logQueue.TryDequeue(out ignored)) { } logBox.Clear(); totalLogs = 0; logCount.Text = "0 条记录"; };
            logButtons.Controls.AddRange(new Control[] { logTitle, importButton, exportButton, exportLog, clearLog });
            logBox = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
                ScrollBars = ScrollBars.Both, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(249, 251, 254), ForeColor = Ink,
                Font = new Font("Consolas", 8.5f), Margin = new Padding(0)
            };
            logTable.Controls.Add(logButtons, 0, 0); logTable.Controls.Add(logBox, 0, 1);
            logs.Controls.Add(logTable);

            var status = new StatusStrip { Dock = DockStyle.Fill, SizingGrip = false, AutoSize = true, BackColor = BackColor, Margin = new Padding(0), Padding = new Padding(0) };
            statusText = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted };
            logCount = new ToolStripStatusLabel { Text = "0 条记录", ForeColor = Muted };
            status.Items.Add(statusText); status.Items.Add(logCount);
            root.Controls.Add(status, 0, 3);
            // layoutReady is set only after Finish, so size events raised while the form is being
            // finished do not reflow a partly built layout.
            DesktopLayout.Finish(this, 1060, 720);
            layoutReady = true;
            ReflowNetwork();
        }

        /// <summary>
        /// Rebuilds networkBody as two columns (60/40) when its width is at least the value given
        /// by DesktopLayout.Px(940), and otherwise stacks the cards. When stacked, the
        /// configuration card gets a fixed row and the state card fills the rest. The cards are
        /// reused, not recreated, so the field references stay valid.
        /// </summary>
        private void ReflowNetwork()
        {
            if (!layoutReady || reflowingNetwork || networkBody == null) return;
            int columns = networkBody.ClientSize.Width >= DesktopLayout.Px(940) ? 2 : 1;
            // Repeated size events at an unchanged column count do nothing.
            if (networkBody.ColumnCount == columns) return;
            // Clearing controls and resuming layout can raise ClientSizeChanged again; this flag
            // turns that nested call into a no-op.
            reflowingNetwork = true;
            networkBody.SuspendLayout();
            networkBody.Controls.Clear();
            networkBody.ColumnStyles.Clear();
            networkBody.RowStyles.Clear();
            networkBody.ColumnCount = columns;
            networkBody.RowCount = columns == 2 ? 1 : 2;
            if (columns == 2)
            {
                networkBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
                networkBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
                networkBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                networkBody.Controls.Add(configCard, 0, 0);
                networkBody.Controls.Add(stateCard, 1, 0);
            }
            else
            {
                networkBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                networkBody.RowStyles.Add(new RowStyle(SizeType.Absolute,
                    DesktopLayout.Px(420)));
                networkBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                networkBody.Controls.Add(configCard, 0, 0);
                networkBody.Controls.Add(stateCard, 0, 1);
            }
            networkBody.ResumeLayout(true);
            reflowingNetwork = false;
        }

        /// <summary>
        /// Creates the read, save and reboot buttons and the four inputs that HookEvents and
        /// ReadInputs depend on, placed in a seven-row auto-sized stack.
        /// </summary>
        private Control BuildConfigCard()
        {
            var card = new StudioCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 8), Padding = new Padding(12, 8, 12, 8) };
            var layout = AutoRows(7);
            Label title = LabelOf("设备参数", 11f, Ink, true); title.AutoSize = true; title.Dock = DockStyle.Top;
            layout.Controls.Add(title, 0, 0);
            Label desc = LabelOf("USB 读写网络参数，保存校验后重启生效", 8.5f, Muted, false);
            DesktopLayout.WrapText(desc, card, 24);
            layout.Controls.Add(desc, 0, 1);
            var actions = DesktopLayout.Flow(true);
            readButton = ButtonOf("读取设备", 94, false); saveButton = ButtonOf("保存到设备", 112, true); rebootButton = ButtonOf("重启设备", 94, false);
            actions.Controls.AddRange(new Control[] { readButton, saveButton, rebootButton });
            layout.Controls.Add(actions, 0, 2);
            var grid = Table(2, 4);
            grid.AutoSize = true;
            grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Fixed 42-unit rows keep the four label and input pairs evenly spaced whatever their
            // content.
            for (int i = 0; i < 4; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            localIP = InputOf(); localIP.Name = "LocalIP"; gateway = InputOf(); serverIP = InputOf();
            // The 1200 default is overwritten by the constructor's Fill with
            // NetworkConfig.Defaults().
            serverPort = new NumericUpDown { Minimum = 0, Maximum = 65535, Value = 1200, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 6, 0, 6), Font = new Font("Microsoft YaHei UI", 10f) };
            grid.Controls.Add(LabelOf("本地 IP", 9f, Ink, false), 0, 0); grid.Controls.Add(localIP, 1, 0);
            grid.Controls.Add(LabelOf("网关", 9f, Ink, false), 0, 1); grid.Controls.Add(gateway, 1, 1);
            grid.Controls.Add(LabelOf("服务器 IP", 9f, Ink, false), 0, 2); grid.Controls.Add(serverIP, 1, 2);
            grid.Controls.Add(LabelOf("服务器端口", 9f, Ink, false), 0, 3); grid.Controls.Add(serverPort, 1, 3);
            layout.Controls.Add(grid, 0, 3);
            Label protocol = LabelOf("子网掩码：255.255.255.0\r\n本地端口：5000（固定） · 网络模式：TCP 客户端", 8.5f, Muted, false);
            DesktopLayout.WrapText(protocol, card, 24);
            layout.Controls.Add(protocol, 0, 4);
            Label rateNote = LabelOf("采样率在监控上位机的节点信息区通过 TCP 设置。", 8.5f, Muted, false);
            DesktopLayout.WrapText(rateNote, card, 24);
            layout.Controls.Add(rateNote, 0, 5);
            configHint = LabelOf("", 8.5f, Muted, false); configHint.Margin = new Padding(0, 6, 0, 4);
            DesktopLayout.WrapText(configHint, card, 24);
            layout.Controls.Add(configHint, 0, 6);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Creates deviceState and readbackState, which RefreshState rewrites, followed by a static
        /// legend of the status lights.
        /// </summary>
        private Control BuildStateCard()
        {
            var card = new StudioCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(12, 8, 12, 8) };
            var layout = AutoRows(6);
            Label title = LabelOf("设备状态与指示灯", 11f, Ink, true); title.AutoSize = true; title.Dock = DockStyle.Top;
            layout.Controls.Add(title, 0, 0);
            deviceState = LabelOf("", 9f, Muted, false); deviceState.BackColor = Color.FromArgb(239, 245, 253); deviceState.Padding = new Padding(6, 6, 6, 6);
            DesktopLayout.WrapText(deviceState, card, 24);
            layout.Controls.Add(deviceState, 0, 1);
            readbackState = LabelOf("", 8.5f, Muted, false); readbackState.Margin = new Padding(0, 6, 0, 6);
            DesktopLayout.WrapText(readbackState, card, 24);
            layout.Controls.Add(readbackState, 0, 2);
            Label ledTitle = LabelOf("RGB 状态灯 · 共阳 PC6 / PC7 / PC8", 9f, Ink, true);
            DesktopLayout.WrapText(ledTitle, card, 24);
            layout.Controls.Add(ledTitle, 0, 3);
            var led = AutoRows(6);
            string[] labels = {
                "● 蓝色常亮　系统启动",
                "● 蓝色慢闪　等待 TCP 连接",
                "● 绿色慢闪　TCP 已连接，ADC 数据有效",
                "● 黄色闪烁　丢样 / ADC 告警",
                "● 红色快闪　检测到板卡故障",
                "● 紫色短亮　USB 配置指令活动"
            };
            // Parallel to labels: the loop indexes both by i up to labels.Length, so the two
            // arrays must keep the same length and order.
            Color[] colors = { Blue, Blue, Green, Amber,
                               Color.FromArgb(197, 56, 63),
                               Color.FromArgb(137, 73, 186) };
            for (int i = 0; i < labels.Length; i++)
            {
                Label label = LabelOf(labels[i], 8.5f, colors[i], false);
                label.Margin = new Padding(0, 5, 0, 5);
                DesktopLayout.WrapText(label, card, 24);
                led.Controls.Add(label, 0, i);
            }
            layout.Controls.Add(led, 0, 4);
            Label note = LabelOf("灯语为固件定义。实时采样率和 TCP 状态请在监控上位机查看。", 8f, Muted, false);
            DesktopLayout.WrapText(note, card, 24);
            layout.Controls.Add(note, 0, 5);
            card.Controls.Add(layout);
            return card;
        }
    }
}
