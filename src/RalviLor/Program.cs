using System;
using System.Windows.Forms;
using RalviLor.Devices;
using RalviLor.Tools;

namespace RalviLor
{
    public static class Program
    {
        /// <summary>
        /// args[0]: the settings file (default: RalviLorConfig.xml in CommonAppDataConfigPath);
        /// args[1], optional: the camera driver, DS or TIS.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string configFile = args.Length > 0 ? args[0] : RalviLorConfig.CommonAppDataConfigPath + "RalviLorConfig.xml";
            RalviLorConfig config = RalviLorConfig.ReadConfig(configFile);
            if (config == null)
            {
                Logger.WriteLine("UI", "Cannot read the settings file " + configFile);
                return 1;
            }

            Controller controller = new Controller();
            if (args.Length > 1)
                controller.selectedDriver = (Driver)Enum.Parse(typeof(Driver), args[1], true);
            Setup(controller, config);

            Application.EnableVisualStyles();
            Application.Run(new MainForm(controller, config));
            return 0;
        }

        /// <summary>
        /// Fills the controller from the settings: slit, calibration unit, telescope and the camera
        /// of the selected driver, launched with the default exposure and gain.
        /// </summary>
        public static void Setup(Controller c, RalviLorConfig config)
        {
            c.slit = new Slit.Slit(config.SlitTopLeftX, config.SlitTopLeftY, config.SlitBottomRightX, config.SlitBottomRightY,
                config.GuiderBoxWidth, config.GuiderBoxHeight);
            c.rcu = new RCUController(config.RCUIPAddress, config.PortList);
            c.tc = new TelescopeControl();

            if (c.selectedDriver == Driver.TIS)
                c.Camera = c.objCamTIS = new CameraTIS();
            else
                c.Camera = c.objCamDS = new CameraDS();
            // Reading CamList also fills the names that Launch logs.
            c.selectedCameraName = c.Camera.CamList[c.selectedCamera];
            Run("Camera", () => c.Camera.Launch(c.selectedCamera));
            if (c.Camera.isExposure)
                Run("Camera", () => c.Camera.Exposure = config.DefaultExposureTime);
            if (c.Camera.isGain)
                Run("Camera", () => c.Camera.Gain = config.DefaultGain);
        }

        /// <summary>
        /// Makes one call; an exception is logged, not passed on.
        /// </summary>
        public static void Run(string source, Action call)
        {
            try
            {
                call();
            }
            catch (Exception e)
            {
                Logger.WriteLine(source, e.Message);
            }
        }
    }
}
