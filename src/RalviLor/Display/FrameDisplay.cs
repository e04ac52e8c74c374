using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.WindowsForms;
using RalviLor.Tools;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Devices = RalviLor.Devices;
using HorizontalAlignment = OxyPlot.HorizontalAlignment;
using TickStyle = OxyPlot.Axes.TickStyle;

namespace RalviLor.Display
{
    using Slit = RalviLor.Slit.Slit;

    /// <summary>
    /// Wraps an OxyPlot view inside a WinForms panel and draws one guide-camera frame per update,
    /// with the slit, tracking box, stars and a scale bar on top. Image pixels map 1:1 to data
    /// units on both axes, with row 0 at the top.
    /// </summary>
    public class FrameDisplay
    {
        /// <summary>
        /// Used only to label the scale bar. At the default of 0 the label reads 0.0".
        /// </summary>
        public double ArcSecPerPixel { get; set; }

        public delegate void MouseMove(PixelPositionValue ppv);
        public delegate void DefineSlit(Slit newSlit);
        public event MouseMove MouseMoveEvent;
        public event DefineSlit DefineSlitEvent;

        private Panel plotPanel;
        private PlotView plot;  // From OxyPlot
        private Devices.Frame currentImage = null;
        private Devices.VideoMode tempVideoMode;
        private bool defineSlit = false;
        private bool defineBox = false;
        private Slit slit = null;
        private List<StarEntry> StarList = new List<StarEntry>();
        private object syncObject = new object();

        /// <summary>
        /// An OxyPlot.WindowsForms control that displays the image in WinSpec32 style.
        /// </summary>
        /// <param name="panel">The panel (type Control) that contains the plot.</param>
        /// <param name="slit">The slit associated with the plot.</param>
        public FrameDisplay(Panel panel, Slit slit)
        {
            this.plotPanel = panel;
            this.slit = slit;
            plotPanel.Controls.Add(this.plot);
            // create axes, annotations.
            PreparePlot();
            //  set mouseEnter event handler to bring this plot forward.
            plot.Model.MouseEnter += new EventHandler<OxyMouseEventArgs>(Model_MouseEnter);
        }

        private void Model_MouseEnter(object sender, OxyMouseEventArgs e)
        {
            // Focus is taken only when this plot's window is the active form. Hovering over a plot
            // in a background window leaves focus where it is.
            if (Form.ActiveForm == plotPanel.TopLevelControl)
                plot.Focus();
        }

        public void SetSlit(Slit slit)
        {
            this.slit = slit;
        }

        public void SetFrame(Bitmap bitmap)
        {
            // Wraps the bitmap as a frame and shows it in NOFPGA mode. The zoom factor just below
            // 1 zooms out very slightly.
            Devices.Frame frame = new Devices.Frame(bitmap);
            SetFrame(frame, Devices.VideoMode.NOFPGA);
            tempVideoMode = Devices.VideoMode.NOFPGA;
            currentImage = frame;
            Zoom(0.9999);
            RefreshFrame();
        }

        public void StartDefineSlit()
        {
            defineSlit = true;
        }

        public void StartDefineBox()
        {
            defineBox = true;
        }

        private bool settingFrame = false;

