/*
 * Starts the program as it is configured in the repository's config file and checks the camera,
 * the live view and the controller's camera reset. The first two tests need a working camera for
 * each driver. They read the shipped config, run Program.Setup on a Controller, and always shut
 * the camera down in a finally block so that it does not stay running into the next test. The live
 * view test calls the form's private LiveTick by reflection and checks the error plot against the
 * star circled on the frame view.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using OxyPlot.Annotations;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using RalviLor.Tools;
using Xunit;

namespace RalviLor.Tests
{
    public class StartTests
    {
        private static RalviLorConfig ShippedConfig()
        {
            // The config file is four directories above the test binary's directory.
            return RalviLorConfig.ReadConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../RalviLorConfig.xml"));
        }

        [Theory]
        [InlineData(Driver.DS)]
        [InlineData(Driver.TIS)]
        public void ShippedSettingsLaunchACameraWhoseFramesHaveStars(Driver driver)
        {
            RalviLorConfig config = ShippedConfig();
            Controller controller = new Controller { selectedDriver = driver };
            Program.Setup(controller, config);
            try
            {
                Assert.True(controller.Camera.isLaunched);
                // With the shipped settings the slit centre must be at row 240.
                Assert.Equal(240, (int)controller.slit.yCenterCoordinate);
                // The frame in flight may still have the camera's own exposure.
                Devices.Frame frame = controller.Camera.LatestFrame;
                frame = controller.Camera.LatestFrame;
                Assert.NotEmpty(new ImageProcessor(frame.Pixels, frame.Width, frame.Height)
                    .BlobDetectFull(config.StarDetectionThreshold, config.StarDetectionMinimumPixelsPerStar, 65535));
            }
            finally
            {
                // Shut down even when an assertion fails, so that the next test can start the
                // camera again.
                controller.Camera.Shutdown();
            }
        }

        [Fact]
        public void LiveViewPlotsTheOffsetOfTheTrackedStarFromTheSlitCentre()
        {
            RalviLorConfig config = ShippedConfig();
            Controller controller = new Controller();
            Program.Setup(controller, config);
            using (MainForm form = new MainForm(controller, config))
            {
                try
                {
                    // The first child of the form holds the frame view. The second holds the error
                    // plot, whose fourth control is the plot view.
                    PlotView frameView = (PlotView)form.Controls[0].Controls[0];
                    PlotView errorView = (PlotView)form.Controls[1].Controls[3];
                    LineSeries xErrors = (LineSeries)errorView.Model.Series[0], yErrors = (LineSeries)errorView.Model.Series[1];
                    MethodInfo liveTick = typeof(MainForm).GetMethod("LiveTick", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The frame in flight may still have the camera's own exposure.
                    controller.Camera.LatestFrame.ToString();
                    // LiveTick is private, so it is invoked through reflection to run one live
                    // update synchronously.
                    liveTick.Invoke(form, null);
                    // The point is a circled star's offset from the slit centre, in arcseconds.
                    double x = controller.slit.xCenterCoordinate + xErrors.Points.Single().Y / config.ArcSecPerPixel;
                    double y = controller.slit.yCenterCoordinate + yErrors.Points.Single().Y / config.ArcSecPerPixel;
                    DisplayTests.WaitFor(() => frameView.Model.Annotations.OfType<EllipseAnnotation>().Any(e => Math.Abs(e.X - x) < 1e-9 && Math.Abs(e.Y - y) < 1e-9));

                    // No star in the tracking box: no point.
                    controller.slit = new Slit.Slit(0, 0, 4, 2, 4, 4);
                    liveTick.Invoke(form, null);
                    Assert.Single(xErrors.Points);
                }
                finally
                {
                    controller.Camera.Shutdown();
                }
            }
        }

        [Fact]
        public void CameraResetReturnsTheCameraChoiceToItsStartValues()
        {
            // Every camera selection field is changed from its default before the reset.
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
