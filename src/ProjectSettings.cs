/*
 * Defines the project configuration saved as JSON. An AcquisitionProject holds listen settings, up
 * to 16 NodeProfile entries of exactly eight ChannelProfile each, and optional RosetteSettings.
 * Each Validate throws ArgumentException on the first rule broken, and AcquisitionProject.Validate
 * runs the node, channel and rosette checks before its duplicate-IP test. ProjectFiles reads and
 * writes these types with DataContractJsonSerializer. Read only deserializes, so callers run
 * Validate themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PC_MAIN
{
    /// <summary>
    /// DataContractJsonSerializer creates objects without running constructors or field
    /// initializers, so members missing from a JSON file come back as zero, false or null rather
    /// than the defaults below.
    /// </summary>
    [DataContract]
    internal sealed class ChannelProfile
    {
        [DataMember] public string Name = "";
        [DataMember] public MeasurementMode Mode;
        [DataMember] public bool Confirmed;
        [DataMember] public bool Enabled = true;
        [DataMember] public double MicrovoltsPerCount = 1.0;
        [DataMember] public double InputOffsetUv;
        [DataMember] public double GaugeFactor = 2.0;
        [DataMember] public double Excitation = 5;
        [DataMember] public double GaugeOhms = 350;
        [DataMember] public double LeadOhms;
        [DataMember] public double Polarity = 1;
        [DataMember] public double LinearSlope = 1;
        [DataMember] public double LinearOffset;
        [DataMember] public bool Tared;
        [DataMember] public double ZeroRaw;
        [DataMember] public double YoungGpa = 200;
        [DataMember] public double Poisson = 0.3;
        [DataMember] public bool AlarmEnabled;
        [DataMember] public double AlarmLow = -3000;
        [DataMember] public double AlarmHigh = 3000;
        [DataMember] public string Notes = "";
        [DataMember] public string WiringDescription = "";
        /// <summary>
        /// This relies on the enum order: every mode from LinearStrain onward counts as strain.
        /// </summary>
        public bool IsStrain { get { return Mode >= MeasurementMode.LinearStrain; } }
        /// <summary>
        /// Strain modes report microstrain; of the rest only VoltageMv and BridgeMvV have a
        /// physical unit, and every other mode shows raw counts.
        /// </summary>
        public string Unit { get { return IsStrain ? "με" : (Mode == MeasurementMode.VoltageMv ? "mV" : (Mode == MeasurementMode.BridgeMvV ? "mV/V" : "count")); } }
        /// <summary>
        /// VoltageMv channels are usable without confirmation; every other mode needs Confirmed.
        /// </summary>
        public bool Ready { get { return Mode == MeasurementMode.VoltageMv || Confirmed; } }
        /// <summary>
        /// A shallow copy is independent here because every field is a value type or an immutable
        /// string.
        /// </summary>
        public ChannelProfile Clone() { return (ChannelProfile)MemberwiseClone(); }
        internal static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        /// <summary>
        /// Notes and WiringDescription may be null, while Name must hold 1 to 48 characters and not
        /// be all whitespace.
        /// </summary>
        public void Validate()
        {
            if (!Enum.IsDefined(typeof(MeasurementMode), Mode)) throw new ArgumentException("未知测量模式。");
            if (string.IsNullOrWhiteSpace(Name) || Name.Length > 48) throw new ArgumentException("通道名称不能为空且不超过 48 字。");
            double[] values = new[] { MicrovoltsPerCount, InputOffsetUv, GaugeFactor, Excitation, GaugeOhms, LeadOhms, Polarity, LinearSlope, LinearOffset, ZeroRaw, YoungGpa, Poisson, AlarmLow, AlarmHigh };
            // NaN or infinity is rejected before the range checks, whose comparisons are all false
            // for NaN and would let it through.
            if (values.Any(v => !Finite(v))) throw new ArgumentException("参数必须为有限数值。");
            // Poisson must lie strictly between -1 and 0.5, and Polarity must be exactly 1 or -1.
            if (MicrovoltsPerCount <= 0 || Excitation <= 0 || GaugeFactor <= 0 || GaugeOhms <= 0 || LeadOhms < 0 ||
                YoungGpa <= 0 || Poisson <= -1 || Poisson >= 0.5 || (Polarity != 1 && Polarity != -1))
                throw new ArgumentException("灵敏系数、激励、桥路标度、电阻、弹性模量应为正；泊松比应在 -1～0.5 之间；极性为 ±1。");
            // A zero slope is rejected only in LinearStrain mode.
            if (Mode == MeasurementMode.LinearStrain && LinearSlope == 0) throw new ArgumentException("应变标定 K 不能为零。");
            // 8388608 is 2^23, the magnitude of the most negative signed 24-bit sample that
            // AdcProtocol.Feed can produce.
            if (GaugeOhms < 0.001 || GaugeOhms > 1e9 || LeadOhms > 1e9 || GaugeFactor < 1e-6 ||
                Excitation < 1e-6 || MicrovoltsPerCount < 1e-15 || MicrovoltsPerCount > 1e12 ||
                Math.Abs(InputOffsetUv) > 1e12 || Math.Abs(LinearSlope) > 1e12 || Math.Abs(LinearOffset) > 1e12 ||
                YoungGpa > 5000 || Excitation > 1000 || GaugeFactor > 1000 || Math.Abs(ZeroRaw) > 8388608)
                throw new ArgumentException("参数超出测量可用范围，请核对单位。");
            if ((WiringDescription ?? "").Length > 2000) throw new ArgumentException("接线记录不能超过 2000 字。");
            if ((Notes ?? "").Length > 2000) throw new ArgumentException("通道备注不能超过 2000 字。");
            // The alarm limits need to be ordered only while the alarm is enabled.
            if (AlarmEnabled && AlarmLow >= AlarmHigh) throw new ArgumentException("报警下限必须小于上限。");
        }
    }

    [DataContract]
    internal sealed class NodeProfile
    {
        [DataMember] public string IP = "";
        [DataMember] public string Name = "";
        [DataMember] public string Group = "默认分组";
        [DataMember] public string Notes = "";
        [DataMember] public ChannelProfile[] Channels;

        /// <summary>
        /// Names the node from its IP and builds channels CH1 to CH8, each keeping every other
        /// ChannelProfile default.
        /// </summary>
        public static NodeProfile Create(string ip)
        {
            return new NodeProfile { IP = ip, Name = "采集板 " + ip,
                Channels = Enumerable.Range(1, 8).Select(
                    n => new ChannelProfile { Name = "CH" + n }).ToArray() };
        }
        /// <summary>
        /// Copies the Channels array and each channel, so edits to the copy do not reach the
        /// original; Channels must be non-null.
        /// </summary>
        public NodeProfile Clone()
        {
            NodeProfile copy = (NodeProfile)MemberwiseClone();
            copy.Channels = Channels.Select(c => c.Clone()).ToArray();
            return copy;
        }
        public void Validate()
        {
            System.Net.IPAddress parsed;
            if (!System.Net.IPAddress.TryParse(IP, out parsed) ||
                parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new ArgumentException("节点 IP 必须为 IPv4。");
            // Rewrites IP in the canonical form IPAddress produces, so Validate changes the object
            // and the duplicate check in AcquisitionProject compares normalized text.
            IP = parsed.ToString();
            if (string.IsNullOrWhiteSpace(Name) || Name.Length > 64 ||
                string.IsNullOrWhiteSpace(Group) || Group.Length > 40)
                throw new ArgumentException("节点名称限 64 字，分组限 40 字，均不能为空。");
            // Exactly eight channels, as Create builds.
            if (Channels == null || Channels.Length != 8) throw new ArgumentException("每个节点必须配置 8 个通道。");
            if ((Notes ?? "").Length > 4000) throw new ArgumentException("节点备注不能超过 4000 字。");
            foreach (ChannelProfile channel in Channels)
            {
                if (channel == null) throw new ArgumentException("通道参数缺失。");
                channel.Validate();
            }
        }
    }

    [DataContract]
    internal sealed class RosetteSettings
    {
        [DataMember] public string NodeIP = "";
        /// <summary>
        /// Channel indices, each 0 to 7 and all three different.
        /// </summary>
        [DataMember] public int A = 0, B = 1, C = 2;
        [DataMember] public double YoungGpa = 200;
        [DataMember] public double Poisson = 0.3;
        [DataMember] public bool Confirmed;
        [DataMember] public bool Delta;
        public void Validate()
        {
            System.Net.IPAddress node;
            // An empty NodeIP is accepted; anything else must parse as IPv4, and unlike
            // NodeProfile the text is not rewritten.
            if (!string.IsNullOrEmpty(NodeIP) &&
                (!System.Net.IPAddress.TryParse(NodeIP, out node) ||
                 node.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork))
                throw new ArgumentException("应变花节点 IP 无效。");
            // Material limits are inclusive here, Poisson -0.999 to 0.499, whereas ChannelProfile
            // uses open bounds at -1 and 0.5.
            if (A < 0 || A > 7 || B < 0 || B > 7 || C < 0 || C > 7 || A == B || A == C || B == C ||
                !ChannelProfile.Finite(YoungGpa) || !ChannelProfile.Finite(Poisson) ||
                YoungGpa < 0.001 || YoungGpa > 5000 || Poisson < -0.999 || Poisson > 0.499)
                throw new ArgumentException("应变花通道或材料参数无效。");
        }
    }

    [DataContract]
    internal sealed class AcquisitionProject
    {
        [DataMember] public int Version = 1;
        [DataMember] public string ListenAddress = "0.0.0.0";
        [DataMember] public int ListenPort = 1200;
        [DataMember] public List<NodeProfile> Nodes = new List<NodeProfile>();
        /// <summary>
        /// Rosette checks are skipped only when this is null.
        /// </summary>
        [DataMember] public RosetteSettings Rosette;
        public void Validate()
        {
            if (Version != 1 || Nodes == null || Nodes.Count > 16)
                throw new ArgumentException("工程格式无效，最多配置 16 个节点。");
            System.Net.IPAddress listen;
            if (!System.Net.IPAddress.TryParse(ListenAddress, out listen) ||
                listen.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                ListenPort < 1 || ListenPort > 65535)
                throw new ArgumentException("监听 IP 或端口无效。");
            // Nodes are validated first because that normalizes each IP, letting the distinct
            // check below catch one address written two ways.
            foreach (NodeProfile node in Nodes) node.Validate();
            if (Rosette != null) Rosette.Validate();
            if (Nodes.Select(n => n.IP).Distinct().Count() != Nodes.Count)
                throw new ArgumentException("节点 IP 不能重复。");
        }
    }

    internal static class ProjectFiles
    {
        public static T Read<T>(string filename)
        {
            // 4 << 20 is 4,194,304 bytes; the size is checked before opening, so an oversized file
            // is never parsed.
            if (new FileInfo(filename).Length > 4 << 20)
                throw new InvalidDataException("配置文件超过 4 MB。");
            using (FileStream fs = File.OpenRead(filename))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(fs);
        }
        /// <summary>
        /// DataContractJsonSerializer writes the JSON as UTF-8.
        /// </summary>
        public static byte[] Bytes<T>(T value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                return ms.ToArray();
            }
        }
        public static void Save<T>(string filename, T value)
        {
            // The temporary file sits next to the target, and the target changes only after the
            // whole temporary file has been written.
            string full = Path.GetFullPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // After a successful Replace or Move the temporary file is gone, so the cleanup
            // removes it only when writing or replacing failed.
            try
            {
                File.WriteAllBytes(temp, Bytes(value));
                // File.Replace needs an existing target, so a first save moves the file into place
                // instead.
                if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
