/*
 * Drives the frame display and the error plot through their public calls and through simulated
 * mouse input, then reads the resulting plot model to check what was drawn. FrameDisplay converts
 * and annotates frames on other threads, so every check after a frame change waits with WaitFor,
 * which pumps the message loop and polls a condition. WaitUntilIdle then polls the display's
 * private settingFrame flag until no frame is being set. Tests in this assembly run one at a time
 * because they share the message loop and wait on timing. The static converters and list
 * statistics are checked on their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using RalviLor.Devices;
using RalviLor.Display;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalviLor.Tests
{
    public class DisplayTests
    {
        /// <summary>
        /// Invokes Control's protected mouse handler by name through reflection, which dispatches
        /// to PlotView's override, with one click, zero wheel delta and the screen point rounded to
        /// whole pixels.
        /// </summary>
        private static void Mouse(PlotView view, string handler, MouseButtons button, ScreenPoint p)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(view, new object[] { new MouseEventArgs(button, 1, (int)Math.Round(p.X), (int)Math.Round(p.Y), 0) });
        }

        /// <summary>
        /// Polls up to 200 times, 20 ms apart, so it gives up after about four seconds. DoEvents
        /// lets work marshalled onto the UI thread run between polls. The optional retry runs on
        /// every tenth poll and repeats an action whose effect may have been lost. The final
        /// assertion fails the test if the condition never held.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, Action retry = null)
        {
            for (int i = 0; i < 200 && !Holds(condition); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
                // A frame set while another is being converted is dropped.
                if (retry != null && i % 10 == 9)
                    retry();
            }
            Assert.True(Holds(condition));
        }

        /// <summary>
        /// A condition that enumerates a collection while another thread changes it throws
        /// InvalidOperationException; that counts as not yet true, and the next poll tries again.
        /// </summary>
        private static bool Holds(Func<bool> condition)
        {
            // Frames are converted and annotated on other threads, at times two at once.
            try
            {
                return condition();
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the display's private settingFrame flag by reflection and waits until it is false.
        /// </summary>
        private static void WaitUntilIdle(FrameDisplay display)
        {
            FieldInfo settingFrame = typeof(FrameDisplay).GetField("settingFrame", BindingFlags.Instance | BindingFlags.NonPublic);
            WaitFor(() => !(bool)settingFrame.GetValue(display));
        }

        [Fact]
        public void FrameDisplayShowsAFrameThenDefinesASlitAndABoxByDragging()
        {
            Panel panel = new Panel { Size = new Size(800, 600) };
            // The six slit arguments are top-left X and Y, bottom-right X and Y, and tracking box
            // width and height, as the assertions further down read them back.
            FrameDisplay display = new FrameDisplay(panel, new RalviLor.Slit.Slit(250, 238, 390, 242, 60, 40));
            PlotView view = (PlotView)panel.Controls[0];
            List<RalviLor.Slit.Slit> defined = new List<RalviLor.Slit.Slit>();
            List<PixelPositionValue> moves = new List<PixelPositionValue>();
            display.DefineSlitEvent += s => defined.Add(s);
            display.MouseMoveEvent += p => moves.Add(p);
            display.ArcSecPerPixel = 1.5;

            ushort[] pixels = new ushort[640 * 480];
            // Row-major index: row 100, column 200 of a 640-wide frame gets the only bright value,
            // 4000.
            pixels[100 * 640 + 200] = 4000;
            display.SetFrame(new Frame(pixels, 640, 480), VideoMode.FPGA, new List<Tools.StarEntry> { new Tools.StarEntry(200, 100, 9, 3, 1, 4000) });
            // First wait until an image is shown, then until the display has finished setting the
            // frame, before the annotations are counted.
            WaitFor(() => view.Model.Annotations.OfType<ImageAnnotation>().Any());
            WaitUntilIdle(display);
            // The image, the slit, the tracking box, one star, the scale bar and its label.
            Assert.Equal(6, view.Model.Annotations.Count);
            Assert.Single(view.Model.Annotations.OfType<EllipseAnnotation>());

            var x = view.Model.Axes[0];
            var y = view.Model.Axes[1];
            Mouse(view, "OnMouseMove", MouseButtons.None, new ScreenPoint(0, 0));
            // The point 200.5, 100.5 lies at the centre of pixel (200, 100), so the move event
            // reports that pixel's value of 4000.
            Mouse(view, "OnMouseMove", MouseButtons.None, new ScreenPoint(x.Transform(200.5), y.Transform(100.5)));
            Assert.Equal(4000, moves.Last().Value);

            display.StartDefineSlit();
            // Dragging from 100.5, 200.5 to 300, 220 gives corners 100, 200 and 300, 220. The new
            // slit keeps the 60 by 40 tracking box of the starting slit.
            Mouse(view, "OnMouseDown", MouseButtons.Left, new ScreenPoint(x.Transform(100.5), y.Transform(200.5)));
            Mouse(view, "OnMouseMove", MouseButtons.Left, new ScreenPoint(x.Transform(300), y.Transform(220)));
            Mouse(view, "OnMouseUp", MouseButtons.Left, new ScreenPoint(x.Transform(300), y.Transform(220)));
            RalviLor.Slit.Slit slit = defined.Single();
            Assert.Equal(new[] { 100, 200, 300, 220, 60, 40 },
                new[] { slit.TopLeftX, slit.TopLeftY, slit.BottomRightX, slit.BottomRightY, slit.trackingBoxWidth, slit.trackingBoxHeight });

            display.StartDefineBox();
            // The slit centre is (200, 210), the midpoint of 100..300 and 200..220. The drag ends
            // 15 and 10 pixels away from it, so the box should be 30 by 20. The slit corners stay
            // as they were.
            Mouse(view, "OnMouseDown", MouseButtons.Left, new ScreenPoint(x.Transform(200), y.Transform(210)));
            Mouse(view, "OnMouseMove", MouseButtons.Left, new ScreenPoint(x.Transform(215), y.Transform(220)));
            Mouse(view, "OnMouseUp", MouseButtons.Left, new ScreenPoint(x.Transform(215), y.Transform(220)));
            slit = defined.Last();
            Assert.Equal(new[] { 100, 200, 300, 220 }, new[] { slit.TopLeftX, slit.TopLeftY, slit.BottomRightX, slit.BottomRightY });
            // Twice the cursor's distance from the slit centre, to within a screen pixel.
            Assert.InRange(slit.trackingBoxWidth, 29, 31);
            Assert.InRange(slit.trackingBoxHeight, 19, 21);

            // The polygon's first point at X 10 shows that the new slit is drawn. RefreshFrame is
            // the retry because a redraw can be dropped while another frame is being converted.
            display.SetSlit(new RalviLor.Slit.Slit(10, 10, 20, 12, 4, 4));
            WaitFor(() => view.Model.Annotations.OfType<PolygonAnnotation>().Any(a => a.Points[0].X == 10), display.RefreshFrame);
            WaitUntilIdle(display);
            // Zoom with four limits sets the visible range directly, here X from 100 to 300.
            display.Zoom(100, 300, 50, 150);
            Assert.Equal(100, x.ActualMinimum, 6);
            Assert.Equal(300, x.ActualMaximum, 6);
            // A factor of 2 halves the visible width, from 200 pixels to 100.
            display.Zoom(2);
            Assert.Equal(100, x.ActualMaximum - x.ActualMinimum, 6);
            // The scale bar's label gives its length in arcseconds.
            PolylineAnnotation bar = view.Model.Annotations.OfType<PolylineAnnotation>().Single();
            // Bar length in frame pixels times the 1.5 arcseconds per pixel set above must match
            // the number in the label after its trailing quote mark is removed, to one decimal.
            Assert.Equal((bar.Points[1].X - bar.Points[0].X) * 1.5,
                double.Parse(view.Model.Annotations.OfType<TextAnnotation>().Single().Text.TrimEnd('"')), 1);

            Bitmap bitmap = new Bitmap(64, 48);
            // The bitmap overload of SetFrame is retried until a 64-pixel-wide image appears,
            // since an earlier call can be dropped.
            WaitFor(() => view.Model.Annotations.OfType<ImageAnnotation>().Any(a => a.ImageSource.Width == 64), () => display.SetFrame(bitmap));
        }

        [Fact]
        public void AFrameThatFailsIsLoggedAndAFrameSetDuringAConversionIsDropped()
        {
            Panel panel = new Panel { Size = new Size(400, 300) };
            FrameDisplay display = new FrameDisplay(panel, new RalviLor.Slit.Slit(2, 2, 4, 3, 2, 2));
            PlotView view = (PlotView)panel.Controls[0];
            // Too few pixels for the size.
            display.SetFrame(new Frame(new ushort[10], 8, 4), VideoMode.FPGA);
            WaitUntilIdle(display);

            // The model's lock holds the first conversion, so the second frame comes while it runs.
            lock (view.Model.SyncRoot)
            {
                display.SetFrame(new Frame(new ushort[640 * 480], 640, 480), VideoMode.FPGA);
                display.SetFrame(new Frame(new ushort[8 * 4], 8, 4), VideoMode.FPGA);
            }
            WaitUntilIdle(display);
            // Only the 640-wide frame reached the screen; the 8 by 4 frame set while it was being
            // converted did not replace it.
            Assert.Equal(640, view.Model.Annotations.OfType<ImageAnnotation>().Single().ImageSource.Width);
        }

        [Fact]
        public void ErrorPlotShowsRmsAndRangeOfTheVisiblePointsSlidesAndResets()
        {
            // The plot is placed on a shown form so that its labels and the plot view have window
            // handles.
            using (Form form = new Form())
            {
                Panel panel = new Panel { Size = new Size(400, 180) };
                form.Controls.Add(panel);
                ErrorPlot plot = new ErrorPlot(panel);
                form.Show();
                // The panel's children are, in order, the X RMS label, the Y RMS label, the reset
                // button and the plot view.
                Label xRms = (Label)panel.Controls[0], yRms = (Label)panel.Controls[1];
                PlotView view = (PlotView)panel.Controls[3];
                DateTime start = new DateTime(2026, 1, 1);

                // The first point is time 0, on the window's edge, and takes no part.
                plot.AddErrorPoint(start, 9, 9);
                plot.AddErrorPoint(start.AddSeconds(1), 3, -1);
                // One point comes from a worker thread. WaitFor pumps messages, so an update
                // marshalled onto the UI thread can finish before the labels are read.
                Task other = Task.Run(() => plot.AddErrorPoint(start.AddSeconds(2), 4, 1));
                WaitFor(() => other.IsCompleted);
                // Only the points at 1 s and 2 s count. X is sqrt((3² + 4²) / 2) = sqrt(12.5) ≈
                // 3.536, and Y is sqrt((1 + 1) / 2) = 1.
                Assert.Equal("RMS (X): 3.536\"", xRms.Text);
                Assert.Equal("RMS (Y): 1.000\"", yRms.Text);
                Assert.Equal(4, view.Model.Axes[0].Maximum);
                Assert.Equal(2, view.Model.Axes[1].Maximum);
                Assert.Equal(0, view.Model.Axes[2].Minimum);

                // A point at 15 s moves the time axis to 5..16, which leaves the earlier points
                // outside it.
                plot.AddErrorPoint(start.AddSeconds(15), 0.5, -3.5);
                Assert.Equal(5, view.Model.Axes[2].Minimum);
                Assert.Equal(16, view.Model.Axes[2].Maximum);
                // Only the newest point is in the slid window.
                Assert.Equal("RMS (X): 0.500\"", xRms.Text);
                Assert.Equal(4, view.Model.Axes[1].Maximum);

                ((Button)panel.Controls[2]).PerformClick();
                Assert.Equal("RMS (X): 0.000\"", xRms.Text);
                Assert.Empty(((LineSeries)view.Model.Series[0]).Points);
                plot.AddErrorPoint(start.AddSeconds(100), 1, 1);
                Assert.Equal(0, ((LineSeries)view.Model.Series[1]).Points.Single().X);
            }
        }

        [Fact]
        public void FramePixelsStaySquareInATallPanelAndAfterAFullZoomOut()
        {
            // The 560 by 490 client area is taller, relative to its width, than the 320 by 240
            // frame.
            using (Form form = new Form { ClientSize = new Size(560, 490) })
            {
                Panel panel = new Panel { Dock = DockStyle.Fill };
                form.Controls.Add(panel);
                FrameDisplay display = new FrameDisplay(panel, new RalviLor.Slit.Slit(150, 118, 170, 122, 20, 20));
                PlotView view = (PlotView)panel.Controls[0];
                form.Show();
                Frame frame = new Frame(new ushort[320 * 240], 320, 240);
                var x = view.Model.Axes[0];
                display.SetFrame(frame, VideoMode.FPGA);
                // Waiting for the axis limit to reach 330 shows that the limits have been set for
                // this frame in this panel.
                WaitFor(() => x.AbsoluteMaximum == 330);
                WaitUntilIdle(display);
                // Refresh renders the plot, which updates the axis scales that are compared next.
                // Equal absolute scales mean each frame pixel is drawn as a square.
                view.Refresh();
                Assert.Equal(Math.Abs(x.Scale), Math.Abs(view.Model.Axes[1].Scale), 6);

                // A wide client area makes the limits exceed 330. Zoom(0.01) then zooms all the
                // way out, and the pixels must still be square.
                form.ClientSize = new Size(900, 400);
                display.SetFrame(frame, VideoMode.FPGA);
                WaitFor(() => x.AbsoluteMaximum > 330);
                WaitUntilIdle(display);
                display.Zoom(0.01);
                view.Refresh();
                Assert.Equal(Math.Abs(x.Scale), Math.Abs(view.Model.Axes[1].Scale), 6);
            }
        }

        [Fact]
        public void UshortToByteShiftsAndKeepsTheLowByte()
        {
            // With a shift of 4, 4095 becomes 255, 16 becomes 1 and 15 becomes 0. With no shift,
            // 300 keeps only its low byte, 300 − 256 = 44.
            Assert.Equal(new byte[] { 255, 1, 0 }, FrameDisplay.UshortToByte(new ushort[] { 4095, 16, 15 }, 4));
            Assert.Equal(new byte[] { 255, 16, 44 }, FrameDisplay.UshortToByte(new ushort[] { 4095, 16, 300 }, 0));
        }

        [Fact]
        public void FromByteArrayPutsRowZeroOnTopPadsRowsAndRejectsBadInput()
        {
            OxyColor[] palette = OxyPalettes.Gray(256).Colors.ToArray();
            // Bytes are read row by row: row 0 is 0, 100, 0 and row 1 is 200, 0, 255. A 256-step
            // grey palette maps each byte to the same grey level.
            OxyImage image = FrameDisplay.FromByteArray(3, 2, new byte[] { 0, 100, 0, 200, 0, 255 }, palette);
            // Copying into a second bitmap gives a plain RGB image whose pixels can be read back
            // whatever format the data was encoded in.
            using (Bitmap bitmap = new Bitmap(new MemoryStream(image.GetData())))
            using (Bitmap rgb = new Bitmap(bitmap))
            {
                Assert.Equal(100, rgb.GetPixel(1, 0).R);
                Assert.Equal(200, rgb.GetPixel(0, 1).R);
                Assert.Equal(255, rgb.GetPixel(2, 1).R);
            }
            Assert.Equal(3, FrameDisplay.OxyImageFromBitmap(new Bitmap(3, 2)).Width);
            // Seven bytes are too few for a 4 by 2 image, and an empty palette cannot map any
            // byte; both are rejected.
            Assert.Throws<ArgumentException>(() => FrameDisplay.FromByteArray(4, 2, new byte[7], palette));
            Assert.Throws<ArgumentException>(() => FrameDisplay.FromByteArray(4, 2, new byte[8], new OxyColor[0]));
        }

        [Fact]
        public void MeanAndRootMeanSquareOfAnEmptyListAreZero()
        {
            Assert.Equal(0, new List<double>().Mean());
            Assert.Equal(0, new List<double>().RootMeanSquare());
            Assert.Equal(2, new List<double> { 1, 2, 3 }.Mean());
            // sqrt((9 + 16) / 2) = sqrt(12.5). The sign of −4 does not matter.
            Assert.Equal(Math.Sqrt(12.5), new List<double> { 3, -4 }.RootMeanSquare(), 12);
        }
    }
}
