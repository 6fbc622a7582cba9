/*
 * Tests the board network-settings tool. Covers demo connection in the main form, a demo
 * BoardClient save, read-back and reboot, the 16-byte frame layout, refusal of invalid settings,
 * JSON export and import, and a reply decoder that reassembles frames from split, noisy reads.
 * RunForm drives the form and awaits the callback, so the captured value is read only after the
 * form work is done.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PC_MAIN
{
    public class ConfigToolTests
    {
        [Fact]
        public void DemoConnectShowsTheDeviceSettings()
        {
            string shown = null;
            TestSupport.RunForm(() => new Form_Main(), async form =>
            {
                await form.PreparePreviewAsync();
                // Find searches nested controls too; Single also asserts that exactly one control
                // has that name.
                shown = form.Controls.Find("LocalIP", true).Single().Text;
            });
            Assert.Equal(NetworkConfig.Defaults().LocalIP, shown);
        }

        [Fact]
        public async Task DemoBoardSavesAndReadsBack()
        {
            using (var client = new BoardClient(null, true))
            {
                await client.OpenAsync();
                var wanted = new NetworkConfig { LocalIP = "10.20.3.44", Gateway = "10.20.3.1", ServerIP = "10.20.7.9", ServerPort = 5100 };
                // SaveVerifiedAsync returns the settings read back from the board, which must
                // equal what was written, and a separate read must agree.
                Assert.True(wanted.SameAs(await client.SaveVerifiedAsync(wanted)));
                Assert.True(wanted.SameAs(await client.ReadAsync()));
                await client.RebootAsync();
            }
        }

        [Fact]
        public void SettingsTravelInSixteenByteFrames()
        {
            var config = new NetworkConfig { LocalIP = "172.16.5.20", Gateway = "172.16.5.1", ServerIP = "172.16.9.2", ServerPort = 1200 };
            byte[] frame = config.ToWriteFrame();
            // Layout: AA A4, the four octets of the local IP, the last two octets of the gateway
            // (5,1) and of the server (9,2), port 1200 as 0x04B0 high byte first, three zero
            // bytes, then the FF trailer.
            Assert.Equal(new byte[] { 0xAA, 0xA4, 172, 16, 5, 20, 5, 1, 9, 2, 0x04, 0xB0, 0, 0, 0, 0xFF }, frame);
            // With the second byte changed to A5, the same bytes form a reply that FromReadFrame
            // accepts and that decodes to the original settings.
            frame[1] = 0xA5;
            Assert.True(config.SameAs(NetworkConfig.FromReadFrame(frame)));
            // A frame whose trailer byte is not FF is refused.
            frame[15] = 0;
            Assert.Throws<InvalidDataException>(() => NetworkConfig.FromReadFrame(frame));
        }

        /// <summary>
        /// Rows in order: gateway in a different third octet, server on another network, server
        /// equal to the local IP, local address ending in 255, port 0, and a three-octet address.
        /// </summary>
        [Theory]
        [InlineData("192.168.1.31", "192.168.2.1", "192.168.1.3", 1200)]
        [InlineData("192.168.1.31", "192.168.1.1", "10.0.1.3", 1200)]
        [InlineData("192.168.1.31", "192.168.1.1", "192.168.1.31", 1200)]
        [InlineData("192.168.1.255", "192.168.1.1", "192.168.1.3", 1200)]
        [InlineData("192.168.1.31", "192.168.1.1", "192.168.1.3", 0)]
        [InlineData("192.168.1", "192.168.1.1", "192.168.1.3", 1200)]
        public void InvalidSettingsAreRefused(string local, string gateway, string server, int port)
        {
            var config = new NetworkConfig { LocalIP = local, Gateway = gateway, ServerIP = server, ServerPort = port };
            Assert.Throws<ArgumentException>(() => config.ToWriteFrame());
        }

        [Fact]
        public void ConfigFilesRoundTripAndBadOnesAreRefused()
        {
            string dir = TestSupport.TempDir();
            string file = Path.Combine(dir, "board.json");
            NetworkConfig.Export(file, NetworkConfig.Defaults());
            Assert.True(NetworkConfig.Defaults().SameAs(NetworkConfig.Import(file)));
            File.WriteAllText(file, "null");
            // A JSON literal null yields no settings object and is refused as bad data.
            Assert.Throws<InvalidDataException>(() => NetworkConfig.Import(file));
            File.WriteAllText(file, "{\"LocalIP\":\"192.168.1.31\",\"Gateway\":\"192.168.1.1\",\"ServerIP\":\"192.168.1.3\",\"ServerPort\":70000}");
            // The file parses, but port 70000 fails the settings check, so the error is an
            // argument error rather than a data error.
            Assert.Throws<ArgumentException>(() => NetworkConfig.Import(file));
        }

        [Fact]
        public void ReplyDecoderJoinsSplitFramesAndSkipsNoise()
        {
            byte[] reply = NetworkConfig.Defaults().ToWriteFrame();
            reply[1] = 0xA5;
            var decoder = new ConfigReplyDecoder();
            // Noise byte 0x13, a stray 0xAA followed by 0x00, then the first 7 bytes of the reply.
            // None of this completes a frame.
            byte[] first = new byte[] { 0x13, 0xAA, 0x00 }.Concat(reply.Take(7)).ToArray();
            Assert.Empty(decoder.Push(first, first.Length));
            byte[] rest = reply.Skip(7).ToArray();
            // The remaining 9 bytes complete exactly one frame, which equals the reply byte for
            // byte.
            byte[] frame = decoder.Push(rest, rest.Length).Single();
            Assert.Equal(reply, frame);
            Assert.True(NetworkConfig.Defaults().SameAs(NetworkConfig.FromReadFrame(frame)));
        }
    }
}
