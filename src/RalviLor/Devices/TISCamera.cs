using System;

using TIS.Imaging;
using System.Windows.Forms;
using TIS.Imaging.VCDHelpers;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RalviLor.Tools;

namespace RalviLor.Devices
{
    /// <summary>
    /// Control method for TIS camera
    /// </summary>
    public enum TISControl
    {
        Stream,
        Snap
    }

    /// <summary>
    /// Sequence Types 
    /// 
    /// 1. IC Imaging Control only handles a limited list of pixelformats, namely:
    ///   - VCD_Y_8bit 
    ///     has same encoding as FORMAT_Y800, 8 Bit Y component, no U,V pixels
    ///   
    ///   - VCD_Y_12bit 
    ///     same as DirectShow FORMAT_Y16,  Format: 16 Bit wide, 12 significant lower bits Y component, no U,V pixels Range: (0..4095) [(0..0xFFF)]
    ///
    ///   - VCD_RBG24bit 
    ///         Format: 3 bytes, each 8 bit: RGB components in following order: B, G, R   
    ///
    /// 2. The Sink allows only Y8, Y16 or RGB24 Pixelformat.
    /// </summary>
    public enum TISVideoMode
    {
        TIS_12bit,
        TIS_8bit,
        TIS_RGB24bit,
    }

    public class TISCamera
    {
        /// <summary>
        /// Declared for finished exposures, but nothing in this class raises it.
        /// </summary>
        public delegate void ExposureDone(Frame frame);
        public delegate void ExposureGainModified(double exposure, int gain);
        TIS.Imaging.FrameHandlerSink sink;
        /// <summary>
        /// Raised by Connect, Configure, SetGain and SetAbsoluteExposure when a listener is attached.
        /// </summary>
        public event ExposureGainModified ExposureGainChanged;
        private bool isExposing = false;
        public bool isConnected = false;
        TISControl ControlMethod;
        public TISVideoMode videoMode { get; protected set; }
        //Parameters

        // Basics
        TIS.Imaging.ICImagingControl ic = new TIS.Imaging.ICImagingControl();
        TIS.Imaging.VCDHelpers.VCDSimpleProperty vdcProp;

        // Conversion for gain
        public int GainMax { get; protected set; }
        public int GainMin { get; protected set; }

        /// <summary>
        /// The current frame, updated every exposure.
        /// </summary>
        public Frame currentFrame;

        /// <summary>
        /// Opens the dialog for this camera.
        /// </summary>
        /// <returns></returns>
        public string ConfigureCamera()
        {
            DialogResult result = ic.ShowDeviceSettingsDialog();
            if (result == DialogResult.Cancel || result == DialogResult.Abort)
            {
                return null; //Exited without setting.
            }
            else
            {
                return SaveCameraConfigToString();
            }
        }

        public void TryCameraConfig(string config)
        {

        }

