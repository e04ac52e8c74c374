/*
 * Wraps an imaging-control camera behind ICamera. The constructor lists the attached devices.
 * Launch picks one by index, reads its gain and exposure ranges, builds a frame sink that matches
 * the current video format and starts live capture. Resolution and FPSMode change the format or
 * frame rate by index into lists built from the same device enumerations, stopping and restarting
 * live capture around each change. LatestFrame turns the sink's most recent buffer into a
 * monochrome ushort array, using the pixel layout that UpdateColorSystem records in videoMode.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using RalviLor.Tools;

using TIS.Imaging;
using TIS.Imaging.VCDHelpers;

namespace RalviLor.Devices
{
    public class CameraTIS : ICamera
    {
        /// <summary>
        /// Set only by UpdateColorSystem; it decides which converter LatestFrame uses.
        /// </summary>
        VideoMode videoMode;

        /// <summary>
        /// Limits reported by MinGain and MaxGain; Launch fills them from the device, or from fixed
        /// defaults when the device exposes no gain property.
        /// </summary>
        int mingain;
        int maxgain;
        
        /// <summary>
        /// Index into ic.DeviceFrameRates last chosen through FPSMode, not a rate in frames per
        /// second.
        /// </summary>
        int fpsmode;

        /// <summary>
        /// Device names in the order of ic.Devices, so a position in this list is the id that
        /// Launch expects.
        /// </summary>
        List<string> camlist = new List<string>();
        /// <summary>
        /// Format descriptions in the order of ic.VideoFormats, so a position is the value the
        /// Resolution setter expects; frlist follows ic.DeviceFrameRates in the same way for
        /// FPSMode.
        /// </summary>
        List<string> reslist = new List<string>();
        List<string> frlist = new List<string>();

        bool islaunched = false;

        int width;
        int height;

        /// <summary>
        /// In seconds; stays at zero when the device exposes no exposure property.
        /// </summary>
        double minexposure;
        double maxexposure;

        /// <summary>
        /// Only Stream is ever assigned here, so LatestFrame always takes its streaming branch.
        /// </summary>
        TISControl ControlMethod = TISControl.Stream;

        VCDSimpleProperty vdcProp;

        ICImagingControl ic = new ICImagingControl();

        /// <summary>
        /// Replaced by UpdateColorSystem on each Launch or format change, and those callers then
        /// attach it to ic.Sink.
        /// </summary>
        FrameHandlerSink sink;

        /// <summary>
        /// Kept between calls, so if videoMode matches none of the three converters LatestFrame
        /// returns the previous frame, or null before the first one.
        /// </summary>
        Frame currentFrame = null;

        public CameraTIS()
        {
            // Fills camlist once, so devices attached later do not appear.
            foreach (Device dev in ic.Devices)
            {
                camlist.Add(dev.Name);
            }
        }

        /// <summary>
        /// id indexes the same device enumeration that built camlist. The device must be set before
        /// its properties are queried, and UpdateColorSystem must run before the sink is configured
        /// and attached, because it creates the sink.
        /// </summary>
        public void Launch( int id )
        {
            ic.Device = (String)ic.Devices[id];

            Logger.WriteLine(@"Camera/TIS", @"Selected device: " + ic.DeviceCurrent.Name);
            Logger.WriteLine(@"Camera/TIS", @"Video format: " + ic.VideoFormat);

            vdcProp = new VCDSimpleProperty(ic.VCDPropertyItems);

            // Obtain the parameters of gain and exposure for later setting since imagesource may be closed when configuration changes
            VCDSimpleProperty dim = new VCDSimpleProperty(ic.VCDPropertyItems);

            if (dim.Available(VCDIDs.VCDID_Gain)) {
                // Automatic gain is switched off before the range is read, so later manual Gain
                // writes take effect.
                dim.Automation[VCDIDs.VCDID_Gain] = false;   
                MaxGain = dim.RangeMax(VCDIDs.VCDID_Gain);
                MinGain = dim.RangeMin(VCDIDs.VCDID_Gain);     
            }
            else {
                MinGain = 180;
                MaxGain = 1023;
            }

            if (dim.Available(VCDIDs.VCDID_Exposure))
            {
                // The device range is in 1/10000 s, so it is divided by 10000 to give seconds.
                maxexposure = dim.RangeMax(VCDIDs.VCDID_Exposure) / 10000.0;
                minexposure = dim.RangeMin(VCDIDs.VCDID_Exposure) / 10000.0;
            }

            Logger.WriteLine(@"Camera/TIS", @"Exposure time range: " + MinExposure.ToString() + @" to " + MaxExposure.ToString() + @" seconds");
            Logger.WriteLine(@"Camera/TIS", @"Gain range: " + MinGain.ToString() + " to " + MaxGain.ToString());


            // Live capture is stopped so the sink and display settings can change, then restarted
            // once the sink is attached.
            ic.LiveStop();
            UpdateColorSystem();
            ic.OverlayBitmapPosition = PathPositions.None;
            // The running mode is set on the new sink, which is attached below.
            sink.SinkModeRunning = true;
            ic.LiveCaptureContinuous = false;
            // Disable image display, since the sink is in snap mode. This prevents display accesses from interferring at the device.
            ic.LiveDisplay = false;
            ic.Sink = sink;

            // Rebuilt on each Launch, so launching another device does not mix its formats with
            // the previous one's.
            reslist.Clear();
            foreach (VideoFormat fmt in ic.VideoFormats)
                reslist.Add(fmt.Width.ToString() + "x" + fmt.Height.ToString() + " " + fmt.BitsPerPixel.ToString() + "bpp");

            ic.LiveStart();

            islaunched = true;
        }

        public void Shutdown()
        {
            ic.LiveStop();
            Logger.WriteLine(@"Camera/TIS", @"Disconnected");
            islaunched = false;
        }

        /// <summary>
        /// Opens the library's own settings dialog for the user; capture is paused while it is
        /// open.
        /// </summary>
        public void Configure()
        {
            ic.LiveStop();
            ic.ShowDeviceSettingsDialog();
            ic.LiveStart();
        }

        /// <summary>
        /// Clone returns a copy, so the caller keeps its image after the next frame overwrites the
        /// active buffer.
        /// </summary>
        public Bitmap LatestBitmap
        {
          get { return (Bitmap)ic.ImageActiveBuffer.Bitmap.Clone(); }
        }

        /// <summary>
        /// Builds a new Frame from the last buffer on each read; the dimensions come from the
        /// control's current image size.
        /// </summary>
        public Frame LatestFrame
        {
            get
            {
                if (ControlMethod == TISControl.Stream)
                {
                    if (videoMode == VideoMode.Y16)
                    {
                        currentFrame = new Frame(ReadY16PixelsAsUshort(sink.LastAcquiredBuffer), ic.ImageWidth, ic.ImageHeight);
                    }
                    else if (videoMode == VideoMode.Y8)
                    {
                        currentFrame = new Frame(ReadY800PixelsAsUshort(sink.LastAcquiredBuffer), ic.ImageWidth, ic.ImageHeight);
                    }
                    else if (videoMode == VideoMode.RGB24)
                    {
                        currentFrame = new Frame(ReadRGB24PixelsAsUshort(sink.LastAcquiredBuffer), ic.ImageWidth, ic.ImageHeight);
                    }

                    return currentFrame;
                }
                else
                {
                    throw new Exception("[TIS010] Control Method not supported.");
                }
            }
        }

        public List<string> CamList
        {
            get { return camlist; }
        }

        public List<string> ResList
        {
            get { return reslist; }
        }

        /// <summary>
        /// Errors are logged and reported as false rather than thrown.
        /// </summary>
        public bool SaveConfig(string filename)
        {
            try
            {
                ic.SaveDeviceStateToFile(filename);
            }
            catch (Exception ErrorMsg)
            {
                Logger.WriteLine(@"Camera/TIS", ErrorMsg.ToString());
                return false;
            }

            Logger.WriteLine(@"Camera/TIS", @"Device state saved successful");
            return true;
        }

        public bool LoadConfig(string filename)
        {
            // Live capture is started again whether or not loading succeeds.
            ic.LiveStop();
            try
            {
                ic.LoadDeviceStateFromFile(filename, false);
            }
            catch (Exception ErrorMsg)
            {
                Logger.WriteLine(@"Camera/TIS", ErrorMsg.ToString());
                ic.LiveStart();
                return false;
            }

            Logger.WriteLine(@"Camera/TIS", @"Device state loaded successful");
            ic.LiveStart();
            return true;
        }

        /// <summary>
        /// value indexes ic.VideoFormats in the same order as reslist. The sink is rebuilt for the
        /// new pixel type and the frame-rate list is regenerated, because the available rates
        /// depend on the format; an earlier FPSMode index may not fit the new list.
        /// </summary>
        public int Resolution
        {
            set
            {
                ic.LiveStop();
                ic.VideoFormat = (String)ic.VideoFormats[value];

                width = ic.VideoFormats[value].Width;
                height = ic.VideoFormats[value].Height;

                UpdateColorSystem();
                ic.Sink = sink;

                frlist.Clear();
                // Rounded to one decimal, so 29.97 becomes "30" and 7.5 stays "7.5".
                foreach (Single fr in ic.DeviceFrameRates)
                    frlist.Add(Math.Round(fr, 1, MidpointRounding.AwayFromZero).ToString());

                ic.LiveStart();
                Logger.WriteLine(@"Camera/TIS", @"New video format is: " + ic.VideoFormat);
            }
        }

        public List<string> FRList
        {
            get { return frlist; }
        }

        public int FPSMode
        {
            get
            {
                return fpsmode;
            }
            set
            {
                ic.LiveStop();
                // value must index the rates for the current format, in the same order as frlist.
                ic.DeviceFrameRate = ic.DeviceFrameRates[value];
                fpsmode = value;
                ic.LiveStart();
            }
        }
        
        public bool isExposure
        {
            get { return true; }
        }

        public double Exposure
        {
            get
            {
                // Looks up the exposure value through its absolute-value interface; a null result
                // means the device offers none, and the getter then returns 0.
                VCDAbsoluteValueProperty prop = (VCDAbsoluteValueProperty)ic.VCDPropertyItems.FindInterface(VCDIDs.VCDID_Exposure + @":" + VCDIDs.VCDElement_Value + @":" + VCDIDs.VCDInterface_AbsoluteValue);

                if (prop != null)
                {
                    // The absolute value property holds seconds, as the setter writes them.
                    return prop.Value;
                }
                else return 0;
            }
            set
            {
                VCDAbsoluteValueProperty vcdProperty = (VCDAbsoluteValueProperty)ic.VCDPropertyItems.FindInterface(VCDIDs.VCDID_Exposure + @":" + VCDIDs.VCDElement_Value + @":" + VCDIDs.VCDInterface_AbsoluteValue);
                // Auto exposure is turned off first, otherwise the device could overwrite the
                // manual value.
                VCDSwitchProperty vcdautoProperty = (VCDSwitchProperty)ic.VCDPropertyItems.FindInterface(VCDIDs.VCDID_Exposure + @":" + VCDIDs.VCDElement_Auto + @":" + VCDIDs.VCDInterface_Switch);

                if (vcdautoProperty != null)
                {
                    vcdautoProperty.Switch = false;
                }

                if (vcdProperty != null)
                {
                    // The caller passes seconds, the unit of the absolute value property.
                    vcdProperty.Value = value;
                }
            }
        }

        public double MinExposure
        {
            get { return minexposure; }
        }

        public double MaxExposure
        {
            get { return maxexposure; }
        }

        public bool isGain
        {
            get { return true; }
        }

        /// <summary>
        /// Reads the raw gain value in device units, the same units as MinGain and MaxGain.
        /// </summary>
        public int Gain
        {
            get
            {
                if (ic != null)
                {
                    VCDSimpleProperty dim = new VCDSimpleProperty(ic.VCDPropertyItems);

                    return dim.RangeValue[VCDIDs.VCDID_Gain];
                }
                else return 0;
            }
            set
            {
                VCDSimpleProperty dim = new VCDSimpleProperty(ic.VCDPropertyItems);
                if (dim.Available(VCDIDs.VCDID_Gain))
                {
                    dim.Automation[VCDIDs.VCDID_Gain] = false;
                    // Values outside the range are clamped to the device's current limits rather
                    // than rejected; for a range of 0 to 100, a request of 150 is written as 100
                    // and -5 as 0.
                    if (value > dim.RangeMax(VCDIDs.VCDID_Gain))
                    {
                        value = dim.RangeMax(VCDIDs.VCDID_Gain);
                    }
                    else if (value < dim.RangeMin(VCDIDs.VCDID_Gain))
                    {
                        value = dim.RangeMin(VCDIDs.VCDID_Gain);
                    }

                    dim.RangeValue[VCDIDs.VCDID_Gain] = value;
                }
                else
                {
                    Logger.WriteLine(@"Camera/TIS", @"Manual brightness not supported");
                }
            }
        }

        public int MinGain
        {
            get { return mingain; }
            set { mingain = value; }
        }

        public int MaxGain
        {
            get { return maxgain; }
            set { maxgain = value; }
        }

        public VideoMode ColorSystem
        {
            get { return videoMode; }
        }

        public bool isDirectShow
        {
            get { return false; }
        }

        public bool isTIS
        {
            get { return true; }
        }

        public bool isLaunched
        {
            get { return islaunched; }
        }

        #region Private functions

        /// <summary>
        /// Copies one byte per pixel into the ushort array, keeping values from 0 to 255; buf only
        /// sets the pixel count, and the bytes are read from the sink's last buffer.
        /// </summary>
        unsafe ushort[] ReadY800PixelsAsUshort(ImageBuffer buf)
        {
            ushort[] result = new ushort[buf.Size.Height * buf.Size.Width];
            byte* pBuf = (byte*)sink.LastAcquiredBuffer.GetIntPtr();

            for (int n = 0; n < result.Length; n++, pBuf++)
            {
                result[n] = *pBuf;
            }
            return result;
        }

        unsafe ushort[] ReadY16PixelsAsUshort(ImageBuffer buf)
        {
            ushort[] result = new ushort[buf.Size.Height * buf.Size.Width];
            ushort* pBuf = (ushort*)sink.LastAcquiredBuffer.GetIntPtr();

            for (int n = 0; n < result.Length; n++, pBuf++)
            {
                // Each 16-bit sample is shifted right by four bits, so 65535 becomes 4095 and 16
                // becomes 1.
                result[n] = (ushort)((*pBuf) >> 4);
            }
            return result;
        }

        unsafe ushort[] ReadRGB24PixelsAsUshort(ImageBuffer buf)
        {
            ushort[] result = new ushort[buf.Size.Width * buf.Size.Height];  // The array of monochrome pixel data
            byte* pBuf = (byte*)sink.LastAcquiredBuffer.GetIntPtr();   // Start of acquired RGB-24 byte data
            int ImageWidth = buf.Size.Width;
            int ImageHeight = buf.Size.Height;

            // Rows are filled from the bottom of the result upward, so the first row of source
            // bytes lands in the last row.
            for (int row = ImageHeight - 1; row >= 0; row--)  /* Invert image */
            {
                for (int col = 0; col < ImageWidth; col++)
                {
                    int n = row * ImageWidth + col;
                    // The three channel bytes are summed into a ushort and divided by 3, so bytes
                    // 30, 60 and 90 give 180 / 3 = 60; the pointer moves on three bytes per pixel.
                    result[n] = (ushort)(*pBuf++ + *pBuf++ + *pBuf++);
                    result[n] = (ushort)(result[n] / 3);
                }
            }

            return result;
        }

        /// <summary>
        /// Chooses the pixel layout from substrings of the format name, checked in the order Y16,
        /// Y800, RGB24, and creates a new sink for that frame type; any other format leaves
        /// videoMode and sink unchanged and is only logged.
        /// </summary>
        void UpdateColorSystem()
        {
            string video_format = ic.VideoFormat;
            
            if (video_format.Contains("Y16"))
            {
                videoMode = VideoMode.Y16;
                sink = new TIS.Imaging.FrameHandlerSink(false, 1, new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.Y16));
            }
            else if (video_format.Contains("Y800"))
            {
                videoMode = VideoMode.Y8;
                sink = new TIS.Imaging.FrameHandlerSink(false, 1, new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.Y800));
            }
            else if (video_format.Contains("RGB24"))
            {
                videoMode = VideoMode.RGB24;
                sink = new TIS.Imaging.FrameHandlerSink(false, 1, new TIS.Imaging.FrameType(TIS.Imaging.MediaSubtypes.RGB24));
            }
            else Logger.WriteLine(@"Camera/TIS",@"[TIS004] Unknown video format to sink");
        }
        #endregion

    }
}
