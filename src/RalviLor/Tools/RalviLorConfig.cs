/*
 * Holds the program's settings for the slit region, the RCU ports, calibration, automatic
 * exposure, startup defaults and guiding, and stores them as XML. ReadConfig turns a file into an
 * instance, and SaveConfig writes an instance to a file. Both pass the object through
 * ValidateConfig, which clamps each numeric setting into a fixed range in place. The
 * component-model attributes group, label and describe each setting for property editors.
 * Browsable(false) and XmlIgnore keep the static folder paths out of both the editor and the XML.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using RalviLor.Devices;

namespace RalviLor.Tools
{
    /// <summary>
    /// Chosen through OnFlip and stored in the XML by member name, so an unknown name in the file
    /// makes deserialization fail and ReadConfig return null.
    /// </summary>
    public enum OnFlipAction
    {
        FlipRA, FlipDE, FlipBoth, DoNothing
    }

    public class RalviLorConfig
    {
        /// <summary>
        /// Each path is built by plain string concatenation onto the common application data
        /// folder, so each ends with a backslash and file names can be appended directly.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public static string CommonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\DorteNor\RalviLor\";
        [XmlIgnore, Browsable(false)]
        public static string CommonAppDataConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\DorteNor\RalviLor\Configs\";
        [XmlIgnore, Browsable(false)]
        public static string CommonAppDataLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\DorteNor\RalviLor\Logs\";

        [Category("Slit"), DisplayName("Top left slit pixel, X coordinate"),
            Description("Input X coordinate of top left slit corner.")]
        public int SlitTopLeftX { get; set; }
        [Category("Slit"), DisplayName("Top left slit pixel, Y coordinate"),
            Description("Input Y coordinate of top left slit corner.")]
        public int SlitTopLeftY { get; set; }
        [Category("Slit"), DisplayName("Bottom right slit pixel, X coordinate"),
            Description("Input X coordinate of top left slit corner.")]
        public int SlitBottomRightX { get; set; }
        [Category("Slit"), DisplayName("Bottom right slit pixel, Y coordinate"),
            Description("Input Y coordinate of top left slit corner.")]
        public int SlitBottomRightY { get; set; }

        [Category("RCU"), DisplayName("IP address")]
        public string RCUIPAddress { get; set; }
        /// <summary>
        /// ValidateConfig does not touch this list or its entries, and a file without this element
        /// leaves it null.
        /// </summary>
        [Category("RCU"), DisplayName("Ports"),
            Description("List of RCU ports, three types of ports must be present on the list: ThAr lamp, Flat lamp and pick-off mirror. Ports are identified based on their numbers.")]
        public List<RCUPort> PortList { get; set; }

        [Category("Calibration"), DisplayName("Calibration move (arcsec)"),
            Description("Telescope move distance during calibration.")]
        public int CalibrationMoveArcSec { get; set; }
        [Category("Calibration"), DisplayName("Calibration pulse duration (ms)"),
            Description("Telescope pulse duration during calibration.")]
        public int CalibrationPulseDuration { get; set; } 
        [Category("Calibration"), DisplayName("Time to measure pixel scale (ms)"),
            Description("Time tracking will be off to measure pixel scale based on star drift.")]
        public int CalibrationPixelScaleTime { get; set; }
        [Category("Calibration"), DisplayName("Telescope settle time (ms)"),
            Description("Delay between the end of telescope move and the exposure.")]
        public int TelescopeSettleMs { get; set; }
        [Category("Calibration"), DisplayName("Star detection threshold (counts)"),
            Description("Minmum counts for a pixel to be considered a star pixel.")]
        public int StarDetectionThreshold { get; set; }
        [Category("Calibration"), DisplayName("Minimum pixels per star"),
        Description("Minimum number of adjacent pixels with counts above threshold to be treated as a star.")]
        public int StarDetectionMinimumPixelsPerStar { get; set; }
        [Category("Calibration"), DisplayName("Pixel scale (arcsec/pixel)"),
            Description("Pixel scale computed during calibration, manual modificatation not recommended.")]
        public double ArcSecPerPixel { get; set; }
        /// <summary>
        /// No length or content check is applied to this array, and it stays null if the file has
        /// no such element.
        /// </summary>
        [Category("Calibration"), DisplayName("Calibration matrix"),
            Description("Elements of rotation matrix describing the transformation between sky and pixel coordinates, manual modification not recommended.")]
        public double[] CalibrationMatrix { get; set; }
        [Category("Calibration"), DisplayName("Behavior on meridian flip"),
            Description("Select the type of behavior after meridian flip.")]
        public OnFlipAction OnFlip { get; set; }

        [Category("TIS"), DisplayName("Auto exposure minimum signal (counts)"),
            Description("Minimum signal that triggers the increase of exposure time in automatic mode.")]
        public double AutoExposureMinimimSignal { get; set; }
        [Category("TIS"), DisplayName("Auto exposure maximum signal 1 (counts)"),
            Description("Maximum signal that triggers the decrease of exposure time in automatic mode during guiding.")]
        public double AutoExposureMaximum1Signal { get; set; }
        [Category("TIS"), DisplayName("Auto exposure maximum signal 2 (counts)"),
            Description("Maximum signal that triggers the decrease of exposure time in automatic mode.")]
        public double AutoExposureMaximum2Signal { get; set; }
        [Category("TIS"), DisplayName("Maximum auto exposure time (s)"),
            Description("Maximum allowed exposure time in automatic mode.")]
        public double AutoExposureMaximumExposure { get; set; }
        [Category("TIS"), DisplayName("Default live period (ms)"),
            Description("Refresh rate during live capture.")]
        public int DefaultLivePeriod { get; set; } 
        [Category("TIS"), DisplayName("Default exposure time (s)"),
            Description("Default exposure time after startup.")]
        public double DefaultExposureTime { get; set; } 
        [Category("TIS"), DisplayName("Default gain"),
            Description("Default gain after startup.")]
        public int DefaultGain { get; set; } 
        [Category("TIS"), DisplayName("Exposure presets"),
            Description("Stored exposure presets for quick settings, may be added by user as required.")]
        public List<ExposurePreset> ExposurePresets { get; set; }

        [Category("Telescope/Guide"), DisplayName("ASCOM driver"),
            Description("Telescope ASCOM driver ID.")]
        public string ASCOMTelescopeDriver { get; set; }
        [Category("Telescope/Guide"), DisplayName("Minimum guide period (ms)"),
            Description("Guider corrections are adjusted to correspond to the camera's exposure time but will not be more frequent thent this value.")]
        public int GuiderMinimumPeriod { get; set; }
        [Category("Telescope/Guide"), DisplayName("Guide box width (pixels)"),
            Description("Size of box around the canter of the slit that is used for guiding. Can be adjusted to properly guide if second star is within the guide box.")]
        public int GuiderBoxWidth { get; set; }
        [Category("Telescope/Guide"), DisplayName("Guide box height (pixels)"),
            Description("Size of box around the canter of the slit that is used for guiding. Can be adjusted to properly guide if second star is within the guide box.")]
        public int GuiderBoxHeight { get; set; }
        [Category("Telescope/Guide"), DisplayName("Guider threshold X"),
            Description("X cooridinate error threshold to activate guiding (arbitrary units).")]
        public double GuiderRaThreshold { get; set; }
        [Category("Telescope/Guide"), DisplayName("Guider threshold Y"),
            Description("Y cooridinate error threshold to activate guiding (arbitrary units).")]
        public double GuiderDecThreshold { get; set; }
        [Category("Telescope/Guide"), DisplayName("Guider sensitivity"),
            Description("Guider sensitivity, higher value means more agressive tracking.")]
        public int DefaultGuiderSensitivity { get; set; }
        [Category("Telescope/Guide"), DisplayName("Default pulse duration (ms)"),
            Description("Pulse duration in manual move.")]
        public int DefaultPulseDuration { get; set; } 
        [Category("Telescope/Guide"), DisplayName("Default RA input"),
            Description("Default RA coordinate (hh:mm:ss.ss).")]
        public string DefaultRA { get; set; }
        [Category("Telescope/Guide"), DisplayName("Default Dec input"),
            Description("Default Dec coordinate (+-dd:mm:ss.ss).")]
        public string DefaultDE { get; set; }
        [Category("Telescope/Guide"), DisplayName("Stop tracking after disconnecting"),
            Description("Stop tracking after disconnecting")]
        public bool StopTracking { get; set; }

        /// <summary>
        /// Any exception while opening or deserializing makes this return null instead of throwing,
        /// so callers must check for null. This covers a missing file, malformed XML or an unknown
        /// enum name.
        /// </summary>
        public static RalviLorConfig ReadConfig(string configFile)
        {
            RalviLorConfig config;
            TextReader reader = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(RalviLorConfig));
                reader = new StreamReader(configFile);
                config = (RalviLorConfig)serializer.Deserialize(reader);
                // The reader is closed here on success and in the catch block on failure, so the
                // file is released on both paths.
                reader.Close();
            }
            catch
            {
                if (reader != null)
                    reader.Close();
                return null;
            }
            // Clamping happens only after a successful read, so out-of-range or missing numbers
            // come back corrected. A missing CalibrationPulseDuration deserializes as 0 and is
            // returned as 1000.
            return config.ValidateConfig();
        }

        /// <summary>
        /// Unlike ReadConfig, this catches nothing, so failures to create the file or serialize
        /// propagate to the caller.
        /// </summary>
        public void SaveConfig(string configFile)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RalviLorConfig));
            TextWriter writer = new StreamWriter(configFile);
            // ValidateConfig changes this instance before it is written, so saving also corrects
            // the in-memory settings the caller still holds.
            serializer.Serialize(writer, this.ValidateConfig());
            writer.Close();
        }
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Bounds are inclusive and a value equal to a bound is returned unchanged, so
        /// 15000.Clamp(0, 10000) gives 10000 and 0.Clamp(1, 200) gives 1. For double, CompareTo
        /// treats NaN as smaller than any number, so NaN becomes min.
        /// </summary>
        public static T Clamp<T>(this T value, T min, T max)
            where T : IComparable<T>
        {
            // The lower bound is tested first, so if min were greater than max, a value below min
            // would still return min.
            if (value.CompareTo(min) < 0) return min;
            else if (value.CompareTo(max) > 0) return max;
            else return value;
        }

        /// <summary>
        /// Mutates and returns the same object, which lets ReadConfig and SaveConfig use the call
        /// inline. Strings, lists, CalibrationMatrix, OnFlip and StopTracking are left as they are.
        /// </summary>
        public static RalviLorConfig ValidateConfig(this RalviLorConfig c)
        {
            // Each corner coordinate is clamped on its own, so nothing here guarantees that the
            // top-left corner lies above or to the left of the bottom-right one.
            c.SlitTopLeftX = c.SlitTopLeftX.Clamp(0, 10000);
            c.SlitTopLeftY = c.SlitTopLeftY.Clamp(0, 10000);
            c.SlitBottomRightX = c.SlitBottomRightX.Clamp(0, 10000);
            c.SlitBottomRightY = c.SlitBottomRightY.Clamp(0, 10000);
            c.CalibrationMoveArcSec = c.CalibrationMoveArcSec.Clamp(1, 200);
            // Calibration pulses are kept between 1 and 5 seconds. A stored 500 becomes 1000, and
            // 8000 becomes 5000.
            c.CalibrationPulseDuration = c.CalibrationPulseDuration.Clamp(1000, 5000);
            c.TelescopeSettleMs = c.TelescopeSettleMs.Clamp(0, 10000);
            c.StarDetectionThreshold = c.StarDetectionThreshold.Clamp(0, 65000);
            c.StarDetectionMinimumPixelsPerStar = c.StarDetectionMinimumPixelsPerStar.Clamp(1, 200);
            // A pixel scale of 0 passes the lower bound, so a file without a calibrated scale
            // keeps 0 here.
            c.ArcSecPerPixel = c.ArcSecPerPixel.Clamp(0, 20);
            // The three signal limits share the same range but are not checked against each other,
            // so the minimum can end up above either maximum.
            c.AutoExposureMinimimSignal = c.AutoExposureMinimimSignal.Clamp(0, 1e9);
            c.AutoExposureMaximum1Signal = c.AutoExposureMaximum1Signal.Clamp(0, 1e9);
            c.AutoExposureMaximum2Signal = c.AutoExposureMaximum2Signal.Clamp(0, 1e9);
            // Per the display names these are seconds, so the automatic exposure ceiling lies
            // between 10 ms and 5 s. The startup exposure on the next line lies between 1 ms and
            // 30 s.
            c.AutoExposureMaximumExposure = c.AutoExposureMaximumExposure.Clamp(1d / 100d, 5);
            c.DefaultLivePeriod = c.DefaultLivePeriod.Clamp(100, 10000);
            c.DefaultExposureTime = c.DefaultExposureTime.Clamp(1d / 1000d, 30);
            c.DefaultGain = c.DefaultGain.Clamp(0, 1024);
            c.GuiderMinimumPeriod = c.GuiderMinimumPeriod.Clamp(100, 10000);
            c.GuiderBoxWidth = c.GuiderBoxWidth.Clamp(1, 1000);
            c.GuiderBoxHeight = c.GuiderBoxHeight.Clamp(1, 1000);
            // The lower bound keeps both guiding thresholds strictly positive, so a stored 0 or a
            // negative value becomes 0.0001.
            c.GuiderRaThreshold = c.GuiderRaThreshold.Clamp(0.0001, 10000);
            c.GuiderDecThreshold = c.GuiderDecThreshold.Clamp(0.0001, 10000);
            c.DefaultGuiderSensitivity = c.DefaultGuiderSensitivity.Clamp(1, 10000);
            c.DefaultPulseDuration = c.DefaultPulseDuration.Clamp(1, 10000);
            // Applied last but independent of the others, since no setting's range depends on
            // another setting's value.
            c.CalibrationPixelScaleTime = c.CalibrationPixelScaleTime.Clamp(1, 10000);
            return c;
        }
    }
}
