using System;
using System.Drawing;
using System.Collections.Generic;
using Accord.Video.DirectShow;
using Accord.Video;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using RalviLor.Tools;
using CapCamDS;

namespace RalviLor.Devices
{
    /// <summary>
    /// Implementation of DirectShow for native camera input
    /// </summary>
    public class CameraDS : ICamera // implements Device
    {
        /// <summary>
        /// Null until Launch runs; Shutdown, Configure, Exposure, FPSMode, Resolution and
        /// LatestBitmap all dereference it, so none of them may be called before a device is
        /// launched.
        /// </summary>
        public VideoCaptureDevice cam;            // device controller
        public FilterInfoCollection cams;         // collection of all video input devices
        public List<string> camlist = new List<string>();	// list of all video input device names
        public List<string> reslist = new List<string>();	// list of all supported video resolutions of selected device
        public List<string> frlist = new List<string>();		// list of all supported fps rates at selected resolution

        /// <summary>
        /// Holds the last filter cast by Gain or GetGainRange; that COM object is released right
        /// after use, so this reference must not be reused afterwards.
        /// </summary>
        AForge.Video.DirectShow.Internals.IAMVideoProcAmp control = null;
        /// <summary>
        /// Empty until Launch; the gain members check it and throw ERR001 when it is null or empty.
        /// </summary>
        private string MS;                                // Moniker string
        /// <summary>
        /// Stored as seconds, already converted from the device's log2 exposure units by
        /// GetExposureRange.
        /// </summary>
        private double emax, emin;            // exposure time  limits
        private int gmax, gmin;                            // gain limits
        private bool islaunched = false;
        private bool isexposure = true;
        private bool isgain = true;

        public CameraDS()
        {
            UpdateList();
        }

        /// <summary>
        /// Updates the list of available video input devices.
        /// </summary>
        public void UpdateList()
        {
            // Skipped on the first call from the constructor, when no collection exists yet.
            if (cams != null)
            {
                cams.Clear();
                camlist.Clear();
            }

            // Enumeration alone does not fill camlist; names are copied in only when CamList is
            // read, so Launch needs CamList to have been read first.
            cams = new FilterInfoCollection(FilterCategory.VideoInputDevice);
        }

        /// <summary>
        /// Initializes the video input device and captures properties of the current video mode.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void Launch(int id)
        {           
            // Throws if id is outside the enumerated devices; id indexes both cams and camlist,
            // which only match after CamList has been read.
            MS = cams[id].MonikerString;

                cam = new VideoCaptureDevice(MS);
                cam.NewFrame += new NewFrameEventHandler(video_NewFrame);
                cam.Start();

                // Busy-waits without a timeout, blocking the caller until the device reports
                // capabilities; a device that never reports hangs here.
                while (cam.VideoCapabilities == null) { }

                // Entry i of reslist is capability i, so Resolution can take the same index for
                // both lists.
                if (reslist.Count > 0)
                    reslist.Clear();

                for (int i = 0; i < cam.VideoCapabilities.Length; i++)
                {
                    // Example entry: "640x480 24bpp <compression>, max 30 fps".
                    reslist.Add(cam.VideoCapabilities[i].FrameSize.Width.ToString() + "x"
                        + cam.VideoCapabilities[i].FrameSize.Height.ToString()
                        + " " + cam.VideoCapabilities[i].BitCount + "bpp "
                        + cam.VideoCapabilities[i].Compression
                        + ", max " + cam.VideoCapabilities[i].MaximumFrameRate.ToString() + " fps");
                }

            islaunched = true;
            isexposure = true;
            isgain = true;
            Logger.WriteLine("Camera/DS", "Selected device: " + camlist[id]);

            // band aid 
            if (camlist[id].Contains("ASI"))
            {
                isexposure = false;
                isgain = false;
                Logger.WriteLine("Camera/DS", "ZWO ASI doesn't support direct change of exposure time and gain! You have to use 'DS Configuration'");
            }
            else
            {
                GetExposureRange(out emin, out emax);
                // A device range of 0..0 in log2 units comes back as 1..1 second, so that pair is
                // taken to mean exposure control is unsupported.
                if (emin == 1 && emax == 1)
                {
                    isexposure = false;
                }
                else
                    Logger.WriteLine("Camera/DS", "Exposure time range: " + emin.ToString() + " to " + emax.ToString() + " seconds");

                try
                {
                    GetGainRange(out gmin, out gmax);
                }
                catch (NotSupportedException)
                {
                    gmin = gmax = 0;
                }
                // A 0..0 gain range, or a filter without gain control, is taken to mean gain
                // control is unsupported.
                if (gmin == 0 && gmax == 0)
                {
                    isgain = false;
                }
                else
                    Logger.WriteLine("Camera/DS", "Gain range: " + gmin.ToString() + " to " + gmax.ToString());
            }
        }

