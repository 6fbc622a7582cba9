/*
 * Reads a capture file: it checks an eight-byte magic, a length-prefixed JSON header guarded by a
 * CRC32 and a format number, then records where the data blocks begin. Scan walks the blocks from
 * that point. Each block holds a 16-byte header with its own CRC and then one datagram, which is
 * decoded through AdcProtocol and handed to a callback with its session and receive time set.
 * ExportCsv drives Scan to write one CSV row per sample into a ".partial" file. It moves that file
 * over the output only when the whole capture was read.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PC_MAIN
{
    /// <summary>
    /// Owns the FileStream through the BinaryReader, so disposing the reader closes the file.
    /// </summary>
    internal sealed class CaptureReader : IDisposable
    {
        private readonly FileStream file;
        private readonly BinaryReader reader;
        /// <summary>
        /// Offset of the first data block, just past the metadata CRC; each Scan starts here.
        /// </summary>
        private readonly long dataStart;
        public readonly CaptureHeader Header;
        /// <summary>
        /// Set by Scan when the file ends partway through a block instead of on a block boundary.
        /// </summary>
        public bool Incomplete;

        public CaptureReader(string filename)
        {
            // FileShare.ReadWrite allows opening a capture that another process still has open for
            // writing.
            file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan);
            reader = new BinaryReader(file, Encoding.UTF8);
            try
            {
                byte[] magic = Encoding.ASCII.GetBytes("AD7CAP1\0");
                if (Encoding.ASCII.GetString(reader.ReadBytes(magic.Length)) != Encoding.ASCII.GetString(magic))
                    throw new InvalidDataException("不是 AD7779 多节点记录文件。");
                int metaLength = reader.ReadInt32();
                // The length must be between 2 bytes and 1 MiB, and the rest of the file must hold
                // the metadata plus its 4-byte CRC.
                if (metaLength < 2 || metaLength > 1 << 20 || (file.Length - file.Position) < metaLength + 4)
                    throw new InvalidDataException("记录文件头损坏。");
                byte[] meta = reader.ReadBytes(metaLength);
                if (reader.ReadUInt32() != AdcProtocol.Crc32(meta, 0, meta.Length))
                    throw new InvalidDataException("标定元数据 CRC 校验失败。");
                using (MemoryStream ms = new MemoryStream(meta))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CaptureHeader));
                    Header = (CaptureHeader)serializer.ReadObject(ms);
                }
                // Only format 1 with a profile is accepted; the profile is validated before any
                // data is read.
                if (Header == null || Header.Format != 1 || Header.Profile == null) throw new InvalidDataException("记录版本不支持。");
                Header.Profile.Validate();
                dataStart = file.Position;
            }
            catch
            {
                // Disposing the reader also closes the file, so a failed open leaves no handle
                // behind.
                reader.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A truncated tail sets Incomplete and stops quietly; a corrupt block throws and stops the
        /// scan.
        /// </summary>
        public void Scan(Action<AdcPacket> action, System.Threading.CancellationToken cancel)
        {
            file.Position = dataStart;
            Incomplete = false;
            AdcPacket decoded = null;
            AdcProtocol protocol = new AdcProtocol();
            // The handler keeps the last packet decoded by the current Feed call so the loop can
            // check it.
            protocol.Packet += (p) => decoded = p;
            while (file.Position < file.Length)
            {
                cancel.ThrowIfCancellationRequested();
                // Fewer than 20 bytes cannot hold the 16-byte block header and its 4-byte CRC.
                if (file.Length - file.Position < 20) { Incomplete = true; break; }
                byte[] blockHeader = reader.ReadBytes(16);
                if (reader.ReadUInt32() != AdcProtocol.Crc32(blockHeader, 0, blockHeader.Length))
                    throw new InvalidDataException("记录时间 / 连接信息 CRC 校验失败。");
                int datagramLength = BitConverter.ToInt32(blockHeader, 0);
                long receivedTicks = BitConverter.ToInt64(blockHeader, 4);
                int sessionId = BitConverter.ToInt32(blockHeader, 12);
                // Datagrams must be 40 to 1024 bytes, and the ticks must form a valid DateTime.
                if (datagramLength < 40 || datagramLength > 1024 ||
                    receivedTicks < DateTime.MinValue.Ticks || receivedTicks > DateTime.MaxValue.Ticks)
                    throw new InvalidDataException("记录块长度或时间损坏。");
                if (file.Length - file.Position < datagramLength) { Incomplete = true; break; }
                byte[] datagram = reader.ReadBytes(datagramLength);
                decoded = null;
                long badBefore = protocol.BadFrames;
                protocol.Feed(datagram, datagramLength);
                // The datagram must decode with no new bad frames, and the packet must span the
                // whole datagram; otherwise the block counts as corrupt.
                if (decoded == null || protocol.BadFrames != badBefore || decoded.Wire.Length != datagramLength)
                    throw new InvalidDataException("记录块 CRC 或协议校验失败。");
                // Session and receive time come from the block header, not from the datagram.
                decoded.Session = sessionId;
                decoded.ReceivedUtcTicks = receivedTicks;
                action(decoded);
            }
        }

        public void ExportCsv(string output, System.Threading.CancellationToken cancel)
        {
            // Rows go to output + ".partial" first, so a failed export never overwrites an
            // existing output.
            string temp = output + ".partial";
            ChannelScale[] scale = Header.Profile.Channels.Select(c => new ChannelScale(c)).ToArray();
            SampleTimeline timeline = new SampleTimeline();
            using (StreamWriter writer = new StreamWriter(temp, false, new UTF8Encoding(true), 1 << 20))
            {
                writer.WriteLine("# Test=" + Clean(Header.TestName) + "; Node=" + Header.NodeIP +
                    "; UTC=packet receive time; elapsed=per-connection nominal sample clock; no cross-node sync");
                writer.WriteLine("# Channel units=" + string.Join(";", Header.Profile.Channels.Select(c => Clean(c.Name) + ":" + c.Unit)));
                writer.WriteLine("HostReceiveUtc,Connection,Packet,Sample,ElapsedSeconds,Rate,AdcRate,DeviceDrops,ADCStatus,Discontinuity,Raw1,Raw2,Raw3,Raw4,Raw5,Raw6,Raw7,Raw8,Value1,Value2,Value3,Value4,Value5,Value6,Value7,Value8");
                Action<AdcPacket> writeRows = delegate(AdcPacket p)
                {
                    // Only ADC packets produce rows, and the timeline sees them in file order
                    // before their rows are built.
                    if (p.Type != PacketType.Adc) return;
                    timeline.Apply(p);
                    for (int i = 0; i < p.Count; i++)
                    {
                        StringBuilder line = new StringBuilder(384);
                        // ElapsedSeconds is StartSeconds plus i/Rate; for example, at Rate 1000
                        // the fourth sample (i = 3) adds 0.003 s. Discontinuity is 1 only on a
                        // packet's first sample when BreakBefore is set.
                        line.Append(new DateTime(p.ReceivedUtcTicks, DateTimeKind.Utc).ToString("O")).Append(',').
                            Append(p.Session).Append(',').Append(p.Sequence).Append(',').Append(p.FirstSample + (uint)i).Append(',').
                            Append((p.StartSeconds + i / (double)p.Rate).ToString("F9", System.Globalization.CultureInfo.InvariantCulture)).Append(',').
                            Append(p.Rate).Append(',').
                            Append(p.AdcRate).Append(',').Append(p.Drops).Append(',').Append(p.Status).Append(',').
                            Append(p.BreakBefore && i == 0 ? 1 : 0);
                        // Samples are interleaved eight per sample time, so sample 2, channel 5 is
                        // at index 2*8+5 = 21.
                        for (int c = 0; c < 8; c++) line.Append(',').Append(p.Samples[i * 8 + c]);
                        for (int c = 0; c < 8; c++)
                        {
                            double value = scale[c].Convert(p.Samples[i * 8 + c]);
                            // Values that are not finite are written as empty cells.
                            line.Append(',').Append(ChannelProfile.Finite(value) ? value.ToString("G17", System.Globalization.CultureInfo.InvariantCulture) : "");
                        }
                        writer.WriteLine(line);
                    }
                };
                Scan(writeRows, cancel);
            }
            // The partial file is kept on disk and named in the error so the complete blocks can
            // still be used.
            if (Incomplete) throw new InvalidDataException("文件末尾不完整，完整数据已导出到 " + temp + "；请核查记录中断原因。");
            // File.Replace swaps the new file over an existing output without a backup; otherwise
            // the partial file is renamed.
            if (File.Exists(output)) File.Replace(temp, output, null);
            else File.Move(temp, output);
            ProjectFiles.Save(output + ".metadata.json", Header);
        }

        /// <summary>
        /// Strips CR, LF and semicolons so the "# ..." header lines stay single lines and their ";"
        /// separators stay unambiguous.
        /// </summary>
        private static string Clean(string value) { return (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace(";", " "); }

        public void Dispose() { reader.Dispose(); }
    }
}
