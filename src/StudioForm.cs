/*
 * Runs the acquisition studio's main window on the UI thread: it builds the controls, routes every
 * command through one guarded runner, and redraws everything from a 250 ms timer. RunAsync sets
 * busy, lets RefreshState disable the buttons, awaits the command, and reports any exception in
 * the status bar, the log and a message box. The project object holds the saved settings, and
 * SaveProject copies the server's current node profiles into it before writing. Server threads
 * only enqueue log lines; each tick drains them and rebuilds the tables, charts and rosette text
 * from fresh node snapshots. Closing sets a flag and cancels a token, so late continuations and
 * background loads leave the disposed controls alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PC_MAIN
{
    /// <summary>
    /// The studio's main window: the TCP server for up to 16 boards, live view, channel set-up,
    /// recording, history and CSV export. Every command runs an existing method, and that
    /// method's refusal is what the user sees.
    /// </summary>
    internal sealed class StudioForm : Form
    {
        /// <summary>
        /// The order must match the 17 values that RefreshView passes to Show for each node row;
        /// column 0 must stay the IP, because selection reads it back, and column 3 is the state
        /// cell that gets coloured.
        /// </summary>
        private static readonly string[] NodeColumns = { "IP", "名称", "分组", "状态", "板号", "设定速率", "ADC 速率", "实测速率", "样本", "丢样", "坏帧", "复位", "设备丢样", "ADC 状态", "记录丢失", "报警", "饱和" };
        /// <summary>
        /// The order must match the 11 values written per channel row in RefreshLive; column 10
        /// holds the flags and is coloured red on an alarm or saturation.
        /// </summary>
        private static readonly string[] ChannelColumns = { "通道", "模式", "单位", "当前值", "1 s 均值", "最小", "最大", "RMS", "应力 MPa", "原码", "标志" };

        private readonly string dataFolder;
        /// <summary>
        /// demoMode stops SaveProject from writing and makes the server listen on a free port;
        /// previewMode only suppresses message boxes.
        /// </summary>
        private readonly bool demoMode, previewMode;
        private readonly NodeServer server = new NodeServer();
        /// <summary>
        /// Filled by Log from any thread and emptied only by DrainLogs on the UI thread, so the log
        /// box is never touched from another thread.
        /// </summary>
        private readonly ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// A Windows Forms timer, so its Tick handler runs on the UI thread and may update the
        /// controls directly.
        /// </summary>
        private readonly Timer viewTimer = new Timer();
        /// <summary>
        /// Its token goes to the history loader and the CSV export, and OnFormClosed cancels it, so
        /// a long scan stops when the window closes.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource closingToken = new System.Threading.CancellationTokenSource();
        private AcquisitionProject project;
        private DemoFleet fleet;
        /// <summary>
        /// busy allows one command at a time, closing turns most UI work into a no-op after the
        /// window closes, and filling tells the selection and unit handlers to ignore changes made
        /// by code.
        /// </summary>
        private bool busy, closing, filling;
        /// <summary>
        /// selectedIp names the node whose channels and chart are shown, historyFile is the last
        /// file that loaded, and liveUnitsKey is the fingerprint of the selected node's channel
        /// units from the last fill of the live unit list.
        /// </summary>
        private string selectedIp, historyFile, liveUnitsKey;
        private TextBox listenAddress, logBox;
        private NumericUpDown listenPort, rate;
        private Button serverButton, importProjectButton, recordButton, addButton, editButton, removeButton, disconnectButton, rateButton;
        private Button channelButton, csvButton, tareButton, untareButton, ackButton, rosetteButton, openButton, exportButton;
        private CheckBox allChannels;
        private ComboBox liveUnit, historyUnit;
        private DataGridView nodeGrid, channelGrid;
        private EnvelopeChart liveChart, historyChart;
        private Label subtitle, serverState, recordState, rosetteText, historyInfo;
        private ToolStripStatusLabel statusText, nodeSummary;

        public StudioForm(string data, bool demo, bool preview)
        {
            dataFolder = data; demoMode = demo; previewMode = preview;
            // The project must exist before BuildLayout, which reads the listen address and port
            // from it into the toolbar.
            project = demo ? DemoFleet.Project() : LoadProject();
            server.LoadProfiles(project.Nodes);
            // Subscribing before Start means messages from the server's start are queued as well.
            server.Log += Log;
            // HookEvents must follow BuildLayout, because it attaches handlers to the controls
            // that BuildLayout creates.
            BuildLayout();
            HookEvents();
            viewTimer.Interval = 250;
            // Each tick first shows any queued log lines, then rebuilds the view from new
            // snapshots.
            viewTimer.Tick += delegate { DrainLogs(); RefreshView(); };
            viewTimer.Start();
            try
            {
                // The demo listens on a free port of its own, so it never collides with a real
                // server; its boards connect to that port.
                server.Start(project.ListenAddress, demo ? 0 : project.ListenPort);
                if (demo)
                {
                    // server.Port is the port actually bound, which in demo mode was picked by the
                    // system because 0 was requested.
                    fleet = new DemoFleet(server.Port);
                    // StartFleet is not awaited, so the constructor returns while the simulated
                    // boards are still connecting; its failures are only logged.
                    StartFleet();
                }
            }
            catch (Exception ex) { SetStatus("TCP 服务未启动：" + ex.Message); }
            // If Start threw, the window still opens with the server not listening, and the
            // toolbar button can start it later.
            RefreshState();
            RefreshView();
        }

        private string ProjectPath { get { return Path.Combine(dataFolder, "project.json"); } }

        private AcquisitionProject LoadProject()
        {
            // No file yet gives a fresh default project, which the first save then writes.
            if (!File.Exists(ProjectPath)) return new AcquisitionProject();
            // A bad file throws here, so the start fails with its message instead of losing the
            // project.
            AcquisitionProject loaded = ProjectFiles.Read<AcquisitionProject>(ProjectPath);
            loaded.Validate();
            return loaded;
        }

        /// <summary>
        /// Only real mode keeps the project; the demo project never overwrites DATA/project.json.
        /// </summary>
        private void SaveProject()
        {
            if (demoMode) return;
            // The node list is rebuilt from the server, so removals, edits and tares made through
            // the server are what gets written.
            project.Nodes = server.Nodes.Select(n => n.Profile).ToList();
            ProjectFiles.Save(ProjectPath, project);
        }

        /// <summary>
        /// async void, so the try/catch here is the only thing that catches a failed start; the
        /// exception cannot reach the caller.
        /// </summary>
        private async void StartFleet()
        {
            try
            {
                await fleet.StartAsync();
                Log("演示：16 块模拟采集板已连接到 127.0.0.1:" + server.Port + "。");
            }
            catch (Exception ex) { Log("演示采集板启动失败：" + ex.Message); }
        }

        private void HookEvents()
        {
            // The label is picked at click time from the current state, so status messages name
            // the action that actually ran.
            serverButton.Click += async delegate { await RunAsync(server.Listening ? "停止服务" : "启动服务", ToggleServerAsync); };
            importProjectButton.Click += async delegate { await RunAsync("导入工程", ImportProject); };
            recordButton.Click += async delegate { await RunAsync(server.Recording ? "停止记录" : "开始记录", ToggleRecordingAsync); };
            addButton.Click += async delegate { await RunAsync("添加节点", AddNode); };
            editButton.Click += async delegate { await RunAsync("编辑节点", EditNode); };
            // The project is saved only if the removal did not throw, so a refused removal leaves
            // the file unchanged.
            removeButton.Click += async delegate { await RunAsync("删除节点", () => { server.Remove(selectedIp); SaveProject(); }); };
            disconnectButton.Click += async delegate { await RunAsync("断开节点", () => server.Disconnect(selectedIp)); };
            rateButton.Click += async delegate { await RunAsync("设置采样率", SetRateAsync); };
            channelButton.Click += async delegate { await RunAsync("通道设置", EditChannel); };
            // A double click on a channel row opens the same dialog for that row, because
            // SelectedChannel reads the current row.
            channelGrid.CellDoubleClick += async delegate { await RunAsync("通道设置", EditChannel); };
            csvButton.Click += async delegate { await RunAsync("导入 K/B 标定", ImportLegacyCsv); };
            tareButton.Click += async delegate { await RunAsync("清零", () => Tare(false)); };
            untareButton.Click += async delegate { await RunAsync("取消清零", () => Tare(true)); };
            // SelectedNode throws when nothing is selected, and RunAsync turns that into the
            // status text and message box.
            ackButton.Click += async delegate { await RunAsync("确认报警", () => SelectedNode().Acknowledge()); };
            rosetteButton.Click += async delegate { await RunAsync("应变花设置", EditRosette); };
            openButton.Click += async delegate { await RunAsync("打开记录", OpenHistoryAsync); };
            exportButton.Click += async delegate { await RunAsync("导出 CSV", ExportCsvAsync); };
            historyUnit.SelectedIndexChanged += async delegate
            {
                // During LoadHistoryAsync, FillUnits changes the selection with filling set, so a
                // reload only follows a change the user made; the chosen unit is passed on to the
                // new load.
                if (!filling && historyFile != null) await RunAsync("读取记录", () => LoadHistoryAsync(historyFile, historyUnit.SelectedItem as string));
            };
            liveUnit.SelectedIndexChanged += delegate { if (!filling) RefreshView(); };
            nodeGrid.SelectionChanged += delegate
            {
                // RefreshView sets CurrentCell while filling is true, so the refresh's own
                // selection does not loop back into another refresh.
                if (filling || nodeGrid.CurrentRow == null) return;
                // Column 0 holds the node's IP as text, which is the key used by SelectedNode and
                // the snapshot dictionary.
                selectedIp = nodeGrid.CurrentRow.Cells[0].Value as string;
                RefreshState();
                RefreshView();
            };
            // Only the tare button's text and enabled state depend on this box, so no view refresh
            // is needed.
            allChannels.CheckedChanged += delegate { RefreshState(); };
        }

        private Task RunAsync(string operation, Action action)
        {
            // The synchronous action runs inside the lambda that the other overload awaits within
            // its try, so its exceptions are reported like those of async commands.
            return RunAsync(operation, () => { action(); return Task.FromResult(0); });
        }

        private async Task RunAsync(string operation, Func<Task> action)
        {
            // One command at a time; a click while another is running does nothing.
            if (busy || closing) return;
            // busy is set before the first await, so a second click during a dialog or a network
            // wait returns at once.
            busy = true;
            RefreshState();
            SetStatus("正在" + operation + "…");
            try
            {
                await action();
                // After the window closes the status label may be disposed, so success is only
                // reported while it is open.
                if (!closing) SetStatus(operation + "：完成。");
            }
            catch (Exception ex)
            {
                if (!closing)
                {
                    Log("ERROR  " + operation + "：" + ex.Message);
                    SetStatus(operation + "失败：" + ex.Message);
                    ShowError(ex.Message);
                }
            }
            finally
            {
                // The finally block always clears busy, even when the command throws, so the
                // buttons come back after a failure.
                busy = false;
                if (!closing) { RefreshState(); RefreshView(); }
            }
        }

        private AcquisitionNode SelectedNode()
        {
            // A null selectedIp matches no node, so this throws the same guidance as a node that
            // has vanished.
            AcquisitionNode node = server.Nodes.FirstOrDefault(n => n.IP == selectedIp);
            if (node == null) throw new InvalidOperationException("请先在节点列表中选择一个节点。");
            return node;
        }

        /// <summary>
        /// Rows 0 to 7 are channels 1 to 8 in order, which holds because the grid cannot be sorted;
        /// with no current row this falls back to channel 1.
        /// </summary>
        private int SelectedChannel { get { return channelGrid.CurrentRow == null ? 0 : channelGrid.CurrentRow.Index; } }

        private async Task ToggleServerAsync()
        {
            // Stopping returns without saving, so the saved address and port stay as they were.
            if (server.Listening) { await server.StopAsync(); return; }
            // The address and port are stored only after Start succeeds, so a failed bind leaves
            // the project unchanged.
            server.Start(listenAddress.Text.Trim(), (int)listenPort.Value);
            project.ListenAddress = listenAddress.Text.Trim();
            project.ListenPort = (int)listenPort.Value;
            SaveProject();
        }

        private void ImportProject()
        {
            using (var dialog = new OpenFileDialog { Filter = "工程文件 (*.json)|*.json", Title = "导入工程" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Reading and validating come first, so a bad file throws before the server's
                // profiles or the current project change.
                AcquisitionProject imported = ProjectFiles.Read<AcquisitionProject>(dialog.FileName);
                imported.Validate();
                server.LoadProfiles(imported.Nodes);
                project = imported;
                // The toolbar fields are updated to the imported values, so the next server start
                // uses them.
                listenAddress.Text = project.ListenAddress;
                listenPort.Value = project.ListenPort;
                SaveProject();
            }
        }

        private async Task ToggleRecordingAsync()
        {
            // A running recording is stopped and awaited; otherwise a dialog collects the test
            // name, the operator and notes.
            if (server.Recording) { await server.StopRecordingAsync(); return; }
            using (var dialog = new TextFieldsDialog("开始原始记录", new[] { "试验名称", "操作者", "备注" }, new[] { "", "", "" }))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Recordings go under DATA/Recordings beside the project file, and the project is
                // passed with them.
                server.StartRecording(Path.Combine(dataFolder, "Recordings"), dialog[0], dialog[1], dialog[2], project);
            }
        }

        private void AddNode()
        {
            using (var dialog = new TextFieldsDialog("添加节点", new[] { "节点 IP", "名称", "分组", "备注" }, new[] { "", "", "默认分组", "" }))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Create builds the profile from the IP, and a non-empty name replaces its default
                // name.
                NodeProfile profile = NodeProfile.Create(dialog[0]);
                if (dialog[1].Length > 0) profile.Name = dialog[1];
                profile.Group = dialog[2]; profile.Notes = dialog[3];
                server.AddProfile(profile);
                // Setting selectedIp makes the next RefreshView select the new row.
                selectedIp = profile.IP;
                SaveProject();
            }
        }

        private void EditNode()
        {
            AcquisitionNode node = SelectedNode();
            NodeProfile profile = node.Profile;
            using (var dialog = new TextFieldsDialog("编辑节点", new[] { "节点 IP", "名称", "分组", "备注" }, new[] { profile.IP, profile.Name, profile.Group, profile.Notes }))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                profile.IP = dialog[0]; profile.Name = dialog[1]; profile.Group = dialog[2]; profile.Notes = dialog[3];
                // The node is found by its own IP, so a changed IP meets the node's refusal.
                server.Update(profile, node.IP);
                // SaveProject is skipped if Update throws, so a refused edit is never written.
                SaveProject();
            }
        }

        private async Task SetRateAsync()
        {
            // The control limits the value to 1..16000, so the cast to uint cannot go negative.
            uint hz = (uint)rate.Value;
            await server.SetRate(SelectedNode().IP, hz);
            // Logged only after the server's awaited call returns without throwing, that is, after
            // the rate is confirmed.
            Log("采样率已确认：" + selectedIp + " → " + hz + " SPS");
        }

        private void EditChannel()
        {
            AcquisitionNode node = SelectedNode();
            // The channel index is captured before the dialog opens, so the result goes back to
            // the row that was selected then.
            int channel = SelectedChannel;
            using (var dialog = new ChannelDialog(node, channel))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                NodeProfile profile = node.Profile;
                // Only the selected channel's entry is replaced; the server gets the whole profile
                // back and then the project is saved.
                profile.Channels[channel] = dialog.Result;
                server.Update(profile);
                SaveProject();
            }
        }

        private void ImportLegacyCsv()
        {
            AcquisitionNode node = SelectedNode();
            using (var dialog = new OpenFileDialog { Filter = "K/B 标定 (*.csv)|*.csv", Title = "导入旧版 K/B 标定" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The imported profile is built from the node's current profile and the CSV, then
                // handed to the server like any other edit.
                server.Update(LegacyCalibrationCsv.Import(dialog.FileName, node.Profile));
                SaveProject();
            }
        }

        private void Tare(bool cancel)
        {
            // With the all-channels box checked, -1 asks the server to tare every channel; cancel
            // true removes the tare instead.
            server.Tare(SelectedNode().IP, allChannels.Checked ? -1 : SelectedChannel, cancel);
            SaveProject();
        }

        private void EditRosette()
        {
            // A new rosette takes the selected node's IP as a starting value, or an empty IP when
            // no node is selected.
            RosetteSettings r = project.Rosette ?? new RosetteSettings { NodeIP = selectedIp ?? "" };
            // Channel indexes are stored from 0 but shown as CH1 to CH8, so a stored 2 appears as
            // CH3; Delta picks between the two arrangements.
            string[] values = {
                r.NodeIP, "CH" + (r.A + 1), "CH" + (r.B + 1), "CH" + (r.C + 1),
                r.YoungGpa.ToString(CultureInfo.InvariantCulture), r.Poisson.ToString(CultureInfo.InvariantCulture),
                r.Delta ? "0/60/120" : "0/45/90", r.Confirmed ? "是" : "否"
            };
            using (var dialog = new TextFieldsDialog("应变花设置", new[] { "节点 IP", "通道 a", "通道 b", "通道 c", "弹性模量 GPa", "泊松比", "布置", "已确认" }, values))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var next = new RosetteSettings
                {
                    NodeIP = dialog[0], A = ChannelIndex(dialog[1]), B = ChannelIndex(dialog[2]), C = ChannelIndex(dialog[3]),
                    YoungGpa = Number(dialog[4]), Poisson = Number(dialog[5]),
                    Delta = Choice(dialog[6], "0/60/120", "0/45/90"), Confirmed = Choice(dialog[7], "是", "否")
                };
                // A parse error in the initializer or a failed Validate throws before the
                // assignment, so project.Rosette keeps its old value.
                next.Validate();
                project.Rosette = next;
                SaveProject();
            }
        }

        private static int ChannelIndex(string text)
        {
            int channel;
            // "ch3" becomes "CH3", then "3", and returns 2; NumberStyles.None rejects signs and
            // spaces, so "CH -1" fails, but "CH0" returns -1 and is left to the rosette's
            // Validate.
            if (!int.TryParse(text.ToUpperInvariant().Replace("CH", ""), NumberStyles.None, CultureInfo.InvariantCulture, out channel))
                throw new ArgumentException("通道请填写 CH1～CH8。");
            return channel - 1;
        }

        private static double Number(string text)
        {
            double value;
            // The parse uses the invariant culture with a dot decimal, so "0.3" parses; "0,3"
            // fails, because thousands separators are not allowed.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) throw new ArgumentException("“" + text + "”不是有效数值。");
            return value;
        }

        private static bool Choice(string text, string yes, string no)
        {
            // The match is exact and case-sensitive, so only the two texts the dialog showed are
            // accepted.
            if (text != yes && text != no) throw new ArgumentException("请填写 " + yes + " 或 " + no + "。");
            return text == yes;
        }

        private async Task OpenHistoryAsync()
        {
            string file;
            using (var dialog = new OpenFileDialog { Filter = "原始记录 (*.ad7d)|*.ad7d", Title = "打开原始记录" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                file = dialog.FileName;
            }
            // A null unit lets the loader and FillUnits choose the default unit for the new file.
            await LoadHistoryAsync(file, null);
        }

        /// <summary>
        /// Loads off the UI thread; closing the window cancels the scan. Only a file that loads
        /// replaces the one that export and the unit list use.
        /// </summary>
        internal async Task LoadHistoryAsync(string file, string unit)
        {
            // The chart width and the token are read on the UI thread before the background load,
            // which must not touch controls.
            int width = historyChart.ClientSize.Width;
            var token = closingToken.Token;
            HistoryResult result = await Task.Run(() => HistoryLoader.Load(file, 0, 0, width, token, unit));
            // These assignments run after the await, back on the UI thread, and only if the load
            // did not throw.
            historyFile = file;
            historyChart.SetFrame(result.Plot);
            historyChart.ResetZoom();
            // The unit actually plotted is passed in, so the combo shows it, and filling stops
            // that selection from starting another load.
            FillUnits(historyUnit, result.Header.Profile, result.Plot.Unit);
            CaptureHeader h = result.Header;
            // The header keeps UTC, which is converted to local time for display; the info label
            // is three lines high, to fit this text.
            historyInfo.Text = "试验：" + h.TestName + " · 操作者：" + h.Operator + " · 节点：" + h.NodeIP + " · 创建：" +
                h.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\r\n样本 " + result.Samples + " · 时长 " +
                result.Duration.ToString("F3") + " s · 丢样 " + result.Missing + (result.Incomplete ? " · 文件末尾不完整" : " · 文件完整") +
                "\r\n" + file;
        }

        private async Task ExportCsvAsync()
        {
            // The export button is only enabled once a history file has loaded, so historyFile is
            // set here.
            string file = historyFile;
            using (var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = Path.GetFileNameWithoutExtension(file) + ".csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string output = dialog.FileName;
                var token = closingToken.Token;
                // The reader is opened and disposed inside the background task, and closing the
                // window cancels the export through the token.
                await Task.Run(() => { using (var reader = new CaptureReader(file)) reader.ExportCsv(output, token); });
                // The message names the metadata file that is written next to the CSV, with
                // .metadata.json added to its name.
                Log("CSV 已导出：" + output + "（元数据 " + output + ".metadata.json）");
            }
        }

        /// <summary>
        /// Lists the units of the enabled channels. The default is the first enabled, ready
        /// channel's unit.
        /// </summary>
        private void FillUnits(ComboBox box, NodeProfile profile, string selected)
        {
            // filling makes the SelectedIndexChanged handlers ignore the clearing and the
            // selection below.
            filling = true;
            box.Items.Clear();
            // Units repeat across channels, so Distinct leaves one entry each; enabled channels in
            // με, με and N give two items.
            box.Items.AddRange(profile.Channels.Where(c => c.Enabled).Select(c => (object)c.Unit).Distinct().ToArray());
            if (selected == null)
            {
                ChannelProfile ready = profile.Channels.FirstOrDefault(c => c.Enabled && c.Ready);
                selected = ready == null ? null : ready.Unit;
            }
            // A unit that is not in the list, or no ready channel, falls back to the first item;
            // an empty list selects nothing.
            if (selected != null && box.Items.Contains(selected)) box.SelectedItem = selected;
            else if (box.Items.Count > 0) box.SelectedIndex = 0;
            filling = false;
        }

        private void RefreshState()
        {
            if (closing) return;
            // A node counts as selected only if its IP is still in the server's list, so edit and
            // channel buttons go grey once it is removed.
            bool node = selectedIp != null && server.Nodes.Any(n => n.IP == selectedIp);
            bool listening = server.Listening;
            serverButton.Text = listening ? "停止服务" : "启动服务";
            recordButton.Text = server.Recording ? "停止记录" : "开始记录";
            serverButton.Enabled = recordButton.Enabled = importProjectButton.Enabled = addButton.Enabled = rosetteButton.Enabled = openButton.Enabled = !busy;
            // The address and port can only change while the server is stopped, since they are
            // read when it starts.
            listenAddress.Enabled = listenPort.Enabled = !busy && !listening;
            editButton.Enabled = removeButton.Enabled = disconnectButton.Enabled = rateButton.Enabled = node && !busy;
            channelButton.Enabled = csvButton.Enabled = tareButton.Enabled = untareButton.Enabled = ackButton.Enabled = node && !busy;
            tareButton.Text = allChannels.Checked ? "全部清零" : "清零";
            // History controls need a loaded file; the unit combo is disabled with them, so no
            // reload can start without a file.
            exportButton.Enabled = historyUnit.Enabled = historyFile != null && !busy;
            subtitle.Text = demoMode ? "演示模式 · 16 块模拟采集板，所有数据均为模拟数据" : "TCP 服务端 · 最多 16 块 AD7779 八通道采集板";
            subtitle.ForeColor = demoMode ? Color.FromArgb(255, 206, 109) : Color.FromArgb(174, 191, 211);
        }

        /// <summary>
        /// Runs on every timer tick: node table, live chart, channel table, rosette and the
        /// server and recording state.
        /// </summary>
        private void RefreshView()
        {
            if (closing) return;
            AcquisitionNode[] nodes = server.Nodes;
            var snapshots = new Dictionary<string, NodeSnapshot>();
            filling = true;
            while (nodeGrid.Rows.Count > nodes.Length) nodeGrid.Rows.RemoveAt(nodeGrid.Rows.Count - 1);
            while (nodeGrid.Rows.Count < nodes.Length) nodeGrid.Rows.Add();
            // If the selected node is gone, the first node is selected instead, or none when the
            // list is empty.
            if (selectedIp == null || !nodes.Any(n => n.IP == selectedIp)) selectedIp = nodes.Length == 0 ? null : nodes[0].IP;
            for (int i = 0; i < nodes.Length; i++)
            {
                // The selected node's snapshot also carries the 1 s statistics for the channel table.
                NodeSnapshot s = nodes[i].Snapshot(nodes[i].IP == selectedIp);
                snapshots[nodes[i].IP] = s;
                // The checks run in order, so a disconnected node shows offline even if its data
                // also looks stale, and recent loss is only shown for fresh data.
                string state = !s.Connected ? "离线" : !s.Fresh ? "无新鲜数据" : s.RecentLoss ? "近期丢样" : "在线";
                Show(nodeGrid.Rows[i], new object[] {
                    s.Profile.IP, s.Profile.Name, s.Profile.Group, state, s.Board, s.Rate, s.AdcRate, s.MeasuredRate.ToString("F0"),
                    s.Samples, s.Missing, s.BadFrames, s.Resets, s.DeviceDrops, "0x" + s.AdcStatus.ToString("X4"), s.RecordingLost,
                    "0x" + s.AlarmMask.ToString("X2"), "0x" + s.SaturationMask.ToString("X2") });
                // Online is green, offline is muted, and both other states are amber.
                nodeGrid.Rows[i].Cells[3].Style.ForeColor = state == "在线" ? StudioTheme.Green : state == "离线" ? StudioTheme.Muted : StudioTheme.Amber;
                // The current cell only moves when it is on the wrong row, which keeps the grid
                // from scrolling or flickering on every tick.
                if (s.Profile.IP == selectedIp && (nodeGrid.CurrentRow == null || nodeGrid.CurrentRow.Index != i))
                    nodeGrid.CurrentCell = nodeGrid.Rows[i].Cells[0];
            }
            filling = false;
            // The online count uses Fresh, so a connected node without new data is not counted.
            int online = snapshots.Values.Count(s => s.Fresh);
            nodeSummary.Text = online + " / " + nodes.Length + " 节点在线";
            RefreshLive(nodes.FirstOrDefault(n => n.IP == selectedIp), snapshots);
            RefreshRosette(snapshots);
            serverState.Text = server.Listening ? "● 监听中 " + project.ListenAddress + ":" + server.Port : "● 服务未启动";
            serverState.ForeColor = server.Listening ? StudioTheme.Green : StudioTheme.Muted;
            RecordingSession r = server.CurrentRecording;
            // Bytes are divided by 1048576, so 5242880 bytes show as 5.0 MB; a session that has
            // stopped still shows its last figures.
            recordState.Text = r == null ? "未记录" :
                (server.Recording ? "● 记录中" : server.RecordingBusy ? "● 收尾中" : "上次记录") + " · 写入 " + r.Written + " · 丢失 " + r.Lost +
                " · " + (r.Bytes / 1048576.0).ToString("F1") + " MB · 队列 " + r.Queued + (r.Error == null ? "" : " · 错误：" + r.Error) + " · " + r.DirectoryPath;
            // Any loss or error turns the text red, even while recording continues.
            recordState.ForeColor = r != null && (r.Error != null || r.Lost > 0) ? StudioTheme.Red : server.Recording ? StudioTheme.Green : StudioTheme.Muted;
        }

        private void RefreshLive(AcquisitionNode node, Dictionary<string, NodeSnapshot> snapshots)
        {
            // With no node the chart is cleared and the channel table keeps its last text.
            if (node == null) { liveChart.SetFrame(null); return; }
            NodeSnapshot s = snapshots[node.IP];
            // The key joins each channel's Enabled, Unit and Ready, so the unit list is rebuilt
            // only when one of them changes and the user's choice survives the other ticks.
            string key = node.IP + "|" + string.Join(",", s.Profile.Channels.Select(c => c.Enabled + c.Unit + c.Ready));
            if (key != liveUnitsKey) { FillUnits(liveUnit, s.Profile, null); liveUnitsKey = key; }
            string unit = liveUnit.SelectedItem as string ?? "";
            // All eight channels are requested in the chosen unit; the width is at least 10 so a
            // hidden or collapsed chart still gets a valid size.
            liveChart.SetFrame(node.Plot(10, Math.Max(10, liveChart.ClientSize.Width), Enumerable.Repeat(true, 8).ToArray(), unit));
            for (int c = 0; c < 8; c++)
            {
                ChannelProfile p = s.Profile.Channels[c];
                ChannelStats st = s.Stats[c];
                var flags = new List<string>();
                if (!p.Enabled) flags.Add("停用");
                if (!p.Ready) flags.Add("未确认");
                // Bit c of each mask belongs to channel c, so a mask of 0x05 flags CH1 and CH3.
                if ((s.AlarmMask & (1 << c)) != 0) flags.Add("超限");
                if ((s.SaturationMask & (1 << c)) != 0) flags.Add("饱和");
                Show(channelGrid.Rows[c], new object[] {
                    p.Name, MeasurementNames.Of(p.Mode), p.Unit, Format(s.Values[c]), Format(st.Mean), Format(st.Min),
                    Format(st.Max), Format(st.Rms), Format(new ChannelScale(p).Stress(s.Values[c])), s.Raw[c], string.Join(" · ", flags) });
                // The flags cell is red only for alarm or saturation; "disabled" and "unconfirmed"
                // alone stay muted.
                channelGrid.Rows[c].Cells[10].Style.ForeColor = flags.Contains("超限") || flags.Contains("饱和") ? StudioTheme.Red : StudioTheme.Muted;
            }
        }

        private void RefreshRosette(Dictionary<string, NodeSnapshot> snapshots)
        {
            RosetteSettings r = project.Rosette;
            NodeSnapshot s = null;
            // The reasons are checked in order: no rosette, unconfirmed, then its node missing or
            // stale; a null NodeIP is looked up as "", so it counts as not found.
            string why = r == null ? "未设置应变花。" : !r.Confirmed ? "应变花参数未确认。" :
                !snapshots.TryGetValue(r.NodeIP ?? "", out s) || !s.Fresh ? "应变花节点 " + r.NodeIP + " 不在线或无新鲜数据。" : null;
            if (why == null)
            {
                // Only the first channel that is not an enabled, ready strain channel is reported,
                // because why is set only while it is still null.
                foreach (int c in new[] { r.A, r.B, r.C })
                {
                    ChannelProfile p = s.Profile.Channels[c];
                    if (why == null && !(p.Enabled && p.Ready && p.IsStrain)) why = "CH" + (c + 1) + " 不是已启用、已确认的应变通道。";
                }
            }
            if (why != null) { rosetteText.Text = "应变花：" + why; rosetteText.ForeColor = StudioTheme.Muted; return; }
            try
            {
                // Calculate may throw for bad inputs; the message is then shown in amber instead
                // of the results.
                RosetteResult x = RosetteResult.Calculate(s.Values[r.A], s.Values[r.B], s.Values[r.C], r.Delta, r.YoungGpa, r.Poisson);
                rosetteText.Text = "应变花 " + r.NodeIP + " CH" + (r.A + 1) + "/CH" + (r.B + 1) + "/CH" + (r.C + 1) + (r.Delta ? " 0/60/120°" : " 0/45/90°") +
                    "\r\nε1 " + Format(x.E1) + " με · ε2 " + Format(x.E2) + " με · 主方向 " + Format(x.Angle) + "° · σ1 " + Format(x.S1) +
                    " MPa · σ2 " + Format(x.S2) + " MPa · von Mises " + Format(x.VonMises) + " MPa";
                rosetteText.ForeColor = StudioTheme.Ink;
            }
            catch (Exception ex) { rosetteText.Text = "应变花：" + ex.Message; rosetteText.ForeColor = StudioTheme.Amber; }
        }

        private static string Format(double value)
        {
            // "0.##" keeps at most two decimals, so 12.345 shows as 12.35 and 3.0 as 3; values
            // that Finite rejects show a dash.
            return ChannelProfile.Finite(value) ? value.ToString("0.##", CultureInfo.InvariantCulture) : "—";
        }

        /// <summary>
        /// Writes only cells whose text changed, so the timer does not repaint the whole table.
        /// </summary>
        private static void Show(DataGridViewRow row, object[] values)
        {
            for (int c = 0; c < values.Length; c++)
            {
                // Every value becomes invariant-culture text, so numbers look the same on every
                // system locale and compare as strings below.
                string text = Convert.ToString(values[c], CultureInfo.InvariantCulture);
                // Cells hold the strings written here, so equal text means no write and no repaint
                // for that cell.
                if (!Equals(row.Cells[c].Value, text)) row.Cells[c].Value = text;
            }
        }

        /// <summary>
        /// Waits, at most 20 s, until every demo node streams fresh data, then writes a PNG of the
        /// whole window.
        /// </summary>
        public async Task SavePreviewAsync(string path)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // The loop polls every 200 ms until every node's default snapshot reports fresh data.
            while (!server.Nodes.All(n => n.Snapshot().Fresh))
            {
                if (waited.Elapsed.TotalSeconds > 20) throw new TimeoutException("演示节点 20 秒内未全部在线。");
                await Task.Delay(200);
            }
            // A little more data gives the chart a visible trace.
            await Task.Delay(1500);
            // The pending log lines and the tables are brought up to date and painted before
            // capture, so the image shows the current state.
            DrainLogs();
            RefreshView();
            Refresh();
            using (var image = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                // The form's background fills the image first, under any areas that no control
                // covers.
                using (Graphics g = Graphics.FromImage(image)) g.Clear(BackColor);
                // Each top-level control is painted at its location in the client area, and Render
                // then adds its children.
                foreach (Control child in Controls) Render(child, image, child.Location);
                image.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Paints a control and then its children over it, since Mono's DrawToBitmap paints a
        /// control without its children. Controls[0] is topmost, so children go last to first.
        /// </summary>
        private static void Render(Control control, Bitmap image, Point offset)
        {
            // Hidden controls are skipped, and a zero-sized one is too, since a zero-sized Bitmap
            // cannot be created.
            if (!control.Visible || control.Width <= 0 || control.Height <= 0) return;
            using (var own = new Bitmap(control.Width, control.Height))
            {
                // The control's own look goes into a bitmap of its size first, then onto the image
                // at its offset.
                control.DrawToBitmap(own, new Rectangle(Point.Empty, control.Size));
                using (Graphics g = Graphics.FromImage(image)) g.DrawImage(own, offset);
            }
            for (int i = control.Controls.Count - 1; i >= 0; i--)
            {
                Control child = control.Controls[i];
                // A child's offset is its parent's offset plus the child's position, since Left
                // and Top are relative to the parent.
                Render(child, image, new Point(offset.X + child.Left, offset.Y + child.Top));
            }
        }

        private void ShowError(string message)
        {
            // Preview runs have no one to dismiss a box.
            if (!previewMode && !closing) MessageBox.Show(this, message, "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void SetStatus(string message)
        {
            // After closing, the label may be disposed, so neither the status text nor the log is
            // updated.
            if (closing) return;
            statusText.Text = message;
            // Every status message is also logged, which makes the log a full record of commands
            // and results.
            Log("INFO  " + message);
        }

        /// <summary>
        /// Called from the server's threads too, so it only enqueues; the timer drains the queue.
        /// </summary>
        private void Log(string message)
        {
            // The time is taken when the message is queued, not when it is shown, so lines keep
            // the moment the event happened.
            logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message);
        }

        private void DrainLogs()
        {
            if (closing) return;
            string message;
            var append = new StringBuilder();
            while (logQueue.TryDequeue(out message)) append.AppendLine(message);
            // Ticks with nothing queued leave the text box alone, so it does not scroll or
            // repaint.
            if (append.Length == 0) return;
            logBox.AppendText(append.ToString());
            string[] lines = logBox.Lines;
            // Only the last 2000 lines are kept, so the log box cannot grow without bound over a
            // long run.
            if (lines.Length > 2000) logBox.Lines = lines.Skip(lines.Length - 2000).ToArray();
            // The caret goes to the end and is scrolled into view, so the newest line stays
            // visible.
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // closing is set first, so late continuations leave the disposed controls alone.
            closing = true;
            // Cancelling the token stops a running history load or CSV export before the wait for
            // the server below.
            closingToken.Cancel();
            viewTimer.Stop();
            // The timer is stopped first, so no tick can refresh the controls during the shutdown
            // waits.
            viewTimer.Dispose();
            // The server's stop also finishes a recording. Its awaits do not need this thread,
            // so waiting here cannot deadlock.
            try
            {
                // Each Wait has a limit (10 s for the fleet, 30 s for the server); on timeout it
                // returns false and closing goes on to save.
                if (fleet != null) fleet.StopAsync().Wait(10000);
                server.StopAsync().Wait(30000);
                // In demo mode SaveProject returns at once, so only a real project is written on
                // close.
                SaveProject();
            }
            catch (Exception ex)
            {
                // A failure while stopping or saving is shown without an owner window, since the
                // form is already closing.
                if (!previewMode) MessageBox.Show(ex.Message, "关闭时保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The base handler runs whatever happens above, so FormClosed subscribers are always
            // notified.
            base.OnFormClosed(e);
        }

        private static Label FlowLabel(string text, float size = 9f)
        {
            Label label = StudioTheme.Label(text, size);
            // AutoText is applied so the label sizes to its text.
            DesktopLayout.AutoText(label);
            return label;
        }

        /// <summary>
        /// A white card with a tool row, a body that fills it, and an optional footer.
        /// </summary>
        private static StudioCard Card(Control tools, Control body, Control footer = null)
        {
            var card = new StudioCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 8), Padding = new Padding(12, 8, 12, 8) };
            var layout = StudioTheme.Table(1, 3);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The body row takes all the space the tool row and footer leave; the other two rows
            // size to their content.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(tools, 0, 0);
            // The body is docked to fill, so the grid or chart grows with the card.
            body.Dock = DockStyle.Fill;
            layout.Controls.Add(body, 0, 1);
            if (footer != null) layout.Controls.Add(footer, 0, 2);
            card.Controls.Add(layout);
            return card;
        }

        private static FlowLayoutPanel Tools(params Control[] controls)
        {
            // Tools returns a flow panel holding the given controls in order.
            var flow = DesktopLayout.Flow(true);
            flow.Controls.AddRange(controls);
            return flow;
        }

        private static DataGridView GridOf(string[] columns)
        {
            DataGridView grid = StudioTheme.Grid();
            // Low rows and header keep all 16 node rows and all 8 channel rows visible.
            grid.RowTemplate.Height = 22;
            // A low header and no margin leave room for all 16 node rows and all 8 channel rows.
            grid.ColumnHeadersHeight = 26;
            grid.Margin = new Padding(0);
            // Fill columns need no horizontal bar; with both, Mono's grid toggles them on every
            // paint and starves the window's other paints.
            grid.ScrollBars = ScrollBars.Vertical;
            foreach (string column in columns) grid.Columns.Add(column, column);
            // Sorting is turned off so the row index stays the node or channel order;
            // SelectedChannel and RefreshView rely on it.
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            return grid;
        }

        private void BuildLayout()
        {
            // Begin and Finish bracket the layout work, and Finish also sets the window size to
            // 1280 by 970.
            DesktopLayout.Begin(this);
            Text = "AD7779 八通道应变采集平台"; Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = StudioTheme.Background;
            ForeColor = StudioTheme.Ink;

            // Four rows: header, toolbar, tabs taking the rest, and the status strip.
            var root = StudioTheme.Table(1, 4);
            root.Padding = new Padding(12, 0, 12, 0);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var header = StudioTheme.Table(2, 1);
            header.AutoSize = true;
            header.BackColor = StudioTheme.Ink;
            header.Margin = new Padding(0, 0, 0, 8);
            header.Padding = new Padding(18, 10, 12, 10);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var headerText = StudioTheme.Table(1, 2);
            headerText.AutoSize = true;
            Label title = StudioTheme.Label("AD7779 八通道应变采集平台", 17f, true); title.ForeColor = Color.White;
            // The title and subtitle wrap within the header text table's column 0.
            DesktopLayout.WrapText(title, headerText, 0);
            subtitle = StudioTheme.Label("", 9f);
            DesktopLayout.WrapText(subtitle, headerText, 0);
            headerText.Controls.Add(title, 0, 0);
            headerText.Controls.Add(subtitle, 0, 1);
            header.Controls.Add(headerText, 0, 0);
            var wiring = StudioTheme.Button("六端子接线帮助", false, 126);
            wiring.BackColor = StudioTheme.Ink; wiring.ForeColor = Color.White;
            // The wiring help dialog is modal and disposed when it closes, and it does not go
            // through RunAsync.
            wiring.Click += delegate { using (var dialog = new WiringDialog()) dialog.ShowDialog(this); };
            header.Controls.Add(Tools(wiring), 1, 0);
            root.Controls.Add(header, 0, 0);

            var toolbar = new StudioCard { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(10, 5, 10, 5) };
            // MaxLength 15 fits the longest dotted IPv4 address, such as 255.255.255.255.
            listenAddress = new TextBox { Text = project.ListenAddress, Width = 120, MaxLength = 15, Margin = new Padding(0, 7, 8, 4) };
            // The port range matches valid TCP ports, and the project's port fills the field.
            listenPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = project.ListenPort, Width = 80, Margin = new Padding(0, 7, 8, 4) };
            serverButton = StudioTheme.Button("启动服务", true, 96);
            serverState = FlowLabel("");
            importProjectButton = StudioTheme.Button("导入工程", false, 92);
            recordButton = StudioTheme.Button("开始记录", true, 96);
            // The record state's long text fills the rest of one row, so it never moves the page
            // below; AutoEllipsis cuts only the folder at its end.
            recordState = StudioTheme.Label("", 9f);
            recordState.Dock = DockStyle.Fill; recordState.AutoEllipsis = true; recordState.UseMnemonic = false;
            var toolRow = StudioTheme.Table(2, 1);
            toolRow.AutoSize = true;
            toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The address and port sit in their own group inside the tool group, so they stay
            // together when the row wraps.
            toolRow.Controls.Add(DesktopLayout.Group(DesktopLayout.Group(FlowLabel("监听地址"), listenAddress, FlowLabel("端口"), listenPort),
                serverButton, serverState, importProjectButton, recordButton), 0, 0);
            toolRow.Controls.Add(recordState, 1, 0);
            toolbar.Controls.Add(toolRow);
            root.Controls.Add(toolbar, 0, 1);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            root.Controls.Add(tabs, 0, 2);
            var live = new TabPage("实时监测") { BackColor = BackColor, Padding = new Padding(4) };
            var history = new TabPage("历史回放") { BackColor = BackColor, Padding = new Padding(4) };
            var logs = new TabPage("运行日志") { BackColor = BackColor, Padding = new Padding(4) };
            tabs.TabPages.AddRange(new[] { live, history, logs });

            addButton = StudioTheme.Button("添加节点", false, 88); editButton = StudioTheme.Button("编辑节点", false, 88);
            removeButton = StudioTheme.Button("删除节点", false, 88); disconnectButton = StudioTheme.Button("断开节点", false, 88);
            // The rate box starts at 10000 and allows 1 to 16000 samples per second; SetRateAsync
            // sends its value to the selected node.
            rate = new NumericUpDown { Minimum = 1, Maximum = 16000, Value = 10000, Width = 80, Margin = new Padding(0, 7, 8, 4) };
            rateButton = StudioTheme.Button("设置采样率", true, 100);
            nodeGrid = GridOf(NodeColumns);
            // The IP and name columns get more room than the number columns.
            nodeGrid.Columns[0].FillWeight = nodeGrid.Columns[1].FillWeight = 150;
            var liveBody = StudioTheme.Table(1, 2);
            // The node card gets 59% of the live tab's height, and the chart and channel cards
            // share the other 41%.
            liveBody.RowStyles.Add(new RowStyle(SizeType.Percent, 59f));
            liveBody.RowStyles.Add(new RowStyle(SizeType.Percent, 41f));
            liveBody.Controls.Add(Card(Tools(FlowLabel("采集节点", 11f), addButton, editButton, removeButton, disconnectButton,
                DesktopLayout.Group(FlowLabel("采样率 SPS"), rate), rateButton), nodeGrid), 0, 0);

            var lower = StudioTheme.Table(2, 1);
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
            // Below the node card, the live chart takes 32% of the width and the channel card 68%.
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68f));
            liveUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Margin = new Padding(0, 7, 8, 4) };
            liveChart = new EnvelopeChart();
            lower.Controls.Add(Card(Tools(FlowLabel("实时曲线 · 最近 10 s", 11f), DesktopLayout.Group(FlowLabel("单位"), liveUnit)), liveChart), 0, 0);
            channelButton = StudioTheme.Button("通道设置", true, 80); csvButton = StudioTheme.Button("导入 K/B CSV", false, 100);
            tareButton = StudioTheme.Button("清零", false, 76); untareButton = StudioTheme.Button("取消清零", false, 76);
            allChannels = new CheckBox { Text = "全部通道", AutoSize = true, Margin = new Padding(0, 9, 8, 4) };
            ackButton = StudioTheme.Button("确认报警", false, 76); rosetteButton = StudioTheme.Button("应变花设置", false, 88);
            channelGrid = GridOf(ChannelColumns);
            // Value columns keep room for values such as "-1234.56" or "-104236".
            channelGrid.Columns[0].FillWeight = 60; channelGrid.Columns[1].FillWeight = 120;
            channelGrid.Columns[2].FillWeight = 75; channelGrid.Columns[10].FillWeight = 90;
            // Exactly eight rows are created once, because RefreshLive writes rows 0 to 7 by index
            // on every tick.
            for (int c = 0; c < 8; c++) channelGrid.Rows.Add();
            // Fixed heights (two lines here, three for the history info) keep the tables in place
            // whatever the text.
            rosetteText = StudioTheme.Label("", 9f);
            rosetteText.Margin = new Padding(0, 6, 0, 0);
            // The rosette label is 38 pixels high, which fits its two-line result.
            rosetteText.Dock = DockStyle.Fill; rosetteText.Height = 38;
            lower.Controls.Add(Card(Tools(FlowLabel("通道", 11f), channelButton, csvButton, tareButton, untareButton, allChannels, ackButton, rosetteButton),
                channelGrid, rosetteText), 1, 0);
            liveBody.Controls.Add(lower, 0, 1);
            live.Controls.Add(liveBody);

            openButton = StudioTheme.Button("打开记录", true, 92);
            historyUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Margin = new Padding(0, 7, 8, 4) };
            exportButton = StudioTheme.Button("导出 CSV", false, 92);
            historyChart = new EnvelopeChart();
            historyInfo = StudioTheme.Label("打开 .ad7d 原始记录文件以查看波形。", 9f);
            historyInfo.ForeColor = StudioTheme.Muted;
            // The history info label is 56 pixels high, which fits the three lines written by
            // LoadHistoryAsync.
            historyInfo.Dock = DockStyle.Fill; historyInfo.Height = 56;
            StudioCard historyCard = Card(Tools(FlowLabel("原始记录回放", 11f), openButton, DesktopLayout.Group(FlowLabel("单位"), historyUnit), exportButton),
                historyChart, historyInfo);
            history.Controls.Add(historyCard);

            logBox = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
                ScrollBars = ScrollBars.Both, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(249, 251, 254), ForeColor = StudioTheme.Ink,
                Font = new Font("Consolas", 8.5f), Margin = new Padding(0)
            };
            // The log box is read-only, and DrainLogs adds the queued lines to it.
            logs.Controls.Add(logBox);

            // The status strip fills the root's last row instead of docking to the form's bottom
            // edge.
            var status = new StatusStrip { Dock = DockStyle.Fill, SizingGrip = false, AutoSize = true, BackColor = BackColor, Margin = new Padding(0), Padding = new Padding(0) };
            statusText = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = StudioTheme.Muted };
            nodeSummary = new ToolStripStatusLabel { ForeColor = StudioTheme.Muted };
            status.Items.Add(statusText); status.Items.Add(nodeSummary);
            root.Controls.Add(status, 0, 3);
            // Layout is finished last, after every control has been added.
            DesktopLayout.Finish(this, 1280, 970);
        }
    }
}
