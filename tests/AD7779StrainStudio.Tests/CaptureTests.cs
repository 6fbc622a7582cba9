/*
 * Records ten synthetic packets from one node into a capture file, then truncates or corrupts that
 * file to check how the history loader and CaptureReader react. RecordAsync is shared with the
 * studio form tests, which need a known-good capture.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PC_MAIN
{
    public class CaptureTests
    {
        /// <summary>
        /// Ten full packets from one node, written by the recorder as the server hands them on.
        /// </summary>
        internal static async Task<string> RecordAsync()
        {
            NodeProfile profile = NodeProfile.Create("10.2.0.5");
            var project = new AcquisitionProject();
            project.Nodes.Add(profile);
            var node = new AcquisitionNode(profile);
            var session = new RecordingSession(TestSupport.TempDir(), "t", "o", "", project);
            // FirstSample steps by 41 per packet, so the counters are contiguous and 10 × 41 = 410
            // samples are written.
            for (uint k = 0; k < 10; k++)
            {
                AdcPacket p = TestSupport.Decoded(new AdcPacket { Type = 1, Rate = 1000, FirstSample = k * 41, Samples = Enumerable.Range(0, 41 * 8).ToArray() });
                p.Session = 1;
                Assert.True(session.Add(node, p));
            }
            await session.StopAsync();
            Assert.Equal(410, session.Written);
            return Directory.GetFiles(session.DirectoryPath, "*.ad7d").Single();
        }

        [Fact]
        public async Task TruncatedFileIsReportedIncomplete()
        {
            string file = await RecordAsync();
            // Cutting 100 bytes off the end loses the last packet: the loader flags the file
            // incomplete and counts 410 − 41 = 369 samples.
            using (var stream = new FileStream(file, FileMode.Open)) stream.SetLength(stream.Length - 100);
            HistoryResult r = HistoryLoader.Load(file, 0, 0, 100, CancellationToken.None);
            Assert.True(r.Incomplete);
            Assert.Equal(369, r.Samples);
            using (var reader = new CaptureReader(file))
                Assert.Contains("不完整", Assert.Throws<InvalidDataException>(() => reader.ExportCsv(file + ".csv", CancellationToken.None)).Message);
            Assert.False(File.Exists(file + ".csv"));
        }

        [Fact]
        public async Task CorruptBlockOrHeaderIsRejected()
        {
            string file = await RecordAsync();
            byte[] bytes = File.ReadAllBytes(file);
            // Offset of the first data block: a 12-byte prefix, a header whose length is the Int32
            // at byte 8, then 4 more bytes. Byte data+2 lies inside the first block.
            int data = 12 + BitConverter.ToInt32(bytes, 8) + 4;
            bytes[data + 2] ^= 1;
            File.WriteAllBytes(file, bytes);
            // A single flipped bit in a block makes loading throw instead of returning bad
            // samples.
            Assert.Throws<InvalidDataException>(() => HistoryLoader.Load(file, 0, 0, 100, CancellationToken.None));
            // Damaging the first byte is already caught when the reader is constructed.
            bytes[0] = (byte)'X';
            File.WriteAllBytes(file, bytes);
            Assert.Throws<InvalidDataException>(() => new CaptureReader(file));
        }
    }
}