        public void Shutdown()
        {
            // Stops capture before the handler is detached, so no late frame reaches FrameArrived
            // after shutdown completes.
            cam.SignalToStop();
            cam.WaitForStop();
            cam.NewFrame -= video_NewFrame;
            islaunched = false;
        }

        public bool isLaunched { get { return islaunched; } }

        public List<String> CamList // list of available DirectShow input devices
        {
            get
            {
                // Rebuilds the name list from cams on every read; with no devices the old names
                // are kept.
                if (cams.Count > 0)
                    camlist.Clear();
                for (int i = 0; i < cams.Count; i++)
                    camlist.Add(cams[i].Name.ToString());

                return camlist;
            }
        }

        public bool SaveConfig(string filename)
        {
            return false;
        }

        public bool LoadConfig(string filename)
        {
            return false;
        }

        /// <summary>
        /// Gets or sets the gain.
        /// </summary>
        /// <value>The gain.</value>
        /// <exception cref="System.ApplicationException">
        /// ERR001: MonikerString is invalid (maybe did you not select a device ?)
        /// or
        /// ERR002: Error during create a filter object !
        /// </exception>
        /// <exception cref="System.NotSupportedException">
        /// ERR003: Selected camera doesn't support changing Gain
        /// </exception>
        public int Gain
        {
            get
            {
                int cur_value;
                AForge.Video.DirectShow.VideoProcAmpFlags _;
                object filterObject = null;

                // Each accessor creates and releases its own filter instance from the moniker,
                // independent of the running capture.
                if (MS == null || string.IsNullOrEmpty(MS))
                {
                    throw new ApplicationException("ERR001: MonikerString is invalid (maybe did you not select a device ?)");
                }

                try {
                    filterObject = FilterInfo.CreateFilter(MS);
                }
                catch
                {
                    throw new ApplicationException("ERR002: Error during create a filter object !");
                }

                if (!(filterObject is AForge.Video.DirectShow.Internals.IAMVideoProcAmp))
                    throw new System.NotSupportedException("ERR003: Selected camera doesn't support changing Gain");

                control = (AForge.Video.DirectShow.Internals.IAMVideoProcAmp)filterObject;
                // The HRESULT is ignored, so a failing Get can return an unset value.
                control.Get(AForge.Video.DirectShow.VideoProcAmpProperty.Gain, out cur_value, out _);

                Marshal.ReleaseComObject(filterObject);
                return cur_value;
            }
            set
            {
                object filterObject = null;

                if (MS == null || string.IsNullOrEmpty(MS))
                {
                    throw new ApplicationException("ERR001: MonikerString is invalid (maybe did you not select a device ?)");
                }

                try
                {
                    filterObject = FilterInfo.CreateFilter(MS);
                }
                catch
                {
                    throw new ApplicationException("ERR002: Error during create a filter object !");
                }

                if (!(filterObject is AForge.Video.DirectShow.Internals.IAMVideoProcAmp))
                    throw new System.NotSupportedException("ERR003: Selected camera doesn't support changing Gain");

                control = (AForge.Video.DirectShow.Internals.IAMVideoProcAmp)filterObject;

                // -1 is the sentinel for automatic gain; 1 is then only a placeholder value
                // alongside the Auto flag.
                if (value == -1)
                    control.Set(AForge.Video.DirectShow.VideoProcAmpProperty.Gain, 1, AForge.Video.DirectShow.VideoProcAmpFlags.Auto);
                else
                    control.Set(AForge.Video.DirectShow.VideoProcAmpProperty.Gain, value, AForge.Video.DirectShow.VideoProcAmpFlags.Manual);

                Marshal.ReleaseComObject(filterObject);
            }
        }

