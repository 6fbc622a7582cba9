/*
 * Holds a device's network settings and converts them between three forms: a 16-byte command frame
 * for writing, a 16-byte reply frame for reading, and a JSON file. Every frame starts with 0xAA,
 * carries a command byte at index 1 and ends with 0xFF. Validate runs before a write frame is
 * built, before export and after import. A parsed reply frame is returned without validation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PC_MAIN
{
    [DataContract]
    public sealed class NetworkConfig
    {
        [DataMember(Order = 1)] public string LocalIP { get; set; }
        [DataMember(Order = 2)] public string Gateway { get; set; }
        [DataMember(Order = 3)] public string ServerIP { get; set; }
        [DataMember(Order = 4)] public int ServerPort { get; set; }

        public static NetworkConfig Defaults()
        {
            return new NetworkConfig
            {
                LocalIP = "192.168.1.31",
                Gateway = "192.168.1.1",
                ServerIP = "192.168.1.3",
                ServerPort = 1200
            };
        }

        private static byte[] Address(string text, string name)
        {
            string[] parts = (text ?? "").Trim().Split('.');
            if (parts.Length != 4) throw new ArgumentException(name + "需要完整的四段 IPv4 地址。");
            byte[] value = new byte[4];
            for (int i = 0; i < 4; i++)
                if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out value[i]))
                    throw new ArgumentException(name + "的每一段必须为 0～255。");
            if (value[0] == 0 || value[0] == 127 || value[0] >= 224
                || value[3] == 0 || value[3] == 255)
                throw new ArgumentException(name + "必须为有效的单播主机地址，末段不能为 0 或 255。");
            return value;
        }

        /// <summary>
        /// All three addresses are parsed before any cross-checks, so format errors are reported
        /// first.
        /// </summary>
        public void Validate()
        {
            byte[] local = Address(LocalIP, "本地 IP");
            byte[] gateway = Address(Gateway, "网关");
            byte[] server = Address(ServerIP, "服务器 IP");
            // The write frame carries only the last two octets of the gateway and server, so both
            // must share the local IP's first two octets.
            if (local[0] != gateway[0] || local[1] != gateway[1]
                || local[0] != server[0] || local[1] != server[1])
                throw new ArgumentException("当前固件协议要求：网关和服务器 IP 的前两段与本地 IP 一致。");
            if (local[2] != gateway[2])
                throw new ArgumentException("当前子网掩码固定为 255.255.255.0，网关应与本地 IP 位于同一子网。");
            if (ServerPort < 1 || ServerPort > 65535)
                throw new ArgumentException("服务器端口必须为 1～65535。");
            // This check runs only after the port check has passed.
            if (local[0] == server[0] && local[1] == server[1] && local[2] == server[2] && local[3] == server[3])
                throw new ArgumentException("服务器 IP 不能与采集板本地 IP 相同。");
        }

        /// <summary>
        /// Layout: bytes 2–5 are the full local IP, 6–7 and 8–9 are the gateway's and server's last
        /// two octets, and 10–11 are the port, high byte first. Port 1200 becomes 0x04, 0xB0. Bytes
        /// 12–14 stay zero.
        /// </summary>
        public byte[] ToWriteFrame()
        {
            Validate();
            byte[] frame = Command(0xA4);
            byte[] local = Address(LocalIP, "本地 IP"), gateway = Address(Gateway, "网关"),
                   server = Address(ServerIP, "服务器 IP");
            Array.Copy(local, 0, frame, 2, 4);
            frame[6] = gateway[2]; frame[7] = gateway[3];
            frame[8] = server[2]; frame[9] = server[3];
            frame[10] = (byte)(ServerPort >> 8); frame[11] = (byte)ServerPort;
            return frame;
        }

        public static byte[] Command(byte command)
        {
            byte[] frame = new byte[16];
            frame[0] = 0xAA; frame[1] = command; frame[15] = 0xFF;
            return frame;
        }

        /// <summary>
        /// Rebuilds the gateway and server from the local IP's first two octets plus their own two
        /// bytes. This mirrors ToWriteFrame with command 0xA5.
        /// </summary>
        public static NetworkConfig FromReadFrame(byte[] frame)
        {
            if (frame == null || frame.Length != 16 || frame[0] != 0xAA
                || frame[1] != 0xA5 || frame[15] != 0xFF)
                throw new InvalidDataException("设备回复不是有效的网络参数帧。");
            string prefix = frame[2] + "." + frame[3] + ".";
            return new NetworkConfig
            {
                LocalIP = prefix + frame[4] + "." + frame[5],
                Gateway = prefix + frame[6] + "." + frame[7],
                ServerIP = prefix + frame[8] + "." + frame[9],
                ServerPort = (frame[10] << 8) | frame[11]
            };
        }

        public bool SameAs(NetworkConfig other)
        {
            return other != null && LocalIP == other.LocalIP && Gateway == other.Gateway
                && ServerIP == other.ServerIP && ServerPort == other.ServerPort;
        }

        public static void Export(string filename, NetworkConfig config)
        {
            // Validating before File.Create means an invalid config never truncates an existing
            // file.
            config.Validate();
            using (FileStream stream = File.Create(filename))
                new DataContractJsonSerializer(typeof(NetworkConfig))
                    .WriteObject(stream, config);
        }

        public static NetworkConfig Import(string filename)
        {
            NetworkConfig config;
            using (FileStream stream = File.OpenRead(filename))
                config = (NetworkConfig)new DataContractJsonSerializer(typeof(NetworkConfig))
                    .ReadObject(stream);
            // The serializer can return null, for example when the file holds the JSON literal
            // null.
            if (config == null) throw new InvalidDataException("配置文件内容为空。");
            config.Validate();
            return config;
        }
    }
}
