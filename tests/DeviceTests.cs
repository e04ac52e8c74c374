using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using ASCOM.DriverAccess;
using RalviLor.Devices;
using RalviLor.Stubs;
using RalviLor.Tools;
using Xunit;

namespace RalviLor.Tests
{
    public class CameraDSTests
    {
        [Fact]
        public void LaunchedCameraGivesFramesExposureAndResolutions()
        {
            CameraDS ds = new CameraDS();
            ICamera camera = ds;
            // Two cameras are expected. Index 1 must name an ASI camera, which the end of this
            // test launches.
            Assert.Equal(2, camera.CamList.Count);
            int frames = 0;
            // Interlocked keeps the count correct when FrameArrived is raised on a thread other
            // than the test's.
            ds.FrameArrived += args => Interlocked.Increment(ref frames);
            camera.Launch(0);
            try
            {
                Assert.True(camera.isLaunched && camera.isDirectShow);
                // No COM here, so the filter has no gain control.
                Assert.True(camera.isExposure);
                Assert.False(camera.isGain);
                // The lower bound is 2^-13 s = 1/8192, about 0.000122 s.
                Assert.Equal(Math.Pow(2, -13), camera.MinExposure);
                Assert.Equal(0.5, camera.MaxExposure);
                // Whole powers of two, the nearest exponent: 0.1 s gives 2^-3.
                camera.Exposure = 0.1;
                Assert.Equal(0.125, camera.Exposure);
                // The frame in flight may still have the old exposure.
                Frame frame = camera.LatestFrame;
                frame = camera.LatestFrame;
                Assert.Equal(new[] { 640, 480 }, new[] { frame.Width, frame.Height });
                Assert.Equal(VideoMode.VM_8bit, camera.ColorSystem);
                // A pixel above 200 out of 255 shows that a star came through at the longer
                // exposure.
                Assert.True(frame.Pixels.Max() > 200);
                Assert.True(frames > 0);

                // Entry 1 of ResList is the 320x240 mode. Choosing it narrows FRList to 60 and 30
                // fps, FPSMode 1 picks 30, and the bitmap height then follows the new resolution.
                Assert.Equal("320x240 24bpp RGB24, max 60 fps", camera.ResList[1]);
                camera.Resolution = 1;
                Assert.Equal(new[] { "60", "30" }, camera.FRList);
                camera.FPSMode = 1;
                Assert.Equal(240, camera.LatestBitmap.Height);
                // An exposure below MinExposure is set with no exception expected.
                camera.Exposure = -1;
            }
            finally
            {
                // Shutdown runs in finally, so a failed assert still leaves no camera launched.
                camera.Shutdown();
            }

            ICamera asi = new CameraDS();
            Assert.Contains("ASI", asi.CamList[1]);
            asi.Launch(1);
            // The ASI camera is expected to report neither exposure nor gain control. Relaunching
            // index 0 on the same object must bring exposure back, so the flags must not carry
            // over between launches.
            Assert.False(asi.isExposure || asi.isGain);
            asi.Shutdown();
            // The next camera's controls are its own.
            asi.Launch(0);
            Assert.True(asi.isExposure);
            asi.Shutdown();
        }

        [Fact]
        public void GainBeforeLaunchIsErr001()
        {
            // Reading Gain before Launch must throw an ApplicationException whose message contains
            // ERR001.
            Assert.Contains("ERR001", Assert.Throws<ApplicationException>(() => new CameraDS().Gain).Message);
        }
    }

