/*
 * Records ADC packets into per-node segment files on one long-running worker fed through a bounded
 * queue. Producers call Add, which never blocks: a full queue, a recorded error or a stopped
 * session means the packet is dropped, and a full queue or an error also counts it as lost for
 * both the session and the node. Files are written with a .partial suffix and renamed only when
 * closed without error, with a new segment once a file passes 256 MiB. StopAsync ends intake,
 * waits for the worker, then rewrites summary.json.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PC_MAIN
{
    sealed class RecordingSession
    {
        /// <summary>
        /// Holds at most 8192 items; TryAdd fails rather than waits when full.
        /// </summary>
        readonly BlockingCollection<CaptureItem> queue = new BlockingCollection<CaptureItem>(8192);
        readonly object gate = new object();
        readonly Task worker;
        bool accepting = true;
        readonly string testName, operatorName, notes;
        readonly RosetteSettings rosette;
        readonly Dictionary<string, CaptureSink> sinks = new Dictionary<string, CaptureSink>();
        readonly Dictionary<string, NodeProfile> profiles;
        long written, lost, bytes;

        public readonly string DirectoryPath;
        public long Written { get { return Interlocked.Read(ref written); } }
        public long Lost { get { return Interlocked.Read(ref lost); } }
        public long Bytes { get { return Interlocked.Read(ref bytes); } }
        public int Queued { get { return queue.Count; } }
        public volatile string Error;
        /// <summary>
        /// True between StopAsync ending intake and the worker finishing.
        /// </summary>
        public bool Draining { get { lock (gate) return !accepting && !worker.IsCompleted; } }

        public RecordingSession(string folder, string name, string who, string description, AcquisitionProject project)
        {
            testName = name; operatorName = who; notes = description;
            // The 8 GUID characters keep two sessions started in the same second from sharing a
            // folder.
            DirectoryPath = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(DirectoryPath);
            project.Validate(); rosette = project.Rosette;
            // Profiles are fixed at start; a node first seen later takes its current profile in
            // Open.
            profiles = project.Nodes.ToDictionary(n => n.IP, n => n.Clone());
            ProjectFiles.Save(Path.Combine(DirectoryPath, "project.json"), project);
            // LongRunning hints the scheduler to give the blocking consumer its own thread.
            worker = Task.Factory.StartNew(Write, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public bool Add(AcquisitionNode node, AdcPacket packet)
        {
            lock (gate)
            {
                if (!accepting) return false;
                if (Error != null || !queue.TryAdd(new CaptureItem { Node = node, Packet = packet }))
                {
                    Interlocked.Add(ref lost, packet.Count);
                    node.AddRecordLoss(packet.Count);
                    return false;
                }
                return true;
            }
        }

        public async Task StopAsync()
        {
            // Safe to call twice; only the first call completes the queue.
            lock (gate) if (accepting) { accepting = false; queue.CompleteAdding(); }
            await worker.ConfigureAwait(false);
            try
            {
                ProjectFiles.Save(Path.Combine(DirectoryPath, "summary.json"),
                    new CaptureSummary { Written = Written, Lost = Lost, Bytes = Bytes, Error = Error, StoppedUtc = DateTime.UtcNow });
            }
            catch (Exception ex) { if (Error == null) Error = ex.Message; }
        }

        CaptureSink Open(CaptureItem item, int segment)
        {
            NodeProfile profile;
            if (!profiles.TryGetValue(item.Node.IP, out profile)) { profile = item.Node.Profile; profiles.Add(profile.IP, profile); }
            // The segment number is zero-padded, so segment 3 gives _0003.
            string partialName = "node_" + profile.IP.Replace('.', '_') + "_" + segment.ToString("D4") + ".ad7d.partial";
            string partialPath = Path.Combine(DirectoryPath, partialName);
            // CreateNew throws if the file already exists rather than overwriting it.
            var file = new FileStream(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            try
            {
                var writer = new BinaryWriter(file, Encoding.UTF8);
                // File layout: an 8-byte ASCII tag, the metadata length, the metadata, then its
                // CRC.
                writer.Write(Encoding.ASCII.GetBytes("AD7CAP1\0"));
                byte[] metadata = ProjectFiles.Bytes(new CaptureHeader { TestName = testName, Operator = operatorName, Notes = notes, NodeIP = profile.IP, Profile = profile.Clone(), Rosette = rosette, CreatedUtc = DateTime.UtcNow });
                if (metadata.Length > 1 << 20) throw new InvalidDataException("记录元数据超过 1 MiB。");
                writer.Write(metadata.Length); writer.Write(metadata); writer.Write(AdcProtocol.Crc32(metadata, 0, metadata.Length));
                return new CaptureSink { File = file, Writer = writer, Path = partialPath, Segment = segment };
            }
            catch { file.Dispose(); throw; }
        }
        void CloseSink(CaptureSink sink, bool complete)
        {
            try { sink.Writer.Flush(); sink.File.Flush(true); }
            finally { try { sink.Writer.Dispose(); } finally { sink.File.Dispose(); } }
            // Strips the 8-character ".partial" suffix; incomplete segments keep it.
            if (complete) File.Move(sink.Path, sink.Path.Substring(0, sink.Path.Length - 8));
        }

        void Write()
        {
            CaptureItem current = null;
            try
            {
                foreach (CaptureItem item in queue.GetConsumingEnumerable())
                {
                    current = item; string ip = item.Node.IP; CaptureSink sink;
                    if (!sinks.TryGetValue(ip, out sink)) { sink = Open(item, 1); sinks.Add(ip, sink); }
                    // The size check runs before writing, so a segment can pass 256 MiB by one
                    // record before the next one starts.
                    if (sink.File.Position > 268435456L)
                    {
                        CloseSink(sink, true); sinks.Remove(ip);
                        sink = Open(item, sink.Segment + 1); sinks.Add(ip, sink);
                    }
                    byte[] wire = item.Packet.Wire;
                    // Each record is a 16-byte header of wire length, receive ticks and session in
                    // BitConverter byte order, its CRC, then the wire bytes; the byte counter adds
                    // 20 for header and CRC.
                    byte[] header = new byte[16];
                    Buffer.BlockCopy(BitConverter.GetBytes(wire.Length), 0, header, 0, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(item.Packet.ReceivedUtcTicks), 0, header, 4, 8);
                    Buffer.BlockCopy(BitConverter.GetBytes(item.Packet.Session), 0, header, 12, 4);
                    sink.Writer.Write(header); sink.Writer.Write(AdcProtocol.Crc32(header, 0, header.Length)); sink.Writer.Write(wire);
                    Interlocked.Add(ref written, item.Packet.Count);
                    Interlocked.Add(ref bytes, wire.Length + 20);
                    // Cleared after the write so the catch does not count a written item as lost.
                    current = null;
                }
            }
            catch (Exception ex)
            {
                // Set under Add's lock, so an Add either sees Error or has enqueued before the drain.
                lock (gate) Error = ex.Message;
                // The item being written and everything still queued are charged as lost to the
                // session and their nodes.
                if (current != null) { Interlocked.Add(ref lost, current.Packet.Count); current.Node.AddRecordLoss(current.Packet.Count); }
                CaptureItem rest;
                while (queue.TryTake(out rest)) { Interlocked.Add(ref lost, rest.Packet.Count); rest.Node.AddRecordLoss(rest.Packet.Count); }
            }
            finally
            {
                // Segments are renamed only if no error occurred; a failed close records its
                // message only when no earlier error exists.
                foreach (CaptureSink sink in sinks.Values) { try { CloseSink(sink, Error == null); } catch (Exception ex) { if (Error == null) Error = ex.Message; } }
                try
                {
                    ProjectFiles.Save(Path.Combine(DirectoryPath, "summary.json"),
                        new CaptureSummary { Written = Written, Lost = Lost, Bytes = Bytes, Error = Error, StoppedUtc = DateTime.UtcNow });
                }
                catch (Exception ex) { if (Error == null) Error = ex.Message; }
            }
        }
    }
}
