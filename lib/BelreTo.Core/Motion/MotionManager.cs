/*
 * Keeps the saved list of motion cards and opens a device for each through the plugin factory
 * whose Key matches the card's AdapterKey. The constructor loads MotionCards.json and opens every
 * card; Add appends, saves and opens; CloseAll closes every opened device. Devices is keyed by the
 * config object itself, so two cards with equal names still map to separate devices.
 */
using BelreTo.Core;
using BelreTo.Motion.AdapterFactorys;
using BelreTo.Motion.Models;

namespace BelreTo.Motion
{
    /// <summary>运动控制卡适配器工厂（来自插件），键为工厂的 Key（品牌）。</summary>
    public class DevicePluginManager
    {
        /// <summary>
        /// Rebuilt from PluginLoader on every read; for factories sharing a Key, the last one wins.
        /// </summary>
        public Dictionary<string, IDeviceAdapterFactory> Factories
        {
            get
            {
                var map = new Dictionary<string, IDeviceAdapterFactory>();
                foreach (var f in PluginLoader.Instance.CreateInstances<IDeviceAdapterFactory>()) map[f.Key] = f;
                return map;
            }
        }
    }

    /// <summary>运动控制卡管理：卡配置（MotionCards.json）与已打开的设备（按卡配置，同名的卡各有其设备）。</summary>
    public class MotionManager
    {
        public static MotionManager Instance { get; } = new MotionManager();

        private static string FilePath => PathHelper.ConfigurationFile("MotionCards.json");

        public DevicePluginManager DevicePluginManager { get; } = new DevicePluginManager();
        public List<MotionDeviceConfig> Cards { get; }
        public Dictionary<MotionDeviceConfig, IMotionDevice> Devices { get; } = new Dictionary<MotionDeviceConfig, IMotionDevice>();

        /// <summary>读取已保存的卡并逐一打开。</summary>
        public MotionManager()
        {
            Cards = JsonFile.Load<List<MotionDeviceConfig>>(FilePath);
            foreach (var card in Cards) OpenCard(card);
        }

        /// <summary>加入一张卡：保存，并通过其品牌的工厂创建、打开。</summary>
        public void Add(MotionDeviceConfig config)
        {
            Cards.Add(config);
            // Saved before opening, so the card stays in the file even if its adapter is missing
            // or fails to open.
            JsonFile.Save(FilePath, Cards);
            OpenCard(config);
        }

        private void OpenCard(MotionDeviceConfig card)
        {
            if (!DevicePluginManager.Factories.TryGetValue(card.AdapterKey, out var factory))
            {
                AppLogger.Info($"未找到运动控制卡适配器: {card.AdapterKey}", "Motion");
                return;
            }
            try
            {
                var device = factory.Create(card);
                // Stored before Open, so CloseAll also closes devices whose Open returned false; a
                // throwing Create leaves no entry.
                Devices[card] = device;
                if (!device.Open()) AppLogger.Info($"运动控制卡打开失败: {card.Name}", "Motion");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"运动控制卡打开失败: {card.Name}", ex, "Motion");
            }
        }

        public void CloseAll()
        {
            foreach (var device in Devices.Values) device.Close();
            Devices.Clear();
        }
    }
}
