/*
 * Manages one TCP session to an acquisition node. RunAsync reads the socket, feeds the bytes to
 * AdcProtocol and forwards each packet, and it updates the node's byte and bad-frame counters. It
 * stops on a silence timeout or when the peer closes. SetRateAsync sends a rate command and waits
 * for the matching packet, which the read loop delivers through Ack. The lock guards the one
 * pending reply and the closed flag shared by these paths, and Close faults any command still
 * waiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PC_MAIN
{
    internal sealed class NodeConnection
    {
        public readonly TcpClient Client;
        public readonly AcquisitionNode Node;
        public readonly int Session;
        private readonly NetworkStream stream;
        private TaskCompletionSource<AdcPacket> pending;
        private bool closed;
        /// <summary>
        /// Allows one command at a time, so at most one reply is ever pending.
        /// </summary>
        private readonly SemaphoreSlim commands = new SemaphoreSlim(1, 1);
        private readonly object gate = new object();

        public NodeConnection(TcpClient client, AcquisitionNode node, int session)
        {
            Client = client;
            Node = node;
            Session = session;
            stream = client.GetStream();
        }

        public void Ack(AdcPacket packet)
        {
            TaskCompletionSource<AdcPacket> waiting;
            // The pending reply is swapped out under the lock so it is completed once, by either
            // Ack or Close.
            lock (gate) { waiting = pending; pending = null; }
            if (waiting != null) waiting.TrySetResult(packet);
        }

        public async Task SetRateAsync(uint hz)
        {
            if (hz < 1 || hz > 16000) throw new ArgumentException("采样率超出范围。");
            await commands.WaitAsync().ConfigureAwait(false);
            TaskCompletionSource<AdcPacket> request = new TaskCompletionSource<AdcPacket>();
            try
            {
                // Checking closed and installing pending under the same lock as Close keeps a
                // command from registering after Close has drained pending.
                lock (gate) { if (closed) throw new IOException("节点连接已断开。"); pending = request; }
                byte[] command = AdcProtocol.SetRate(hz);
                // a write timeout closes the possibly partial connection.
                Task write = stream.WriteAsync(command, 0, command.Length);
                Task done = await Task.WhenAny(write, Task.Delay(2000)).ConfigureAwait(false);
                if (done != write) { Close(); throw new TimeoutException("发送命令超时，连接已关闭。"); }
                await write.ConfigureAwait(false);
                done = await Task.WhenAny(request.Task, Task.Delay(3000)).ConfigureAwait(false);
                if (done != request.Task) { Close(); throw new TimeoutException("采样率确认超时，连接已关闭以避免迟到确认被误用。"); }
                AdcPacket ack = await request.Task.ConfigureAwait(false);
                // The reply must report status 0 and exactly the requested rate.
                if (ack.Status != 0 || ack.Rate != hz)
                    throw new IOException("固件未接受 " + hz + " SPS，状态 " + ack.Status + "，报告速率 " + ack.Rate + "。");
            }
            finally
            {
                // Ack or Close may already have taken this request, so only an entry still equal
                // to it is cleared.
                lock (gate) if (object.ReferenceEquals(pending, request)) pending = null;
                commands.Release();
            }
        }

        public void Close()
        {
            TaskCompletionSource<AdcPacket> waiting;
            // The closed flag makes repeated calls no-ops; the waiting task is faulted outside the
            // lock.
            lock (gate) { if (closed) return; closed = true; waiting = pending; pending = null; }
            Client.Close();
            if (waiting != null) waiting.TrySetException(new IOException("节点连接已关闭。"));
        }

        public async Task RunAsync(Action<AdcPacket> packet, Action<string> log)
        {
            byte[] buffer = new byte[65536];
            AdcProtocol protocol = new AdcProtocol();
            // Until the first packet arrives the silence limit is 5 s; after that it is 10 s. Only
            // decoded packets restart the timer, not raw bytes.
            bool first = false;
            Stopwatch alive = Stopwatch.StartNew();
            protocol.Packet += (p) =>
            {
                first = true; alive.Restart();
                p.Session = Session;
                // Type 2 packets complete a pending SetRateAsync and are still passed on to the
                // callback.
                if (p.Type == 2) Ack(p);
                packet(p);
            };
            try
            {
                while (true)
                {
                    // The remaining wait is the limit minus time since the last packet; for
                    // example, 10000 − 7200 ms leaves 2800 ms.
                    int wait = (first ? 10000 : 5000) - (int)Math.Min(int.MaxValue, alive.ElapsedMilliseconds);
                    if (wait <= 0) throw new TimeoutException("持续未收到有效 V3 帧。");
                    Task<int> read = stream.ReadAsync(buffer, 0, buffer.Length);
                    // The silence timer is cancelled once the read ends, so thousands of reads a
                    // second do not pile up live timers.
                    Task done;
                    using (var silence = new CancellationTokenSource())
                    {
                        done = await Task.WhenAny(read, Task.Delay(wait, silence.Token)).ConfigureAwait(false);
                        silence.Cancel();
                    }
                    if (done != read) throw new TimeoutException(first ? "节点超过 10 秒无数据。" : "连接后 5 秒内没有有效 V3 帧。");
                    int n = await read.ConfigureAwait(false);
                    // A zero-byte read means the peer closed the connection, so the loop ends
                    // normally.
                    if (n == 0) break;
                    Node.AddBytes(n);
                    long before = protocol.BadFrames;
                    protocol.Feed(buffer, n);
                    // Only the bad frames added by this chunk are counted against the node.
                    Node.AddBad(protocol.BadFrames - before);
                }
            }
            catch (Exception ex)
            {
                // Timeouts and socket errors are logged, not rethrown, so the caller's task always
                // completes.
                log(ex.Message);
            }
            finally
            {
                // Closing first faults any waiting command; then the node is told this session has
                // ended.
                Close();
                Node.Close(Session);
            }
        }
    }
}
