/*
 * Holds the device objects a session uses (camera, telescope, slit, RCU controller) and the
 * current camera selection. CameraReset returns that selection to the same defaults the fields
 * start with: DS driver, an empty name, and index zero for camera, resolution and framerate.
 */
namespace RalviLor
{
    using RalviLor.Devices;
    using System.Threading;

    public enum Driver
    {
        DS,
        TIS
    }
    public class Controller
    {
        #region Fields

        private System.Timers.Timer liveTimer;
        /// <summary>
        /// Static, so every Controller shares one token source; each instance takes its ct from it
        /// at construction, so cancelling it reaches all of them.
        /// </summary>
        private static CancellationTokenSource cts = new CancellationTokenSource();
        private CancellationToken ct = cts.Token;
        public RCUController rcu { set; get; } = null;

        public ICamera Camera = null;
        public CameraDS objCamDS = null;
        public CameraTIS objCamTIS = null;
        public TelescopeControl tc = null;
        private bool timerWorking = false;
        public Slit.Slit slit = null;
        private bool liveEnabled = false;

        public CalibrationInfo calib = new CalibrationInfo(new double[2, 2] { { 0.094, 0.996 }, { 0.996, -0.094 } }, 0.11);
        private ExposurePreset tempPresets = null;

        #endregion
        #region Main parameters
        /// <summary>
        /// Resets only the five selection fields; selectedTelescope and currentCameraConfig keep
        /// their values.
        /// </summary>
        public void CameraReset()
        {
            selectedDriver = Driver.DS;
            selectedCameraName = "";
            selectedCamera = 0;
            selectedResolution = 0;
            selectedFramerate = 0;
        }
        private string selectedTelescope = null;
        private string currentCameraConfig = null;
        public Driver selectedDriver = Driver.DS;
        public string selectedCameraName = "";
        public int selectedCamera = 0;
        public int selectedResolution = 0;
        public int selectedFramerate = 0;
        #endregion
    }
}
