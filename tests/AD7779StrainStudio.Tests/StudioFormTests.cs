/*
 * Tests the main studio window and the node server behind it. The preview test runs the studio
 * under mono as a separate process and inspects the PNG it renders. The other tests check that
 * nodes persist in project.json across restarts in real mode, that corrupt project files stop the
 * start, that a failed history load keeps the previous capture, and that the server can stop,
 * restart and refuse imports while listening.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace PC_MAIN
{
    public class StudioFormTests
    {
        [Fact]
        public void PreviewShowsTheDemoFleetLiveInAPng()
        {
            string data = TestSupport.TempDir();
            string png = Path.Combine(data, "preview.png");
            // Runs the studio assembly with --preview and --data. With no shell, the quoted paths
            // reach the program directly.
            var start = new ProcessStartInfo("mono", "\"" + typeof(StudioForm).Assembly.Location + "\" --preview \"" + png + "\" --data \"" + data + "\"") { UseShellExecute = false };
            using (Process studio = Process.Start(start))
            {
                Assert.True(studio.WaitForExit(90000), "preview did not finish");
                // On failure, the text of png + ".error.txt" becomes the assertion message when
                // that file exists.
                Assert.True(studio.ExitCode == 0, File.Exists(png + ".error.txt") ? File.ReadAllText(png + ".error.txt") : "exit " + studio.ExitCode);
            }
            using (var image = new Bitmap(png))
            {
                Assert.True(image.Width >= 1000 && image.Height >= 700);
                // CH2's trace colour appears only in the live chart's traces and legend.
                Color trace = StudioTheme.Colors[1];
                int count = 0;
                // Only exact ARGB matches count, so blended edge pixels are missed; hence the
                // threshold of 100.
                for (int x = 0; x < image.Width; x++)
                    for (int y = 0; y < image.Height; y++)
                        if (image.GetPixel(x, y).ToArgb() == trace.ToArgb()) count++;
                Assert.True(count > 100, "trace pixels: " + count);
            }
            // The preview must not write a project file into the data folder.
            Assert.False(File.Exists(Path.Combine(data, "project.json")));
        }

        [Fact]
        public void RealModeKeepsItsNodesAcrossARestart()
        {
            string data = TestSupport.TempDir();
            string file = Path.Combine(data, "project.json");
            int port = TestSupport.FreePort();
            // The project listens on loopback at a free port, so the board below knows where to
            // connect.
            ProjectFiles.Save(file, new AcquisitionProject { ListenAddress = "127.0.0.1", ListenPort = port });
            TestSupport.RunForm(() => new StudioForm(data, false, false), async form =>
            {
                // A board connecting from its own address becomes a node.
                using (var board = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.9"), 0)))
                {
                    await board.ConnectAsync(IPAddress.Loopback, port);
                    // Keeps the connection open for a second so the server registers the node
                    // before the form closes.
                    await Task.Delay(1000);
                }
            });
            Assert.Contains(ProjectFiles.Read<AcquisitionProject>(file).Nodes, n => n.IP == "127.0.0.9");
            // A second start with no board connected must keep both the saved node and the port.
            TestSupport.RunForm(() => new StudioForm(data, false, false), form => Task.Delay(500));
            AcquisitionProject kept = ProjectFiles.Read<AcquisitionProject>(file);
            Assert.Equal(port, kept.ListenPort);
            Assert.Equal(new[] { "127.0.0.9" }, kept.Nodes.Select(n => n.IP).ToArray());
        }

        [Fact]
        public void CorruptProjectFailsTheStart()
        {
            string data = TestSupport.TempDir();
            File.WriteAllText(Path.Combine(data, "project.json"), "{\"Version\":2,\"ListenAddress\":\"0.0.0.0\",\"ListenPort\":1200,\"Nodes\":[]}");
            // Valid JSON that the studio refuses surfaces with an ArgumentException as the inner
            // exception; malformed JSON also fails the start.
            Exception failed = Assert.ThrowsAny<Exception>(() => TestSupport.RunForm(() => new StudioForm(data, false, false), form => Task.FromResult(0)));
            Assert.IsType<ArgumentException>(failed.InnerException);
            File.WriteAllText(Path.Combine(data, "project.json"), "{ not json");
            Assert.ThrowsAny<Exception>(() => TestSupport.RunForm(() => new StudioForm(data, false, false), form => Task.FromResult(0)));
        }

        [Fact]
        public async Task AFailedOpenKeepsThePreviousCapture()
        {
            string good = await CaptureTests.RecordAsync();
            string bad = Path.Combine(TestSupport.TempDir(), "bad.ad7d");
            File.WriteAllText(bad, "not a capture");
            string data = TestSupport.TempDir();
            ProjectFiles.Save(Path.Combine(data, "project.json"), new AcquisitionProject { ListenAddress = "127.0.0.1", ListenPort = TestSupport.FreePort() });
            // The file that export and the unit list read.
            FieldInfo history = typeof(StudioForm).GetField("historyFile", BindingFlags.NonPublic | BindingFlags.Instance);
            TestSupport.RunForm(() => new StudioForm(data, false, true), async form =>
            {
                await form.LoadHistoryAsync(good, null);
                await Assert.ThrowsAsync<InvalidDataException>(() => form.LoadHistoryAsync(bad, null));
                // After the failed load, the field still names the good capture.
                Assert.Equal(good, history.GetValue(form));
            });
        }

        [Fact]
        public async Task ServerStopsAndStartsAndRefusesAnImportWhileListening()
        {
            var server = new NodeServer();
            int port = TestSupport.FreePort();
            // Start takes a literal IP address, not a host name.
            Assert.Throws<ArgumentException>(() => server.Start("localhost", port));
            server.Start("127.0.0.1", port);
            // Profiles cannot be loaded while listening; after StopAsync the same call succeeds.
            Assert.Contains("停止服务", Assert.Throws<InvalidOperationException>(() => server.LoadProfiles(new[] { NodeProfile.Create("10.4.0.1") })).Message);
            await server.StopAsync();
            Assert.False(server.Listening);
            server.LoadProfiles(new[] { NodeProfile.Create("10.4.0.1") });
            // Restarting on the same port works after the stop.
            server.Start("127.0.0.1", port);
            Assert.Equal(port, server.Port);
            await server.StopAsync();
        }
    }
}
