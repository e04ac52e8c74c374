using System;
using System.IO;
using RalviLor.Tools;
using Xunit;

namespace RalviLor.Tests
{
    public class StartTests
    {
        [Theory]
        [InlineData(Driver.DS)]
        [InlineData(Driver.TIS)]
        public void ShippedSettingsLaunchACameraWhoseFramesHaveStars(Driver driver)
        {
            RalviLorConfig config = RalviLorConfig.ReadConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../RalviLorConfig.xml"));
            Controller controller = new Controller { selectedDriver = driver };
            Program.Setup(controller, config);
            try
            {
                Assert.True(controller.Camera.isLaunched);
                Assert.Equal(240, (int)controller.slit.yCenterCoordinate);
                // The frame in flight may still have the camera's own exposure.
                Devices.Frame frame = controller.Camera.LatestFrame;
                frame = controller.Camera.LatestFrame;
                Assert.NotEmpty(new ImageProcessor(frame.Pixels, frame.Width, frame.Height)
                    .BlobDetectFull(config.StarDetectionThreshold, config.StarDetectionMinimumPixelsPerStar, 65535));
            }
            finally
            {
                controller.Camera.Shutdown();
            }
        }

        [Fact]
        public void CameraResetReturnsTheCameraChoiceToItsStartValues()
        {
            Controller controller = new Controller { selectedDriver = Driver.TIS, selectedCameraName = "cam", selectedCamera = 2, selectedResolution = 3, selectedFramerate = 1 };
            controller.CameraReset();
            Controller fresh = new Controller();
            Assert.Equal(fresh.selectedDriver, controller.selectedDriver);
            Assert.Equal(fresh.selectedCameraName, controller.selectedCameraName);
            Assert.Equal(new[] { fresh.selectedCamera, fresh.selectedResolution, fresh.selectedFramerate },
                new[] { controller.selectedCamera, controller.selectedResolution, controller.selectedFramerate });
        }
    }
}