        /// <summary>
        /// Sets the PlotModel for our plotView, with image, annotations.
        /// </summary>
        /// <param name="frame">Frame to show.</param>
        /// <param name="videoMode">Video mode Algorithm enume.</param>
        /// <param name="starList">List of stars to annotate.</param>
        public void SetFrame(Devices.Frame frame, Devices.VideoMode videoMode, List<StarEntry> starList = null)
        {
            if (frame == null)
                return;
            // A frame that arrives while a conversion is running is dropped, not queued. The flag
            // is checked and set under the lock, so only one conversion runs at a time.
            lock (syncObject)
            {
                if (settingFrame)
                {
                    return;
                }
                settingFrame = true;
            }

            // The conversion runs on a thread-pool task, so this call returns before the image is
            // shown.
            Task.Factory.StartNew(() => DoSetFrame(frame, videoMode, starList))
                .ContinueWith(tsk =>
                {
                    // The continuation runs only on fault, so Exception is never null here.
                    // Returning true marks every inner exception as handled, so the failure is
                    // logged and nothing is rethrown; the next frame is shown again.
                    settingFrame = false;
                    AggregateException flatten = tsk.Exception.Flatten();
                    flatten.Handle(ex =>
                    {
                        Logger.WriteLine("UI", "[UI002b] " + ex.Message);
                        return true;
                    });
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private void DoSetFrame(Devices.Frame frame, Devices.VideoMode videoMode, List<StarEntry> starList = null)
        {
            // This is replaced even with null. RefreshFrame passes null, so the star circles
            // disappear on the next refresh.
            StarList = starList;
            OxyColor[] colors = OxyPalettes.Gray(256).Colors.ToArray();
            tempVideoMode = videoMode;
            // Only the FPGA mode shifts right by 4. Any other mode not listed here leaves the
            // displayed image unchanged but still replaces currentImage.
            if (videoMode == Devices.VideoMode.FPGA)
            {
                // convert frame.Pixels to byte[] with color offset set to 4.
                byte[] frameBytes = UshortToByte(frame.Pixels, 4);
                OxyImage image = FromByteArray(frame.Width, frame.Height, frameBytes, colors);
                SetImage(image);
            }
            else if (videoMode == Devices.VideoMode.NOFPGA) // NO_FPGA
            {
                // convert frame.Pixels to byte[] with color offset 0
                byte[] frameBytes = UshortToByte(frame.Pixels, 0);
                OxyImage image = FromByteArray(frame.Width, frame.Height, frameBytes, colors);
                SetImage(image);
            }
            else if (videoMode == Devices.VideoMode.NO_OFFSET)
            {
                // convert frame.Pixels to byte[] with color offset 0
                byte[] frameBytes = UshortToByte(frame.Pixels, 0);
                OxyImage image = FromByteArray(frame.Width, frame.Height, frameBytes, colors);
                SetImage(image);
            }
            currentImage = frame;

            // Reset here on normal completion; if a step above throws, SetFrame's fault handler
            // resets it.
            settingFrame = false;
        }

        /// <summary>
        /// Refresh the current frame with a new set of frame information.
        /// </summary>
        public void RefreshFrame()
        {
            SetFrame(currentImage, tempVideoMode, null);
        }

        #region Create Indexed Images

        /// <summary>
        /// Convert from an ushort[] object to a byte[] object.
        /// Does not affect width, height, or bits per pixel settings of a 
        /// Frame. Simply converts ushort values to corresponding byte values.
        /// Used for coloring the image to fit a certain palette.
        /// </summary>
        /// <param name="input">input, ushort array of pixels.</param>
        /// <param name="shift">how much to shift the input data right.  Set to 4 for the FPGA video mode</param>
        /// <returns>byte[] object containing all the pixel data.</returns>
        public static unsafe byte[] UshortToByte(ushort[] input, int shift)
        {
            byte[] returnData = new byte[input.Length];
            // Pinning keeps the garbage collector from moving the array while the raw pointer
            // walks it.
            fixed (ushort* start = input)
            {
                ushort* ptr = start;
                for (int i = 0; i < returnData.Length; i++)
                {
                    returnData[i] = (byte)(*ptr++ >> shift);
                }
            }

            return returnData;
        }

        #region Bitmap Methods

        /// <summary>
        /// Write a BITMAPINFOHEADER to a binary writer.
        /// </summary>
        /// <param name="w">The BinaryWriter object we will write to.</param>
        /// <param name="width">Image width.</param>
        /// <param name="height">Image height.</param>
        /// <param name="bitsPerPixel">Bits per pixel in the image.</param>
        /// <param name="length">The size of the image data (in bytes).</param>
        /// <param name="dpi">Plot resolution of the image, in dots per inch.</param>
        /// <param name="colors">Number of colors in the image.  Default value 0 is for infinite colors.</param>
        public static void WriteBitmapInfoHeader(BinaryWriter w, int width, int height, int bitsPerPixel, int length, int dpi, int colors = 0)
        {
            // Converts DPI to the pixels-per-metre unit the header uses. At 96 dpi this is 96 /
            // 0.0254 = 3779.
            uint dotsPerMeter = (uint)(dpi / 0.0254);
            w.Write(40u); // BITMAPINFOHEADER.biSize, Specifies the number of bytes required by the structure. 
            w.Write((uint)width); // BITMAPINFOHEADER.biWidth, Specifies the width of the bitmap, in pixels.
            w.Write((uint)height); // BITMAPINFOHEADER.biHeight, Specifies the height of the bitmap, in pixels.
            w.Write((ushort)1); // BITMAPINFOHEADER.biPlanes, Specifies the number of planes for the target device. This value must be set to 1.
            w.Write((ushort)bitsPerPixel); // BITMAPINFOHEADER.biBitCount, Specifies the number of bits per pixel. This value must be 1, 4, 8, 16, 24, or 32.
            w.Write((uint)0); // BITMAPINFOHEADER.Compression
                              // The type of compression for a compressed bottom-up bitmap (top-down DIBs
                              // cannot be compressed). This member can be one of the following values:
                              // BI_RGB           0   An uncompressed format.
                              // BI_RLE8          1   A run-length encoded (RLE) format for bitmaps with 8 bits per pixel.
                              // BI_RLE4          2   An RLE format for bitmaps with 4 bits per pixel.
                              // BI_BITFIELDS     3   Specifies that the bitmap is not compressed and that the color table consists of three DWORD color masks
                              // BI_JPEG          4   Indicates that the image is a JPEG image.
                              // BI_PNG           5   Indicates that the image is a PNG image.
            w.Write((uint)length); // BITMAPINFOHEADER.ImageSize, Specifies the size, in bytes, of the image. This 
                                   // can be set to 0 for BI_RGB bitmaps.
            w.Write(dotsPerMeter); // BITMAPINFOHEADER.biXPelsPerMeter, Specifies the horizontal resolution, in pixels per meter,
                                   // of the target device for the bitmap.
            w.Write(dotsPerMeter); // BITMAPINFOHEADER.biYPelsPerMeter, Specifies the vertical resolution, in pixels per meter, 
                                   // of the target device for the bitmap.        
            w.Write((uint)colors); // BITMAPINFOHEADER.biClrUsed, Specifies the number of color indices in the color table 
                                   // that are actually used by the bitmap. This will be 0 unless 
                                   // the image is paletted.
            w.Write((uint)colors); // BITMAPINFOHEADER.biClrImportant, Specifies the number of color indices that are considered
                                   // important for displaying the bitmap.
        }

        /// <summary>
        /// Create a bitmap image from an array of pixel values.
        /// </summary>
        /// <param name="width">Width of the image, in pixels.</param>
        /// <param name="height">Height of the image, in pixels.</param>
        /// <param name="indexedPixelData">The pixel data - the color numbers (i.e. (0-255), not RGB values)</param>
        /// <param name="palette">Defined palette.</param>
        /// <param name="dpi">Resolution in dots per inch.</param>
        /// <returns>OxyImage containing the defined bitmap.</returns>
        public static OxyImage FromByteArray(int width, int height, byte[] indexedPixelData, OxyColor[] palette, int dpi = 96)
        {
            // Exactly one palette index is needed per pixel. A 640 x 480 frame needs 307200 bytes.
            if (indexedPixelData.Length != width * height)
            {
                throw new ArgumentException("Length of data is not correct.", "indexedPixelData");
            }

            if (palette.Length == 0)
            {
                throw new ArgumentException("Palette not defined.", "palette");
            }

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // BMP rows are padded to a multiple of 4 bytes.
            int stride = (width + 3) / 4 * 4;
            // 14-byte file header plus 40-byte BITMAPINFOHEADER plus 4 bytes per palette entry.
            // For a 256-colour palette that is 54 + 1024 = 1078 bytes.
            int dataOffset = (14 + 40) + 4 * palette.Length;
            int fileSize = dataOffset + stride * height;
            w.Write((byte)'B');
            w.Write((byte)'M');
            w.Write((uint)fileSize);
            w.Write((ushort)0); // reserved 1
            w.Write((ushort)0); // reserved 2
            w.Write((uint)dataOffset); // Bitmap data offset

            // The height is written as positive, so the data is read bottom-up and row 0 ends up
            // as the bottom row of the bitmap.
            WriteBitmapInfoHeader(w, width, height, 8, stride * height, dpi, palette.Length);

            // BMP palette entries are stored as blue, green, red, then a reserved byte, so the
            // order here must not change.
            foreach (OxyColor color in palette)
            {
                // write the palette colors (only the blue, green, red and alpha values are used)
                w.Write(color.B);
                w.Write(color.G);
                w.Write(color.R);
                w.Write(color.A);
            }
            for (int row = 0; row < height; row++) // write the palette indices
            {
                w.Write(indexedPixelData, row * width, width);
                w.Write(new byte[stride - width]);
            }
            Bitmap bmp = new Bitmap(ms);
            // Rotate180FlipX is the same as a vertical flip. It undoes the bottom-up storage so
            // that row 0 of the frame becomes the top row again.
            bmp.RotateFlip(RotateFlipType.Rotate180FlipX);
            var output = new MemoryStream();
            // The flipped bitmap is encoded again so that OxyImage gets the corrected orientation
            // as BMP bytes.
            bmp.Save(output, System.Drawing.Imaging.ImageFormat.Bmp);
            bmp.Dispose();
            return new OxyImage(output.ToArray());
        }

        #endregion

        #endregion

        #region Create FrameView, with abort crosshair event modification

        private bool plotPrepared = false;

        private void PreparePlot()
        {
            plot = new PlotView();
            plot.Model = new PlotModel();
            // A Cartesian plot keeps the x and y scales equal. UpdateScale relies on this when it
            // uses the x-axis scale for vertical distances too.
            plot.Model.PlotType = PlotType.Cartesian;
            plot.Dock = DockStyle.Fill;
            plot.Model.PlotMargins = new OxyThickness(0, 0, 0, 0);
            // No padding either: SetImage fits the axes to the plot's whole size.
            plot.Model.Padding = new OxyThickness(0);

            var xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                StartPosition = 0,
                EndPosition = 1,
                Key = "x",
                MajorGridlineColor = OxyColors.Black,
                MinorGridlineColor = OxyColors.Black,
                TickStyle = TickStyle.None,
                TicklineColor = OxyColors.Black,
                TextColor = OxyColors.Transparent,
                FontSize = 10,
                StringFormat = ""
            };
            // The axes must stay in this order. Other code reaches them as Axes[0] (x) and Axes[1]
            // (y).
            plot.Model.Axes.Add(xAxis);

            var yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Key = "y",
                StartPosition = 1,
                EndPosition = 0,
                TicklineColor = OxyColors.Black,
                TickStyle = TickStyle.None,
                TextColor = OxyColors.Transparent,
                StringFormat = "",
                FontSize = 10,
            };
            plot.Model.Axes.Add(yAxis);

            plotPanel.Controls.Add(plot);

            // box used for new slit definition
            RectangleAnnotation ra1 = null;

            // box used for tracking box redefinition
            RectangleAnnotation box1 = null;

            // Fires after every plot update, so the scale bar follows each pan and zoom.
            plot.Model.Updated += (s, e) =>
            {
                UpdateScale();
            };

            // define mouse down event.
            plot.Model.MouseDown += (s, e) =>
            {
                // The slit drag takes priority. If both define flags are set, the slit is defined
                // first and the box flag waits for a later drag.
                if (defineSlit)
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        ra1 = new RectangleAnnotation();
                        ra1.Layer = AnnotationLayer.AboveSeries;
                        ra1.StrokeThickness = 1;
                        ra1.Stroke = OxyColor.FromRgb(255, 0, 0);
                        ra1.Fill = OxyColors.Transparent;
                        // The drag starts as a zero-size rectangle at the floored data position
                        // under the cursor.
                        ra1.MinimumX = Math.Floor(Axis.InverseTransform(e.Position, xAxis, yAxis).X);
                        ra1.MinimumY = Math.Floor(Axis.InverseTransform(e.Position, xAxis, yAxis).Y);
                        ra1.MaximumX = Math.Floor(Axis.InverseTransform(e.Position, xAxis, yAxis).X);
                        ra1.MaximumY = Math.Floor(Axis.InverseTransform(e.Position, xAxis, yAxis).Y);
                        plot.Model.Annotations.Add(ra1);
                        plot.Model.InvalidatePlot(true);
                        // Marking the event handled stops OxyPlot's own mouse handling, such as
                        // panning, during the drag.
                        e.Handled = true;
                    }
                }
                else if (defineBox)
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        box1 = new RectangleAnnotation();
                        box1.Layer = AnnotationLayer.AboveSeries;
                        box1.StrokeThickness = 1;
                        box1.Stroke = OxyColor.FromRgb(255, 0, 0);
                        box1.Fill = OxyColors.Transparent;

                        // center coordinates of the slit:
                        double xCenter = slit.xCenterCoordinate;
                        double yCenter = slit.yCenterCoordinate;

                        // The tracking box always stays centred on the slit centre. It starts 2
                        // units wide and tall, and only the drag distance changes it.
                        box1.MinimumX = xCenter - 1;
                        box1.MinimumY = yCenter - 1;
                        box1.MaximumX = xCenter + 1;
                        box1.MaximumY = yCenter + 1;
                        plot.Model.Annotations.Add(box1);
                        plot.Model.InvalidatePlot(true);
                        e.Handled = true;
                    }
                }

            };

            plot.Model.MouseMove += (s, e) =>
            {
                if (defineSlit)
                {
                    if (ra1 != null)
                    {
                        ra1.MaximumX = Math.Round(Axis.InverseTransform(e.Position, xAxis, yAxis).X);
                        ra1.MaximumY = Math.Round(Axis.InverseTransform(e.Position, xAxis, yAxis).Y);
                        plot.Model.InvalidatePlot(true);
                        e.Handled = true;
                    }
                }
                else if (defineBox)
                {
                    if (box1 != null)
                    {
                        // The cursor's distance from the centre becomes the half-width. A cursor
                        // 12.7 units right of the centre gives a box 25.4 wide, which is stored as
                        // 25.
                        double xDiff = Math.Abs(Axis.InverseTransform(e.Position, xAxis, yAxis).X - slit.xCenterCoordinate);
                        double yDiff = Math.Abs(Axis.InverseTransform(e.Position, xAxis, yAxis).Y - slit.yCenterCoordinate);

                        double xCenter = slit.xCenterCoordinate;
                        double yCenter = slit.yCenterCoordinate;

                        box1.MinimumX = xCenter - xDiff;
                        box1.MinimumY = yCenter - yDiff;
                        box1.MaximumX = xCenter + xDiff;
                        box1.MaximumY = yCenter + yDiff;
                        plot.Model.InvalidatePlot(true);
                        e.Handled = true;
                    }
                }
                else
                {
                    // display mouse position
                    if (currentImage == null)
                        return;
                    double x = plot.Model.Axes[0].InverseTransform(e.Position.X);
                    double y = plot.Model.Axes[1].InverseTransform(e.Position.Y);
                    // The bounds check keeps GetPixel inside the frame. Outside the image, no
                    // event is raised.
                    if (x >= 0 && y >= 0 && x < currentImage.Width && y < currentImage.Height)
                    {
                        ushort p = currentImage.GetPixel((int)x, (int)y);
                        // A handler must be attached before the mouse moves over an image, because
                        // the event is raised without a null check.
                        MouseMoveEvent(new PixelPositionValue(x + .5, y + .5, p));
                    }
                }
            };

            plot.Model.MouseUp += (s, e) =>
            {
                if (defineSlit)
                {
                    if (ra1 != null)
                    {
                        plot.Model.Annotations.Remove(ra1);
                        // get data for new slit
                        double xMin = Math.Min(ra1.MaximumX, ra1.MinimumX);
                        double yMin = Math.Min(ra1.MaximumY, ra1.MinimumY);
                        double xMax = Math.Max(ra1.MaximumX, ra1.MinimumX);
                        double yMax = Math.Max(ra1.MaximumY, ra1.MinimumY);
                        ra1 = null;
                        e.Handled = true;
                        defineSlit = false;
                        // define new slit
                        //  keep track width & height from previous slit
                        Slit newSlit = new Slit((int)xMin, (int)yMin, (int)xMax, (int)yMax, slit.trackingBoxWidth, slit.trackingBoxHeight);
                        slit = newSlit;
                        Logger.WriteLine("UI", "New slit: ("
                            + xMin.ToString() + ", " + yMin.ToString()
                            + ")  (" + xMax.ToString() + ", " + yMax.ToString() + ")");
                        plot.Model.InvalidatePlot(true);
                        // invoke slit replacement event
                        DefineSlitEvent(slit);
                        // and replot this
                        RefreshFrame();
                    }
                }
                else if (defineBox)
                {
                    if (box1 != null)
                    {
                        plot.Model.Annotations.Remove(box1);
                        e.Handled = true;
                        defineBox = false;
                        // redefine slit.
                        Slit newSlit = new Slit(slit.TopLeftX, slit.TopLeftY, slit.BottomRightX, slit.BottomRightY,
                            (int)(box1.MaximumX - box1.MinimumX), (int)(box1.MaximumY - box1.MinimumY));
                        box1 = null;
                        slit = newSlit;
                        plot.Model.InvalidatePlot(true);
                        // invoke new slit event
                        DefineSlitEvent(slit);
                        // repaint this
                        RefreshFrame();
                    }
                }
            };
            plotPrepared = true;
        }

        private PolylineAnnotation scaleAnnotation = null;
        private TextAnnotation scaleTextAnnotation = null;

        private void UpdateScale()
        {
            if (plotPrepared)
            {
                var xMax = plot.Model.Axes[0].ActualMaximum;
                var yMax = plot.Model.Axes[1].ActualMaximum;
                double scale = plot.Model.Axes[0].Scale;
                // Scale is screen pixels per data unit, so 15 / scale is 15 screen pixels
                // expressed in image pixels. The bar ends 15 screen pixels from the right edge and
                // from the maximum-y edge, and is 120 screen pixels long.
                double barEndX = xMax - 15 / scale;
                double barEndY = yMax - 15 / scale;
                double barLength = 120;
                // The label is ArcSecPerPixel * 120 / scale. With 0.5 arcsec per pixel and a scale
                // of 2, it reads 30.0".
                double barArcSec = ArcSecPerPixel * barLength / scale;
                // The annotations exist only after the first Annotate call, and each new frame
                // replaces them.
                if (scaleAnnotation != null)
                {
                    scaleAnnotation.Points[0] = new DataPoint(barEndX - barLength / scale, barEndY);
                    scaleAnnotation.Points[1] = new DataPoint(barEndX, barEndY);
                }
                if (scaleTextAnnotation != null)
                {
                    scaleTextAnnotation.TextHorizontalAlignment = HorizontalAlignment.Left;
                    scaleTextAnnotation.TextVerticalAlignment = VerticalAlignment.Bottom;
                    scaleTextAnnotation.Text = barArcSec.ToString("F1") + "\"";
                    scaleTextAnnotation.TextPosition = new DataPoint(barEndX - barLength / scale, barEndY);
                }
            }
        }

        /// <summary>
        /// Convert Drawing.Bitmap objec to OxyImage for PlotModel Image annotation
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public static OxyImage OxyImageFromBitmap(Bitmap image)
        {
            // The stream holds a BMP encoding of the bitmap. The caller keeps ownership of image.
            MemoryStream converted = new MemoryStream();
            // Save it to the MemoryStream
            image.Save(converted, System.Drawing.Imaging.ImageFormat.Bmp);
            return new OxyImage(converted.ToArray());
        }

        /// <summary>
        /// Show the specified image.
        /// </summary>
        /// <param name="image"></param>
        public void SetImage(OxyImage image)
        {
            if (image == null)
                return;

            // The axes and annotations are changed under the model's lock, so a render or mouse
            // event on the UI thread never sees them half changed.
            lock (plot.Model.SyncRoot)
            {
                // A Cartesian render fixes the axes' view. The one made before the first image (of an
                // empty plot) is dropped, so that the first image is fitted by the ranges below.
                if (!plot.Model.Annotations.OfType<ImageAnnotation>().Any())
                    plot.Model.ResetAllAxes();

                double imgRatio = (double)image.Width / image.Height;
                double frameRatio = (double)plot.Size.Width / plot.Size.Height;


                if (frameRatio > imgRatio)
                {
                    // The panel is relatively wider than the image, so y is fitted to the image height
                    // and x is widened to fill the panel, plus 10 units each side (10 / frameRatio for
                    // y, so the scales can stay equal). For a 640 x 480 image in a panel with ratio 2,
                    // x spans 320 ± 490, which is -170 to 810.
                    plot.Model.Axes[0].AbsoluteMinimum = image.Width / 2.0 - image.Height * frameRatio / 2 - 10;
                    plot.Model.Axes[0].AbsoluteMaximum = image.Width / 2.0 + image.Height * frameRatio / 2 + 10;
                    plot.Model.Axes[1].AbsoluteMinimum = -10 / frameRatio;
                    plot.Model.Axes[1].AbsoluteMaximum = image.Height + 10 / frameRatio;
                    plot.Model.Axes[1].Minimum = 0;
                    plot.Model.Axes[1].Maximum = image.Height;
                }
                else
                {
                    // The panel is relatively taller than the image, so x is fitted to the image width
                    // plus 10 units each side, and y is centred and widened to fill the panel, plus
                    // 10 / frameRatio each side.
                    plot.Model.Axes[0].AbsoluteMinimum = -10;
                    plot.Model.Axes[0].AbsoluteMaximum = image.Width + 10;
                    plot.Model.Axes[0].Minimum = -10;
                    plot.Model.Axes[0].Maximum = image.Width + 10;
                    plot.Model.Axes[1].AbsoluteMinimum = image.Height / 2.0 - image.Width / frameRatio / 2 - 10 / frameRatio;
                    plot.Model.Axes[1].AbsoluteMaximum = image.Height / 2.0 + image.Width / frameRatio / 2 + 10 / frameRatio;
                }
                Annotate(image);
            }

            plot.Model.InvalidatePlot(true);
        }

        /// <summary>
        /// Create the plot model, with all the annotations that we desire.
        /// </summary>
        /// <param name="image">Image to set.</param>
        private void Annotate(OxyImage image)
        {
            // Clearing also removes the previous frame's scale bar, stars and any rectangle still
            // being dragged. Everything shown is rebuilt from slit and StarList.
            plot.Model.Annotations.Clear();
            var annotations = plot.Model.Annotations;
            ImageAnnotation picture = new ImageAnnotation();
            picture.Tag = "image";
            picture.ImageSource = image;
            picture.Opacity = 1;
            // With interpolation off, each camera pixel is drawn as a sharp block, so the pixel
            // readout matches what is shown.
            picture.Interpolate = false;
            picture.X = new PlotLength(0, PlotLengthUnit.Data);
            picture.Y = new PlotLength(0, PlotLengthUnit.Data);
            picture.OffsetX = new PlotLength(0, PlotLengthUnit.Data);
            picture.OffsetY = new PlotLength(0, PlotLengthUnit.Data);
            // width is total, not individual pixels.
            // setting width will make the image that wide.
            picture.Width = new PlotLength(image.Width, PlotLengthUnit.Data);
            picture.HorizontalAlignment = HorizontalAlignment.Left;
            // Anchored with its top-left corner at the data origin, so pixel (0,0) sits at the
            // origin of the reversed y axis.
            picture.VerticalAlignment = VerticalAlignment.Top;
            annotations.Add(picture);

            PolygonAnnotation polygonSlit = new PolygonAnnotation();
            polygonSlit.Layer = AnnotationLayer.AboveSeries;
            polygonSlit.StrokeThickness = 1;
            polygonSlit.Stroke = OxyColor.FromRgb(255, 0, 0);
            polygonSlit.LineStyle = LineStyle.Solid;
            polygonSlit.Fill = OxyColors.Transparent;
            polygonSlit.Points.Add(new DataPoint(slit.xCenterCoordinate - slit.slitWidth / 2.0, slit.yCenterCoordinate - slit.slitHeight / 2.0));
            polygonSlit.Points.Add(new DataPoint(slit.xCenterCoordinate + slit.slitWidth / 2.0, slit.yCenterCoordinate - slit.slitHeight / 2.0));
            polygonSlit.Points.Add(new DataPoint(slit.xCenterCoordinate + slit.slitWidth / 2.0, slit.yCenterCoordinate + slit.slitHeight / 2.0));
            polygonSlit.Points.Add(new DataPoint(slit.xCenterCoordinate - slit.slitWidth / 2.0, slit.yCenterCoordinate + slit.slitHeight / 2.0));
            plot.Model.Annotations.Add(polygonSlit);

            #region Tracking Box
            PolygonAnnotation polygonTrackingBox = new PolygonAnnotation();
            polygonTrackingBox.Layer = AnnotationLayer.AboveSeries;
            polygonTrackingBox.StrokeThickness = 1;
            polygonTrackingBox.Stroke = OxyColor.FromRgb(255, 0, 0);
            polygonTrackingBox.LineStyle = LineStyle.Solid;
            polygonTrackingBox.Fill = OxyColors.Transparent;
            polygonTrackingBox.Points.Add(new DataPoint(slit.xCenterCoordinate - slit.trackingBoxWidth / 2.0, slit.yCenterCoordinate - slit.trackingBoxHeight / 2.0));
            polygonTrackingBox.Points.Add(new DataPoint(slit.xCenterCoordinate + slit.trackingBoxWidth / 2.0, slit.yCenterCoordinate - slit.trackingBoxHeight / 2.0));
            polygonTrackingBox.Points.Add(new DataPoint(slit.xCenterCoordinate + slit.trackingBoxWidth / 2.0, slit.yCenterCoordinate + slit.trackingBoxHeight / 2.0));
            polygonTrackingBox.Points.Add(new DataPoint(slit.xCenterCoordinate - slit.trackingBoxWidth / 2.0, slit.yCenterCoordinate + slit.trackingBoxHeight / 2.0));

            RectangleAnnotation ra = new RectangleAnnotation();
            ra.Layer = AnnotationLayer.AboveSeries;
            ra.StrokeThickness = 1;
            ra.Stroke = OxyColor.FromRgb(255, 0, 0);
            ra.Fill = OxyColors.Transparent;
            ra.MinimumX = slit.xCenterCoordinate - (slit.trackingBoxWidth / 2.0);
            ra.MinimumY = slit.yCenterCoordinate - (slit.trackingBoxHeight / 2.0);
            ra.MaximumX = slit.xCenterCoordinate + (slit.trackingBoxWidth / 2.0);
            ra.MaximumY = slit.yCenterCoordinate + (slit.trackingBoxHeight / 2.0);
            plot.Model.Annotations.Add(ra);
            #endregion

            #region Star List
            // draw stars, for autolocation
            if (StarList != null)
            {
                foreach (StarEntry se in StarList)
                {
                    EllipseAnnotation ea = new EllipseAnnotation();
                    ea.Layer = AnnotationLayer.AboveSeries;
                    ea.StrokeThickness = 1;
                    ea.Stroke = OxyColor.FromRgb(0, 255, 0);
                    ea.Fill = OxyColors.Transparent;
                    ea.Width = se.radius;
                    ea.Height = se.radius;
                    ea.X = se.xCoordinate;
                    ea.Y = se.yCoordinate;
                    plot.Model.Annotations.Add(ea);
                }
            }
            #endregion

            // value scale.
            scaleAnnotation = new PolylineAnnotation();
            scaleAnnotation.Color = OxyColor.FromRgb(255, 0, 0);
            scaleAnnotation.StrokeThickness = 2;
            scaleAnnotation.LineStyle = LineStyle.Solid;
            // These are placeholder points. UpdateScale overwrites both of them after the plot
            // updates.
            scaleAnnotation.Points.Add(new DataPoint(0, 0));
            scaleAnnotation.Points.Add(new DataPoint(0, 0));
            plot.Model.Annotations.Add(scaleAnnotation);
            scaleTextAnnotation = new TextAnnotation();
            scaleTextAnnotation.TextColor = OxyColor.FromRgb(255, 0, 0);
            scaleTextAnnotation.FontSize = 13;
            scaleTextAnnotation.TextHorizontalAlignment = HorizontalAlignment.Left;
            scaleTextAnnotation.TextVerticalAlignment = VerticalAlignment.Bottom;
            scaleTextAnnotation.StrokeThickness = 0;
            plot.Model.Annotations.Add(scaleTextAnnotation);
        }

        #endregion

        #region Zoom using OxyPlot methodology

        /// <summary>
        /// Zoom in or out, by changing the axes ranges.
        /// </summary>
        /// <param name="xMin">Left-most viewable pixel.</param>
        /// <param name="xMax">Right-most viewable pixel.</param>
        /// <param name="yMin">Bottom-most viewable pixel.</param>
        /// <param name="yMax">Top-most viewable pixel.</param>
        public void Zoom(double xMin, double xMax, double yMin, double yMax)
        {
            // The explicit axis ranges below set the final view. UpdateScale then runs again
            // because the scale has changed.
            plot.Model.ZoomAllAxes(100);
            plot.Model.Axes[0].Zoom(xMin, xMax);
            plot.Model.Axes[1].Zoom(yMin, yMax);
            plot.Refresh();
            plot.InvalidatePlot(true);
            UpdateScale();
        }

        public void Zoom(double scale)
        {
            // A factor above 1 zooms in and a factor below 1 zooms out, about the centre of each
            // axis.
            plot.Model.ZoomAllAxes(scale);
            plot.Refresh();
            plot.InvalidatePlot(true);
            UpdateScale();
        }

        #endregion


    }
}
