// Stand-in for The Imaging Source's TIS.Imaging SDK (ICImagingControl, sinks, VCD properties) and
// one stand-in camera that films the generated star field. Only the members that CameraTIS and
// TISCamera call. The settings dialog is a plain message box.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using RalviLor.Stubs;

namespace TIS.Imaging
{
    public class Device
    {
        internal Device(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static explicit operator string(Device device)
        {
            return device.Name;
        }
    }

    public class VideoFormat
    {
        internal VideoFormat(string subtype, int width, int height, int bitsPerPixel)
        {
            Subtype = subtype;
            Width = width;
            Height = height;
            BitsPerPixel = bitsPerPixel;
        }

        internal string Subtype { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int BitsPerPixel { get; private set; }

        public static explicit operator string(VideoFormat format)
        {
            return format.Subtype + " (" + format.Width + "x" + format.Height + ")";
        }
    }

    public enum PathPositions
    {
        None
    }

    public static class MediaSubtypes
    {
        public const string Y16 = "Y16", Y800 = "Y800", RGB24 = "RGB24";
    }

    public class FrameType
    {
        public FrameType(string subtype)
        {
            Subtype = subtype;
        }

        internal string Subtype { get; private set; }
    }

    /// <summary>
    /// One frame's pixels, pinned so that GetIntPtr stays valid while the buffer lives.
    /// </summary>
    public class ImageBuffer
    {
        private readonly GCHandle handle;
        private readonly double[] values;
        private Bitmap bitmap;

        internal ImageBuffer(byte[] pixels, int width, int height, double[] values)
        {
            handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            Size = new Size(width, height);
            this.values = values;
        }

        ~ImageBuffer()
        {
            handle.Free();
        }

        public Size Size { get; private set; }

        public IntPtr GetIntPtr()
        {
            return handle.AddrOfPinnedObject();
        }

        public Bitmap Bitmap
        {
            get
            {
                if (bitmap == null)
                    bitmap = StarField.ToBitmap(Size.Width, Size.Height, values);
                return bitmap;
            }
        }
    }

    public class BaseSink
    {
        public bool SinkModeRunning { get; set; }
    }

    public class FrameHandlerSink : BaseSink
    {
        private readonly string subtype;
        // The one before the last stays referenced, so a reader still walking it is not freed.
        private ImageBuffer previousBuffer;
        private volatile ImageBuffer lastBuffer;

        public FrameHandlerSink(bool forceFilterChain, int queueLength, FrameType acceptedMediaSubtypes)
        {
            subtype = acceptedMediaSubtypes.Subtype;
        }

        public ImageBuffer LastAcquiredBuffer { get { return lastBuffer; } }

        /// <summary>
        /// Converts a frame to the sink's subtype: Y16 words with the 12 significant bits at the
        /// top, Y800 bytes, or RGB24 B,G,R bytes with the rows bottom-up.
        /// </summary>
        internal ImageBuffer Receive(int width, int height, double[] values)
        {
            byte[] pixels;
            if (subtype == MediaSubtypes.Y16)
            {
                pixels = new byte[2 * values.Length];
                for (int i = 0; i < values.Length; i++)
                    BitConverter.GetBytes((ushort)((int)(values[i] * 4095) << 4)).CopyTo(pixels, 2 * i);
            }
            else if (subtype == MediaSubtypes.Y800)
            {
                pixels = values.Select(v => (byte)(v * 255)).ToArray();
            }
            else
            {
                pixels = new byte[3 * values.Length];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        for (int c = 0; c < 3; c++)
                            pixels[3 * ((height - 1 - y) * width + x) + c] = (byte)(values[y * width + x] * 255);
            }
            previousBuffer = lastBuffer;
            lastBuffer = new ImageBuffer(pixels, width, height, values);
            return lastBuffer;
        }
    }

    public static class VCDIDs
    {
        public const string VCDID_Gain = "Gain", VCDID_Exposure = "Exposure";
        public const string VCDElement_Value = "Value", VCDElement_Auto = "Auto";
        public const string VCDInterface_AbsoluteValue = "AbsoluteValue", VCDInterface_Switch = "Switch";
    }

    public class VCDPropertyItems
    {
        internal VCDPropertyItems(ICImagingControl control)
        {
            Control = control;
        }

        internal ICImagingControl Control { get; private set; }

