/*
 * Reads, writes and verifies, and reboots a board's network configuration over a 115200-baud
 * serial link, or simulates the board in demo mode. Each public operation holds a one-slot
 * semaphore, so only one runs at a time. A read registers a completion source under a lock, sends
 * command 0xA5 and waits up to two seconds. Meanwhile the DataReceived handler feeds bytes to the
 * decoder and completes that source with a decoded frame. Receive errors, handler exceptions and
 * disposal fail any waiting read.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace PC_MAIN
{
    public sealed class BoardClient : IDisposable
    {
        private readonly SerialPort port;
        private readonly bool demo;
        /// <summary>
        /// Guards pending and the decoder, which caller threads and the serial event thread share.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Keeps a save's write and its read-back from interleaving with other commands.
        /// </summary>
        private readonly SemaphoreSlim operations = new SemaphoreSlim(1, 1);
        private readonly ConfigReplyDecoder decoder = new ConfigReplyDecoder();
        /// <summary>
        /// Reply slot of the read in progress. It is null when no read waits, and whoever completes
        /// or fails it clears it.
        /// </summary>
        private TaskCompletionSource<byte[]> pending;
        private volatile bool disposed;
        private NetworkConfig simulated = NetworkConfig.Defaults();
        public event Action<string> Trace;

        public BoardClient(string portName, bool demoMode)
        {
            demo = demoMode;
            if (!demo)
            {
                port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                port.Handshake = Handshake.None;
                port.ReadTimeout = 500;
                port.WriteTimeout = 800;
                port.DtrEnable = false;
                port.RtsEnable = false;
                port.DataReceived += OnReceived;
                port.ErrorReceived += OnError;
            }
        }

        public bool IsOpen { get { return !disposed && (demo || (port != null && port.IsOpen)); } }

        public async Task OpenAsync()
        {
            if (demo) { Log("演示设备已连接，所有数据均为模拟数据。"); return; }
            await Task.Run(() => port.Open()).ConfigureAwait(false);
            Log("串口已打开：115200 / 8N1 / 无流控");
        }

        private void Log(string message) { if (Trace != null) Trace(message); }

        private async Task SendAsync(byte[] bytes)
        {
            if (!IsOpen) throw new IOException("串口已断开，请重新连接。");
            Log("TX  " + BitConverter.ToString(bytes).Replace('-', ' '));
            if (demo)
            {
                await Task.Delay(40).ConfigureAwait(false);
                return;
            }
            await Task.Run(() => port.Write(bytes, 0, bytes.Length)).ConfigureAwait(false);
        }

        private async Task<NetworkConfig> ReadCoreAsync()
        {
            // Demo reply: the simulated configuration's write frame with byte 1 set to 0xA5, as
            // the demo save does.
            if (demo) { await SendAsync(NetworkConfig.Command(0xA5)).ConfigureAwait(false); var sim=simulated.ToWriteFrame(); sim[1]=0xA5; Log("RX  "+BitConverter.ToString(sim).Replace('-',' ')); return NetworkConfig.FromReadFrame(sim); }
            var response = new TaskCompletionSource<byte[]>();
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("BoardClient");
                // Reset and registration happen in one locked step, so the handler sees this read
                // only after the decoder is reset.
                decoder.Reset();
                pending = response;
            }
            try
            {
                await SendAsync(NetworkConfig.Command(0xA5)).ConfigureAwait(false);
                // On timeout the finally releases the slot only if it is still this read's, since
                // the handler or FailPending may already have taken it. A reply arriving later
                // finds no reader.
                Task first = await Task.WhenAny(response.Task, Task.Delay(2000)).ConfigureAwait(false);
                if (first != response.Task) throw new TimeoutException("设备未在 2 秒内回复。请检查板卡供电、串口及 USB 连接。");
                var frame = await response.Task.ConfigureAwait(false);
                return NetworkConfig.FromReadFrame(frame);
            }
            finally { lock (gate) { if (object.ReferenceEquals(pending, response)) pending = null; } }
        }

        public async Task<NetworkConfig> ReadAsync()
        {
            await operations.WaitAsync().ConfigureAwait(false);
            try { return await ReadCoreAsync().ConfigureAwait(false); }
            finally { operations.Release(); }
        }

        public async Task<NetworkConfig> SaveVerifiedAsync(NetworkConfig config)
        {
            byte[] expected = config.ToWriteFrame();
            await operations.WaitAsync().ConfigureAwait(false);
            try
            {
                await SendAsync(expected).ConfigureAwait(false);
                // Demo: the written values become the simulated configuration that the read-back
                // returns.
                if (demo) { var sim=(byte[])expected.Clone(); sim[1]=0xA5; simulated=NetworkConfig.FromReadFrame(sim); }
                // After a 250 ms pause the read-back calls ReadCoreAsync directly, because the
                // semaphore is already held. Calling ReadAsync would wait on it forever. Only
                // bytes 2 through 11 of the re-encoded frames are compared.
                await Task.Delay(250).ConfigureAwait(false);
                NetworkConfig actual = await ReadCoreAsync().ConfigureAwait(false);
                byte[] actualFrame = actual.ToWriteFrame();
                for (int i = 2; i <= 11; i++) if (expected[i] != actualFrame[i]) throw new IOException("参数读回不一致，不能确认保存成功。请重新读取后检查。");
                return actual;
            }
            finally { operations.Release(); }
        }

        public async Task RebootAsync()
        {
            await operations.WaitAsync().ConfigureAwait(false);
            // Sends 0xA6 and does not wait for any reply.
            try { await SendAsync(NetworkConfig.Command(0xA6)).ConfigureAwait(false); }
            finally { operations.Release(); }
        }

        private void OnReceived(object sender, SerialDataReceivedEventArgs args)
        {
            // Any exception from reading or decoding fails the waiting read instead of escaping on
            // the event thread.
            try
            {
                // Takes only the bytes available now. Frames split across events rely on the
                // decoder's buffering.
                int size = port.BytesToRead;
                if (size <= 0) return;
                byte[] buffer = new byte[size];
                int got = port.Read(buffer, 0, buffer.Length);
                Log("RX  " + BitConverter.ToString(buffer, 0, got).Replace('-', ' '));
                TaskCompletionSource<byte[]> response = null;
                byte[] frame = null;
                lock (gate)
                {
                    // Only the first frame decoded while a read waits is delivered. Later frames
                    // in the same chunk are dropped.
                    foreach (byte[] candidate in decoder.Push(buffer, got))
                        if (pending != null) { frame = candidate; response = pending; pending = null; }
                }
                // Completed outside the lock. TrySetResult does nothing if the read already
                // failed.
                if (response != null) response.TrySetResult(frame);
            }
            catch (Exception exception) { FailPending(exception); }
        }

        private void OnError(object sender, SerialErrorReceivedEventArgs args)
        {
            FailPending(new IOException("串口接收错误：" + args.EventType));
        }

        private void FailPending(Exception error)
        {
            TaskCompletionSource<byte[]> response;
            lock (gate)
            {
                response = pending;
                pending = null;
                // Also resets the decoder, so the next read does not continue from partial bytes.
                decoder.Reset();
            }
            if (response != null) response.TrySetException(error);
            Log("ERROR  " + error.Message);
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Setting disposed under the gate means ReadCoreAsync's check either runs before
                // it or rejects the read. A repeated Dispose returns here.
                if (disposed) return;
                disposed = true;
            }
            // The waiting read is failed first, then the handlers are detached before the port
            // closes.
            FailPending(new ObjectDisposedException("BoardClient", "串口连接已关闭。"));
            if (port != null)
            {
                port.DataReceived -= OnReceived;
                port.ErrorReceived -= OnError;
                try { if (port.IsOpen) port.Close(); }
                finally { port.Dispose(); }
            }
        }
    }
}