    public class CameraTISTests
    {
        [Fact]
        public void LaunchedCameraGivesFramesExposureGainAndKeepsItsState()
        {
            ICamera camera = new CameraTIS();
            camera.Launch(0);
            Assert.True(camera.isLaunched && camera.isTIS);
            Assert.Equal(new[] { "640x480 16bpp", "640x480 8bpp", "640x480 24bpp" }, camera.ResList);
            Assert.Equal(0.0001, camera.MinExposure);
            Assert.Equal(30, camera.MaxExposure);
            camera.Exposure = 0.02;
            // The value is compared to 9 decimals, not exactly.
            Assert.Equal(0.02, camera.Exposure, 9);
            // A gain far above the range is expected to be clamped to MaxGain.
            camera.Gain = 2000;
            Assert.Equal(camera.MaxGain, camera.Gain);
            camera.Resolution = 1;
            // The rates 15, 7.5 and 3.75 are formatted to one decimal, so 3.75 appears as "3.8".
            Assert.Equal(new[] { "15", "7.5", "3.8" }, camera.FRList);
            camera.FPSMode = 2;
            Assert.Equal(2, camera.FPSMode);
            // Resolution 1 is the 8-bit format, so the colour system is Y8.
            Assert.Equal(VideoMode.Y8, camera.ColorSystem);
            Assert.Equal(480, camera.LatestFrame.Height);

            string file = Path.GetTempFileName();
            Assert.True(camera.SaveConfig(file));
            camera.Exposure = 0.5;
            // LoadConfig must undo the change to 0.5 s and bring back the saved 0.02 s.
            Assert.True(camera.LoadConfig(file));
            Assert.Equal(0.02, camera.Exposure, 9);
            // A missing file gives false rather than an exception.
            Assert.False(camera.LoadConfig(file + ".missing"));
            camera.Shutdown();
            Assert.False(camera.isLaunched);
        }

        [Fact]
        public void PixelReadersShiftY16KeepY800AndAverageRGB24RowsInverted()
        {
            ICamera camera = new CameraTIS();
            camera.Launch(0);
            foreach (int format in new[] { 0, 1, 2 })
            {
                camera.Resolution = format;
                camera.Shutdown();   // the last frame stays in the sink
                Assert.Equal(new[] { VideoMode.Y16, VideoMode.Y8, VideoMode.RGB24 }[format], camera.ColorSystem);
                Frame frame = camera.LatestFrame;
                using (Bitmap bitmap = camera.LatestBitmap)
                {
                    // Every 97th pixel is sampled. Because 97 does not divide 640, the samples
                    // fall on different columns from row to row: i=97 gives (97,0) and i=679 gives
                    // (39,1).
                    for (int i = 0; i < frame.Pixels.Length; i += 97)
                    {
                        // The bitmap is grey, so its blue channel serves as the grey level.
                        int grey = bitmap.GetPixel(i % frame.Width, i / frame.Width).B;
                        if (format == 0)
                            Assert.InRange(frame.Pixels[i], 16 * grey, 16 * grey + 31);
                        else
                            Assert.Equal(grey, frame.Pixels[i]);
                    }
                }
            }
        }
    }

    public class TISCameraTests
    {
        /// <summary>
        /// A CameraTIS is set to 0.02 s and saved, and the file's text is returned so it can be
        /// used as a state string for TISCamera.Connect.
        /// </summary>
        private static string SavedState()
        {
            ICamera camera = new CameraTIS();
            camera.Launch(0);
            camera.Exposure = 0.02;
            string file = Path.GetTempFileName();
            camera.SaveConfig(file);
            camera.Shutdown();
            return File.ReadAllText(file);
        }

