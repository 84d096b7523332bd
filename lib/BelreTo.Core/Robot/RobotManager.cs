/*
 * Keeps the configured robots from Robots.json and a cache of live robot objects keyed by Id, each
 * created through the driver plugin whose Brand matches. All list and cache access goes through
 * one lock, so GetRobot's create-and-connect runs for one caller at a time. UpdateRobot drops the
 * cached connection so the next GetRobot rebuilds it from the new settings; CloseAll disconnects
 * and empties the cache.
 */
using BelreTo.Core;
using BelreTo.Robot.Interfaces;
using BelreTo.Robot.Models;

namespace BelreTo.Robot
{
    /// <summary>机器人管理：已配置机器人（Robots.json）、品牌驱动插件、首次使用时连接并保持。</summary>
    public class RobotManager : IRobotManager
    {
        public static RobotManager Instance { get; } = new RobotManager();

        private static string FilePath => PathHelper.ConfigurationFile("Robots.json");
        private readonly object _sync = new object();
        private readonly List<RobotInfo> _robots;
        private readonly Dictionary<Guid, IRobot> _live = new Dictionary<Guid, IRobot>();

        public RobotManager()
        {
            _robots = JsonFile.Load<List<RobotInfo>>(FilePath);
        }

        /// <summary>
        /// Fetched anew from the plugin loader on every access.
        /// </summary>
        private static List<IRobotDriver> Drivers => PluginLoader.Instance.CreateInstances<IRobotDriver>();

        /// <summary>可选的机器人品牌（每个驱动插件一项）。</summary>
        public List<string> Brands => Drivers.Select(d => d.Brand).ToList();

        public List<RobotInfo> GetAllRobotInfos()
        {
            // Returns a copy of the list so callers can iterate without holding the lock; the
            // RobotInfo objects themselves are shared.
            lock (_sync) return _robots.ToList();
        }

        public void AddRobot(RobotInfo info)
        {
            lock (_sync)
            {
                _robots.Add(info);
                JsonFile.Save(FilePath, _robots);
            }
        }

        /// <summary>按 Id 替换并保存；断开旧连接，下次 GetRobot 时重新连接。</summary>
        public void UpdateRobot(RobotInfo info)
        {
            lock (_sync)
            {
                int i = _robots.FindIndex(r => r.Id == info.Id);
                // An unknown Id is ignored: nothing is saved and no connection is dropped.
                if (i < 0) return;
                _robots[i] = info;
                JsonFile.Save(FilePath, _robots);
                if (_live.Remove(info.Id, out var old)) old.Disconnect();
            }
        }

        /// <summary>取机器人：首次使用时通过其品牌的驱动创建并保持；未连接时连接。未知机器人或缺少驱动时返回 null。</summary>
        public IRobot GetRobot(Guid id)
        {
            lock (_sync)
            {
                var info = _robots.FirstOrDefault(r => r.Id == id);
                if (!_live.TryGetValue(id, out var robot))
                {
                    // No info for the Id, or no driver with exactly that Brand, returns null and
                    // caches nothing.
                    var driver = info == null ? null : Drivers.FirstOrDefault(d => d.Brand == info.Brand);
                    if (driver == null) return null;
                    _live[id] = robot = driver.Create(info);
                }
                // Connect is retried on each call while disconnected; failures are only logged and
                // the unconnected robot is still returned, so callers must check IsConnected.
                if (robot.IsConnected) return robot;
                try
                {
                    if (!robot.Connect()) AppLogger.Info($"机器人连接失败: {info?.Name}", "Robot");
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"机器人连接失败: {info?.Name}", ex, "Robot");
                }
                return robot;
            }
        }

        /// <summary>机器人是否已连接（只查询，不连接）。</summary>
        public bool IsConnected(Guid id)
        {
            lock (_sync) return _live.TryGetValue(id, out var robot) && robot.IsConnected;
        }

        public void CloseAll()
        {
            lock (_sync)
            {
                foreach (var robot in _live.Values) robot.Disconnect();
                _live.Clear();
            }
        }
    }
}
