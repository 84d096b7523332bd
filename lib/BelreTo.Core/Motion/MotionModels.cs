/*
 * Declares the persisted motion-card configuration and the plugin contracts a brand adapter
 * implements to create and open a device for it.
 */
namespace BelreTo.Motion.Models
{
    /// <summary>运动控制卡配置（MotionCards.json 中的一项）。</summary>
    public class MotionDeviceConfig
    {
        public string Name { get; set; } = "";
        public string AdapterKey { get; set; } = "";
        public int AxisCount { get; set; }
        public int BoardIndex { get; set; }
    }
}

namespace BelreTo.Motion.AdapterFactorys
{
    using BelreTo.Motion.Models;

    /// <summary>运动控制卡品牌适配器工厂（插件）；Key 为品牌。</summary>
    public interface IDeviceAdapterFactory
    {
        string Key { get; }
        /// <summary>
        /// MotionManager passes the stored configuration here, keeps the returned device, then
        /// calls Open and logs a false result.
        /// </summary>
        IMotionDevice Create(MotionDeviceConfig config);
    }

    public interface IMotionDevice
    {
        bool IsConnected { get; }
        bool Open();
        void Close();
    }
}
