using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The demo fleet and the windows share two cores; one test at a time keeps timings honest.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PC_MAIN
{
    internal static class TestSupport
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ad7779-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static async Task Until(Func<bool> condition, double seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in " + seconds + " s");
                await Task.Delay(50);
            }
        }

        private static Control ui;

        /// <summary>
        /// Mono's WinForms serves one UI thread per process, so every window of the tests runs on
        /// this one STA thread with its own message loop, as Program's thread would.
        /// </summary>
        private static Control UiThread()
        {
            if (ui != null) return ui;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui;
        }

        /// <summary>
        /// Creates and shows a window on the UI thread, runs the test once it is shown, then closes
        /// it. A failure, also one of the window's constructor, is rethrown here.
        /// </summary>
        public static void RunForm<T>(Func<T> create, Func<T, Task> test) where T : Form
        {
            var done = new TaskCompletionSource<Exception>();
            UiThread().BeginInvoke((Action)(async () =>
            {
                Exception error = null;
                T form = null;
                try
                {
                    form = create();
                    var shown = new TaskCompletionSource<bool>();
                    form.Shown += delegate { shown.TrySetResult(true); };
                    form.Show();
                    await shown.Task;
                    await test(form);
                }
                catch (Exception ex) { error = ex; }
                finally
                {
                    if (form != null) { form.Close(); form.Dispose(); }
                    done.SetResult(error);
                }
            }));
            Assert.True(done.Task.Wait(TimeSpan.FromMinutes(2)), "window did not close");
            if (done.Task.Result != null) throw new Exception("window test failed", done.Task.Result);
        }

        /// <summary>
        /// A frame as a board sends it, decoded back by the studio's own parser, so Wire is set.
        /// </summary>
        public static AdcPacket Decoded(AdcPacket packet)
        {
            AdcPacket decoded = null;
            var protocol = new AdcProtocol();
            protocol.Packet += p => decoded = p;
            byte[] frame = WireFrames.Encode(packet);
            protocol.Feed(frame, frame.Length);
            return decoded;
        }
    }

    /// <summary>
    /// The demo fleet streaming into a NodeServer on loopback, as the studio's demo mode joins them,
    /// set to 1000 SPS.
    /// </summary>
    internal sealed class Fleet : IDisposable
    {
        public readonly NodeServer Server = new NodeServer();
        private DemoFleet demo;

        public static async Task<Fleet> StartAsync()
        {
            var fleet = new Fleet();
            AcquisitionProject project = DemoFleet.Project();
            fleet.Server.LoadProfiles(project.Nodes);
            fleet.Server.Start(project.ListenAddress, 0);
            fleet.demo = new DemoFleet(fleet.Server.Port);
            await fleet.demo.StartAsync();
            await TestSupport.Until(() => fleet.Server.Nodes.All(n => n.Snapshot().Fresh));
            // 1000 SPS through the studio's own rate command spares CI's two cores.
            await Task.WhenAll(fleet.Server.Nodes.Select(n => fleet.Server.SetRate(n.IP, 1000)));
            await TestSupport.Until(() => fleet.Server.Nodes.All(n => { NodeSnapshot s = n.Snapshot(); return s.Fresh && s.Rate == 1000; }));
            return fleet;
        }

        public AcquisitionNode Node(string ip) { return Server.Nodes.Single(n => n.IP == ip); }

        public void Dispose()
        {
            demo.StopAsync().Wait(10000);
            Server.StopAsync().Wait(10000);
        }
    }
}