        /// <summary>
        /// The interface at an "id:element:interface" path, or null where the camera has none.
        /// </summary>
        public object FindInterface(string path)
        {
            if (path == VCDIDs.VCDID_Exposure + ":" + VCDIDs.VCDElement_Value + ":" + VCDIDs.VCDInterface_AbsoluteValue)
                return new VCDAbsoluteValueProperty(Control);
            if (path == VCDIDs.VCDID_Exposure + ":" + VCDIDs.VCDElement_Auto + ":" + VCDIDs.VCDInterface_Switch)
                return new VCDSwitchProperty(Control);
            return null;
        }
    }

    /// <summary>
    /// The exposure time in seconds.
    /// </summary>
    public class VCDAbsoluteValueProperty
    {
        private readonly ICImagingControl control;

        internal VCDAbsoluteValueProperty(ICImagingControl control)
        {
            this.control = control;
        }

        public double Value
        {
            get { return control.exposure; }
            set { control.exposure = Math.Max(ICImagingControl.ExposureMin, Math.Min(ICImagingControl.ExposureMax, value)); }
        }
    }

    /// <summary>
    /// The automatic exposure switch.
    /// </summary>
    public class VCDSwitchProperty
    {
        private readonly ICImagingControl control;

        internal VCDSwitchProperty(ICImagingControl control)
        {
            this.control = control;
        }

        public bool Switch
        {
            get { return control.exposureAuto; }
            set { control.exposureAuto = value; }
        }
    }

    public class ICImagingControl
    {
        public class ImageAvailableEventArgs : EventArgs
        {
        }

        internal const double ExposureMin = 0.0001, ExposureMax = 30;
        internal const int GainMin = 0, GainMax = 480;

        private static readonly Device[] devices = { new Device("TIS guide camera (stand-in)") };
        private static readonly VideoFormat[] formats =
        {
            new VideoFormat(MediaSubtypes.Y16, 640, 480, 16), new VideoFormat(MediaSubtypes.Y800, 640, 480, 8), new VideoFormat(MediaSubtypes.RGB24, 640, 480, 24)
        };
        private Device device;
        private VideoFormat format;
        private float frameRate;
        private volatile bool live;
        private Thread liveThread;
        internal double exposure;
        internal bool exposureAuto;
        internal int gain;
        internal bool gainAuto;

        public ICImagingControl()
        {
            VCDPropertyItems = new VCDPropertyItems(this);
            Sink = new BaseSink();
        }

        public Device[] Devices { get { return devices; } }

        /// <summary>
        /// Opens the device of that name with its default format, frame rate, exposure and gain.
        /// </summary>
        public string Device
        {
            get { return device == null ? null : device.Name; }
            set
            {
                device = devices.First(d => d.Name == value);
                format = formats[0];
                frameRate = DeviceFrameRates[0];
                exposure = 0.01;
                gain = 0;
            }
        }

        public Device DeviceCurrent { get { return device; } }
        public bool DeviceValid { get { return device != null; } }
        public VideoFormat[] VideoFormats { get { return formats; } }

        public string VideoFormat
        {
            get { return (string)format; }
            set { format = formats.First(f => (string)f == value); }
        }

        /// <summary>
        /// These rates are fixed and are the same for every video format. In the SDK they come from
        /// the open device and the current format.
        /// </summary>
        public float[] DeviceFrameRates { get { return new[] { 15f, 7.5f, 3.75f }; } }
        public float DeviceFrameRate { get { return frameRate; } set { frameRate = value; } }
        public int ImageWidth { get { return format.Width; } }
        public int ImageHeight { get { return format.Height; } }
        public VCDPropertyItems VCDPropertyItems { get; private set; }
        public BaseSink Sink { get; set; }
        /// <summary>
        /// LiveCaptureContinuous, LiveDisplay and OverlayBitmapPosition are only stored here. While
        /// live, the sink gets every frame whether or not capture is continuous, and no video is
        /// drawn. In the SDK, LiveCaptureContinuous decides whether live frames are copied into the
        /// sink, and LiveDisplay shows the live video in the control.
        /// </summary>
        public bool LiveCaptureContinuous { get; set; }
        public bool LiveDisplay { get; set; }
        public PathPositions OverlayBitmapPosition { get; set; }
        public ImageBuffer ImageActiveBuffer { get; private set; }

        /// <summary>
        /// Starts the camera: the sink gets a first frame at once, then one per frame period.
        /// </summary>
        public void LiveStart()
        {
            if (!DeviceValid)
                throw new InvalidOperationException("No device is open.");
            if (live)
                return;
            Snap();
            live = true;
            liveThread = new Thread(() =>
            {
                while (live)
                {
                    Thread.Sleep((int)(1000 / frameRate));
                    if (live)
                        Snap();
                }
            }) { IsBackground = true };
            liveThread.Start();
        }

