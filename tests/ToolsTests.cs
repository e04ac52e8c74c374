/*
 * Checks config persistence, coordinate parsing and angular distances, star detection and region
 * arithmetic, and bitmap-to-frame conversion, each through the public API with small worked
 * inputs. Config tests write temporary files and read them back to see lists kept and values
 * clamped to their ranges. Coordinate tests include a comma-decimal culture and restore the
 * previous culture afterwards. The image tests build tiny arrays by hand so that centroids, pixel
 * counts and box sums can be worked out exactly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using RalviLor.Devices;
using RalviLor.Tools;
using Xunit;

namespace RalviLor.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedSettingsReadBackWithTheirLists()
        {
            string file = Path.GetTempFileName();
            RalviLorConfig config = new RalviLorConfig
            {
                SlitTopLeftX = 250, RCUIPAddress = "127.0.0.1:8080", ASCOMTelescopeDriver = "scope", DefaultRA = "05:35:17", DefaultLivePeriod = 500,
                PortList = new List<RCUPort> { new RCUPort { PortType = RCUPortType.Flat, PortNumber = 2 } },
                ExposurePresets = new List<ExposurePreset> { new ExposurePreset { presetName = "Faint", exposureTime = 2.5, gain = 300 } }
            };
            // Saving and then reading from the same file checks that scalar fields and both list
            // types come back unchanged.
            config.SaveConfig(file);
            RalviLorConfig read = RalviLorConfig.ReadConfig(file);
            Assert.Equal(250, read.SlitTopLeftX);
            Assert.Equal("127.0.0.1:8080", read.RCUIPAddress);
            Assert.Equal("scope", read.ASCOMTelescopeDriver);
            Assert.Equal(500, read.DefaultLivePeriod);
            Assert.Equal(RCUPortType.Flat, read.PortList.Single().PortType);
            Assert.Equal(2, read.PortList.Single().PortNumber);
            Assert.Equal("Faint", read.ExposurePresets.Single().presetName);
            Assert.Equal(2.5, read.ExposurePresets.Single().exposureTime);
            Assert.Equal(300, read.ExposurePresets.Single().gain);
        }

        [Fact]
        public void ValuesOutsideTheRangesAreClampedOnSaveAndOnRead()
        {
            string file = Path.GetTempFileName();
            RalviLorConfig config = new RalviLorConfig { SlitTopLeftX = -5, DefaultGain = 5000, DefaultExposureTime = 60, ArcSecPerPixel = 0.11 };
            // Saving clamps the object itself: −5 becomes 0 and a gain of 5000 becomes 1024. An
            // exposure time of 60 comes back as 30 when read.
            config.SaveConfig(file);
            Assert.Equal(0, config.SlitTopLeftX);
            Assert.Equal(1024, config.DefaultGain);
            Assert.Equal(30, RalviLorConfig.ReadConfig(file).DefaultExposureTime);

            // Hand-written XML is clamped on read as well: a gain of −3 becomes 0 and a box width
            // of 5000 becomes 1000.
            File.WriteAllText(file, "<RalviLorConfig><DefaultGain>-3</DefaultGain><GuiderBoxWidth>5000</GuiderBoxWidth></RalviLorConfig>");
            RalviLorConfig read = RalviLorConfig.ReadConfig(file);
            Assert.Equal(0, read.DefaultGain);
            Assert.Equal(1000, read.GuiderBoxWidth);
            // Missing elements are raised to their lower limits.
            Assert.Equal(100, read.DefaultLivePeriod);
            Assert.Equal(1000, read.CalibrationPulseDuration);
            Assert.Equal(0.0001, read.GuiderRaThreshold);
        }

        [Fact]
        public void ReadConfigGivesNullForAMissingOrMalformedFile()
        {
            string file = Path.GetTempFileName();
            // A value that is not a number makes the whole read return null, the same as a file
            // that does not exist.
            File.WriteAllText(file, "<RalviLorConfig><DefaultGain>many</DefaultGain></RalviLorConfig>");
            Assert.Null(RalviLorConfig.ReadConfig(file));
            Assert.Null(RalviLorConfig.ReadConfig(file + ".missing"));
        }
    }

    public class CoordinatesTests
    {
        [Fact]
        public void StringsParseAndFormat()
        {
            // "05:30:36" is 5 + 30/60 + 36/3600 = 5.51 hours. The leading minus on "-00:30:00"
            // applies even though the degrees are zero.
            EquatorialCoordinates c = new EquatorialCoordinates("05:30:36", "-00:30:00");
            Assert.Equal(5.51, c.RightAscensionHours, 9);
            Assert.Equal(-0.5, c.DeclinationDegrees, 9);
            Assert.Equal("5:30:36.00", c.RightAscensionHMS);
            Assert.Equal("-0:30:00.00", c.DeclinationDMS);
            // The minus sign applies to the minutes as well, giving −10.5 and not −9.5.
            Assert.Equal(-10.5, new EquatorialCoordinates("00:00:00", "-10:30:00").DeclinationDegrees, 9);
            // 12.25 h is 12:15:00.00 and 45.125° is 45:07:30.00, separated by two spaces.
            Assert.Equal("12:15:00.00  45:07:30.00", new EquatorialCoordinates(12.25, 45.125).ToString());
            // Strings with only two fields throw, whether in the right ascension or in the
            // declination.
            Assert.ThrowsAny<Exception>(() => new EquatorialCoordinates("05:30", "10:00:00"));
            Assert.ThrowsAny<Exception>(() => new EquatorialCoordinates("05:30:00", "10:00"));
        }

        [Fact]
        public void TryParseAcceptsGoodInputAndRejectsOutOfRangeAndMalformed()
        {
            double value;
            Assert.True(EquatorialCoordinates.TryParseRA("12:30:36", out value));
            Assert.Equal(12.51, value, 9);
            Assert.True(EquatorialCoordinates.TryParseDEC("-00:30:00", out value));
            Assert.Equal(-0.5, value, 9);
            // A leading plus sign is accepted: 45 + 6/60 = 45.1.
            Assert.True(EquatorialCoordinates.TryParseDEC("+45:06:00", out value));
            Assert.Equal(45.1, value, 9);
            // Rejected right ascensions: 24 hours or more, a negative value, minutes of 60,
            // seconds of 61, two fields, or a non-digit.
            foreach (string ra in new[] { "24:00:00", "-1:00:00", "12:60:00", "12:00:61", "12:00", "1a:00:00" })
                Assert.False(EquatorialCoordinates.TryParseRA(ra, out value), ra);
            // Rejected declinations: more than 90° in either direction, minutes of 60, seconds of
            // 61, two fields, or a non-digit.
            foreach (string dec in new[] { "91:00:00", "-90:30:00", "10:60:00", "10:00:61", "10:00", "x:00:00" })
                Assert.False(EquatorialCoordinates.TryParseDEC(dec, out value), dec);
        }

        [Fact]
        public void TheFourAngularDistancesAgreeForASmallSeparation()
        {
            // 0.002 h is 0.03°, times cos 20° ≈ 0.0282°, combined with 0.01° of declination gives
            // sqrt(0.000795 + 0.0001) ≈ 0.0299°.
            EquatorialCoordinates a = new EquatorialCoordinates(10, 20), b = new EquatorialCoordinates(10.002, 20.01);
            double expected = EquatorialCoordinates.ComputeAngularDistanceHaversine(a, b);
            Assert.Equal(0.0299, expected, 4);
            Assert.Equal(expected, EquatorialCoordinates.ComputeAngularDistance(a, b), 6);
            // The Q variant returns radians, so it is converted to degrees before the comparison.
            Assert.Equal(expected, EquatorialCoordinates.ComputeAngularDistanceQ(a, b) * 180 / Math.PI, 6);
            Assert.Equal(expected, EquatorialCoordinates.ComputeAngularDistanceSimple(a, b), 4);
            // Right ascensions of 0 h and 12 h on the equator are 180° apart, which shows that
            // hours are converted at 15° each.
            Assert.Equal(180, EquatorialCoordinates.ComputeAngularDistance(new EquatorialCoordinates(0, 0), new EquatorialCoordinates(12, 0)), 9);
        }

        [Fact]
        public void DecimalPointsParseUnderACommaCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The de-DE culture uses a comma as its decimal separator, so this checks that decimal
            // points still parse.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                EquatorialCoordinates c = new EquatorialCoordinates("05:35:17.3", "-05:23:28.5");
                Assert.Equal(5 + 35 / 60.0 + 17.3 / 3600, c.RightAscensionHours, 9);
                Assert.Equal(-(5 + 23 / 60.0 + 28.5 / 3600), c.DeclinationDegrees, 9);
                double value;
                Assert.True(EquatorialCoordinates.TryParseRA("12:30:36.5", out value));
                Assert.True(EquatorialCoordinates.TryParseDEC("10:00:30.5", out value));
                Assert.Equal(10 + 30.5 / 3600, value, 9);
                // Declination from the ID's part after the sign: −(12 + 34.5/60) = −12.575.
                Assert.Equal(-12.575, EquatorialCoordinates.ASASIDToDE("123456-1234.5"), 9);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AsasIdsGiveCoordinates()
        {
            EquatorialCoordinates c = EquatorialCoordinates.ASASIDToEquatorialCoordinates("123456-1234.5");
            Assert.Equal(12 + 34 / 60.0 + 56 / 3600.0, c.RightAscensionHours, 9);
            Assert.Equal(-12.575, c.DeclinationDegrees, 9);
            Assert.Equal(12.575, EquatorialCoordinates.ASASIDToDE("123456+1234.5"), 9);
        }
    }

    public class ImageProcessorTests
    {
        private const int W = 20, H = 20;

        private static ushort[] TwoStars(ushort background)
        {
            // A 3 by 3 star of 1000 at x, y 3..5, a 3 by 3 star of 500 at x 12..14, y 10..12 with
            // one saturated corner, and a single bright pixel.
            ushort[] image = Enumerable.Repeat(background, W * H).ToArray();
            for (int y = 3; y <= 5; y++)
                for (int x = 3; x <= 5; x++)
                    image[y * W + x] = 1000;
            for (int y = 10; y <= 12; y++)
                for (int x = 12; x <= 14; x++)
                    image[y * W + x] = 500;
            image[12 * W + 14] = 65535;   // saturated
            image[1 * W + 18] = 1000;     // too small to be a star
            return image;
        }

        [Fact]
        public void BlobDetectFullFindsStarsAboveTheThreshold()
        {
            List<StarEntry> stars = new ImageProcessor(TwoStars(0), W, H).BlobDetectFull(100, 2, 65535);
            Assert.Equal(2, stars.Count);
            // The first star's nine equal pixels centre on (4, 4).
            Assert.Equal(4, stars[0].xCoordinate, 9);
            Assert.Equal(4, stars[0].yCoordinate, 9);
            Assert.Equal(9, stars[0].pixelCount);
            // The saturated pixel counts for the peak only, not for the centroid or the count.
            Assert.Equal(103 / 8.0, stars[1].xCoordinate, 9);
            Assert.Equal(87 / 8.0, stars[1].yCoordinate, 9);
            Assert.Equal(8, stars[1].pixelCount);
            Assert.Equal(65535, stars[1].maxCount);
        }

        [Fact]
        public void BlobDetectFullEstimatesTheBackground()
        {
            ushort[] image = TwoStars(50);
            // On a background of 50, the same image gives one star with the first argument at 40
            // and both stars with it at 2.
            Assert.Single(new ImageProcessor(image, W, H).BlobDetectFull(40, 2, 65535));
            Assert.Equal(2, new ImageProcessor(image, W, H).BlobDetectFull(2, 2.0, 65535).Count);
        }

        [Fact]
        public void BlobDetectJoinsTheArmsOfAUAndChainsOfJoins()
        {
            ushort[] image = new ushort[5 * 5];
            // A U on a 5 by 5 grid: arms at columns 1 and 3, rows 1..3, joined along row 3. The
            // gap at index 7 must stay label 0.
            foreach (int i in new[] { 6, 11, 16, 17, 18, 13, 8 })
                image[i] = 200;
            int[] labels = new ImageProcessor(image, 5, 5).BlobDetect();
            Assert.NotEqual(0, labels[6]);
            Assert.All(new[] { 11, 16, 17, 18, 13, 8 }, i => Assert.Equal(labels[6], labels[i]));
            Assert.Equal(0, labels[7]);

            // ...#   One region whose four row labels join one after another.
            // #.##
            // ###.
            int[] region = { 3, 4, 6, 7, 8, 9, 10 };
            image = new ushort[4 * 3];
            foreach (int i in region)
                image[i] = 200;
            labels = new ImageProcessor(image, 4, 3).BlobDetect();
            Assert.All(region, i => Assert.Equal(labels[3], labels[i]));
            // The region counts as one star of seven pixels.
            Assert.Equal(7, new ImageProcessor(image, 4, 3).BlobDetectFull(100, 0, 65535).Single().pixelCount);
        }

        [Fact]
        public void RegionSumsAndCentreOfMass()
        {
            ushort[] image = Enumerable.Repeat((ushort)1, 10 * 10).ToArray();
            ImageProcessor ones = new ImageProcessor(image, 10, 10);
            // The region from (2, 2) to (5, 6) excludes its far edges, so it covers 3 × 4 = 12
            // pixels of value 1.
            Assert.Equal(12, ones.SumPixelValuesInRegion(2, 2, 5, 6));

            image = new ushort[10 * 10];
            image[2 * 10 + 2] = 100;
            image[2 * 10 + 4] = 300;
            // Pixel centres sit at +0.5: X = (2.5·100 + 4.5·300) / 400 = 4.0 and Y = 2.5.
            Assert.Equal(new[] { 4.0, 2.5 }, new ImageProcessor(image, 10, 10).CenterOfMassInRegion(0, 0, 10, 10, 65535));
        }

        [Fact]
        public void SumBoxesCountsValuesAbove100AndDropsLeftoverEdges()
        {
            ushort[] image = Enumerable.Repeat((ushort)150, 5 * 4).ToArray();
            image[0] = 100;
            for (int y = 0; y < 4; y++)
                image[y * 5 + 4] = 1000;
            // A width of 5 holds two 2-pixel boxes, so column 4 is dropped. The first box excludes
            // the pixel of exactly 100: 3 × 150 = 450. The others are 4 × 150 = 600.
            Assert.Equal(new[] { 450, 600, 600, 600 }, new ImageProcessor(image, 5, 4).SumBoxes(2, 2));
            // Only values strictly above the threshold become 255, so exactly 100 stays 0.
            Assert.Equal(new[] { 0, 255, 0 }, new ImageProcessor(new ushort[1], 1, 1).BinarizeImage(new[] { 100, 101, 0 }, 100));
        }

        [Fact]
        public void BitmapGivesTheBlueByteOfEachPixel()
        {
            using (Bitmap bitmap = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
            {
                bitmap.SetPixel(2, 0, Color.FromArgb(10, 20, 30));
                bitmap.SetPixel(0, 1, Color.FromArgb(200, 100, 50));
                ImageProcessor processor = new ImageProcessor(bitmap);
                // Each value is the blue component of the colour; an unset pixel reads 0.
                Assert.Equal(30, processor.PixelValue(2, 0));
                Assert.Equal(50, processor.PixelValue(0, 1));
                Assert.Equal(0, processor.PixelValue(1, 1));
            }
        }
    }

    public class FrameTests
    {
        [Fact]
        public void BitmapRowsBecomeGreyValuesPastTheStridePadding()
        {
            // A 3-pixel row of 24-bit pixels takes 9 bytes, which the bitmap's stride rounds up to
            // 12, so 3 padding bytes follow each row.
            using (Bitmap bitmap = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
            {
                for (int x = 0; x < 3; x++)
                {
                    bitmap.SetPixel(x, 0, Color.FromArgb(90, 60, 30));
                    bitmap.SetPixel(x, 1, Color.FromArgb(x, 3 * x, 5 * x));
                }
                Frame frame = new Frame(bitmap);
                // (90, 60, 30) gives 60, and (x, 3x, 5x) gives 0, 3 and 6.
                Assert.Equal(new ushort[] { 60, 60, 60, 0, 3, 6 }, frame.Pixels);
                Assert.Equal(6, frame.GetPixel(2, 1));
                // Index 0·3 + 3 would lie inside the array, so the exception shows that X is
                // checked against the width itself.
                Assert.Throws<IndexOutOfRangeException>(() => frame.GetPixel(3, 0));
                Assert.Throws<IndexOutOfRangeException>(() => frame.GetPixel(0, 2));
            }
        }
    }
}
