using System.ComponentModel;

namespace RalviLor.Devices
{
    /// <summary>
    /// An exposure setting preset.
    /// </summary>
    public class ExposurePreset
    {
        /// <summary>
        /// Gets or sets the name of the preset.
        /// </summary>
        [Category("Exposure preset")]
        [DisplayName("Preset name")]
        public string presetName { get; set; }

        /// <summary>
        /// Gets or sets the exposure time parameter of the preset.
        /// </summary>
        [Category("Exposure preset")]
        [DisplayName("Exposure time (s)")]
        public double exposureTime { get; set; }

        /// <summary>
        /// Gets or sets the gain parameter of the preset.
        /// </summary>
        [Category("Exposure preset")]
        [DisplayName("Gain")]
        public int gain { get; set; }
    }
}
