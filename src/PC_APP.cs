/*
 * Converts raw eight-channel ADC counts into engineering values and summarizes them for display
 * and calibration. ChannelScale turns one count into a voltage, a bridge ratio or a strain from a
 * ChannelProfile. LiveWindow passes each sample through those scales into one-millisecond buckets
 * and answers window statistics and min/max plot columns from them. SampleTimeline gives packets
 * start times and break flags from their sample counters while counting missing samples and
 * resets. LinearCalibration, RosetteResult and LegacyCalibrationCsv fit, combine or import
 * calibration data, and WiringDialog and NodeSnapshot carry help text and per-node state for the
 * UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

namespace PC_MAIN
{
    internal sealed class WiringDialog : Form
    {
        /// <summary>
        /// wireChannel is a zero-based protocol channel. The default -1 shows a generic title,
        /// while 0 to 7 also name the mapped terminal and connector; any value above 7 makes
        /// SixTerminalBoard.TerminalChannel throw.
        /// </summary>
        public WiringDialog(int wireChannel = -1)
        {
            Text = "六端子桥路接线帮助"; Font = new Font("Microsoft YaHei UI", 10F);
            ClientSize = new Size(900, 680); MinimumSize = new Size(540, 400);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            // One column with two rows: a fixed 46 px title row and a text row that fills the
            // remaining height.
            var p = StudioTheme.Table(1, 2); p.Padding = new Padding(18);
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var title = StudioTheme.Label(wireChannel < 0 ? "桥路由外部接线决定" :
                "协议 CH" + (wireChannel + 1) + " → 端子通道 " + SixTerminalBoard.TerminalChannel(wireChannel) +
                " / " + SixTerminalBoard.Connector(wireChannel), 11F, true);
            title.Dock = DockStyle.Fill;
            p.Controls.Add(title, 0, 0);
            p.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
                Text = SixTerminalBoard.HelpText, SelectionStart = 0 }, 0, 1);
            Controls.Add(p);
            // Once the form has its displayed size, this shrinks it to the screen's working area
            // with 16 px to spare and centres it there, so a large design size still fits on a
            // small screen.
            Shown += (s, e) =>
            {
                Rectangle area = Screen.FromControl(this).WorkingArea;
                Size = new Size(Math.Min(Width, area.Width - 16), Math.Min(Height, area.Height - 16));
                Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            };
        }
    }

    /// <summary>
    /// Works from the result of profile.Clone(), validated once here, rather than from the caller's
    /// object.
    /// </summary>
    internal sealed class ChannelScale
    {
        public readonly ChannelProfile Profile;
        public ChannelScale(ChannelProfile profile) { Profile = profile.Clone(); Profile.Validate(); }

        /// <summary>
        /// Returns NaN for a disabled or not-ready channel. When Tared, ZeroRaw is subtracted and
        /// the configured offset is dropped; otherwise the offset is added. Taring therefore
        /// replaces the offset instead of stacking on it.
        /// </summary>
        public double Convert(double raw)
        {
            var c = Profile;
            if (!c.Enabled || !c.Ready) return double.NaN;
            // Raw mode applies no scaling and no polarity. LinearStrain applies slope, offset and
            // polarity directly to counts and bypasses the microvolt chain below.
            if (c.Mode == MeasurementMode.Raw) return raw - (c.Tared ? c.ZeroRaw : 0.0);
            if (c.Mode == MeasurementMode.LinearStrain)
                return c.Polarity * (c.LinearSlope * (raw - (c.Tared ? c.ZeroRaw : 0.0)) +
                    (c.Tared ? 0.0 : c.LinearOffset));
            double uv = c.MicrovoltsPerCount * (raw - (c.Tared ? c.ZeroRaw : 0.0)) +
                (c.Tared ? 0.0 : c.InputOffsetUv);
            // Swapping two bridge leads reverses the signal. Apply this polarity in
            // every path, rather than only to microstrain, so hardware swaps cannot
            // masquerade as a mirrored voltage, force or mass measurement.
            uv *= c.Polarity;
            if (c.Mode == MeasurementMode.VoltageMv) return uv / 1000.0;
            // Example: 5000 µV after polarity with 5 V excitation gives v = 0.001. That is
            // reported as 5 mV in VoltageMv and 1 mV/V in BridgeMvV.
            double v = uv * 1E-6 / c.Excitation; // differential bridge voltage
            if (c.Mode == MeasurementMode.BridgeMvV) return v * 1000.0;
            // Raises strain by the lead-to-gauge resistance ratio; with LeadOhms 0 the factor is
            // exactly 1.
            double leadCorrection = 1 + c.LeadOhms / c.GaugeOhms;
            if (c.Mode == MeasurementMode.QuarterBridge)
            {
                // Active-only quarter-bridge equation. Its valid denominator is
                // positive for realistic small gauges, but guard rather than
                // manufacture a huge or negative strain from an out-of-range value.
                double denominator = c.GaugeFactor * (1 + 2 * v);
                return Math.Abs(denominator) < 1E-12 ? double.NaN :
                    -4 * v * leadCorrection / denominator * 1E6;
            }
            // Example: v = 0.001 and GaugeFactor 2 give -1000 µε.
            if (c.Mode == MeasurementMode.HalfBridgeBending)
                return -2 * v * leadCorrection / c.GaugeFactor * 1E6;
            // Any remaining mode uses -v/GF without lead correction; v = 0.001 and GF 2 give -500
            // µε.
            return -v / c.GaugeFactor * 1E6;
        }

        /// <summary>
        /// Microstrain times GPa divided by 1000 gives MPa: 1000 µε at 200 GPa is 200 MPa.
        /// </summary>
        public double Stress(double microstrain) =>
            Profile.IsStrain && Profile.Ready ? microstrain * Profile.YoungGpa / 1000.0 : double.NaN;
    }

    /// <summary>
    /// Least-squares line reference = K·raw + B, with the fit quality in RSquared and the largest
    /// absolute residual in MaxResidual.
    /// </summary>
    internal sealed class LinearCalibration
    {
        public double K, B, RSquared, MaxResidual;
        /// <summary>
        /// Three passes: means, then centred sums of squares and cross-products, then residuals.
        /// Example: raw {0, 10} and reference {0, 100} give K = 500/50 = 10, B = 50 - 10·5 = 0 and
        /// RSquared 1.
        /// </summary>
        public static LinearCalibration Fit(double[] raw, double[] reference)
        {
            if (raw == null || reference == null || raw.Length != reference.Length || raw.Length < 2)
                throw new ArgumentException("至少需要两组原码均值与参考值。");
            double mr = 0, mv = 0; int i;
            for (i = 0; i < raw.Length; i++)
            {
                if (!ChannelProfile.Finite(raw[i]) || !ChannelProfile.Finite(reference[i]))
                    throw new ArgumentException("标定点必须为有限数值。");
                mr += raw[i]; mv += reference[i];
            }
            mr /= raw.Length; mv /= raw.Length;
            double srr = 0, srv = 0, svv = 0;
            for (i = 0; i < raw.Length; i++)
            {
                double dr = raw[i] - mr, dv = reference[i] - mv;
                srr += dr * dr; srv += dr * dv; svv += dv * dv;
            }
            // Equal raw counts leave the slope undefined, and equal references would make RSquared
            // divide by zero.
            if (srr < 1E-12 || svv < 1E-20) throw new ArgumentException("标定点需要不同的原码和参考值。");
            var c = new LinearCalibration { K = srv / srr };
            c.B = mv - c.K * mr;
            double sse = 0;
            for (i = 0; i < raw.Length; i++)
            {
                double e = reference[i] - (c.K * raw[i] + c.B);
                sse += e * e;
                c.MaxResidual = Math.Max(c.MaxResidual, Math.Abs(e));
            }
            // Clamped to [0, 1] so rounding cannot report a value outside that range.
            c.RSquared = Math.Max(0, Math.Min(1, 1 - sse / svv));
            if (Math.Abs(c.K) < 1E-20) throw new ArgumentException("标定斜率过小。");
            return c;
        }
    }

    internal sealed class RosetteResult
    {
        public double E1, E2, Angle, S1, S2, VonMises;
        /// <summary>
        /// a, b and c are the three gauge strains. The rectangular form (0°/45°/90°) is used unless
        /// delta selects the 0°/60°/120° form.
        /// </summary>
        public static RosetteResult Calculate(double a, double b, double c, bool delta,
            double youngGpa, double poisson)
        {
            // The Poisson range keeps 1 - ν² positive in the stress factor below.
            if (!(ChannelProfile.Finite(a) && ChannelProfile.Finite(b) && ChannelProfile.Finite(c) &&
                  ChannelProfile.Finite(youngGpa) && ChannelProfile.Finite(poisson) &&
                  youngGpa > 0 && poisson > -1 && poisson < 0.5))
                throw new ArgumentException("应变花参数无效。");
            double exx = a;
            double eyy = delta ? (2 * (b + c) - a) / 3 : c;
            double exy = delta ? 2 * (b - c) / Math.Sqrt(3) : 2 * b - a - c;
            // Centre and radius of Mohr's strain circle. The principal strains lie at centre ±
            // radius.
            double mean = (exx + eyy) / 2, radius = Math.Sqrt((exx - eyy) * (exx - eyy) + exy * exy) / 2;
            var r = new RosetteResult
            {
                E1 = mean + radius, E2 = mean - radius,
                Angle = radius < 1E-12 ? double.NaN : 0.5 * Math.Atan2(exy, exx - eyy) * 180 / Math.PI
            };
            // Plane-stress Hooke's law with strains in microstrain and modulus in GPa, giving MPa.
            // Example: rectangular a = 1000, b = 500, c = 0 gives E1 1000 and E2 0. At 200 GPa and
            // ν 0.3, S1 ≈ 219.8 and S2 ≈ 65.9.
            double factor = youngGpa / 1000.0 / (1 - poisson * poisson);
            r.S1 = factor * (r.E1 + poisson * r.E2);
            r.S2 = factor * (r.E2 + poisson * r.E1);
            r.VonMises = Math.Sqrt(Math.Max(0, r.S1 * r.S1 - r.S1 * r.S2 + r.S2 * r.S2));
            return r;
        }
    }

    internal static class LegacyCalibrationCsv
    {
        /// <summary>
        /// Edits go to the object returned by original.Clone(), which is returned only after every
        /// row and the final count pass; any failure throws instead.
        /// </summary>
        public static NodeProfile Import(string file, NodeProfile original)
        {
            var next = original.Clone();
            var seen = new HashSet<int>(); bool header = false;
            foreach (string raw in File.ReadLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The first non-blank, non-# line must equal the header exactly, with no spaces
                // and the same case.
                if (!header) { if (line != "Channel,K,B,Unit") throw new InvalidDataException("需要 Channel,K,B,Unit 表头。"); header = true; continue; }
                string[] f = line.Split(',');
                // Channel accepts "3" or "CH3" and must be 1 to 8, and numbers parse with the
                // invariant culture. seen.Add fails on a repeated channel, so duplicates reject
                // the file.
                if (f.Length != 4 || !int.TryParse(f[0].Trim().Replace("CH", ""), out int ch) || ch < 1 || ch > 8 ||
                    !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double k) ||
                    !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double b) || !seen.Add(ch))
                    throw new InvalidDataException("标定 CSV 存在无效或重复通道。");
                string unit = f[3].Trim();
                if (unit != "με" && unit != "µε" && unit != "ue" && unit != "microstrain")
                    throw new InvalidDataException("仅支持明确为原码 → 微应变的标定。");
                // Each row becomes an untared LinearStrain channel with polarity 1, matching how
                // Convert applies LinearSlope and LinearOffset to counts.
                var c = next.Channels[ch - 1]; c.Mode = MeasurementMode.LinearStrain;
                c.LinearSlope = k; c.LinearOffset = b; c.Polarity = 1; c.Tared = false;
                c.Confirmed = true; c.Notes = "从旧版 K/B CSV 迁移，已由操作者确认单位为微应变。";
                c.Validate();
            }
            // Every one of the eight channels must appear; a partial file changes nothing.
            if (!header || seen.Count != 8) throw new InvalidDataException("需要 CH1～CH8 共 8 个通道的 K/B。");
            next.Validate(); return next;
        }
    }

    /// <summary>
    /// Missing counts samples skipped between packets; Resets counts packets whose counter went
    /// backwards.
    /// </summary>
    internal sealed class SampleTimeline
    {
        public long Missing, Resets;
        private bool started; private int session; private uint expected, oldRate; private double last;
        public void Apply(AdcPacket p)
        {
            // The first packet or a new Session restarts the timeline at zero seconds.
            bool reset = !started || session != p.Session;
            // Unsigned subtraction wraps, so a counter rollover still yields the forward gap.
            uint gapUnsigned = reset ? 0 : p.FirstSample - expected;
            // A difference of 2^31 or more is read as the counter moving backwards rather than as
            // a huge gap.
            bool backwards = !reset && gapUnsigned >= 0x80000000u;
            if (backwards) { Resets++; gapUnsigned = 0; }
            p.BreakBefore = reset || backwards || gapUnsigned != 0 || oldRate != p.Rate;
            if (reset) p.StartSeconds = 0;
            else p.StartSeconds = last + (gapUnsigned + 1.0) / Math.Max(1U, oldRate);
            if (!reset && !backwards) Missing += gapUnsigned;
            last = p.StartSeconds + (p.Count - 1.0) / p.Rate;
            expected = p.FirstSample + (uint)p.Count; oldRate = p.Rate; session = p.Session; started = true;
        }
    }

    /// <summary>
    /// The NaN defaults stay when no finite converted value fell in the window.
    /// </summary>
    internal sealed class ChannelStats
    {
        public double RawMean, Min = double.NaN, Max = double.NaN, Mean = double.NaN, Rms = double.NaN;
        public int Count, RawCount;
    }

    /// <summary>
    /// Low and High are indexed [column, channel]. Columns or channels without data keep +∞ and -∞.
    /// </summary>
    internal sealed class PlotFrame
    {
        public double[,] Low, High;
        public bool[] Gap;
        public double Start, End;
        public bool[] Enabled;
        public int Width { get { return Low.GetLength(0); } }
        public string Unit = "";
    }

    /// <summary>
    /// A ring of one-millisecond buckets for eight channels, keeping per-bucket min, max, sums and
    /// counts instead of samples.
    /// </summary>
    internal sealed class LiveWindow
    {
        private const int Capacity = 10001;
        private readonly double[] times = new double[Capacity];
        private readonly double[] minimum = new double[Capacity * 8], maximum = new double[Capacity * 8];
        private readonly double[] sum = new double[Capacity * 8], squares = new double[Capacity * 8];
        private readonly double[] rawSum = new double[Capacity * 8];
        private readonly int[] valid = new int[Capacity * 8], samples = new int[Capacity];
        private readonly bool[] gap = new bool[Capacity];
        private int head = -1, count;
        private long key = long.MinValue;

        public void Clear() { head = -1; count = 0; key = long.MinValue; }

        /// <summary>
        /// Samples whose time falls in the same millisecond as the previous call merge into one
        /// bucket. The result has bit i set when any sample of channel i lay outside its alarm
        /// limits.
        /// </summary>
        public int Add(double time, int[] raw, int offset, ChannelScale[] scale, bool breakBefore)
        {
            // The small epsilon keeps a product that should be a whole millisecond but rounds just
            // below it out of the previous bucket.
            long bucket = (long)Math.Floor(time * 1000.0 + 1E-7);
            if (head < 0 || bucket != key)
            {
                // When the ring is full, this overwrites the oldest bucket.
                head = (head + 1) % Capacity;
                count = Math.Min(Capacity, count + 1);
                times[head] = time; gap[head] = breakBefore; samples[head] = 0; key = bucket;
                for (int i = 0; i < 8; i++)
                {
                    int j = head * 8 + i;
                    minimum[j] = double.PositiveInfinity; maximum[j] = double.NegativeInfinity;
                    sum[j] = squares[j] = rawSum[j] = 0; valid[j] = 0;
                }
            }
            else if (breakBefore) gap[head] = true;
            samples[head]++;
            int mask = 0;
            for (int i = 0; i < 8; i++)
            {
                // Raw sums include every sample, even one whose converted value is not finite, so
                // RawMean and RawCount can differ from Mean and Count.
                int j = head * 8 + i; rawSum[j] += raw[offset + i];
                double v = scale[i].Convert(raw[offset + i]);
                if (!ChannelProfile.Finite(v)) continue;
                minimum[j] = Math.Min(minimum[j], v); maximum[j] = Math.Max(maximum[j], v);
                sum[j] += v; squares[j] += v * v; valid[j]++;
                var c = scale[i].Profile;
                if (c.AlarmEnabled && (v < c.AlarmLow || v > c.AlarmHigh)) mask |= 1 << i;
            }
            return mask;
        }

        /// <summary>
        /// Walks back from the newest bucket and stops at the first one whose start time is more
        /// than seconds before it.
        /// </summary>
        public ChannelStats[] Statistics(double seconds)
        {
            var result = Enumerable.Range(0, 8).Select(_ => new ChannelStats()).ToArray();
            if (head < 0) return result;
            double windowStart = times[head] - seconds;
            double[] minimum = Enumerable.Repeat(double.PositiveInfinity, 8).ToArray();
            double[] maximum = Enumerable.Repeat(double.NegativeInfinity, 8).ToArray();
            double[] sum = new double[8];
            double[] squares = new double[8];
            double[] raw = new double[8];
            int rawCount = 0;
            for (int k = 0; k < count; k++)
            {
                int g = (head - k + Capacity) % Capacity;
                if (times[g] < windowStart) break;
                rawCount += samples[g];
                for (int c = 0; c < 8; c++)
                {
                    int j = g * 8 + c;
                    raw[c] += rawSum[j];
                    result[c].Count += valid[j];
                    minimum[c] = Math.Min(minimum[c], this.minimum[j]);
                    maximum[c] = Math.Max(maximum[c], this.maximum[j]);
                    sum[c] += this.sum[j]; squares[c] += this.squares[j];
                }
            }
            for (int c = 0; c < 8; c++)
            {
                var s = result[c]; s.RawCount = rawCount;
                s.RawMean = rawCount == 0 ? double.NaN : raw[c] / rawCount;
                if (s.Count > 0)
                {
                    s.Min = minimum[c]; s.Max = maximum[c]; s.Mean = sum[c] / s.Count;
                    // Root mean square of the values themselves, with the mean not removed;
                    // Math.Max guards against a tiny negative from rounding.
                    s.Rms = Math.Sqrt(Math.Max(0, squares[c] / s.Count));
                }
            }
            return result;
        }

        public PlotFrame Plot(double seconds, int width, bool[] enabled, string unit)
        {
            // Width is clamped to 10–4096 columns.
            width = Math.Max(10, Math.Min(4096, width));
            var f = new PlotFrame { Low = new double[width, 8], High = new double[width, 8],
                Gap = new bool[width], Enabled = (bool[])enabled.Clone(),
                End = head < 0 ? seconds : times[head] + .001, Unit = unit };
            f.Start = f.End - seconds;
            for (int i = 0; i < width; i++) for (int c = 0; c < 8; c++)
            {
                f.Low[i, c] = double.PositiveInfinity; f.High[i, c] = double.NegativeInfinity;
            }
            for (int k = count - 1; k >= 0; k--)
            {
                int g = (head - k + Capacity) % Capacity; double time = times[g];
                if (time < f.Start) continue;
                // Example: seconds 10 and width 1000 put a bucket 2.5 s after Start in column 250.
                int x = Math.Max(0, Math.Min(width - 1, (int)((time - f.Start) / seconds * width)));
                f.Gap[x] |= gap[g];
                for (int c = 0; c < 8; c++) if (enabled[c])
                {
                    int j = g * 8 + c; if (valid[j] == 0) continue;
                    f.Low[x, c] = Math.Min(f.Low[x, c], minimum[j]);
                    f.High[x, c] = Math.Max(f.High[x, c], maximum[j]);
                }
            }
            return f;
        }
    }

    internal sealed class NodeSnapshot
    {
        public NodeProfile Profile;
        public bool Connected, RecentLoss;
        public int Session;
        public byte Board;
        public DateTime LastUtc;
        public long Samples, Bytes, Missing, BadFrames, Resets, RecordingLost;
        public uint Rate, AdcRate, DeviceDrops;
        public ushort AdcStatus;
        public int AlarmMask, SaturationMask;
        public double MeasuredRate, AgeSeconds;
        public int[] Raw;
        public double[] Values;
        public ChannelStats[] Stats;
        /// <summary>
        /// Connected, at least one packet received, and that packet less than two seconds old.
        /// </summary>
        public bool Fresh { get { return Connected && LastUtc != DateTime.MinValue && AgeSeconds < 2; } }
    }
}