        /// <summary>
        /// Gets the gain range.
        /// </summary>
        /// <param name="left">The min.</param>
        /// <param name="right">The max.</param>
        /// <exception cref="System.ApplicationException">
        /// ERR001: MonikerString is invalid (maybe did you not select a device ?)
        /// or
        /// ERR002: Error during create a filter object !
        /// </exception>
        /// <exception cref="System.NotSupportedException">
        /// ERR003: Selected camera doesn't support changing Gain
        /// </exception>
        public void GetGainRange(out int left, out int right)
        {
            int _, STEP;
            AForge.Video.DirectShow.VideoProcAmpFlags FLAG;
            object filterObject = null;

            if (MS == null || string.IsNullOrEmpty(MS))
            {
                throw new ApplicationException("ERR001: MonikerString is invalid (maybe did you not select a device ?)");
            }

            try
            {
                filterObject = FilterInfo.CreateFilter(MS);
            }
            catch
            {
                throw new ApplicationException("ERR002: Error during create a filter object !");
            }

            if (!(filterObject is AForge.Video.DirectShow.Internals.IAMVideoProcAmp))
                throw new System.NotSupportedException("ERR003: Selected camera doesn't support changing Gain");

            control = (AForge.Video.DirectShow.Internals.IAMVideoProcAmp)filterObject;
            // Step, default and capability flags are read but discarded; callers get only the
            // bounds.
            control.GetRange(AForge.Video.DirectShow.VideoProcAmpProperty.Gain, out left, out right, out STEP, out _, out FLAG);
            Marshal.ReleaseComObject(filterObject);
        }

        /// <summary>
        /// Gets or sets the exposure.
        /// </summary>
        /// <value>
        /// The exposure.
        /// </value>
        public double Exposure
        {
            get
            {
                int cur_value;
                CameraControlFlags ff;
                cam.GetCameraProperty(CameraControlProperty.Exposure, out cur_value, out ff);
                // The device reports exposure as a log2 exponent; -5 becomes 2^-5 = 0.03125 s.
                return Math.Pow(2, cur_value);
            }
            set
            {
                // -1 requests automatic exposure, mirroring the Gain sentinel.
                if (value == -1)
                    cam.SetCameraProperty(CameraControlProperty.Exposure, 1, CameraControlFlags.Auto);
                else
                    cam.SetCameraProperty(CameraControlProperty.Exposure, (int)Math.Round(Math.Log(value, 2)), CameraControlFlags.Manual);
            }
        }

        /// <summary>
        /// Gets the exposure range.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        public void GetExposureRange(out double left, out double right)
        {
            int _, STEP;
            CameraControlFlags __;
            Int32 maximum;
            int minimum;
            cam.GetCameraPropertyRange(CameraControlProperty.Exposure, out minimum, out maximum, out _, out STEP, out __);
            // Both bounds are converted from log2 units to seconds, e.g. -13..-1 gives about
            // 0.000122..0.5 s.
            left = Math.Pow(2, minimum); right = Math.Pow(2, maximum);
        }

