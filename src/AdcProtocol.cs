/*
 * Turns a raw byte stream into checked ADC frames. Feed adds received bytes to an internal buffer
 * and scans for the four-byte sync pattern. It then checks the fixed header fields and a trailing
 * CRC-32, decodes each accepted frame into an AdcPacket and raises Packet synchronously before
 * scanning on. Bytes of an incomplete frame stay buffered for the next Feed call, while rejected
 * positions are skipped one byte at a time and counted in BadFrames. SetRate builds a separate
 * 16-byte command frame.
 */
using System;

namespace PC_MAIN
{
    internal sealed class AdcPacket
    {
        /// <summary>
        /// Feed fills every field here except Session, StartSeconds and BreakBefore, which keep
        /// their defaults until other code sets them.
        /// </summary>
        public int Session; public byte Type, Board; public uint Sequence, FirstSample, Rate, Drops, AdcRate;
        public ushort Status;
        /// <summary>
        /// Sign-extended 24-bit values, eight per sample set, in the order they appear in the
        /// frame.
        /// </summary>
        public int[] Samples;
        /// <summary>
        /// Copy of the whole accepted frame, header and CRC included.
        /// </summary>
        public byte[] Wire;
        public long ReceivedUtcTicks;
        public double StartSeconds;
        public bool BreakBefore;
        /// <summary>
        /// Number of eight-value sample sets; Samples must be non-null.
        /// </summary>
        public int Count { get { return Samples.Length / 8; } }
    }

    /// <summary>
    /// Frame type codes in header byte 5. Type 1 frames carry sample sets.
    /// </summary>
    internal static class PacketType
    {
        public const byte Adc = 1;
    }

    internal sealed class AdcProtocol
    {
        /// <summary>
        /// Standard reflected CRC-32 table (polynomial 0xEDB88320), built once per process.
        /// </summary>
        private static readonly uint[] CrcTable = BuildCrcTable();
        /// <summary>
        /// Holds received but not yet parsed bytes; used counts the valid prefix, so at most 131072
        /// bytes can wait at once.
        /// </summary>
        private readonly byte[] buffer = new byte[131072];
        private int used;
        public event Action<AdcPacket> Packet;
        /// <summary>
        /// Counts rejected sync positions, so one corrupt frame adds more than one only if the sync
        /// pattern recurs inside it.
        /// </summary>
        public long BadFrames;

        /// <summary>
        /// Little-endian: bytes 01 02 03 04 give 0x04030201.
        /// </summary>
        public static uint Read32(byte[] p, int i) { return (uint)(p[i] | p[i + 1] << 8 | p[i + 2] << 16 | p[i + 3] << 24); }
        private static uint[] BuildCrcTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint x = i;
                for (int k = 0; k < 8; k++) x = (x >> 1) ^ ((x & 1) != 0 ? 0xEDB88320u : 0);
                t[i] = x;
            }
            return t;
        }
        /// <summary>
        /// Initial 0xFFFFFFFF and the final inversion give the common CRC-32; Feed compares it with
        /// the frame's last four bytes read little-endian.
        /// </summary>
        public static uint Crc32(byte[] p, int start, int length)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + length; i++) crc = (crc >> 8) ^ CrcTable[(crc ^ p[i]) & 255];
            return ~crc;
        }
        /// <summary>
        /// The rate goes little-endian into bytes 2 to 5. Bytes 0 to 12 are then covered by a
        /// reflected CRC-16 (polynomial 0xA001, start 0xFFFF), stored low byte first at 13 and 14,
        /// while bytes 8 to 12 stay zero.
        /// </summary>
        public static byte[] SetRate(uint hz)
        {
            byte[] b = new byte[16]; b[0] = 0xAA; b[1] = 0xA3;
            for (int k = 0; k < 4; k++) b[2 + k] = (byte)(hz >> (8 * k));
            b[6] = 3; b[7] = 0x52;
            ushort c = 0xFFFF;
            for (int k = 0; k < 13; k++)
            {
                c ^= b[k];
                for (int j = 0; j < 8; j++) c = (ushort)((c >> 1) ^ ((c & 1) != 0 ? 0xA001 : 0));
            }
            b[13] = (byte)c; b[14] = (byte)(c >> 8); b[15] = 0xFF; return b;
        }

        public void Feed(byte[] bytes, int count)
        {
            // Throws rather than dropping data when the new bytes do not fit behind what is still
            // buffered from earlier calls.
            if (count < 0 || count > bytes.Length || used + count > buffer.Length) throw new ArgumentException("Receive buffer overflow");
            Buffer.BlockCopy(bytes, 0, buffer, used, count); used += count;
            int start = 0;
            while (used - start >= 4)
            {
                if (buffer[start] != 0xA7 || buffer[start + 1] != 0x79 || buffer[start + 2] != 0x56 || buffer[start + 3] != 0x32) { start++; continue; }
                // All 36 header bytes must be present before any header field is read.
                if (used - start < 36) break;
                int len = buffer[start + 8] | buffer[start + 9] << 8;
                int count24 = buffer[start + 32] | buffer[start + 33] << 8;
                byte type = buffer[start + 5];
                uint rate = Read32(buffer, start + 20);
                // Length must equal 36 header bytes plus 24 per sample set plus a 4-byte CRC;
                // count24 = 2 gives len 88, and count24 at most 41 keeps len at or below 1024.
                // Type 2 frames carry no sets, type 1 frames at least one.
                bool valid = buffer[start + 4] == 3 && buffer[start + 6] == 36 &&
                    len >= 40 && len <= 1024 && count24 <= 41 && len == 40 + count24 * 24 &&
                    rate != 0 && rate <= 16000 && (type == PacketType.Adc || type == 2) &&
                    (type != PacketType.Adc || count24 != 0) && (type != 2 || count24 == 0);
                // Advancing a single byte lets the scan find a sync pattern that starts inside the
                // rejected bytes.
                if (!valid) { BadFrames++; start++; continue; }
                // The header is plausible but the body has not fully arrived; wait for more data.
                if (used - start < len) break;
                if (Crc32(buffer, start, len - 4) != Read32(buffer, start + len - 4)) { BadFrames++; start++; continue; }
                var p = new AdcPacket
                {
                    Type = type, Board = buffer[start + 7],
                    Sequence = Read32(buffer, start + 12), FirstSample = Read32(buffer, start + 16), Rate = rate,
                    Drops = Read32(buffer, start + 24), AdcRate = Read32(buffer, start + 28),
                    Status = (ushort)(buffer[start + 34] | buffer[start + 35] << 8),
                    Samples = new int[count24 * 8]
                };
                for (int i = 0; i < p.Samples.Length; i++)
                {
                    int j = start + 36 + i * 3;
                    int v = (buffer[j] << 16) | (buffer[j + 1] << 8) | buffer[j + 2];
                    // Bytes are big-endian 24-bit two's complement: 0xFFFFFF becomes -1 and
                    // 0x800000 becomes -8388608.
                    p.Samples[i] = (v & 0x800000) != 0 ? v - 0x1000000 : v;
                }
                p.Wire = new byte[len];
                Buffer.BlockCopy(buffer, start, p.Wire, 0, len);
                p.ReceivedUtcTicks = DateTime.UtcNow.Ticks;
                start += len;
                Action<AdcPacket> handler = Packet;
                if (handler != null) handler(p);
            }
            // Moves the unconsumed tail to the front so the next Feed appends after it.
            if (start > 0) { Buffer.BlockCopy(buffer, start, buffer, 0, used - start); used -= start; }
        }
    }
}
