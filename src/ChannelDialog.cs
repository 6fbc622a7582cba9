/*
 * Provides three pieces: a channel dialog, a text-entry dialog and an ADC frame encoder.
 * ChannelDialog lets the user edit one channel's profile through a PropertyGrid bound to a
 * ChannelEditor, and fit a two-point or multi-point line from captured or typed raw means. The
 * fit, the nominal-value button and the grid all write into the same editor.Value. Saving
 * validates that object, and the caller reads a clone of it through Result. TextFieldsDialog
 * collects trimmed text for a list of labels. WireFrames.Encode serialises an AdcPacket into a
 * CRC-terminated byte frame.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace PC_MAIN
{
    internal sealed class ChannelDialog : Form
    {
        /// <summary>
        /// Shared by the PropertyGrid, the fit action and the nominal-value button, so changes from
        /// any of them appear in the others after properties.Refresh().
        /// </summary>
        private readonly ChannelEditor editor;
        /// <summary>
        /// Returns a clone of the edited profile, so a caller reading it after DialogResult.OK gets
        /// an object separate from the one the grid keeps editing.
        /// </summary>
        public ChannelProfile Result { get { return editor.Value.Clone(); } }

        public ChannelDialog(AcquisitionNode node, int channel)
        {
            editor = new ChannelEditor(node.Profile.Channels[channel]);
            Text = "CH" + (channel + 1) + " · 测量链与标定"; Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            ClientSize = new System.Drawing.Size(860, 650); MinimumSize = new System.Drawing.Size(500, 400); StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
            TableLayoutPanel layout = StudioTheme.Table(2, 3); layout.Padding = new Padding(12);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            Label tip = StudioTheme.Label("先选择模式，再确认实际测量链。桥路由端子接线决定；模式与激励值只用于换算。请核对协议通道与端子通道。", 9F, false); tip.Dock = DockStyle.Fill;
            layout.Controls.Add(tip, 0, 0); layout.SetColumnSpan(tip, 2);
            PropertyGrid properties = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = editor, HelpVisible = true,ToolbarVisible=false,PropertySort=PropertySort.Categorized };
            layout.Controls.Add(properties, 0, 1);

            TableLayoutPanel fit = StudioTheme.Table(1, 5); fit.Padding = new Padding(12,0,0,0); fit.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            fit.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); fit.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); fit.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            fit.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            Label fitHelp = StudioTheme.Label("两点 / 多点线性标定", 11F, true); fitHelp.Dock = DockStyle.Fill; fit.Controls.Add(fitHelp, 0, 0);
            ComboBox target = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList }; target.Items.AddRange(new object[] { "参考应变 με", "参考桥路电压 µV" }); target.SelectedIndex = 0; fit.Controls.Add(target, 0, 1);
            DataGridView points = StudioTheme.Grid(); points.ReadOnly = false; points.AllowUserToAddRows = true; points.AllowUserToDeleteRows = true;
            points.Columns.Add("raw", "原码均值"); points.Columns.Add("reference", "参考值"); points.Rows.Add(); points.Rows.Add(); fit.Controls.Add(points, 0, 2);
            FlowLayoutPanel pickers = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button capture = StudioTheme.Button("读取 1 秒均值", false, 128), compute = StudioTheme.Button("拟合并填入", true, 110);
            Label info = StudioTheme.Label("拟合只填入参数，点击“保存通道”后应用。", 8F, false); info.Dock = DockStyle.Fill;
            // Refuses stale snapshots or ones with fewer than max(2, 0.8×rate) raw samples; at
            // 1000 Hz that is 800 samples. The mean goes into the current row, or into a new row
            // when the cursor is on the placeholder row. It is written with G17 and the invariant
            // culture so the fit's double.Parse reads the same double back.
            capture.Click += delegate { try { NodeSnapshot snap = node.Snapshot(true); if (!snap.Fresh || snap.Stats[channel].RawCount < Math.Max(2, snap.Rate * 0.8)) throw new InvalidOperationException("请等待约 1 秒有效采样；也可手工输入原码均值。"); int row = points.CurrentCell == null ? 0 : points.CurrentCell.RowIndex; if (points.Rows[row].IsNewRow) row = points.Rows.Add(); points.Rows[row].Cells[0].Value = snap.Stats[channel].RawMean.ToString("G17", System.Globalization.CultureInfo.InvariantCulture); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "标定提示"); } };
            // EndEdit commits a cell still being typed; rows missing either value are skipped, and
            // parse or fit errors surface as a message box. In strain mode K and B become slope
            // and offset with polarity 1. In voltage mode the sign of K becomes the polarity:
            // K=-0.5, B=10 gives 0.5 µV/count, polarity -1 and offset -10 µV. Mode switches to
            // VoltageMv only from Raw or LinearStrain. Tared is always cleared because the scale
            // changed.
            Action performFit=delegate { try { points.EndEdit(); DataGridViewRow[] rows=points.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow && r.Cells[0].Value!=null && r.Cells[1].Value!=null).ToArray();double[] xs= rows.Select(r=>double.Parse(r.Cells[0].Value.ToString(),System.Globalization.CultureInfo.InvariantCulture)).ToArray(); double[] ys=rows.Select(r=>double.Parse(r.Cells[1].Value.ToString(),System.Globalization.CultureInfo.InvariantCulture)).ToArray(); LinearCalibration line=LinearCalibration.Fit(xs,ys); ChannelProfile p=editor.Value; if(target.SelectedIndex==0){p.Mode=MeasurementMode.LinearStrain;p.LinearSlope=line.K;p.LinearOffset=line.B;p.Polarity=1;}else{p.MicrovoltsPerCount=Math.Abs(line.K);p.Polarity=line.K<0?-1:1;p.InputOffsetUv=line.B*p.Polarity;if(p.Mode==MeasurementMode.Raw||p.Mode==MeasurementMode.LinearStrain)p.Mode=MeasurementMode.VoltageMv;} p.Confirmed=target.SelectedIndex==0||p.Mode==MeasurementMode.VoltageMv;p.Tared=false; properties.Refresh(); info.Text="K=" + line.K.ToString("G8") + "  B=" + line.B.ToString("G8") + "\r\nR²=" + line.RSquared.ToString("F6") + "  最大残差=" + line.MaxResidual.ToString("G5") + "\r\n已填入，请核查参考量单位与残差后保存。"; } catch(Exception fitError){MessageBox.Show(this,fitError.Message,"标定提示");} };
            compute.Click += delegate { performFit(); }; pickers.Controls.Add(capture); pickers.Controls.Add(compute); fit.Controls.Add(pickers, 0, 3); fit.Controls.Add(info, 0, 4); layout.Controls.Add(fit, 1, 1);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0,5,0,0) };
            Button ok = StudioTheme.Button("保存通道", true, 104); Button cancel = StudioTheme.Button("取消", false, 80); cancel.DialogResult = DialogResult.Cancel;
            // Validate throws on an invalid profile, leaving DialogResult unset so the dialog
            // stays open with the message shown.
            ok.Click += delegate { try { properties.Focus(); editor.Value.Validate(); DialogResult = DialogResult.OK; } catch (Exception ex) { MessageBox.Show(this, ex.Message, "参数提示"); } };
            Button wire = StudioTheme.Button("六端子接线帮助", false, 126);Button panelNominal=StudioTheme.Button("填入图纸标称值",false,130);wire.Click+=delegate{using(WiringDialog wireDialog=new WiringDialog(channel))wireDialog.ShowDialog(this);};
            // Overwrites fields of editor.Value for this channel; nothing reaches the node until
            // the caller applies Result after OK.
            panelNominal.Click+=delegate{SixTerminalBoard.ApplyNominal(editor.Value,channel);properties.Refresh();info.Text="已填入图纸标称值，保持未确认。请实测 REF1V2、激励及标定值。原标定与平衡在保存后才覆盖。";}; actions.Controls.Add(ok); actions.Controls.Add(cancel);actions.Controls.Add(wire);actions.Controls.Add(panelNominal); layout.Controls.Add(actions, 0, 2); layout.SetColumnSpan(actions, 2);
            Panel viewport=new Panel{Dock=DockStyle.Fill,AutoScroll=true};layout.MinimumSize=new System.Drawing.Size(800,600);viewport.Controls.Add(layout);Controls.Add(viewport);
            // After the window exists, the layout's minimum size is scaled by the real DPI, so 144
            // dpi gives 1.5 and 1200×900. The minimum and current window sizes are then clamped to
            // the working area less 16 px, and the window is re-centred there. Beyond that the
            // viewport scrolls.
            Shown+=delegate{var wa=Screen.FromControl(this).WorkingArea;float scale;using(var gx=CreateGraphics()){scale=gx.DpiX/96f;}layout.MinimumSize=new System.Drawing.Size((int)(800*scale),(int)(600*scale));viewport.AutoScrollMinSize=layout.MinimumSize;MinimumSize=new System.Drawing.Size(Math.Min(MinimumSize.Width,wa.Width-16),Math.Min(MinimumSize.Height,wa.Height-16));Size=new System.Drawing.Size(Math.Min(Width,wa.Width-16),Math.Min(Height,wa.Height-16));Location=new System.Drawing.Point(wa.Left+(wa.Width-Width)/2,wa.Top+(wa.Height-Height)/2);};
            // Enter runs the save handler and Esc closes with Cancel.
            AcceptButton = ok; CancelButton = cancel;
        }
    }
    /// <summary>
    /// Shows one labelled text box per entry in labels, filled from the matching index of values,
    /// and returns OK or Cancel through its buttons. The indexer reads back a box's text with
    /// surrounding whitespace removed. values needs at least as many entries as labels, or the
    /// constructor throws.
    /// </summary>
    internal sealed class TextFieldsDialog : Form {
        private readonly TextBox[] boxes;
        public string this[int i] { get { return boxes[i].Text.Trim(); } }
        public TextFieldsDialog(string title, string[] labels, string[] values) {
            // Height grows by 58 px per field, matching the absolute row height set in the loop.
            Text = title; ClientSize = new System.Drawing.Size(520, 80 + labels.Length * 58); Font = new System.Drawing.Font("Microsoft YaHei UI", 9F); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            TableLayoutPanel layout = StudioTheme.Table(2, labels.Length + 1); layout.Padding = new Padding(16);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            boxes = new TextBox[labels.Length];
            for (int i = 0; i < labels.Length; i++) {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); Label label = StudioTheme.Label(labels[i], 9F, false); label.Dock = DockStyle.Fill;
                // The top margin of 14 px centres the box vertically in its 58 px row.
                boxes[i] = new TextBox { Text = values[i], MaxLength = 500, Dock = DockStyle.Fill, Margin = new Padding(0, 14, 0, 8) };
                layout.Controls.Add(label, 0, i); layout.Controls.Add(boxes[i], 1, i);
            }
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button ok = StudioTheme.Button("确定", true, 80), cancel = StudioTheme.Button("取消", false, 80);
            ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel; actions.Controls.Add(ok); actions.Controls.Add(cancel);
            // The button row takes the extra row index labels.Length and spans both columns.
            layout.Controls.Add(actions, 0, labels.Length); layout.SetColumnSpan(actions, 2);
            Controls.Add(layout); AcceptButton = ok; CancelButton = cancel;
        }
    }
    /// <summary>
    /// Builds a frame from an AdcPacket. The layout is a 36-byte header, 24 bytes per sample block,
    /// then a 4-byte CRC32.
    /// </summary>
    internal static class WireFrames {
        /// <summary>
        /// Writes value little-endian, low byte first.
        /// </summary>
        private static void Put32(byte[] p, int offset, uint value) {for(int i=0;i<4;i++)p[offset+i]=(byte)(value>>(8*i));}
        public static byte[] Encode(AdcPacket packet) {
            // 36 header bytes plus 4 CRC bytes make the fixed 40; one block makes a 64-byte frame.
            int count=packet.Count; int length=40+count*24;
            // Type 1 frames must carry at least one sample block and type 2 frames none, as
            // AdcProtocol.Feed requires. At most 41 blocks are allowed, so the length is at most
            // 40+41*24 = 1024 and fits the 16-bit length field.
            if(count>41||packet.Rate==0||packet.Rate>16000||(packet.Type!=PacketType.Adc&&packet.Type!=2)||(packet.Type==PacketType.Adc&&count==0)||(packet.Type==2&&count!=0))throw new ArgumentException("模拟帧参数无效。");
            // Byte 6 holds 36, the offset where sample data starts.
            byte[] frame=new byte[length];frame[0]=0xA7;frame[1]=0x79;frame[2]=0x56;frame[3]=0x32;frame[4]=3;frame[5]=packet.Type;frame[6]=36;frame[7]=packet.Board;
            // The length is stored little-endian in bytes 8–9; bytes 10–11 stay zero.
            frame[8]=(byte)length;frame[9]=(byte)(length>>8);Put32(frame,12,packet.Sequence);Put32(frame,16,packet.FirstSample);Put32(frame,20,packet.Rate);Put32(frame,24,packet.Drops);Put32(frame,28,packet.AdcRate);
            // Only the low byte of count is stored, which the 41-block limit keeps in range; byte
            // 33 stays zero.
            frame[32]=(byte)count;frame[34]=(byte)packet.Status;frame[35]=(byte)(packet.Status>>8);
            // Each sample takes 3 bytes, most significant first, and the int's top byte is
            // dropped: -1 encodes as FF FF FF.
            for(int i=0;i<packet.Samples.Length;i++){int raw=packet.Samples[i];int offset=36+i*3;frame[offset]=(byte)(raw>>16);frame[offset+1]=(byte)(raw>>8);frame[offset+2]=(byte)raw;}
            // The CRC covers every byte before it and fills the last four bytes little-endian.
            Put32(frame,length-4,AdcProtocol.Crc32(frame,0,length-4));return frame;
        }
    }
}
