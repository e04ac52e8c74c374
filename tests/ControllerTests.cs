using RalviLor;
using Xunit;

namespace RalviLor.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void CameraResetReturnsTheCameraChoiceToItsStartValues()
        {
            Controller controller = new Controller { selectedDriver = Driver.TIS, selectedCameraName = "cam", selectedCamera = 2, selectedResolution = 3, selectedFramerate = 1 };
            controller.CameraReset();
            Controller fresh = new Controller();
            Assert.Equal(fresh.selectedDriver, controller.selectedDriver);
            Assert.Equal(fresh.selectedCameraName, controller.selectedCameraName);
            Assert.Equal(fresh.selectedCamera, controller.selectedCamera);
            Assert.Equal(fresh.selectedResolution, controller.selectedResolution);
            Assert.Equal(fresh.selectedFramerate, controller.selectedFramerate);
        }
    }
}
