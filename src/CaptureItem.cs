/*
 * CaptureItem carries a packet and its node through the recording queue; CaptureSink holds one
 * open segment file, its writer, path and number.
 */
using System.IO;
using System.Collections.Concurrent;

namespace PC_MAIN
{
    sealed class CaptureItem
    {
        public AcquisitionNode Node;
        public AdcPacket Packet;
        public NodeProfile Profile;
    }

    sealed class CaptureSink
    {
        public FileStream File;
        public BinaryWriter Writer;
        public string Path;
        public int Segment;
    }
}
