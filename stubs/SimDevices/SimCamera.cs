// Stand-in for a camera SDK and its camera (no camera hardware here): the SDK lists the simulated cell's fixed camera,
// and the camera grabs the cell's view (SimCell.Render) with its exposure and gain.
using BelreTo.Camera.Interfaces;
using BelreTo.Camera.Models;

namespace SimDevices
{
    public class SimCameraSdk : ICameraSdk
    {
        public string Brand => "Sim";
        public string DisplayName => "仿真相机";
        public bool IsInstalled => true;

        public List<CameraInfo> Discover() =>
            new List<CameraInfo> { new CameraInfo { CameraBrand = Brand, SerialNumber = "SIM-CAM-01" } };

        public ICamera Open(CameraInfo info) => new SimCamera();
    }

    public class SimCamera : ICamera
    {
        private double _exposure = 5000, _gain;

        public bool IsOpen { get; private set; } = true;
        public void SetExposureTime(double exposureTime) => _exposure = exposureTime;
        public void SetGain(double gain) => _gain = gain;
        public ImageData Grab() => IsOpen ? SimCell.Render(_exposure, _gain) : null;
        public void Close() => IsOpen = false;
    }
}