        private volatile System.Drawing.Bitmap currentBMP = null;
        /// <summary>
        /// Gets the latest Bitmap got from the camera.
        /// </summary>
        /// <value>
        /// The latest bitmap.
        /// </value>
        public System.Drawing.Bitmap LatestBitmap
        {
            get
            {
                // The previous snapshot is disposed here, so callers must use the returned clone,
                // never an earlier reference.
                if (currentBMP != null)
                {
                    currentBMP.Dispose();
                    currentBMP = null;                
                }
                // A one-shot handler; the loop below spins without a timeout until a frame
                // arrives, so a stopped camera blocks this getter forever.
                cam.NewFrame += LF_NewFrame;
                while( currentBMP == null)
                { }

                // Returns a copy so the caller owns a bitmap that the next call will not dispose.
                return (Bitmap)currentBMP.Clone();
            }
        }

        /// <summary>
        /// Clone latest Bitmap from camera
        /// </summary>
        /// <param name="eventArgs"></param>
        void LF_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // The frame is cloned because the event's frame is not guaranteed to outlive the
            // handler; unsubscribing keeps this to a single capture.
            currentBMP = (Bitmap)eventArgs.Frame.Clone();
            cam.NewFrame -= LF_NewFrame;
        }

        /// <summary>
        /// Gets the latest frame from camera
        /// </summary>
        /// <value>
        /// The latest frame.
        /// </value>
        public Frame LatestFrame
        {
            get
            {
                return new Frame(LatestBitmap);
            }
        }

        #region Frame delivery event

        public delegate void FrameArrivedHandler(NewFrameEventArgs args);
        public event FrameArrivedHandler FrameArrived;

        private void video_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // Runs on the capture thread; subscribers must marshal to the UI thread themselves.
            if (FrameArrived != null)
                FrameArrived(eventArgs);
        }

        #endregion


        /// <summary>
        /// Configures the video input device via internal DirectShow configuration dialog.
        /// </summary>
        public void Configure()
        {
            cam.DisplayPropertyPage(IntPtr.Zero);
        }

        #region Device modes, formats, etc.

        /// <summary>
        /// PAL/NTSC video mode
        /// </summary>
        public VideoMode ColorSystem
        {
            // Fixed value; no format detection is done for DirectShow devices.
            get { return VideoMode.PAL; }
        }

        public int FPSMode
        {
            get { return cam.DesiredFrameRateMode; }
            set { cam.DesiredFrameRateMode = value; }
        }

        /// <summary>
        /// Selects the video resolution (points to a current VideoCapabilities object)
        /// </summary>
        public int Resolution
        {
            set
            {
                // The mode can only change while stopped, so capture is restarted around the
                // assignment and the frame handler re-attached.
                Shutdown();
                // value indexes VideoCapabilities in the same order as reslist; an out-of-range
                // index throws after capture has already stopped.
                cam.VideoResolution = cam.VideoCapabilities[value];

                cam.NewFrame += new NewFrameEventHandler(video_NewFrame);
                cam.Start();
                islaunched = true;
                Logger.WriteLine("Camera/DS", "New video mode: " + reslist[value]);

                if (frlist.Count() > 0)  // update fps list
                    frlist.Clear();

                for (int i = 0; i < cam.VideoResolution.Framerates.Count(); i++)
                    frlist.Add(Math.Round((double)10000000 / cam.VideoResolution.Framerates[i], 1, MidpointRounding.AwayFromZero).ToString());
            }
        }

        public List<string> ResList { get { return reslist; } }

        public List<string> FRList { get { return frlist; } }

        #endregion

        public void ShowException(string exctext)
        {
            MessageBox.Show(exctext, "Exception");
        }

        #region ICamera implementation
        public bool isExposure { get { return isexposure; } }
        public bool isGain { get { return isgain; } }
        public double MaxExposure { get { return emax; } }
        public double MinExposure { get { return emin; } }
        public int MaxGain { get { return gmax; } }
        public int MinGain { get { return gmin; } }
        public bool isDirectShow { get { return true; } }
        public bool isTIS { get { return false; } }
        #endregion
    }
}