        [Fact]
        public void ConnectedCameraExposesAndReportsExposureAndGain()
        {
            TISCamera camera = new TISCamera();
            List<double> exposures = new List<double>();
            camera.ExposureGainChanged += (exposure, gain) => exposures.Add(exposure);
            // Empty or unparsable state text makes Connect return false rather than throw.
            Assert.False(camera.Connect(""));
            Assert.False(camera.Connect("not a state"));
            Assert.True(camera.Connect(SavedState()));
            // Connect must raise ExposureGainChanged exactly once, carrying the restored 0.02 s.
            Assert.Equal(0.02, exposures.Single(), 9);

            camera.SetGain(100);
            Assert.Equal(100, camera.GetGain());
            camera.SetAbsoluteExposure(0.1);
            camera.ChangeAbsoluteExposureTime(0.5);
            // ChangeAbsoluteExposureTime is expected to scale the current exposure: 0.1 s × 0.5 =
            // 0.05 s. The last event reports the same value.
            Assert.Equal(0.05, camera.GetAbsoluteExposure(), 9);
            Assert.Equal(0.05, exposures.Last(), 9);
            Assert.Contains("<device", camera.SaveCameraConfigToString());

            camera.SetAbsoluteExposure(1);
            camera.ExposeAsync();
            Thread.Sleep(300);
            // At 300 ms the 1 s exposure is still running, so a second ExposeAsync must fail with
            // TIS011. After another second (1.3 s in all), a full 640x480 frame must be available.
            Assert.Contains("TIS011", Assert.Throws<InvalidOperationException>(() => camera.ExposeAsync()).Message);
            Thread.Sleep(1000);
            Assert.Equal(640 * 480, camera.LatestFrame().Pixels.Length);

            Assert.True(camera.Disconnect());
            // After Disconnect, camera calls must fail with TIS007.
            Assert.Contains("TIS007", Assert.Throws<InvalidOperationException>(() => camera.SetAbsoluteExposure(1)).Message);

            // No listener is needed.
            TISCamera unheard = new TISCamera();
            Assert.True(unheard.Connect(SavedState()));
            unheard.SetGain(100);
            unheard.Disconnect();
        }

        [Fact]
        public void ByteArrayToBitmapFillsRowsPastTheStrideInGrays()
        {
            // Six bytes form a 3x2 image. GDI+ pads each row to a multiple of 4 bytes, so the
            // second row starts at data.Stride and not at byte 3.
            Bitmap bitmap = new TISCamera().ByteArrayToBitmap(new byte[] { 1, 2, 3, 4, 5, 6 }, 3, 2);
            Assert.Equal(new Size(3, 2), bitmap.Size);
            // Palette entry 40 must be grey 40, which means the palette is a plain grey ramp.
            Assert.Equal(Color.FromArgb(40, 40, 40), bitmap.Palette.Entries[40]);
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new Rectangle(0, 0, 3, 2), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
            byte[] bytes = new byte[data.Stride * 2];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            Assert.Equal(new byte[] { 4, 5, 6 }, bytes.Skip(data.Stride).Take(3));
        }
    }

    public class TelescopeTests
    {
        [Fact]
        public void ConnectedTelescopeSlewsAndReportsItsPosition()
        {
            TelescopeControl tc = new TelescopeControl();
            // An unknown driver id gives null. A known id is returned as given, and the telescope
            // then reports connected.
            Assert.Null(tc.Connect("Unknown.Telescope"));
            Assert.Equal(Telescope.SimulatorDriverId, tc.Connect(Telescope.SimulatorDriverId));
            Assert.True(tc.IsConnected());

            // The south celestial pole stands at the site's latitude above the south point.
            tc.SlewJNowSync(new EquatorialCoordinates(3, -90));
            Assert.Equal(-90, tc.TelescopePosition().DeclinationDegrees, 9);
            Assert.Equal(-Telescope.SiteLatitude, tc.TelescopeAltitude(), 6);
            // An azimuth of 180 is due south. Only the sign of the pole's altitude depends on the
            // site.
            Assert.Equal(180, tc.TelescopeAzimuth(), 3);
            Assert.Contains(tc.TelescopePierSide(), new[] { "East", "West" });

            EquatorialCoordinates target = new EquatorialCoordinates(6, -20);
            tc.Tracking = false;
            tc.SlewJ2000(target);
            EquatorialCoordinates now = tc.J2000ToJnow(target);
            // SlewJ2000 returns before the slew ends, so the test polls for at most 50 × 100 ms =
            // 5 s while the declination is still at the pole. It then expects the mount at the
            // JNow form of the target, with tracking switched back on.
            for (int i = 0; i < 50 && tc.TelescopePosition().DeclinationDegrees == -90; i++)
                Thread.Sleep(100);
            Assert.Equal(now.RightAscensionHours, tc.TelescopePosition().RightAscensionHours, 9);
            Assert.Equal(now.DeclinationDegrees, tc.TelescopePosition().DeclinationDegrees, 9);
            Assert.True(tc.Tracking);

            // SlewJNow takes sexagesimal strings.
            tc.SlewJNow("07:30:00", "-10:00:00");
            tc.SetSlewSpeed(1);
            tc.Disconnect(true);
            Assert.False(tc.IsConnected());
            // Disconnect(true) must also stop tracking, and calling it a second time must not
            // throw.
            Assert.False(tc.Tracking);
            tc.Disconnect(true);
        }