        public bool Connect(string cameraConfig, bool forceSettings = false)
        {
            // An empty or null configuration means the camera was never set up, so the caller
            // should open the dialog first.
            if (cameraConfig == null || cameraConfig == "")
            {
                return false;
            }

            try
            {
                ic.LoadDeviceState(cameraConfig, true);
            }
            catch
            {
                Logger.WriteLine("TIS", "Camera configuration is not valid, configure camera");

                return false;
            }
            // LoadDeviceState can succeed and still leave no usable device, for example when the
            // saved camera is unplugged.
            if (!ic.DeviceValid)
            {
                Logger.WriteLine("TIS", "Camera configuration is not valid");

                return false;
            }
            Logger.WriteLine("TIS", "Connected to " + ic.DeviceCurrent.Name);
            Logger.WriteLine("TIS", "Video format " + ic.VideoFormat);
            vdcProp = new VCDSimpleProperty(ic.VCDPropertyItems);

            // Check what Gain is available.            
            if (vdcProp.Available(TIS.Imaging.VCDIDs.VCDID_Gain))
            {
                // Switching off automatic.
                vdcProp.Automation[TIS.Imaging.VCDIDs.VCDID_Gain] = false;
                // The range is read after automatic gain is turned off, so it describes the manual
                // gain limits.
                GainMax = vdcProp.RangeMax(TIS.Imaging.VCDIDs.VCDID_Gain);
                GainMin = vdcProp.RangeMin(TIS.Imaging.VCDIDs.VCDID_Gain);
            }
            else
            {
                // If Gain is unavailable use Brightness instead.
                GainMin = 180;
                GainMax = 1023;
            }

            Logger.WriteLine("TIS", "Gain range: " + GainMin.ToString() + " to " + GainMax.ToString());
            // The stream has to stop before the sink and format can change.
            ic.LiveStop();
            string targetFormatString = ic.VideoFormat;
            // The sink's accepted subtype must match the device format, or the reader picked by
            // videoMode would misread the buffer.
            if (targetFormatString.Contains("Y16"))
            {
                videoMode = TISVideoMode.TIS_12bit;
                // A queue length of 1 keeps only the newest buffer, which is all
                // LastAcquiredBuffer needs.
                sink = new TIS.Imaging.FrameHandlerSink(forceFilterChain: false, queueLength: 1, acceptedMediaSubtypes: new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.Y16));
            }
            else if (targetFormatString.Contains("Y800"))
            {
                videoMode = TISVideoMode.TIS_8bit;
                sink = new TIS.Imaging.FrameHandlerSink(forceFilterChain: false, queueLength: 1, acceptedMediaSubtypes: new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.Y800));
            }
            else
            {
                if (targetFormatString.Contains("RGB24"))
                {
                    videoMode = TISVideoMode.TIS_RGB24bit;
                    sink = new TIS.Imaging.FrameHandlerSink(forceFilterChain: false, queueLength: 1, acceptedMediaSubtypes: new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.RGB24));
                }
                else
                {
                    Logger.WriteLine("TIS", "[TIS004] Unknown video format to sink");
                    return false;
                }
            }


            // Disable the overlay bitmap.
            ic.OverlayBitmapPosition = TIS.Imaging.PathPositions.None;

            // This is set on the new sink, before it is attached.
            sink.SinkModeRunning = true; // set sink to running, otherwise a LiveStop() will stop the sink!
            ic.LiveCaptureContinuous = false; // snapimage only1
            ic.LiveDisplay = false;
            ic.Sink = sink;
            // Live mode runs without display or continuous capture, so frames arrive only through
            // MemorySnapImage.
            ic.LiveStart();
            isConnected = true;
            // Listeners learn the actual exposure and gain after the device state is loaded.
            if (ExposureGainChanged != null)
                ExposureGainChanged(GetAbsoluteExposure(), GetGain());
            return true;
        }

        public void SaveCameraConfig(string fileName)
        {
            ic.SaveDeviceStateToFile(fileName);
        }
        public string SaveCameraConfigToString()
        {
            return ic.SaveDeviceState();
        }
        /// <summary>
        /// Shows the device settings dialog and restarts the camera with the chosen settings.
        /// </summary>
        public void Configure()
        {
            if (ic == null)
            {
                return;
            }
            if (!ic.DeviceValid)
            {
                return;
            }
            // Stops the stream so the dialog can change the format; the setup below repeats
            // Connect without reloading a configuration.
            ic.LiveStop();
            ic.ShowDeviceSettingsDialog();
            if (!ic.DeviceValid)
            {
                return;
            }

            vdcProp = new VCDSimpleProperty(ic.VCDPropertyItems);

            // Check what Gain is available.            
            if (vdcProp.Available(TIS.Imaging.VCDIDs.VCDID_Gain))
            {
                // Switching off automatic.
                vdcProp.Automation[TIS.Imaging.VCDIDs.VCDID_Gain] = false;
                GainMax = vdcProp.RangeMax(TIS.Imaging.VCDIDs.VCDID_Gain);
                GainMin = vdcProp.RangeMin(TIS.Imaging.VCDIDs.VCDID_Gain);
            }
            else
            {
                // If Gain is unavailable use Brightness instead.
                GainMin = 180;
                GainMax = 1023;
            }
            ic.LiveStop();
            string targetFormatString = ic.VideoFormat;
            if (targetFormatString.Contains("Y16"))
            {
                videoMode = TISVideoMode.TIS_12bit;
                sink = new TIS.Imaging.FrameHandlerSink(forceFilterChain: false, queueLength: 1, acceptedMediaSubtypes: new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.Y16));
            }
            else if (targetFormatString.Contains("Y800"))
            {
                videoMode = TISVideoMode.TIS_8bit;
                sink = new TIS.Imaging.FrameHandlerSink(forceFilterChain: false, queueLength: 1, acceptedMediaSubtypes: new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.Y800));
            }
            else
            {
                if (targetFormatString.Contains("RGB24"))
                {
                    videoMode = TISVideoMode.TIS_RGB24bit;
                    sink = new TIS.Imaging.FrameHandlerSink(forceFilterChain: false, queueLength: 1, acceptedMediaSubtypes: new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.RGB24));
                }
                else
                {
                    Logger.WriteLine("TIS", "[TIS004] Unknown video format to sink");
                    return;
                }
            }


            // Disable the overlay bitmap.
            ic.OverlayBitmapPosition = TIS.Imaging.PathPositions.None;

            sink.SinkModeRunning = true; // set sink to running, otherwise a LiveStop() will stop the sink!
            ic.LiveCaptureContinuous = false; // snapimage only1
            ic.LiveDisplay = false;
            ic.Sink = sink;
            ic.LiveStart();
            isConnected = true;
            if (ExposureGainChanged != null)
                ExposureGainChanged(GetAbsoluteExposure(), GetGain());
        }

        /// <summary>
        /// Disconnects from any open camera.
        /// </summary>
        public bool Disconnect()
        {
            ic.LiveStop();
            Logger.WriteLine("TIS", "Disconnected");

            isConnected = false;
            return true;
        }

        /// <summary>
        /// Sets the gain of the camera sensor
        /// </summary>
        /// <param name="gain"></param>
        public void SetGain(int gain)
        {
            VCDSimpleProperty vcdProp = new VCDSimpleProperty(ic.VCDPropertyItems);

            if (vcdProp.Available(TIS.Imaging.VCDIDs.VCDID_Gain))
            {
                vcdProp.Automation[VCDIDs.VCDID_Gain] = false;
                // The value is clamped to the device range, so listeners may be told a gain
                // different from the one requested.
                if (gain > vcdProp.RangeMax(VCDIDs.VCDID_Gain))
                {
                    gain = vcdProp.RangeMax(VCDIDs.VCDID_Gain);
                }
                else if (gain < vcdProp.RangeMin(VCDIDs.VCDID_Gain))
                {
                    gain = vcdProp.RangeMin(VCDIDs.VCDID_Gain);
                }
                vcdProp.RangeValue[VCDIDs.VCDID_Gain] = gain;
            }
            else
            {
                Logger.WriteLine("TIS", "Manual brightness not supported");
            }
            // Listeners are notified even when gain is unsupported and nothing changed.
            if (ExposureGainChanged != null)
                ExposureGainChanged(GetAbsoluteExposure(), GetGain());
        }

        /// <summary>
        /// Gets the camera gain.
        /// </summary>
        /// <returns>The gain</returns>
        public int GetGain()
        {
            if (ic != null)
            {
                VCDSimpleProperty vcdProp = new VCDSimpleProperty(ic.VCDPropertyItems);
                // Reads the gain without checking that it is available on this device.
                return vcdProp.RangeValue[VCDIDs.VCDID_Gain];
            }
            return 0;
        }

        /// <summary>
        /// Set the exposure time.
        /// </summary>
        /// <param name="Value">The exposure time in seconds.</param>
        public void SetAbsoluteExposure(double Value)
        {
            // Set the exposure time by absolute value.
            if (isConnected)
            {
                VCDAbsoluteValueProperty valueProp = (VCDAbsoluteValueProperty)ic.VCDPropertyItems.FindInterface(VCDIDs.VCDID_Exposure + ":" + VCDIDs.VCDElement_Value + ":" + VCDIDs.VCDInterface_AbsoluteValue);
                VCDSwitchProperty exposureAuto = (VCDSwitchProperty)ic.VCDPropertyItems.FindInterface(VCDIDs.VCDID_Exposure + ":" + VCDIDs.VCDElement_Auto + ":" + VCDIDs.VCDInterface_Switch);
                // Automatic exposure must be off, or the device would overwrite the value written
                // next.
                if (exposureAuto != null)
                    exposureAuto.Switch = false;

                // When the device has no absolute exposure interface, the value is ignored without
                // any error.
                if (valueProp != null)
                    valueProp.Value = Value;
            }
            else
            {
                throw new InvalidOperationException("[TIS007] Camera not connected.");
            }
            if (ExposureGainChanged != null)
                ExposureGainChanged(GetAbsoluteExposure(), GetGain());
        }

        /// <summary>
        /// Gets the exposure time of the camera.
        /// </summary>
        /// <returns>The exposure time in seconds.</returns>
        public double GetAbsoluteExposure()
        {
            if (isConnected)
            {
                VCDAbsoluteValueProperty valueProp = (VCDAbsoluteValueProperty)ic.VCDPropertyItems.FindInterface(VCDIDs.VCDID_Exposure + ":" + VCDIDs.VCDElement_Value + ":" + VCDIDs.VCDInterface_AbsoluteValue);

                if (valueProp != null)
                {
                    return valueProp.Value;
                }
            }
            // Returns 0 when disconnected or when the device has no absolute exposure interface.
            return 0;
        }

        /// <summary>
        /// Changes the absolute exposure time [value is multiplicitive]
        /// </summary>
        /// <param name="value">Factor the current exposure time is multiplied by.</param>
        ///  
        public void ChangeAbsoluteExposureTime(double value)
        {
            // Example: an exposure of 0.02 s with factor 1.5 becomes 0.03 s. When the current
            // value is 0, the result stays 0.
            SetAbsoluteExposure(GetAbsoluteExposure()*value);

        }

        /// <summary>
        /// Gets the latest image.
        /// </summary>
        /// <returns>The latest image</returns>
        private ushort[] LatestImage()
        {
            // Unlike LatestFrame, this helper does not check ControlMethod; it only picks the
            // reader that matches the sink format.
            if (videoMode == TISVideoMode.TIS_12bit)
            {
                return ReadY16PixelsAsUshort(sink.LastAcquiredBuffer);
            }
            else if (videoMode == TISVideoMode.TIS_8bit)
            {
                return ReadY800PixelsAsUshort(sink.LastAcquiredBuffer);
            }
            else if (videoMode == TISVideoMode.TIS_RGB24bit)
            {
                return ReadRGB24PixelsAsUshort(sink.LastAcquiredBuffer);
            }
            else
            {
                throw new InvalidOperationException("[TIS014] Unknown video format");
            }
        }

        /// <summary>
        /// Gets the latest frame.
        /// </summary>        
        /// <returns>The latest frame.</returns>
        public Frame LatestFrame()
        {
            // ControlMethod is never set in this class, so it keeps its default, Stream.
            if (ControlMethod == TISControl.Stream)
            {
                if (videoMode == TISVideoMode.TIS_12bit)
                {
                    currentFrame = new Frame(ReadY16PixelsAsUshort(sink.LastAcquiredBuffer), ic.ImageWidth, ic.ImageHeight);
                }
                else if (videoMode == TISVideoMode.TIS_8bit)
                {
                    currentFrame = new Frame(ReadY800PixelsAsUshort(sink.LastAcquiredBuffer), ic.ImageWidth, ic.ImageHeight);
                }
                else if (videoMode == TISVideoMode.TIS_RGB24bit)
                {
                    currentFrame = new Frame(ReadRGB24PixelsAsUshort(sink.LastAcquiredBuffer), ic.ImageWidth, ic.ImageHeight);
                }
                // currentFrame keeps its previous value when videoMode matches none of the
                // branches.
                return currentFrame;
            }
            else
            {
                throw new Exception("[TIS010] Control Method not supported.");
            }
        }

        /// <summary>
        /// Begins an asynchronous exposure. Snaps a frame in the sink.
        /// </summary>
        public void ExposeAsync()
        {
            if (isExposing)
            {
                throw new InvalidOperationException("[TIS011] Exposure already in progress.");
            }
            // isExposing is set before the task starts, so a second call made at once fails the
            // check above.
            isExposing = true;
            Action exposeSnap = delegate
            {
                // The timeout is in milliseconds: the exposure rounded up, plus one second of
                // margin. Example: 0.25 s gives 250 + 1000 = 1250 ms.
                ic.MemorySnapImage(( int)(Math.Ceiling(GetAbsoluteExposure() * 1000.0) + 1000.0));
                isExposing = false;
            };

            // Only faults are handled; they are logged and the busy flag is cleared so the next
            // exposure can start.
            Task.Factory.StartNew(exposeSnap).ContinueWith(exp =>
            {
                exp.Exception.Flatten().Handle(ex =>
                {
                    Logger.WriteLine("TIS", "[TIS012] Exposure Exception: exposure timed out:");
                    Logger.WriteLine("TIS", ex.Message);
                    isExposing = false;
                    return true;
                });
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Event handler for the ImageAvailable event raised
        /// by the FrameSnapSink when an image is available
        /// in a blocking snap last thread was waiting for
        /// </summary>
        /// <param name="sender">the object that rasies the event</param>
        /// <param name="e">the parameters of the event</param>
        private void ic_ImageAvailable(object sender, TIS.Imaging.ICImagingControl.ImageAvailableEventArgs e)
        {
            isExposing = false;
            if (videoMode == TISVideoMode.TIS_12bit)
            {                
                currentFrame = new Frame(ReadY16PixelsAsUshort(sink.LastAcquiredBuffer), ic.ImageWidth, ic.ImageHeight);
            }
            else if (videoMode == TISVideoMode.TIS_8bit)
            {
                currentFrame = new Frame(ReadY800PixelsAsUshort(sink.LastAcquiredBuffer), ic.ImageWidth, ic.ImageHeight);
            }
            else
            {
                throw new InvalidOperationException("[TIS013] Unknown video format");
            }
        }

        private unsafe ushort[] ReadY800PixelsAsUshort(TIS.Imaging.ImageBuffer buf)
        {
            ushort[] pixels = new ushort[buf.Size.Height * buf.Size.Width];
            {
                // Reads from sink.LastAcquiredBuffer and not from buf; buf supplies only the size.
                byte* ptl = (byte*)sink.LastAcquiredBuffer.GetIntPtr().ToPointer();

                for (int i = 0; i < pixels.Length; i++)
                {
                    // 8-bit values are copied unscaled, so they stay in the range 0 to 255.
                    pixels[i] = *ptl;
                    ptl++;
                }

                return pixels;
            }
        }
        private unsafe ushort[] ReadY16PixelsAsUshort(TIS.Imaging.ImageBuffer buf)
        {
            ushort[] pixels = new ushort[buf.Size.Height * buf.Size.Width];
            {
                // Reads from sink.LastAcquiredBuffer and not from buf; buf supplies only the size.
                ushort* ptl = (ushort*)sink.LastAcquiredBuffer.GetIntPtr();

                for (int i = 0; i < pixels.Length; i++)
                {
                    // Shifting right by 4 keeps the upper 12 bits of each 16-bit word. Example:
                    // 0xFFF0 becomes 0x0FFF, or 4095.
                    pixels[i] = (ushort)((*ptl++) >> 4);
                }

                return pixels;
            }
        }

        /// <summary>
        /// The source rows are walked from last to first, so a bottom-up buffer comes out top-down.
        /// </summary>
        private unsafe ushort[] ReadRGB24PixelsAsUshort(TIS.Imaging.ImageBuffer buf)
        {
            ushort[] pixels = new ushort[buf.Size.Width * buf.Size.Height];
            byte* ptl = (byte*)sink.LastAcquiredBuffer.GetIntPtr();
            int width = buf.Size.Width;
            int height = buf.Size.Height;
            // precondition: sink uses RGB24
            // conversion to 16bit Y
            for (int row = height - 1; row >= 0; row--)
            {
                for (int col = 0; col < width; col++)
                {
                    int t = row * width + col;
                    // The sum of three bytes is at most 765, which fits in a ushort before the
                    // division.
                    pixels[t] = (ushort)(*ptl++ + *ptl++ + *ptl++); //convert to 16 bit 
                    // Example: B=30, G=60, R=90 gives 60. The channels are weighted equally,
                    // without luminance weights.
                    pixels[t] = (ushort)(pixels[t] / 3);
                }
            }
            return pixels;
        }


        /// <summary>
        /// This method converts a Y8 grayscale byte array into a Format8bppIndexed Bitmap 
        /// </summary>
        /// <param name="byteArray"></param>
        /// <param name="bitmapWidth"></param>
        /// <param name="bitmapHeight"></param>
        /// <returns></returns>
        public Bitmap ByteArrayToBitmap(byte[] byteArray, int bitmapWidth, int bitmapHeight)
        {
            // The palette is set to 256 grays, so byte n shows as gray level n.
            var bitmap = new Bitmap(bitmapWidth, bitmapHeight, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            System.Drawing.Imaging.ColorPalette palette = bitmap.Palette;
            for (int n = 0; n < 256; n++)
                palette.Entries[n] = Color.FromArgb(n, n, n);
            bitmap.Palette = palette;

            System.Drawing.Imaging.BitmapData srcData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);

            int stride = srcData.Stride;

            System.IntPtr Scan0 = srcData.Scan0;
            // Rows are padded to the stride so each source row lands at the start of a bitmap row.
            byte[] bitmapbyteArray = new byte[stride * bitmapHeight];

            //Fill the new bitmap format with the byte array byte by byte
            for (int j = 0; j < bitmapHeight; j++)
            {
                for (int i = 0; i < bitmapWidth; i++)
                {
                    bitmapbyteArray[j * stride + i] = byteArray[j * bitmapWidth + i];
                }
            }

            // The whole padded buffer is copied in one call, which covers the full locked area of
            // stride times height bytes.
            Marshal.Copy(bitmapbyteArray, 0, Scan0, bitmapbyteArray.Length);

            bitmap.UnlockBits(srcData);

            return bitmap;
        }
    }
}
