/*
 * Defines the camera data passed between the manager and brand plugins: the configured camera
 * record, a grayscale frame, and the contracts that a plugin SDK and an opened camera must meet.
 */
namespace BelreTo.Camera.Models
{
    /// <summary>已配置或搜索到的相机（Cameras.json 中的一项）。</summary>
    public class CameraInfo
    {
        /// <summary>
        /// Each new record gets a fresh Id, the key that GetCamera and IsOpen use for lookup and
        /// for the opened-camera cache.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string CameraName { get; set; } = "";
        public string CameraBrand { get; set; } = "";
        public string SerialNumber { get; set; } = "";

        /// <summary>
        /// Shallow copy; every field is a Guid or a string, so changing the copy's properties
        /// leaves the original unchanged.
        /// </summary>
        public CameraInfo Copy() => (CameraInfo)MemberwiseClone();
    }

    /// <summary>8 位灰度图像，按行存放。</summary>
    public class ImageData
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] Pixels { get; set; }
    }
}

namespace BelreTo.Camera.Interfaces
{
    using BelreTo.Camera.Models;

    public interface ICameraManager
    {
        ICamera GetCamera(Guid id);
        List<CameraInfo> GetAllCameraInfos();
    }

    public interface ICamera
    {
        bool IsOpen { get; }
        void SetExposureTime(double exposureTime);
        void SetGain(double gain);
        /// <summary>采集一帧；失败时返回 null。</summary>
        ImageData Grab();
        void Close();
    }

    /// <summary>相机品牌 SDK（插件）。</summary>
    public interface ICameraSdk
    {
        string Brand { get; }
        string DisplayName { get; }
        bool IsInstalled { get; }
        List<CameraInfo> Discover();
        ICamera Open(CameraInfo info);
    }
}
