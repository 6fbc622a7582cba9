/*
 * Opens sixteen TCP connections to a local server, one per board, each bound to its own 127.0.0.x
 * address, and builds a matching project description. StartAsync connects the boards one after
 * another and starts RunSource for each connection. RunSource starts ReadCommands on the same
 * stream, and the two share the board's Rate and Acks. Accepted rate commands change the pacing of
 * the sine-based sample packets that RunSource writes, and acknowledgements are queued for it to
 * send. StopAsync cancels the shared token, closes every client and waits for the runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PC_MAIN
{
    // Simulated fleet of 16 acquisition boards, each connecting from its own loopback
    // alias and streaming synthetic samples at the rate requested by the server.

    internal sealed class DemoFleet
    {
        /// <summary>
        /// Holds per-board state shared by two tasks. ReadCommands writes Rate and RunSource reads
        /// it, while Acks passes encoded replies from the reader to the writer so that only the
        /// writer loop writes to the stream.
        /// </summary>
        private sealed class Source
        {
            public TcpClient Client;
            public Task Run;
            public volatile uint Rate = 10000;
            public readonly ConcurrentQueue<byte[]> Acks = new ConcurrentQueue<byte[]>();
        }

        private readonly int port;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly List<Source> sources = new List<Source>();

        public DemoFleet(int port) { this.port = port; }

        public static AcquisitionProject Project()
        {
            AcquisitionProject project = new AcquisitionProject { ListenAddress = "127.0.0.1" };
            for (int board = 0; board < 16; board++)
            {
                NodeProfile node = NodeProfile.Create("127.0.0." + (board + 2));
                node.Name = "模拟采集板 " + (board + 1).ToString("D2");
                node.Group = "演示节点";
                foreach (ChannelProfile channel in node.Channels)
                {
                    channel.Mode = MeasurementMode.LinearStrain;
                    channel.LinearSlope = 0.002;
                    channel.Confirmed = true;
                    channel.Notes = "模拟信号与模拟标定，不用于真实硬件。";
                }
                project.Nodes.Add(node);
            }
            return project;
        }

        public async Task StartAsync()
        {
            for (int board = 0; board < 16; board++)
            {
                // Port 0 in the local endpoint lets the system pick the source port, while the
                // address fixes which alias the server sees.
                Source source = new Source { Client = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0." + (board +2)),0)) };
                sources.Add(source);
                // If any connect fails, every client created so far is closed, including the one
                // that failed, the token is cancelled for runs already started, and the exception
                // is rethrown.
                try
                {
                    await source.Client.ConnectAsync(IPAddress.Loopback, port);
                    source.Client.NoDelay = true;
                    source.Run = RunSource(source, board + 1);
                }
                catch { cancel.Cancel(); foreach (Source started in sources) { try { started.Client.Close(); } catch { } } throw; }
            }
        }

        private async Task ReadCommands(Source source)
        {
            try
            {
                NetworkStream stream = source.Client.GetStream();
                byte[] frame = new byte[16];
                // Commands are fixed 16-byte frames, and used counts bytes gathered so far, so a
                // frame split across reads is reassembled. A frame with bad marker bytes is
                // dropped whole, with no attempt to resynchronise.
                int used = 0;
                while (!cancel.IsCancellationRequested)
                {
                    int count = await stream.ReadAsync(frame, used, frame.Length - used).ConfigureAwait(false);
                    if (count == 0) break;
                    used += count;
                    if (used != frame.Length) continue;
                    used = 0;
                    if (frame[0] != 0xaa || frame[1] != 0xa3 || frame[15] != 0xff) continue;
                    uint requested = AdcProtocol.Read32(frame, 2);
                    ushort status = 0;
                    // A rate outside 50..16000, or a frame that differs from what SetRate produces
                    // for that rate, gets status 1 and leaves Rate unchanged. The acknowledgement
                    // still reports the current rate.
                    if (requested < 50 || requested > 16000 || !frame.SequenceEqual(AdcProtocol.SetRate(requested))) status = 1;
                    else source.Rate = requested;
                    source.Acks.Enqueue(WireFrames.Encode(new AdcPacket { Type = 2, Rate = source.Rate, AdcRate = source.Rate, Status = status, Samples = new int[0] }));
                }
            }
            catch { }
        }

        private async Task RunSource(Source source, int number)
        {
            Task commands = ReadCommands(source);
            uint sequence = 0;
            uint sample = 0;
            uint observedRate = source.Rate;
            uint observedFrom = 0;
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                NetworkStream stream = source.Client.GetStream();
                while (!cancel.IsCancellationRequested)
                {
                    byte[] ack;
                    while (source.Acks.TryDequeue(out ack)) await stream.WriteAsync(ack, 0, ack.Length).ConfigureAwait(false);
                    uint rate = source.Rate;
                    // After a rate change, timing restarts and observedFrom marks the sample
                    // count, so pacing counts only samples sent at the new rate.
                    if (rate != observedRate) { timer.Restart(); observedFrom = sample; observedRate = rate; }
                    long target = (long)(timer.Elapsed.TotalSeconds * rate);
                    // At rate 10000 with 0.5 s elapsed and 4000 samples sent, target is 5000 and
                    // toSend is 1000. Each pass is capped at 1640 samples, which is 40 packets of
                    // 41.
                    int toSend = (int)Math.Min(1640L, Math.Max(0, target - (sample - observedFrom)));
                    if (toSend == 0) { await Task.Delay(2, cancel.Token).ConfigureAwait(false); continue; }
                    while (toSend > 0)
                    {
                        int samples = Math.Min(41, toSend);
                        // Values are interleaved sample-major, so values[index*8+channel] holds
                        // channel data for one sample time.
                        int[] values = new int[samples * 8];
                        for (int index = 0; index < samples; index++)
                            for (int channel = 0; channel < 8; channel++)
                            {
                                // The simulated signal depends only on the sample time.
                                double time = (sample + index) / (double)rate;
                                values[index * 8 + channel] = unchecked((int)(100000 * Math.Sin(time * (channel + 1) * 3.1 + number * .15) + 12000 * Math.Sin(time * 83 + channel) + channel * 1200));
                            }
                        byte[] data = WireFrames.Encode(new AdcPacket { Type = PacketType.Adc, Board = (byte)number, Rate = rate, AdcRate = rate, FirstSample = sample, Sequence = sequence++, Samples = values });
                        await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                        sample += (uint)samples;
                        toSend -= samples;
                    }
                }
            }
            catch { }
            // Closing the client also ends ReadCommands' pending read, so awaiting commands
            // afterwards does not hang.
            source.Client.Close();
            try { await commands.ConfigureAwait(false); } catch { }
        }

        public async Task StopAsync()
        {
            cancel.Cancel();
            foreach (Source source in sources) source.Client.Close();
            // Boards whose connection failed have no Run and are skipped.
            await Task.WhenAll(sources.Where(s => s.Run != null).Select(s => s.Run)).ConfigureAwait(false);
        }
    }
}
