/*
 * Tests the ADC wire protocol and per-node sample accounting. Frames are encoded with WireFrames,
 * then fed to AdcProtocol in pieces, after noise and after corruption; each decoded packet arrives
 * through the Packet event. Encode must refuse what Feed would reject. A last test feeds counter
 * jumps to an AcquisitionNode and checks its gap and reset counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PC_MAIN
{
    public class ProtocolTests
    {
        [Fact]
        public void EncodedFramesDecodeWhole_EvenSplitAndAfterNoise()
        {
            // Sixteen samples are two sets of eight channels, hence Count 2. −8388608 and 8388607
            // are the 24-bit signed limits and, with −1, exercise sign handling.
            int[] samples = Enumerable.Range(0, 16).Select(i => i * 1000 - 7000).ToArray();
            samples[0] = -8388608; samples[1] = 8388607; samples[2] = -1;
            byte[] data = WireFrames.Encode(new AdcPacket { Type = 1, Board = 7, Sequence = 9, FirstSample = 4000, Rate = 1000, AdcRate = 1000, Drops = 3, Status = 0x0102, Samples = samples });
            byte[] ack = WireFrames.Encode(new AdcPacket { Type = 2, Rate = 2000, AdcRate = 2000, Status = 1, Samples = new int[0] });
            // Four noise bytes come before the data frame and an acknowledgement frame.
            byte[] stream = new byte[] { 0x00, 0xA7, 0x79, 0x13 }.Concat(data).Concat(ack).ToArray();
            var decoded = new List<AdcPacket>();
            var protocol = new AdcProtocol();
            protocol.Packet += decoded.Add;
            // The first 30 bytes hold noise and only part of a frame, so nothing is emitted yet.
            protocol.Feed(stream.Take(30).ToArray(), 30);
            Assert.Empty(decoded);
            protocol.Feed(stream.Skip(30).ToArray(), stream.Length - 30);

            Assert.Equal(2, decoded.Count);
            AdcPacket p = decoded[0];
            Assert.Equal(new object[] { (byte)1, (byte)7, 9u, 4000u, 1000u, 3u, (ushort)0x0102, 2 },
                new object[] { p.Type, p.Board, p.Sequence, p.FirstSample, p.Rate, p.Drops, p.Status, p.Count });
            Assert.Equal(samples, p.Samples);
            // Wire keeps the exact encoded bytes of the frame.
            Assert.Equal(data, p.Wire);
            Assert.Equal(new object[] { (byte)2, 2000u, (ushort)1, 0 }, new object[] { decoded[1].Type, decoded[1].Rate, decoded[1].Status, decoded[1].Count });
            Assert.Equal(0, protocol.BadFrames);
        }

        [Fact]
        public void EncodeRefusesFramesThatFeedWouldReject()
        {
            // Rows in order: a type 1 packet with no sample set, a type 2 packet carrying samples,
            // 42 sets where other tests use at most 41, and rate 0.
            Assert.Throws<ArgumentException>(() => WireFrames.Encode(new AdcPacket { Type = 1, Rate = 1000, Samples = new int[0] }));
            Assert.Throws<ArgumentException>(() => WireFrames.Encode(new AdcPacket { Type = 2, Rate = 1000, Samples = new int[8] }));
            Assert.Throws<ArgumentException>(() => WireFrames.Encode(new AdcPacket { Type = 1, Rate = 1000, Samples = new int[42 * 8] }));
            Assert.Throws<ArgumentException>(() => WireFrames.Encode(new AdcPacket { Type = 1, Rate = 0, Samples = new int[8] }));
        }

        [Fact]
        public void FeedCountsACorruptFrameAndFindsTheNextGoodOne()
        {
            byte[] good = WireFrames.Encode(new AdcPacket { Type = 1, Rate = 1000, Samples = new int[8] });
            byte[] bad = (byte[])good.Clone();
            // Byte 40 is flipped in the first frame only; Feed counts one bad frame and still
            // decodes the good frame that follows.
            bad[40] ^= 0x55;
            var decoded = new List<AdcPacket>();
            var protocol = new AdcProtocol();
            protocol.Packet += decoded.Add;
            byte[] stream = bad.Concat(good).ToArray();
            protocol.Feed(stream, stream.Length);
            Assert.Single(decoded);
            Assert.Equal(1, protocol.BadFrames);
        }

        [Fact]
        public void NodeCountsMissingSamplesAndCounterResets()
        {
            var node = new AcquisitionNode(NodeProfile.Create("10.1.1.1"));
            // The session number 5 is also set on every packet below.
            node.Open(5);
            foreach (uint first in new uint[] { 0, 41, 100, 10 })
            {
                AdcPacket p = TestSupport.Decoded(new AdcPacket { Type = 1, Rate = 1000, FirstSample = first, Samples = new int[41 * 8] });
                p.Session = 5;
                node.Accept(p);
            }
            NodeSnapshot s = node.Snapshot();
            // 41 -> 82 expected, 100 arrived: 18 missing; 141 expected, 10 arrived: a reset.
            Assert.Equal(18, s.Missing);
            Assert.Equal(1, s.Resets);
            // All four packets are accepted: 4 × 41 = 164 samples.
            Assert.Equal(164, s.Samples);
        }
    }
}
