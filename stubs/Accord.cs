// Stand-in for Accord.Video and Accord.Video.DirectShow: DirectShow capture with two stand-in
// cameras, an ordinary one and an ASI one, that film the generated star field. Only the members
// that CameraDS calls. There is no COM here, so a camera's filter object is no IAMVideoProcAmp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using RalviLor.Stubs;

namespace Accord.Video
{
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; private set; }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
}

namespace Accord.Video.DirectShow
{
    public static class FilterCategory
    {
        /// <summary>
        /// A new random GUID on each run, whereas Accord's VideoInputDevice is the fixed DirectShow
        /// category GUID.
        /// </summary>
        public static readonly Guid VideoInputDevice = Guid.NewGuid();
    }

    public class FilterInfo
    {
        internal static readonly string[] Names = { "USB guide camera (stand-in)", "ASI guide camera (stand-in)" };

        public FilterInfo(string monikerString)
        {
            MonikerString = monikerString;
            Name = Names[Index(monikerString)];
        }

        public string Name { get; private set; }
        public string MonikerString { get; private set; }

        public static object CreateFilter(string filterMoniker)
        {
            return new VideoCaptureDevice(filterMoniker);
        }

        internal static int Index(string moniker)
        {
            for (int i = 0; i < Names.Length; i++)
                if (moniker == "stand-in:camera:" + i)
                    return i;
            throw new ArgumentException("No video input device has the moniker " + moniker);
        }
    }

    public class FilterInfoCollection : List<FilterInfo>
    {
        public FilterInfoCollection(Guid category)
        {
            // Any other category gives an empty list here, while Accord lists the system's devices
            // in that category.
            if (category == FilterCategory.VideoInputDevice)
                for (int i = 0; i < FilterInfo.Names.Length; i++)
                    Add(new FilterInfo("stand-in:camera:" + i));
        }
    }

    public enum CameraControlProperty
    {
        Exposure
    }

    [Flags]
    public enum CameraControlFlags
    {
        None = 0,
        Auto = 1,
        Manual = 2
    }

    public class VideoCapabilities
    {
        internal VideoCapabilities(int width, int height, params long[] framerates)
        {
            FrameSize = new Size(width, height);
            Framerates = framerates;
            MaximumFrameRate = (int)(10000000 / framerates[0]);
        }

        public Size FrameSize { get; private set; }
        /// <summary>
        /// Fixed at 24 for every mode here, while Accord reports the bit count of each capability
        /// the device offers.
        /// </summary>
        public int BitCount { get { return 24; } }
        public string Compression { get { return "RGB24"; } }
        public int MaximumFrameRate { get; private set; }
        /// <summary>
        /// Frame intervals in 100 ns units, fastest first.
        /// </summary>
        public long[] Framerates { get; private set; }
    }

    public class VideoCaptureDevice
    {
        // Exposure in log2 seconds.
        private const int ExposureMin = -13, ExposureMax = -1;
        private volatile int exposure = -7;
        private CameraControlFlags exposureFlags = CameraControlFlags.Manual;
        private readonly string name;
        private Thread thread;
        private volatile bool stopping;

        public VideoCaptureDevice(string deviceMoniker)
        {
            name = FilterInfo.Names[FilterInfo.Index(deviceMoniker)];
            VideoCapabilities = new[] { new VideoCapabilities(640, 480, 333333, 666666), new VideoCapabilities(320, 240, 166666, 333333) };
            VideoResolution = VideoCapabilities[0];
        }

        public event NewFrameEventHandler NewFrame;

        public VideoCapabilities[] VideoCapabilities { get; private set; }
        public VideoCapabilities VideoResolution { get; set; }
        /// <summary>
        /// Index into the resolution's Framerates.
        /// </summary>
        public int DesiredFrameRateMode { get; set; }

        public void Start()
        {
            if (thread != null)
                return;
            stopping = false;
            thread = new Thread(Capture) { IsBackground = true };
            thread.Start();
        }

        public void SignalToStop()
        {
            stopping = true;
        }

        public void WaitForStop()
        {
            if (thread != null)
                thread.Join();
            thread = null;
        }

        private void Capture()
        {
            while (!stopping)
            {
                VideoCapabilities mode = VideoResolution;
                int width = mode.FrameSize.Width, height = mode.FrameSize.Height;
                using (Bitmap frame = StarField.ToBitmap(width, height, StarField.Render(width, height, Math.Pow(2, exposure))))
                {
                    NewFrameEventHandler handler = NewFrame;
                    if (handler != null)
                        handler(this, new NewFrameEventArgs(frame));
                }
                Thread.Sleep((int)(mode.Framerates[Math.Min(DesiredFrameRateMode, mode.Framerates.Length - 1)] / 10000));
            }
        }

        public bool GetCameraProperty(CameraControlProperty property, out int value, out CameraControlFlags controlFlags)
        {
            value = exposure;
            controlFlags = exposureFlags;
            return true;
        }

        public bool SetCameraProperty(CameraControlProperty property, int value, CameraControlFlags controlFlags)
        {
            if (controlFlags == CameraControlFlags.Manual)
            {
                if (value < ExposureMin || value > ExposureMax)
                    return false;
                exposure = value;
            }
            exposureFlags = controlFlags;
            return true;
        }

        public bool GetCameraPropertyRange(CameraControlProperty property, out int minValue, out int maxValue, out int stepSize, out int defaultValue, out CameraControlFlags controlFlags)
        {
            minValue = ExposureMin;
            maxValue = ExposureMax;
            stepSize = 1;
            defaultValue = -7;
            controlFlags = CameraControlFlags.Auto | CameraControlFlags.Manual;
            return true;
        }

        public void DisplayPropertyPage(IntPtr parentWindow)
        {
            // Shows a message box with the mode and exposure instead of the device's DirectShow
            // property page that Accord opens.
            MessageBox.Show("Properties of " + name + ": " + VideoResolution.FrameSize.Width + "x" + VideoResolution.FrameSize.Height
                + ", exposure 2^" + exposure + " s (" + exposureFlags + ").", "DirectShow properties");
        }
    }
}