        [Fact]
        public void PulseGuidingMovesTheMountTheRightWay()
        {
            TelescopeControl tc = new TelescopeControl();
            tc.Connect(Telescope.SimulatorDriverId);
            tc.SlewJNowSync(new EquatorialCoordinates(6, -20));
            // GuideRate is taken as degrees per second, so a 2000 ms pulse moves the mount by this
            // step.
            double step = Telescope.GuideRate * 2;
            tc.DoPulseGuide(PulseGuideDirection.guideNorth, 2000);
            Assert.Equal(-20 + step, tc.TelescopePosition().DeclinationDegrees, 9);
            // From -20+step, a 4000 ms south pulse moves the mount by 2×step and ends at -20-step.
            tc.DoPulseGuide(PulseGuideDirection.guideSouth, 4000);
            Assert.Equal(-20 - step, tc.TelescopePosition().DeclinationDegrees, 9);
            tc.DoPulseGuide(PulseGuideDirection.guideEast, 2000);
            // Right ascension moves by step/15 hours, because 15 degrees make one hour.
            Assert.Equal(6 + step / 15, tc.TelescopePosition().RightAscensionHours, 9);
            // PulseGuide, unlike DoPulseGuide, is polled for, since it may return before the move
            // ends. The 4000 ms west pulse takes RA from 6+step/15 to 6-step/15.
            tc.PulseGuide(PulseGuideDirection.guideWest, 4000);
            for (int i = 0; i < 50 && tc.TelescopePosition().RightAscensionHours > 6; i++)
                Thread.Sleep(100);
            Assert.Equal(6 - step / 15, tc.TelescopePosition().RightAscensionHours, 9);
        }

        [Fact]
        public void J2000AndJNowConvertBothWaysByThePrecession()
        {
            TelescopeControl tc = new TelescopeControl();
            // Years since the J2000 epoch (2000-01-01 12:00 UTC) are counted in Julian years of
            // 365.25 days.
            double years = (DateTime.UtcNow - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays / 365.25;
            EquatorialCoordinates now = tc.J2000ToJnow(new EquatorialCoordinates(0, 0));
            // At RA 0, Dec 0 the equinox moves 3.075 s of RA and 20.04" of Dec a year.
            Assert.Equal(years * 3.075 / 3600, now.RightAscensionHours, 4);
            // As an example, after 20 years RA is 61.5 s, about 0.01708 h, and Dec is 400.8",
            // about 0.1113°.
            Assert.Equal(years * 20.04 / 3600, now.DeclinationDegrees, 3);
            EquatorialCoordinates back = tc.JnowToJ2000(now);
            // The wrap maps an RA just under 24 h to a small negative value, so a round trip to
            // 23.99999 still counts as 0. For example, (23.99999+12)%24-12 = -0.00001.
            Assert.Equal(0, (back.RightAscensionHours + 12) % 24 - 12, 6);
            Assert.Equal(0, back.DeclinationDegrees, 6);
        }

        [Fact]
        public void PositionsBeforeConnectThrow()
        {
            TelescopeControl tc = new TelescopeControl();
            Assert.False(tc.IsConnected());
            // Only TelescopePosition has its exact message checked. The other calls need only the
            // exception type.
            Assert.Equal("Telescope not connected.", Assert.Throws<InvalidOperationException>(() => tc.TelescopePosition()).Message);
            Assert.Throws<InvalidOperationException>(() => tc.TelescopeAltitude());
            Assert.Throws<InvalidOperationException>(() => tc.TelescopeAzimuth());
            Assert.Throws<InvalidOperationException>(() => tc.TelescopePierSide());
            Assert.Throws<InvalidOperationException>(() => tc.SlewJ2000(new EquatorialCoordinates(1, 1)));
        }
    }

