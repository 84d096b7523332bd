/*
 * Defines the persisted hand-eye calibration record with its teach points, timing, camera link and
 * fitted results, plus the service contracts for storing calibrations and for the vision engine's
 * point search.
 */
using System.Collections.ObjectModel;
using BelreTo.Robot.Models;
using BelreTo.Vision.Calibration.Enums;
using RobotPixelPoint = BelreTo.Robot.Models.Robot.RobotPixelPoint;
using RobotArm = BelreTo.Robot.Models.Robot.RobotArm;

namespace BelreTo.Vision.Calibration.Enums
{
    /// <summary>相机安装方式。</summary>
    public enum CameraMount
    {
        Fixed,
        OnRobot,
        InstallByLockMechanism,
    }

    /// <summary>标定起点 P0：示教的中心点，或机器人当前位置。</summary>
    public enum CalibTechP0Mode
    {
        /// <summary>
        /// CurrentPosition reads the robot pose when calibration starts; CenterPoint uses the
        /// stored CenterPoint.
        /// </summary>
        CenterPoint,
        CurrentPosition,
    }
}

namespace BelreTo.Vision.Calibration.Models
{
    /// <summary>一次手眼标定的全部参数与结果（Calibrations.json 中的一项）。</summary>
    public class CalibrationInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Used as P0 in CenterPoint mode; every grid and rotation move is an offset from P0 that
        /// keeps its Z.
        /// </summary>
        public RPoint CenterPoint { get; set; } = new RPoint();
        public RPoint HomePoint { get; set; } = new RPoint();
        public RPoint MarkPoint { get; set; } = new RPoint();
        public PickInfo Pick { get; set; } = new PickInfo();
        public RobotTool Tool { get; set; } = new RobotTool();
        public RobotArm Arm { get; set; }
        public ObservableCollection<RobotPixelPoint> CalibPoints { get; set; } = new ObservableCollection<RobotPixelPoint>();
        /// <summary>
        /// Passed as the speed to every MoveToAsync during calibration.
        /// </summary>
        public double Speed { get; set; }
        public double Accel { get; set; }
        public bool Power { get; set; }
        /// <summary>九点网格宽、高（mm）。</summary>
        public double Width { get; set; }
        /// <summary>
        /// Halves of Width and Height are the nine-point grid step and the tool axis steps;
        /// validation uses quarters.
        /// </summary>
        public double Height { get; set; }
        /// <summary>工具标定时 U 轴转过的角度（度）。</summary>
        public double Angle { get; set; }
        /// <summary>等待时间（ms）：放开、拍照前、吸取后。</summary>
        public int WaitBlow { get; set; }
        /// <summary>
        /// All three waits go to Task.Delay, so -1 waits indefinitely and other negative values
        /// throw.
        /// </summary>
        public int WaitPhoto { get; set; }
        public int WaitSuction { get; set; }
        public double ExposureTime { get; set; }
        public double Gain { get; set; }
        public bool IsCreate { get; set; }
        public string VisionToolRef { get; set; } = "";
        public Guid RobotId { get; set; }
        public Guid CameraID { get; set; }
        public string CameraName { get; set; } = "";
        public CameraMount CameraMount { get; set; }
        public CalibTechP0Mode P0Mode { get; set; }
        /// <summary>
        /// FlowRunner reads this to undistort the image before the point search for this
        /// calibration.
        /// </summary>
        public bool IsDistortionCorrection { get; set; }
        /// <summary>像素→机器人仿射 [a,b,c,d,e,f]：X = a*px + b*py + c，Y = d*px + e*py + f。</summary>
        public double[] AffineTransformationMaterial { get; set; }
        public CalibrationResult CalibrationResult { get; set; } = new CalibrationResult();
        public CalibrationTestResult CalibrationTestResult { get; set; } = new CalibrationTestResult();
    }

    /// <summary>九点标定结果：残差 RMS 与最大值（mm），像素 x 轴在机器人坐标中的角度（度）。</summary>
    public class CalibrationResult
    {
        public double RMS { get; set; }
        public double MaxErrorValue { get; set; }
        /// <summary>
        /// atan2(d, a) of the fitted affine in degrees; e.g. a = 0, d = 0.1 gives 90.
        /// </summary>
        public double Rotate { get; set; }
    }

    /// <summary>标定验证结果：X、Y 方向的均方根误差（mm）。</summary>
    public class CalibrationTestResult
    {
        /// <summary>
        /// Computed over the four validation positions, comparing affine-mapped pixels with the
        /// reported robot positions.
        /// </summary>
        public double RMSEX { get; set; }
        public double RMSEY { get; set; }
    }
}

namespace BelreTo.Vision.Calibration.Interfaces
{
    using BelreTo.Camera.Models;
    using BelreTo.Vision.Calibration.Models;

    /// <summary>标定的持久化。</summary>
    public interface ICalibrationService
    {
        void LoadAll();
        List<CalibrationInfo> GetAllCalibrations();
        void AddOrUpdateCalibration(CalibrationInfo calibration);
    }

    /// <summary>视觉引擎提供的标定取点能力。</summary>
    public interface ICalibrationVisionProvider
    {
        object CurrentTool { get; }
        void LoadTool(string path);
        /// <summary>保存工具，返回实际写入的路径。</summary>
        string SaveTool(string basePath);
        Task<ImageData> Undistort(ImageData image);
        /// <summary>
        /// The pixel coordinates are fed to the affine; success false makes the Locate step fail.
        /// </summary>
        Task<(bool success, double pixelX, double pixelY, double angle)> FindCalibPoint(ImageData image);
    }
}
