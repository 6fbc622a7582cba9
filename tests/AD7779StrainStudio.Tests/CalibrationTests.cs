/*
 * Checks the calibration path from legacy K/B files and hand-entered slopes through to strain,
 * stress and rosette results. The tests cover importing a legacy CSV into a node profile, linear
 * strain scaling with tare and confirmation, the least-squares fit, rosette principal strains and
 * stresses, and validation of rosette settings. Each test builds its own inputs, and CSV content
 * is written to a temporary file through the Csv helper.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace PC_MAIN
{
    public class CalibrationTests
    {
        private static string Csv(params string[] lines)
        {
            // Writes the lines verbatim, one per file line, and returns the path for the importer
            // to open.
            string file = Path.Combine(TestSupport.TempDir(), "kb.csv");
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void LegacyCsvAppliesKAndBToAllEightChannels()
        {
            NodeProfile original = NodeProfile.Create("10.3.0.1");
            // The original is marked tared on channel 3, so the assertions at the end can show
            // that the import returns a new profile and leaves the original's tare and Raw mode as
            // they were.
            original.Channels[2].Tared = true;
            // The file has a comment line and a header, then eight rows. Row 3, for example, is
            // "CH3,0.003,-3,ue"; the invariant culture keeps the decimal point whatever the
            // machine locale is.
            string file = Csv(new[] { "# old export", "Channel,K,B,Unit" }.Concat(Enumerable.Range(1, 8).Select(c => "CH" + c + "," + (c * 0.001).ToString(CultureInfo.InvariantCulture) + ",-" + c + ",ue")).ToArray());
            NodeProfile imported = LegacyCalibrationCsv.Import(file, original);
            for (int c = 0; c < 8; c++)
            {
                ChannelProfile ch = imported.Channels[c];
                // Compared to 12 decimals, because the parsed "0.003" and the computed 3 × 0.001
                // may differ in their last bits.
                Assert.Equal((c + 1) * 0.001, ch.LinearSlope, 12);
                // Every imported channel becomes confirmed linear strain with offset −(c+1) and
                // tare cleared, and the unit text "ue" is stored as "με".
                Assert.Equal(new object[] { MeasurementMode.LinearStrain, -(c + 1.0), true, false, "με" },
                    new object[] { ch.Mode, ch.LinearOffset, ch.Confirmed, ch.Tared, ch.Unit });
            }
            Assert.True(original.Channels[2].Tared);
            Assert.Equal(MeasurementMode.Raw, original.Channels[0].Mode);
        }

        /// <summary>
        /// Each case is split on '|' into lines: only one channel; CH1 twice and no CH8; a mV unit
        /// on CH1; and a header without a Unit column.
        /// </summary>
        [Theory]
        [InlineData("Channel,K,B,Unit|CH1,1,0,ue")]
        [InlineData("Channel,K,B,Unit|CH1,1,0,ue|CH1,1,0,ue|CH2,1,0,ue|CH3,1,0,ue|CH4,1,0,ue|CH5,1,0,ue|CH6,1,0,ue|CH7,1,0,ue")]
        [InlineData("Channel,K,B,Unit|CH1,1,0,mV|CH2,1,0,ue|CH3,1,0,ue|CH4,1,0,ue|CH5,1,0,ue|CH6,1,0,ue|CH7,1,0,ue|CH8,1,0,ue")]
        [InlineData("CH,K,B|CH1,1,0")]
        public void LegacyCsvRefusesIncompleteOrAmbiguousFiles(string content)
        {
            Assert.Throws<InvalidDataException>(() => LegacyCalibrationCsv.Import(Csv(content.Split('|')), NodeProfile.Create("10.3.0.1")));
        }

        [Fact]
        public void LinearStrainIsStrainWithStress()
        {
            var channel = new ChannelProfile { Name = "CH1", Mode = MeasurementMode.LinearStrain, LinearSlope = 0.5, LinearOffset = 10, Confirmed = true, YoungGpa = 200 };
            var scale = new ChannelScale(channel);
            Assert.Equal("με", channel.Unit);
            // Untared: 0.5 × 2000 + 10 = 1010 με.
            Assert.Equal(1010, scale.Convert(2000), 9);
            // 200 GPa × 1010 µε gives 202 when expressed in MPa.
            Assert.Equal(202, scale.Stress(1010), 9);
            channel.Tared = true; channel.ZeroRaw = 1000;
            // Once tared, the offset is no longer applied: 0.5 × (2000 − 1000) = 500, not 510.
            Assert.Equal(500, new ChannelScale(channel).Convert(2000), 9);
            channel.Confirmed = false;
            // An unconfirmed channel converts to NaN rather than to a number.
            Assert.True(double.IsNaN(new ChannelScale(channel).Convert(2000)));
        }

        [Fact]
        public void FitNeedsTwoDistinctPoints()
        {
            // The points (0,10), (100,60) and (200,110) lie exactly on y = 0.5x + 10, so R² is 1.
            LinearCalibration fit = LinearCalibration.Fit(new double[] { 0, 100, 200 }, new double[] { 10, 60, 110 });
            Assert.Equal(0.5, fit.K, 9);
            Assert.Equal(10, fit.B, 9);
            Assert.Equal(1, fit.RSquared, 9);
            // Two equal x values leave the slope undefined, so Fit refuses them.
            Assert.Throws<ArgumentException>(() => LinearCalibration.Fit(new double[] { 5, 5 }, new double[] { 1, 2 }));
        }

        [Fact]
        public void RosetteResultsMatchHandCalculation()
        {
            // Rectangular 100/50/0 µε: principal strains 100 and 0 along gauge a.
            RosetteResult r = RosetteResult.Calculate(100, 50, 0, false, 200, 0.3);
            // E/(1−ν²) with E = 200 and ν = 0.3: 200/1000 = 0.2 over 1 − 0.09 = 0.91. Then S1 =
            // factor × (100 + 0.3 × 0) and S2 = factor × (0 + 0.3 × 100) = factor × 30.
            double factor = 0.2 / 0.91;
            Assert.Equal(100, r.E1, 9);
            Assert.Equal(0, r.E2, 9);
            Assert.Equal(0, r.Angle, 9);
            Assert.Equal(factor * 100, r.S1, 9);
            Assert.Equal(factor * 30, r.S2, 9);
            // Plane-stress von Mises built from the two principal stresses.
            Assert.Equal(Math.Sqrt(r.S1 * r.S1 - r.S1 * r.S2 + r.S2 * r.S2), r.VonMises, 9);
            // Delta 100/0/0 µε: eyy = (2(b+c)-a)/3 = -33.3, no shear.
            RosetteResult d = RosetteResult.Calculate(100, 0, 0, true, 200, 0.3);
            Assert.Equal(100, d.E1, 9);
            Assert.Equal(-100 / 3.0, d.E2, 9);
            Assert.Equal(0, d.Angle, 9);
            // Shear alone (rectangular 0/50/0) puts the first principal direction at 45°.
            Assert.Equal(45, RosetteResult.Calculate(0, 50, 0, false, 200, 0.3).Angle, 9);
            // A NaN strain is refused, not propagated.
            Assert.Throws<ArgumentException>(() => RosetteResult.Calculate(double.NaN, 0, 0, false, 200, 0.3));
        }

        [Fact]
        public void RosetteSettingsRefuseSharedChannelsAndBadPoisson()
        {
            // Three distinct channels on a dotted IPv4 node pass validation.
            new RosetteSettings { NodeIP = "127.0.0.2", A = 0, B = 1, C = 2 }.Validate();
            Assert.Throws<ArgumentException>(() => new RosetteSettings { A = 0, B = 0, C = 2 }.Validate());
            // ν = 0.5 is refused.
            Assert.Throws<ArgumentException>(() => new RosetteSettings { Poisson = 0.5 }.Validate());
            // A host name is refused where a node IP is expected.
            Assert.Throws<ArgumentException>(() => new RosetteSettings { NodeIP = "node-1" }.Validate());
        }
    }
}
