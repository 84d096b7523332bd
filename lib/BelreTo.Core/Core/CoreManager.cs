/*
 * Owns the shared communication link and builds one status row for each configured camera, robot
 * and motion card, plus one for the link when it is configured, by reading each manager's current
 * state.
 */
using BelreTo.Camera;
using BelreTo.Communication;
using BelreTo.Motion;
using BelreTo.Robot;

namespace BelreTo.Core
{
    /// <summary>设备总览：通讯链接，以及状态栏用的设备状态（只查询，不连接任何设备）。</summary>
    public static class CoreManager
    {
        public static CommunicationService Communication { get; } = new CommunicationService();

        /// <summary>(名称, 类别, 是否已连接)：每台相机、机器人、运动控制卡，以及已配置的通讯链接。</summary>
        public static List<(string Name, string Category, bool IsConnected)> GetAllDeviceStatuses()
        {
            var list = new List<(string Name, string Category, bool IsConnected)>();
            foreach (var c in CameraManager.Instance.GetAllCameraInfos())
                list.Add((c.CameraName, "相机", CameraManager.Instance.IsOpen(c.Id)));
            foreach (var r in RobotManager.Instance.GetAllRobotInfos())
                list.Add((r.Name, "机器人", RobotManager.Instance.IsConnected(r.Id)));
            var motion = MotionManager.Instance;
            // Iterates a copy of the card list; a card with no entry in Devices is reported as not
            // connected.
            foreach (var card in motion.Cards.ToList())
                list.Add((card.Name, "运动控制卡", motion.Devices.TryGetValue(card, out var d) && d.IsConnected));
            // An unconfigured link is left out of the list instead of being shown as disconnected.
            if (Communication.IsConfigured)
                list.Add((Communication.Name, "通讯", Communication.IsConnected));
            return list;
        }
    }
}
