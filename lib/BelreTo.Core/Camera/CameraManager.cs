/*
 * Keeps the configured camera list loaded from Cameras.json and opens cameras lazily through brand
 * SDK plugins supplied by the plugin loader. GetCamera looks up the camera's brand, takes the
 * first plugin whose Brand matches exactly, and caches the opened ICamera by Id, so later calls
 * and IsOpen see the same object until CloseAll closes and forgets them. One lock guards both the
 * configured list and the opened cache.
 */
using BelreTo.Camera.Interfaces;
using BelreTo.Camera.Models;
using BelreTo.Core;

namespace BelreTo.Camera
{
    /// <summary>相机管理：已配置相机（Cameras.json）、品牌 SDK 插件、首次使用时打开并保持。</summary>
    public class CameraManager : ICameraManager
    {
        public static CameraManager Instance { get; } = new CameraManager();

        private static string FilePath => PathHelper.ConfigurationFile("Cameras.json");
        private readonly object _sync = new object();
        private readonly List<CameraInfo> _cameras;
        private readonly Dictionary<Guid, ICamera> _opened = new Dictionary<Guid, ICamera>();

        public CameraManager()
        {
            _cameras = JsonFile.Load<List<CameraInfo>>(FilePath);
        }

        /// <summary>
        /// Each read asks the plugin loader for new SDK instances, so separate brand lookups and
        /// listings do not share SDK objects.
        /// </summary>
        private static List<ICameraSdk> Sdks => PluginLoader.Instance.CreateInstances<ICameraSdk>();

        private static ICameraSdk FindSdk(string brand) => Sdks.FirstOrDefault(s => s.Brand == brand);

        /// <summary>每个相机 SDK 插件一项：品牌、显示名、是否已安装。</summary>
        public List<(string brand, string displayName, bool installed)> GetAvailableBrands() =>
            Sdks.Select(s => (s.Brand, s.DisplayName, s.IsInstalled)).ToList();

        /// <summary>用该品牌的 SDK 搜索相机；没有该品牌时返回空列表。</summary>
        public List<CameraInfo> DiscoverByBrand(string brand) => FindSdk(brand)?.Discover() ?? new List<CameraInfo>();

        public string GetBrandDisplayName(string brand) => FindSdk(brand)?.DisplayName ?? brand;

        public List<CameraInfo> GetAllCameraInfos()
        {
            // Returns a copy of the list so callers can enumerate it while AddCameras runs; the
            // CameraInfo objects themselves are shared.
            lock (_sync) return _cameras.ToList();
        }

        /// <summary>加入相机并保存到 Cameras.json。</summary>
        public void AddCameras(IEnumerable<CameraInfo> infos)
        {
            lock (_sync)
            {
                _cameras.AddRange(infos);
                JsonFile.Save(FilePath, _cameras);
            }
        }

        /// <summary>取相机：首次使用时通过其品牌的 SDK 打开并保持；未知相机或缺少 SDK 时返回 null。</summary>
        public ICamera GetCamera(Guid id)
        {
            lock (_sync)
            {
                if (_opened.TryGetValue(id, out var cam)) return cam;
                var info = _cameras.FirstOrDefault(c => c.Id == id);
                var sdk = info == null ? null : FindSdk(info.CameraBrand);
                if (sdk == null) return null;
                cam = sdk.Open(info);
                // A null from Open is not cached, so the next GetCamera call for this Id tries to
                // open the camera again.
                if (cam != null) _opened[id] = cam;
                return cam;
            }
        }

        /// <summary>相机是否已打开（只查询，不打开）。</summary>
        public bool IsOpen(Guid id)
        {
            lock (_sync) return _opened.TryGetValue(id, out var cam) && cam.IsOpen;
        }

        public void CloseAll()
        {
            lock (_sync)
            {
                foreach (var cam in _opened.Values) cam.Close();
                _opened.Clear();
            }
        }
    }
}