    public class RCUTests
    {
        /// <summary>
        /// Outlet 3 is not listed, so it stays off in every mode.
        /// </summary>
        private static readonly List<RCUPort> Ports = new List<RCUPort>
        {
            new RCUPort { PortType = RCUPortType.ThAr, PortNumber = 1 },
            new RCUPort { PortType = RCUPortType.Flat, PortNumber = 2 },
            new RCUPort { PortType = RCUPortType.FlipMirror, PortNumber = 4 }
        };

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port, which is released at once so
        /// that a PowerSwitch can take it.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The powerstate digits are joined in outlet order. For example, "1001" means outlets 1
        /// and 4 are on.
        /// </summary>
        private static string States(int port)
        {
            string page = new WebClient().DownloadString("http://127.0.0.1:" + port + "/ov.html");
            return string.Concat(Regex.Matches(page, "powerstate\" content=\"(\\d)\"").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void ModesSwitchTheirOutlets()
        {
            int port = FreePort();
            using (new PowerSwitch(port))
            {
                RCUController rcu = new RCUController("127.0.0.1:" + port, Ports);
                rcu.SetRCUMode(RCUController.RCUMode.ThArLamp);
                Assert.Equal(RCUController.RCUMode.ThArLamp, rcu.CurrentMode());
                // ThAr mode switches on the ThAr lamp (outlet 1) and the flip mirror (outlet 4).
                // Flat mode below uses outlets 2 and 4.
                Assert.Equal("1001", States(port));
                rcu.SetRCUMode(RCUController.RCUMode.FlatLamp);
                Assert.Equal(RCUController.RCUMode.FlatLamp, rcu.CurrentMode());
                Assert.Equal("0101", States(port));
                rcu.SetRCUMode(RCUController.RCUMode.Off);
                Assert.Equal(RCUController.RCUMode.Off, rcu.CurrentMode());
                Assert.Equal("0000", States(port));
            }
        }

        [Fact]
        public void FailuresLeaveTheModeAsItWas()
        {
            int port = FreePort();
            RCUController rcu = new RCUController("127.0.0.1:" + port, Ports);
            // With no server on the port, SetRCUMode throws WebException and the mode stays Off.
            Assert.Throws<WebException>(() => rcu.SetRCUMode(RCUController.RCUMode.FlatLamp));
            Assert.Equal(RCUController.RCUMode.Off, rcu.CurrentMode());

            int live = FreePort();
            using (new PowerSwitch(live))
            {
                // ChangeIpAddress points the same controller at a live switch, and the same mode
                // then succeeds.
                rcu.ChangeIpAddress("127.0.0.1:" + live);
                rcu.SetRCUMode(RCUController.RCUMode.FlatLamp);
                Assert.Equal(RCUController.RCUMode.FlatLamp, rcu.CurrentMode());

                RCUController noFlat = new RCUController("127.0.0.1:" + live, Ports.Where(p => p.PortType != RCUPortType.Flat).ToList());
                // With no Flat port listed, even ThAr mode is expected to throw
                // NullReferenceException, and the mode stays Off.
                Assert.Throws<NullReferenceException>(() => noFlat.SetRCUMode(RCUController.RCUMode.ThArLamp));
                Assert.Equal(RCUController.RCUMode.Off, noFlat.CurrentMode());
            }
        }
    }
}
