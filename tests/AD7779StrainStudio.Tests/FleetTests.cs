/*
 * Runs the demo fleet of sixteen simulated boards through Fleet.StartAsync and exercises the live
 * server against it. Covers streaming with the demo calibration, tare and its cancellation, rate
 * changes and firmware refusals, adding, editing, disconnecting and removing nodes, and a
 * recording that is read back and exported to CSV. Each test disposes its fleet through using, so
 * no servers or boards carry over between tests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PC_MAIN
{
    public class FleetTests
    {
        /// <summary>
        /// Channel mask selecting all eight channels for Plot.
        /// </summary>
        private static readonly bool[] All = Enumerable.Repeat(true, 8).ToArray();

        [Fact]
        public async Task DemoBoardsStreamCalibratedValuesToEveryNode()
        {
            using (Fleet fleet = await Fleet.StartAsync())
            {
                Assert.Equal(16, fleet.Server.Nodes.Length);
                foreach (AcquisitionNode node in fleet.Server.Nodes)
                {
                    NodeSnapshot s = node.Snapshot();
                    Assert.True(s.Fresh);
                    Assert.Equal(1000u, s.Rate);
                    // A healthy demo stream shows neither bad frames nor gaps in the sample
                    // counter.
                    Assert.Equal(0, s.BadFrames + s.Missing);
                    // The demo calibration: linear strain, K = 0.002 µε/count, B = 0.
                    for (int c = 0; c < 8; c++) Assert.Equal(0.002 * s.Raw[c], s.Values[c], 9);
                }
                PlotFrame plot = fleet.Server.Nodes[0].Plot(10, 300, All, "με");
                // At least one column of channel 0's low envelope must be finite, which shows the
                // plot holds real data.
                Assert.Contains(Enumerable.Range(0, plot.Width), i => ChannelProfile.Finite(plot.Low[i, 0]));
            }
        }

        [Fact]
        public async Task TareZeroesAChannelAndCancelRestoresIt()
        {
            using (Fleet fleet = await Fleet.StartAsync())
            {
                AcquisitionNode node = fleet.Node("127.0.0.2");
                // Waits until channel 0 has at least 900 raw counts before taring, close to one
                // second at 1000 SPS.
                await TestSupport.Until(() => node.Snapshot(true).Stats[0].RawCount >= 900);
                // Tares channel 0 only; the last argument false means tare, and true (used below)
                // cancels.
                fleet.Server.Tare(node.IP, 0, false);
                ChannelProfile[] channels = node.Profile.Channels;
                Assert.True(channels[0].Tared);
                Assert.False(channels[1].Tared);
                // The tare restarted the 1 s window, so an immediate second one is refused.
                Assert.Contains("1 秒", Assert.Throws<InvalidOperationException>(() => fleet.Server.Tare(node.IP, -1, false)).Message);
                long before = node.Snapshot().Samples;
                // Waits for samples that arrived after the tare, so the snapshot value reflects
                // it: 0.002 × (raw − ZeroRaw).
                await TestSupport.Until(() => node.Snapshot().Samples > before);
                NodeSnapshot s = node.Snapshot();
                Assert.Equal(0.002 * (s.Raw[0] - channels[0].ZeroRaw), s.Values[0], 9);

                // Cancelling with −1 clears the tare on every channel.
                fleet.Server.Tare(node.IP, -1, true);
                Assert.DoesNotContain(node.Profile.Channels, c => c.Tared);
            }
        }

        [Fact]
        public async Task RateIsAcknowledgedOrTheFirmwareRefusalReported()
        {
            using (Fleet fleet = await Fleet.StartAsync())
            {
                AcquisitionNode node = fleet.Node("127.0.0.3");
                await fleet.Server.SetRate(node.IP, 2000);
                // The reported rate changes once packets at the new rate arrive.
                await TestSupport.Until(() => node.Snapshot().Rate == 2000);
                // 20 SPS reaches the demo firmware, which refuses it. 20000 is refused as an
                // argument, and an unknown node IP gives an IOException.
                IOException refused = await Assert.ThrowsAsync<IOException>(() => fleet.Server.SetRate(node.IP, 20));
                Assert.Contains("固件未接受 20 SPS", refused.Message);
                await Assert.ThrowsAsync<ArgumentException>(() => fleet.Server.SetRate(node.IP, 20000));
                await Assert.ThrowsAsync<IOException>(() => fleet.Server.SetRate("10.9.9.9", 1000));
            }
        }

        [Fact]
        public async Task NodesAreAddedEditedDisconnectedAndRemoved()
        {
            using (Fleet fleet = await Fleet.StartAsync())
            {
                // With sixteen nodes present the new profile is refused. After a node is removed
                // below, the same profile is accepted and the count is back to sixteen.
                Assert.Throws<ArgumentException>(() => fleet.Server.AddProfile(NodeProfile.Create("10.0.0.8")));
                AcquisitionNode node = fleet.Node("127.0.0.4");
                NodeProfile edited = node.Profile;
                edited.Name = "桥路 4"; edited.Group = "A 区";
                fleet.Server.Update(edited, node.IP);
                Assert.Equal("桥路 4", node.Profile.Name);
                edited.IP = "127.0.0.40";
                // An existing node's IP cannot be changed in place.
                Assert.Contains("不能在原节点上更改 IP", Assert.Throws<ArgumentException>(() => fleet.Server.Update(edited, node.IP)).Message);
                // A node is not removed while it is connected.
                Assert.Throws<InvalidOperationException>(() => fleet.Server.Remove(node.IP));

                fleet.Server.Disconnect(node.IP);
                await TestSupport.Until(() => !node.Snapshot().Connected);
                // Remove is retried until it stops throwing, because a disconnected snapshot can
                // come before removal is allowed.
                await TestSupport.Until(() => { try { fleet.Server.Remove(node.IP); return true; } catch (InvalidOperationException) { return false; } });
                fleet.Server.AddProfile(NodeProfile.Create("10.0.0.8"));
                Assert.Equal(16, fleet.Server.Nodes.Length);
                Assert.Contains(fleet.Server.Nodes, n => n.IP == "10.0.0.8");
            }
        }

        [Fact]
        public async Task RecordingReadsBackAndExportsAsCsv()
        {
            string folder = TestSupport.TempDir();
            using (Fleet fleet = await Fleet.StartAsync())
            {
                AcquisitionProject project = DemoFleet.Project();
                fleet.Server.StartRecording(folder, "拉伸试验", "张工", "", project);
                // While recording, a second start and profile edits are both refused.
                Assert.Throws<InvalidOperationException>(() => fleet.Server.StartRecording(folder, "", "", "", project));
                Assert.Throws<InvalidOperationException>(() => fleet.Server.Update(fleet.Server.Nodes[0].Profile));
                // Records for about 1.5 s.
                await Task.Delay(1500);
                await fleet.Server.StopRecordingAsync();
                RecordingSession session = fleet.Server.CurrentRecording;
                Assert.Null(session.Error);
                Assert.Equal(0, session.Lost);

                string[] files = Directory.GetFiles(session.DirectoryPath, "*.ad7d");
                // One capture file per node.
                Assert.Equal(16, files.Length);
                long total = 0;
                foreach (string file in files)
                {
                    HistoryResult r = HistoryLoader.Load(file, 0, 0, 400, CancellationToken.None);
                    Assert.Equal("拉伸试验", r.Header.TestName);
                    Assert.Equal(0, r.Missing);
                    Assert.False(r.Incomplete);
                    // At 1000 SPS the duration is the sample count divided by 1000.
                    Assert.Equal(r.Samples / 1000.0, r.Duration, 6);
                    Assert.Equal("με", r.Plot.Unit);
                    total += r.Samples;
                }
                // The per-file sample counts must add up to what the session reports written.
                Assert.Equal(session.Written, total);

                string csv = Path.Combine(folder, "out.csv");
                long samples;
                using (var reader = new CaptureReader(files[0]))
                {
                    samples = HistoryLoader.Load(files[0], 0, 0, 100, CancellationToken.None).Samples;
                    reader.ExportCsv(csv, CancellationToken.None);
                }
                string[] lines = File.ReadAllLines(csv);
                Assert.StartsWith("# Test=拉伸试验", lines[0]);
                // Three header lines, the first starting with "# Test=", then one row per sample.
                Assert.Equal(3 + samples, lines.Length);
                string[] row = lines[3].Split(',');
                // The test treats column 18 as the calibrated value of the raw count in column 10,
                // so the value equals 0.002 × raw.
                Assert.Equal(0.002 * int.Parse(row[10]), double.Parse(row[18], CultureInfo.InvariantCulture), 9);
                Assert.True(File.Exists(csv + ".metadata.json"));
            }
        }
    }
}