        public void LiveStop()
        {
            live = false;
            if (liveThread != null)
                liveThread.Join();
            liveThread = null;
        }

        /// <summary>
        /// Exposes one frame into the sink; throws when not live or when the exposure outlasts the
        /// timeout.
        /// </summary>
        public void MemorySnapImage(int timeoutMs)
        {
            if (!live)
                throw new InvalidOperationException("Live mode is not started.");
            int exposureMs = (int)Math.Ceiling(exposure * 1000);
            Thread.Sleep(Math.Min(exposureMs, timeoutMs));
            if (exposureMs > timeoutMs)
                throw new TimeoutException("The snap timed out.");
            Snap();
        }

        private void Snap()
        {
            FrameHandlerSink sink = Sink as FrameHandlerSink;
            if (sink != null)
                ImageActiveBuffer = sink.Receive(format.Width, format.Height, StarField.Render(format.Width, format.Height, exposure * Math.Pow(10, gain / 200.0)));
        }

        public DialogResult ShowDeviceSettingsDialog()
        {
            return MessageBox.Show("Settings of " + Device + ": " + VideoFormat + ", " + frameRate + " fps, exposure "
                + exposure + " s, gain " + gain + ".", "Device settings", MessageBoxButtons.OKCancel);
        }

        public string SaveDeviceState()
        {
            return new XElement("device", new XAttribute("name", Device), new XAttribute("format", VideoFormat), new XAttribute("frameRate", frameRate),
                new XAttribute("exposure", exposure), new XAttribute("gain", gain)).ToString();
        }

        /// <summary>
        /// Opens the device that the state names and restores its settings; throws on text that is
        /// not such a state.
        /// </summary>
        public void LoadDeviceState(string state, bool openDevice)
        {
            XElement e = XElement.Parse(state);
            Device = (string)e.Attribute("name");
            VideoFormat = (string)e.Attribute("format");
            frameRate = (float)e.Attribute("frameRate");
            exposure = (double)e.Attribute("exposure");
            gain = (int)e.Attribute("gain");
        }

        public void SaveDeviceStateToFile(string fileName)
        {
            File.WriteAllText(fileName, SaveDeviceState());
        }

        public void LoadDeviceStateFromFile(string fileName, bool openDevice)
        {
            LoadDeviceState(File.ReadAllText(fileName), openDevice);
        }
    }
}

namespace TIS.Imaging.VCDHelpers
{
    /// <summary>
    /// Range properties by VCD id: gain in device units, exposure in 1/10000 s.
    /// </summary>
    public class VCDSimpleProperty
    {
        private readonly ICImagingControl control;

        public VCDSimpleProperty(VCDPropertyItems items)
        {
            control = items.Control;
            Automation = new VCDIndexer<bool>(id => id == VCDIDs.VCDID_Gain ? control.gainAuto : control.exposureAuto,
                (id, on) => { if (id == VCDIDs.VCDID_Gain) control.gainAuto = on; else control.exposureAuto = on; });
            RangeValue = new VCDIndexer<int>(id => id == VCDIDs.VCDID_Gain ? control.gain : (int)(control.exposure * 10000),
                (id, value) => { if (id == VCDIDs.VCDID_Gain) control.gain = value; else control.exposure = value / 10000.0; });
        }

        public VCDIndexer<bool> Automation { get; private set; }
        public VCDIndexer<int> RangeValue { get; private set; }

        public bool Available(string id)
        {
            return id == VCDIDs.VCDID_Gain || id == VCDIDs.VCDID_Exposure;
        }

        public int RangeMin(string id)
        {
            return id == VCDIDs.VCDID_Gain ? ICImagingControl.GainMin : (int)(ICImagingControl.ExposureMin * 10000);
        }

        public int RangeMax(string id)
        {
            return id == VCDIDs.VCDID_Gain ? ICImagingControl.GainMax : (int)(ICImagingControl.ExposureMax * 10000);
        }
    }

    public class VCDIndexer<T>
    {
        private readonly Func<string, T> get;
        private readonly Action<string, T> set;

        internal VCDIndexer(Func<string, T> get, Action<string, T> set)
        {
            this.get = get;
            this.set = set;
        }

        public T this[string id]
        {
            get { return get(id); }
            set { set(id, value); }
        }
    }
}
