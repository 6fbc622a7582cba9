/*
 * Holds the live state of one acquisition node, with every mutable field guarded by the single
 * Gate lock. A session starts with Open, which resets per-connection tracking and folds earlier
 * missing and reset counts into running totals. Accept then takes ADC packets only for the current
 * session and connected state, feeding the timeline, the live window and counters. Snapshot, Plot
 * and Tare read that state under the same lock. Tare builds a new profile from window statistics
 * and applies it through SetProfile, re-entering Gate on the same thread, which clears the window.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace PC_MAIN
{
    sealed class AcquisitionNode
    {
        public string IP { get; private set; }
        public bool Connected { get; private set; }
        public int Session { get; private set; }
        /// <summary>
        /// Shared lock for all node state; Profile, SetProfile, Accept, Snapshot, Plot and Tare all
        /// take it.
        /// </summary>
        internal readonly object Gate = new object();

        NodeProfile profile;
        ChannelScale[] scales;
        readonly LiveWindow window = new LiveWindow();
        SampleTimeline timeline = new SampleTimeline();
        /// <summary>
        /// Raw values of the last frame of the last accepted packet, one per channel.
        /// </summary>
        readonly int[] latest = new int[8];
        DateTime last = DateTime.MinValue;
        long samples, bytes, badFrames, recordingLost;
        long speedStamp = Stopwatch.GetTimestamp(), speedSamples;
        /// <summary>
        /// Totals from earlier sessions, added to the current timeline's counts so Snapshot reports
        /// figures that persist across reconnects.
        /// </summary>
        long missingBefore, resetsBefore;
        long lastStamp, lastLossStamp;
        bool haveDropReport;
        double measured;
        uint rate, adcRate, drops;
        ushort adcStatus;
        int alarmMask, saturation;
        byte board;

        public AcquisitionNode(NodeProfile value)
        {
            SetProfile(value);
        }

        /// <summary>
        /// Returns a clone, so callers cannot change the stored profile without SetProfile.
        /// </summary>
        public NodeProfile Profile { get { lock (Gate) return profile.Clone(); } }

        public void SetProfile(NodeProfile value)
        {
            value.Validate();
            // The IP is fixed by the first call, made from the constructor; later profiles must
            // keep it.
            if (IP != null && IP != value.IP) throw new ArgumentException("不能在原节点上更改 IP，请添加新节点。");
            IP = value.IP;
            lock (Gate)
            {
                profile = value.Clone();
                // The scales are rebuilt from the new channels, and the window is cleared so it
                // holds no points scaled under the previous profile.
                scales = profile.Channels.Select(c => new ChannelScale(c)).ToArray();
                window.Clear();
            }
        }

        public void Open(int session)
        {
            lock (Gate)
            {
                Connected = true;
                Session = session;
                missingBefore += timeline.Missing;
                resetsBefore += timeline.Resets;
                timeline = new SampleTimeline();
                window.Clear();
                rate = adcRate = 0;
                last = DateTime.MinValue;
                lastStamp = lastLossStamp = 0;
                haveDropReport = false;
                speedStamp = Stopwatch.GetTimestamp();
                // Starting the speed base at the current total makes the measured rate count only
                // samples from this session.
                speedSamples = samples;
                measured = 0;
                alarmMask = saturation = 0;
            }
        }

        /// <summary>
        /// A Close from an older session number is ignored, so a late close cannot disconnect a
        /// newer session.
        /// </summary>
        public void Close(int session)
        {
            lock (Gate)
                if (Session == session)
                {
                    Connected = false;
                    measured = 0;
                }
        }

        public void AddBytes(int amount) { lock (Gate) bytes += amount; }
        public void AddBad(long amount) { lock (Gate) { badFrames += amount; if (amount > 0) lastLossStamp = Stopwatch.GetTimestamp(); } }
        public void AddRecordLoss(int amount) { lock (Gate) { recordingLost += amount; if (amount > 0) lastLossStamp = Stopwatch.GetTimestamp(); } }

        public int Accept(AdcPacket p)
        {
            lock (Gate)
            {
                if (!Connected || p.Session != Session || p.Type != PacketType.Adc) return 0;
                long before = timeline.Missing;
                timeline.Apply(p);
                // Marks a loss when the timeline gains missing samples or the device drop counter
                // changes. haveDropReport stops the first packet of a session from being compared
                // with a drops value left from before Open.
                if (timeline.Missing != before || (haveDropReport && drops != p.Drops)) lastLossStamp = Stopwatch.GetTimestamp();
                haveDropReport = true;
                // A break whose time restarts at zero starts a fresh window rather than joining
                // the old trace.
                if (p.BreakBefore && p.StartSeconds == 0) window.Clear();
                int old = alarmMask;
                for (int n = 0; n < p.Count; n++)
                {
                    // Each frame is timed from the packet start, for example Rate 1000 and n 250
                    // give StartSeconds + 0.25; only the first frame carries the break flag. Bits
                    // returned by window.Add stay set in alarmMask.
                    alarmMask |= window.Add(
                        p.StartSeconds + (double)n / p.Rate,
                        p.Samples, n * 8,
                        scales, p.BreakBefore && n == 0);
                    // Saturation bits are set only for enabled channels and stay set until
                    // Acknowledge.
                    for (int c = 0; c < 8; c++)
                        if (profile.Channels[c].Enabled && Math.Abs((long)p.Samples[n * 8 + c]) >= 8380000)
                            saturation |= 1 << c;
                }
                Array.Copy(p.Samples, (p.Count - 1) * 8, latest, 0, 8);
                samples += p.Count;
                last = new DateTime(p.ReceivedUtcTicks, DateTimeKind.Utc);
                lastStamp = Stopwatch.GetTimestamp();
                rate = p.Rate; adcRate = p.AdcRate;
                drops = p.Drops; adcStatus = p.Status; board = p.Board;
                // Returns only bits newly set by this packet: old 0b0001 and new 0b0101 return
                // 0b0100.
                return alarmMask & ~old;
            }
        }

        public void Acknowledge()
        {
            lock (Gate) alarmMask = saturation = 0;
        }

        public NodeSnapshot Snapshot(bool statistics = false)
        {
            lock (Gate)
            {
                long now = Stopwatch.GetTimestamp();
                double s = (now - speedStamp) / (double)Stopwatch.Frequency;
                // The measured rate is recomputed at most every 0.8 s, for example 4000 new
                // samples over 1.0 s give 4000; between updates the last value is reported.
                if (s >= 0.8) { measured = (samples - speedSamples) / s; speedStamp = now; speedSamples = samples; }
                // AgeSeconds is infinite until a packet arrives in the session. RecentLoss is true
                // for 2 s after the last loss stamp.
                var snap = new NodeSnapshot {
                    Profile = profile.Clone(), Connected = Connected, Session = Session, LastUtc = last,
                    Samples = samples, Bytes = bytes, Missing = missingBefore + timeline.Missing,
                    BadFrames = badFrames, Resets = resetsBefore + timeline.Resets, RecordingLost = recordingLost,
                    Rate = rate, AdcRate = adcRate, MeasuredRate = Connected ? measured : 0, AgeSeconds = lastStamp == 0 ? double.PositiveInfinity : (now - lastStamp) / (double)Stopwatch.Frequency,
                    DeviceDrops = drops, AdcStatus = adcStatus, Board = board,
                    AlarmMask = alarmMask, SaturationMask = saturation,
                    RecentLoss = lastLossStamp != 0 && (now - lastLossStamp) / (double)Stopwatch.Frequency < 2,
                    Raw = latest.ToArray()
                };
                // Values are NaN until a packet has been accepted since Open.
                snap.Values = Enumerable.Range(0, 8).Select(ch => last == DateTime.MinValue ? double.NaN : scales[ch].Convert(latest[ch])).ToArray();
                snap.Stats = statistics ? window.Statistics(1) : null;
                return snap;
            }
        }

        public PlotFrame Plot(double seconds, int width, bool[] enabled, string unit)
        {
            bool[] selected;
            lock (Gate)
            {
                // A channel is plotted only if the caller, the profile and the unit all select it,
                // so one plot holds a single unit; enabled needs at least 8 entries.
                selected = Enumerable.Range(0, 8).Select(ch => enabled[ch] && profile.Channels[ch].Enabled && profile.Channels[ch].Unit == unit).ToArray();
                return window.Plot(seconds, width, selected, unit);
            }
        }

        public NodeProfile Tare(int channel)
        {
            lock (Gate)
            {
                // Refuses unless a packet arrived within the last second of a connected session.
                if (!Connected || lastStamp == 0 || (Stopwatch.GetTimestamp() - lastStamp) / (double)Stopwatch.Frequency > 1) throw new InvalidOperationException("节点无新鲜数据，不能清零。");
                var st = window.Statistics(1);
                var p = profile.Clone(); int changed = 0;
                // A negative channel tares every enabled, ready channel; otherwise only the one
                // given.
                for (int ch = 0; ch < 8; ch++)
                    if ((channel < 0 || channel == ch) && p.Channels[ch].Enabled && p.Channels[ch].Ready)
                    {
                        // Needs at least max(2, 0.8 × rate) raw points, for example 800 at rate
                        // 1000.
                        if (st[ch].RawCount < Math.Max(2, rate * .8)) throw new InvalidOperationException("请等待至少约 1 秒有效数据后再清零。");
                        if (Math.Abs((long)latest[ch]) >= 8380000) throw new InvalidOperationException("ADC 接近满量程，请先检查测量链，不能用平衡掩盖饱和。");
                        p.Channels[ch].ZeroRaw = st[ch].RawMean; p.Channels[ch].Tared = true; changed++;
                    }
                if (changed == 0) throw new InvalidOperationException("没有可平衡的有效通道。");
                // Runs while Gate is held; Monitor locks are re-entrant. The returned profile is
                // the instance whose clone was stored.
                SetProfile(p);
                return p;
            }
        }
    }
}
