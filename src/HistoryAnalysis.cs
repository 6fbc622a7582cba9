/*
 * Loads a recorded capture into a fixed-width min/max envelope and draws it, alongside shared
 * styling helpers for the desktop interface. HistoryLoader reads the file twice through
 * CaptureReader. The first pass totals samples and duration so the requested time range can be
 * clamped, and the second pass bins each converted sample into a column. A fresh FileClock is
 * needed for each pass, because it carries the offset that places later recording sessions after
 * earlier ones. EnvelopeChart draws a PlotFrame of this shape and zooms inside it by fractions of
 * its columns without reloading.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
namespace PC_MAIN{internal sealed class HistoryResult{public CaptureHeader Header;public PlotFrame Plot;public long Samples,Missing;public double Duration;public bool Incomplete;}
/// <summary>
/// Puts packets from successive sessions on one time axis. When the session number changes, the
/// offset becomes the previous end time plus the wall-clock gap between the two packets' receive
/// ticks; ticks are 100 ns, hence the division by 1e7. A receive time that goes backwards adds no
/// gap. Example: the last session ended at 12.0 s and the next packet arrived 3 s after the
/// previous one, so 15.0 s is added to the start it is given.
/// </summary>
internal sealed class FileClock{readonly SampleTimeline timeline=new SampleTimeline();int session=int.MinValue;long lastUtc;double offset,lastEnd;public long Missing{get{return timeline.Missing;}}
 /// <summary>
 /// The offset is added after timeline.Apply, on top of whatever start the timeline assigned.
 /// lastEnd includes the offset, so each later session is placed after the shifted end of the one
 /// before it.
 /// </summary>
 public void Apply(AdcPacket p){if(session!=int.MinValue&&session!=p.Session)offset=lastEnd+Math.Max(0,(p.ReceivedUtcTicks-lastUtc)/1e7);timeline.Apply(p);p.StartSeconds+=offset;lastEnd=p.StartSeconds+p.Count/(double)p.Rate;session=p.Session;lastUtc=p.ReceivedUtcTicks;}}
/// <summary>
/// A negative from becomes 0, a to at or before from means the whole file, and to is cut at the
/// duration; an empty range throws. Width is held to 100–4096. The unit is the requested one if an
/// enabled channel uses it, else that of the first enabled, ready channel, else channel 0's. Only
/// enabled channels in that unit are binned. Columns start at +∞/−∞, so unfilled columns stay
/// non-finite. Samples are read 8 per index. Example: range 0–10 s at width 100 puts t=2.55 in
/// column 25, and t=10 in 100, clamped to 99.
/// </summary>
internal static class HistoryLoader{public static HistoryResult Load(string file,double from,double to,int width,System.Threading.CancellationToken cancel,string requestedUnit=null){var r=new HistoryResult();var clock=new FileClock();using(var reader=new CaptureReader(file)){r.Header=reader.Header;reader.Scan(p=>{if(p.Type!=PacketType.Adc)return;clock.Apply(p);r.Samples+=p.Count;r.Duration=Math.Max(r.Duration,p.StartSeconds+p.Count/(double)p.Rate);},cancel);r.Incomplete=reader.Incomplete;r.Missing=clock.Missing;from=Math.Max(0,from);if(to<=from)to=r.Duration;to=Math.Min(to,r.Duration);if(to<=from)throw new InvalidOperationException("该区间没有采样数据。");width=Math.Max(100,Math.Min(4096,width));var plot=new PlotFrame{Start=from,End=to,Low=new double[width,8],High=new double[width,8],Gap=new bool[width],Enabled=Enumerable.Repeat(true,8).ToArray(),Unit=""};var scales=r.Header.Profile.Channels.Select(c=>new ChannelScale(c)).ToArray();var selected=scales.FirstOrDefault(s=>s.Profile.Enabled&&s.Profile.Ready);string unit=scales.Any(s=>s.Profile.Enabled&&s.Profile.Unit==requestedUnit)?requestedUnit:(selected==null?scales[0].Profile.Unit:selected.Profile.Unit);plot.Unit=unit;for(int c=0;c<8;c++)plot.Enabled[c]=scales[c].Profile.Enabled&&scales[c].Profile.Unit==unit;for(int i=0;i<width;i++)for(int c=0;c<8;c++){plot.Low[i,c]=double.PositiveInfinity;plot.High[i,c]=double.NegativeInfinity;}clock=new FileClock();reader.Scan(p=>{if(p.Type!=PacketType.Adc)return;clock.Apply(p);if(p.StartSeconds+p.Count/(double)p.Rate<from||p.StartSeconds>to)return;for(int i=0;i<p.Count;i++){double t=p.StartSeconds+i/(double)p.Rate;if(t<from||t>to)continue;int x=Math.Max(0,Math.Min(width-1,(int)((t-from)/(to-from)*width)));if(p.BreakBefore&&i==0)plot.Gap[x]=true;for(int c=0;c<8;c++)if(plot.Enabled[c]){double v=scales[c].Convert(p.Samples[i*8+c]);if(!ChannelProfile.Finite(v))continue;plot.Low[x,c]=Math.Min(plot.Low[x,c],v);plot.High[x,c]=Math.Max(plot.High[x,c],v);}}},cancel);r.Incomplete|=reader.Incomplete;r.Plot=plot;}return r;}}
/// <summary>
/// Shared interface colors; Blue is both the primary-button fill and the first channel color.
/// </summary>
public static class StudioTheme{public static readonly Color Ink=Color.FromArgb(27,43,65),Blue=Color.FromArgb(38,99,218),Muted=Color.FromArgb(108,123,143),Green=Color.FromArgb(18,129,98),Amber=Color.FromArgb(174,109,20),Red=Color.FromArgb(194,53,59),Background=Color.FromArgb(243,246,250),Border=Color.FromArgb(223,230,239);
 /// <summary>
 /// Indexed by channel 0–7, so a channel's legend label and trace share one color.
 /// </summary>
 public static readonly Color[] Colors={Blue,Color.FromArgb(20,151,131),Color.FromArgb(222,142,45),Color.DarkViolet,Color.Crimson,Color.Teal,Color.DeepPink,Color.SlateGray};
 /// <summary>
 /// Primary buttons are blue with white text, and the others are white with the border color.
 /// AutoSize lets long text widen the button, while MinimumSize keeps it at least width × 34 px.
 /// </summary>
 public static Button Button(string text,bool primary=false,int width=100){var button=new Button{Text=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(width,34),Width=width,Height=34,Padding=new Padding(6,0,6,0),FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,BackColor=primary?Blue:Color.White,ForeColor=primary?Color.White:Ink,UseVisualStyleBackColor=false,Margin=new Padding(0,2,8,2)};button.FlatAppearance.BorderColor=primary?Blue:Border;return button;}
 /// <summary>
 /// AutoSize is off, so the caller must size or dock the label.
 /// </summary>
 public static Label Label(string text,float size=9,bool bold=false){return new Label{Text=text,AutoSize=false,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Ink,Font=new Font("Microsoft YaHei UI",size,bold?FontStyle.Bold:FontStyle.Regular),Margin=new Padding(0)};}
 /// <summary>
 /// Only a single-column table gets a column style (100 % width); for wider tables the caller adds
 /// styles.
 /// </summary>
 public static TableLayoutPanel Table(int columns,int rows){var t=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=columns,RowCount=rows,Margin=new Padding(0),Padding=new Padding(0)};if(columns==1)t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));return t;}
 /// <summary>
 /// A read-only grid with single full-row selection, fill-sized columns and fixed 34 px headers.
 /// </summary>
 public static DataGridView Grid(){var g=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToOrderColumns=true,RowHeadersVisible=false,BorderStyle=BorderStyle.None,BackgroundColor=Color.White,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,EnableHeadersVisualStyles=false,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Border,ColumnHeadersHeight=34,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing};g.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(240,244,250),ForeColor=Ink,Font=new Font("Microsoft YaHei UI",9,FontStyle.Bold),Padding=new Padding(6,0,3,0)};g.DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Microsoft YaHei UI",9),ForeColor=Ink,SelectionBackColor=Color.FromArgb(225,236,255),SelectionForeColor=Ink,Padding=new Padding(6,0,3,0)};g.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(248,250,253);g.RowTemplate.Height=30;return g;}}
/// <summary>
/// The border is drawn at Width−1/Height−1 so the right and bottom edges fall inside the client
/// area. ResizeRedraw repaints the full border after a resize.
/// </summary>
internal sealed class StudioCard:Panel{public StudioCard(){DoubleBuffered=true;ResizeRedraw=true;BackColor=Color.White;Padding=new Padding(14);}protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using(var p=new Pen(StudioTheme.Border))e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1);}}
/// <summary>
/// left and right are the zoom window as fractions 0–1 of the frame's columns. drag holds the
/// mouse-down X during a zoom drag, and cursor holds the X of the hover line; −1 means none.
/// </summary>
internal sealed class EnvelopeChart:Control{PlotFrame frame;double left=0;double right=1;int drag=-1;int cursor=-1;public event Action UserZoom;public EnvelopeChart(){DoubleBuffered=true;BackColor=Color.White;SetStyle(ControlStyles.ResizeRedraw,true);MinimumSize=new Size(0,150);}
 /// <summary>
 /// LegendColumns counts how many 60 px legend entries fit after a 96 px reserve, and is never
 /// below one. SetFrame keeps the current zoom window.
 /// </summary>
 public void SetFrame(PlotFrame value){frame=value;Invalidate();}public void ResetZoom(){left=0;right=1;Invalidate();}private int LegendColumns{get{return Math.Max(1,(Width-DesktopLayout.Px(96))/DesktopLayout.Px(60));}}
 /// <summary>
 /// The plot rectangle leaves room for the legend rows above it, which is the enabled count divided
 /// by the columns, rounded up. It also leaves a left axis at least 60 px wide or as wide as
 /// "-99999" plus 6 px, capped at a third of the width. Below it are two text lines for the time
 /// labels and the hint.
 /// </summary>
 Rectangle Area{get{var enabled=0;if(frame!=null){for(int c=0;c<8;c++)if(frame.Enabled[c])enabled++;}int legendRows=Math.Max(1,(enabled+LegendColumns-1)/LegendColumns);int ax=Math.Min(Width/3,Math.Max(DesktopLayout.Px(60),TextRenderer.MeasureText("-99999",Font).Width+DesktopLayout.Px(6)));int top=legendRows*(Font.Height+DesktopLayout.Px(2))+DesktopLayout.Px(7);int bottom=Font.Height*2+DesktopLayout.Px(16);return new Rectangle(ax,top,Math.Max(1,Width-ax-DesktopLayout.Px(18)),Math.Max(1,Height-top-bottom));}}
 /// <summary>
 /// A drag starts only inside the plot area. Capture keeps MouseUp coming if the pointer leaves the
 /// control.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button==MouseButtons.Left&&Area.Contains(e.Location)){drag=e.X;Capture=true;}}protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);cursor=Area.Contains(e.Location)?e.X:-1;Invalidate();}protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);cursor=-1;Invalidate();}
 /// <summary>
 /// Pixel ends become fractions of the area and are mapped into the current window. Example: with
 /// window 0.2–0.6, a drag from 25 % to 75 % of the area gives 0.3–0.5. A zoom needs more than 10
 /// px of drag and at least 3 frame columns, and only then is UserZoom raised.
 /// </summary>
 protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);Capture=false;if(drag>=0&&Math.Abs(e.X-drag)>DesktopLayout.Px(10)){var a=Area;double span=right-left;double d1=Math.Max(0,Math.Min(1,(Math.Min(drag,e.X)-a.Left)/(double)a.Width));double d2=Math.Max(0,Math.Min(1,(Math.Max(drag,e.X)-a.Left)/(double)a.Width));double nl=left+span*d1;double nr=left+span*d2;if(frame!=null&&(nr-nl)*frame.Width>=3){left=nl;right=nr;if(UserZoom!=null)UserZoom();}}drag=-1;Invalidate();}
 /// <summary>
 /// A double-click moves less than 10 px, so it resets the zoom instead of zooming.
 /// </summary>
 protected override void OnMouseDoubleClick(MouseEventArgs e){base.OnMouseDoubleClick(e);ResetZoom();}
 /// <summary>
 /// Below 100×90 px, painting stops after the base paint. Without a frame, only the waiting text is
 /// drawn.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var a=Area;if(Width<DesktopLayout.Px(100)||Height<DesktopLayout.Px(90))return;var g=e.Graphics;g.Clear(BackColor);g.DrawRectangle(Pens.LightGray,a);if(frame==null){g.DrawString("等待采集数据",Font,Brushes.SlateGray,a.Left+DesktopLayout.Px(10),a.Top+DesktopLayout.Px(12));return;}
  // The vertical range covers only visible columns of enabled channels. A flat signal is widened
  // by ±1, and 7 % padding is added on each side.
  int start=Math.Max(0,(int)(left*frame.Width));int end=Math.Min(frame.Width,(int)Math.Ceiling(right*frame.Width));double minV=double.PositiveInfinity,maxV=double.NegativeInfinity;for(int i=start;i<end;i++)for(int c=0;c<8;c++)if(frame.Enabled[c]&&ChannelProfile.Finite(frame.Low[i,c])){minV=Math.Min(minV,frame.Low[i,c]);maxV=Math.Max(maxV,frame.High[i,c]);}if(!ChannelProfile.Finite(minV)){g.DrawString("当前单位下暂无有效数据，请完成通道配置",Font,Brushes.SlateGray,a);return;}if(maxV-minV<1e-9){maxV+=1;minV-=1;}double pad=(maxV-minV)*.07;minV-=pad;maxV+=pad;
  // Five grid lines run each way. Value labels use invariant G5, and time labels map each quarter
  // of the zoom window back to seconds, kept inside the control width. Legend labels are numbered
  // from CH1 and laid out in LegendColumns columns.
  for(int k=0;k<5;k++){int y=a.Top+k*a.Height/4;g.DrawLine(Pens.Gainsboro,a.Left,y,a.Right,y);g.DrawString((maxV-(maxV-minV)*k/4).ToString("G5",System.Globalization.CultureInfo.InvariantCulture),Font,Brushes.SlateGray,DesktopLayout.Px(2),y-Font.Height/2);int x=a.Left+k*a.Width/4;g.DrawLine(Pens.Gainsboro,x,a.Top,x,a.Bottom);double tt=frame.Start+(frame.End-frame.Start)*(left+(right-left)*k/4d);string label=tt.ToString("F3")+" s";float wd=g.MeasureString(label,Font).Width;float xx=Math.Max(0,Math.Min(Width-wd,x-wd/2));g.DrawString(label,Font,Brushes.SlateGray,xx,a.Bottom+DesktopLayout.Px(3));}g.DrawString(frame.Unit,Font,Brushes.SlateGray,DesktopLayout.Px(2),0);int ln=0;for(int c=0;c<8;c++)if(frame.Enabled[c]){using(var b=new SolidBrush(StudioTheme.Colors[c]))g.DrawString("CH"+(c+1),Font,b,a.Left+(ln%LegendColumns)*DesktopLayout.Px(60),ln/LegendColumns*(Font.Height+DesktopLayout.Px(2)));ln++;}
  // Each column draws a vertical bar from low to high, at least 0.6 px long so flat columns stay
  // visible, and midpoints of consecutive columns are joined. Empty columns are skipped but still
  // bridged. A gap flag drops the joining line into its column.
  for(int c=0;c<8;c++)if(frame.Enabled[c]){using(var pen=new Pen(StudioTheme.Colors[c],Math.Max(1,DesktopLayout.Scale))){bool inSegment=false;PointF prev=new PointF();for(int i=start;i<end;i++){if(!ChannelProfile.Finite(frame.Low[i,c]))continue;float x=a.Left+(float)(i-start)*a.Width/Math.Max(1,end-start-1);float y1=(float)(a.Bottom-(frame.Low[i,c]-minV)/(maxV-minV)*a.Height);float y2=(float)(a.Bottom-(frame.High[i,c]-minV)/(maxV-minV)*a.Height);if(frame.Gap[i])inSegment=false;g.DrawLine(pen,x,y1,x,Math.Abs(y1-y2)<.6f?y1+.6f:y2);var current=new PointF(x,(y1+y2)/2);if(inSegment)g.DrawLine(pen,prev,current);prev=current;inSegment=true;}}}
  // Over the plot, the hint becomes the time under the cursor with a translucent dashed line. It
  // is drawn on one line and ended with an ellipsis if too wide.
  string hint="拖拽区间缩放 · 双击复位 · 包络保留极值";if(cursor>=a.Left&&cursor<=a.Right){using(var line=new Pen(Color.FromArgb(120,StudioTheme.Ink))){line.DashStyle=DashStyle.Dash;g.DrawLine(line,cursor,a.Top,cursor,a.Bottom);}double tt=frame.Start+(frame.End-frame.Start)*(left+(right-left)*(cursor-a.Left)/a.Width);hint="t = "+tt.ToString("F6")+" s";}using(var format=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap})g.DrawString(hint,Font,Brushes.SlateGray,new RectangleF(a.Left,Height-Font.Height-DesktopLayout.Px(2),a.Width,Font.Height+DesktopLayout.Px(2)),format);}}}
