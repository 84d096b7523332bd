/*
 * Declares the robot entries kept in Robots.json, the pose, tool and calibration-point types used
 * by flows and calibration, and the contracts a brand driver plugin implements.
 */
namespace BelreTo.Robot.Enums
{
    /// <summary>取放方式。</summary>
    public enum PickPlaceModel
    {
        Suction,
        Gripper,
    }
}

namespace BelreTo.Robot.Models
{
    using BelreTo.Robot.Enums;

    /// <summary>已配置的机器人（Robots.json 中的一项）。</summary>
    public class RobotInfo
    {
        /// <summary>
        /// Each new instance gets a fresh Guid; deserialized entries overwrite it with the stored
        /// Id, which RobotManager uses as its cache key.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string Brand { get; set; } = "";
        public string IP { get; set; } = "";
        public int Port { get; set; }

        /// <summary>
        /// Shallow copy; every field is a value type or a string, so the copy is independent of the
        /// original.
        /// </summary>
        public RobotInfo Clone() => (RobotInfo)MemberwiseClone();
    }

    /// <summary>机器人位姿（mm，U 为度）。</summary>
    public class RPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        /// <summary>
        /// Tool calibration rotates only U from P0, and every calibration offset keeps P0's Z.
        /// </summary>
        public double U { get; set; }
    }

    public class PickInfo
    {
        public PickPlaceModel Model { get; set; }
    }

    /// <summary>工具（吸嘴）相对法兰的偏移，mm。</summary>
    public class RobotTool
    {
        /// <summary>
        /// Filled by CameraCalibrationService from the fitted rotation centre.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
    }

    public static class Robot
    {
        /// <summary>SCARA 手系。</summary>
        public enum RobotArm
        {
            Right,
            Left,
        }

        /// <summary>标定点：机器人坐标与对应像素坐标。</summary>
        public class RobotPixelPoint
        {
            /// <summary>
            /// Holds the robot's reported position after capture, not the commanded target, paired
            /// with the pixel found there.
            /// </summary>
            public double RobotX { get; set; }
            public double RobotY { get; set; }
            public double PixelX { get; set; }
            public double PixelY { get; set; }
        }
    }
}

namespace BelreTo.Robot.Interfaces
{
    using BelreTo.Robot.Models;

    public interface IRobotManager
    {
        IRobot GetRobot(Guid id);
        List<RobotInfo> GetAllRobotInfos();
    }

    public interface IRobot
    {
        bool IsConnected { get; }
        bool Connect();
        Task<RPoint> GetRobotPosAsync();
        Task MoveToAsync(RPoint target, double speed);
        /// <summary>标定块夹具（吸气/夹紧）输出。</summary>
        Task CalibOutIOAsync(bool on);
        void Disconnect();
    }

    /// <summary>机器人品牌驱动（插件）。</summary>
    public interface IRobotDriver
    {
        string Brand { get; }
        /// <summary>
        /// RobotManager calls this once per robot Id and keeps the result until UpdateRobot or
        /// CloseAll.
        /// </summary>
        IRobot Create(RobotInfo info);
    }
}
