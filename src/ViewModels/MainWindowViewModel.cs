/*
 * Drives the main window shell: navigation items, a per-second status bar, and theme and accent
 * controls. Selecting a NavItem raises SelectRequested, which calls Navigate. The region manager's
 * callback sets CurrentView only on success, then re-syncs every item's IsSelected to it. OnLoaded
 * must run once the window is up; it shows the home view and starts the timer that refreshes
 * device statuses, memory use and clock. Theme and accent changes write App.SystemConfig, apply
 * through ThemeManager and save. ThemeManager.ThemeChanged makes the bound theme properties
 * re-read.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Regions;
using BelreTo.Core;
using BelreTo.Localization;
using BelreTo.Theme;

namespace BelreTo.ViewModels
{
    /// <summary>
    /// A navigation entry; when IsSelected becomes true it raises SelectRequested so the owner can
    /// navigate after a bound control selects it.
    /// </summary>
    public class NavItem : BindableBase
    {
        public string Title { get; set; }
        public string ViewName { get; set; }
        public Geometry IconData { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // The event fires only when the value actually changes to true; deselecting, or
            // setting true again, raises nothing.
            set { if (SetProperty(ref _isSelected, value) && value) SelectRequested?.Invoke(this); }
        }

        public event Action<NavItem> SelectRequested;
    }

    public class MainWindowViewModel : BindableBase
    {
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Created by StartTimer and null until OnLoaded first runs.
        /// </summary>
        private DispatcherTimer _timer;

        /// <summary>
        /// Holds one item per device status, in the order CoreManager returns them;
        /// RefreshDeviceStatuses matches items by that position.
        /// </summary>
        public ObservableCollection<DeviceStatusItem> DeviceStatusItems { get; } = new ObservableCollection<DeviceStatusItem>();
        public ObservableCollection<NavItem> LeftNavItems { get; } = new ObservableCollection<NavItem>();
        public ObservableCollection<NavItem> RightNavItems { get; } = new ObservableCollection<NavItem>();

        private string _memoryUsage = "";
        public string MemoryUsage { get => _memoryUsage; set => SetProperty(ref _memoryUsage, value); }

        private string _currentTime = "";
        public string CurrentTime { get => _currentTime; set => SetProperty(ref _currentTime, value); }

        /// <summary>
        /// Starts as HomeView, the page OnLoaded navigates to, and changes only after a navigation
        /// reports success.
        /// </summary>
        private string _currentView = "HomeView";
        public string CurrentView { get => _currentView; set => SetProperty(ref _currentView, value); }

        /// <summary>
        /// Read straight from App.SystemConfig.Theme, the same source HomeViewModel uses. Anything
        /// other than "Dark" (case ignored) counts as light.
        /// </summary>
        public bool IsDarkMode
        {
            get => string.Equals(App.SystemConfig?.Theme, "Dark", StringComparison.OrdinalIgnoreCase);
            set
            {
                // The early return keeps a redundant set from re-applying the theme and rewriting
                // the config file.
                if (IsDarkMode == value) return;
                App.SystemConfig.Theme = value ? "Dark" : "Light";
                ThemeManager.ApplyTheme(value, App.SystemConfig.AccentColor);
                App.SaveSystemConfig();
                RaisePropertyChanged(nameof(IsDarkMode));
                RaisePropertyChanged(nameof(ThemeIcon));
                RaisePropertyChanged(nameof(ThemeDisplayName));
            }
        }

        /// <summary>切换按钮图标:深色态显示"太阳"提示可切浅色,浅色态显示"月亮"提示可切深色。</summary>
        public string ThemeIcon => IsDarkMode ? "☀️" : "🌙";

        /// <summary>主题切换按钮的说明文字。</summary>
        public string ThemeDisplayName => IsDarkMode ? "深色（点击切换）" : "浅色（点击切换）";

        /// <summary>供绑定的高亮色盒(动态 SolidColorBrush)。</summary>
        public Brush AccentBrush
        {
            get
            {
                try
                {
                    // A bad or missing AccentColor makes ConvertFromString throw, and the getter
                    // falls back to DodgerBlue. Alpha is discarded and the brush is frozen.
                    var color = (Color)ColorConverter.ConvertFromString(App.SystemConfig?.AccentColor);
                    var b = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
                    b.Freeze();
                    return b;
                }
                catch
                {
                    return Brushes.DodgerBlue;
                }
            }
            set => ApplyAccent(value);
        }

        public DelegateCommand<string> NavigateCommand { get; }
        public DelegateCommand ToggleThemeCommand { get; }
        public DelegateCommand<string> SetAccentCommand { get; }
        /// <summary>主题/配色快捷弹出框内的取色板集合，与 HomeViewModel 中对应项保持相同预设。</summary>
        public ObservableCollection<AccentColorOption> AccentColors { get; } = new ObservableCollection<AccentColorOption>();

        public MainWindowViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;
            NavigateCommand = new DelegateCommand<string>(Navigate);

            // "浅色/深色"切换:App.SystemConfig.Theme + ThemeManager 全量切换并落盘
            ToggleThemeCommand = new DelegateCommand(() => IsDarkMode = !IsDarkMode);
            // 配色切换:写入配置、更新主题资源并落盘
            SetAccentCommand = new DelegateCommand<string>(hex =>
            {
                // The preset hex goes to the config as given, without the parse and same-colour
                // check that ApplyAccent does.
                if (string.IsNullOrWhiteSpace(hex)) return;
                App.SystemConfig.AccentColor = hex;
                ThemeManager.UpdateAccent(hex);
                App.SaveSystemConfig();
                RaisePropertyChanged(nameof(AccentBrush));
            });
            InitAccentColors();
            // Subscribing lets this view model's theme bindings follow changes made from other
            // pages.
            ThemeManager.ThemeChanged += OnAppThemeChanged;

            InitNavItems();
        }

        private void InitAccentColors()
        {
            // 与 HomeViewModel 对齐的 8 色预设，作为快捷弹出框的取色板数据源
            var presets = new[]
            {
                ("默认蓝", "#2D6CDF"),
                ("成功绿", "#4CAF50"),
                ("活力橙", "#FF9800"),
                ("警示红", "#F44336"),
                ("优雅紫", "#7B1FA2"),
                ("清新青", "#00BCD4"),
                ("少女粉", "#E91E63"),
                ("中性灰", "#607D8B"),
            };
            foreach (var (name, hex) in presets)
            {
                AccentColors.Add(new AccentColorOption
                {
                    Name = name,
                    Hex = hex,
                    Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                });
            }
        }

        /// <summary>
        /// 把取色板传入的颜色（SolidColorBrush）落实到全局：写回 App.SystemConfig + 落盘 + 通知 UI
        /// 更新派生笔刷资源 + 刷新本 VM 绑定的 AccentBrush。
        /// 与当前颜色相同时直接返回，不重复写盘/派发事件。
        /// </summary>
        private void ApplyAccent(Brush brush)
        {
            if (!(brush is SolidColorBrush solid)) return;

            // Only RGB is kept, so a picked colour that differs from the current one only in alpha
            // counts as unchanged and returns early.
            System.Windows.Media.Color picked = System.Windows.Media.Color.FromRgb(solid.Color.R, solid.Color.G, solid.Color.B);
            var current = TryParseAccentColor();
            if (current.HasValue
                && current.Value.R == picked.R
                && current.Value.G == picked.G
                && current.Value.B == picked.B)
            {
                return;
            }

            // Color.ToString writes a hex string, which AccentBrush and TryParseAccentColor parse
            // back later.
            App.SystemConfig.AccentColor = picked.ToString();
            ThemeManager.UpdateAccent(picked);
            App.SaveSystemConfig();
            RaisePropertyChanged(nameof(AccentBrush));
        }

        /// <summary>
        /// 尝试把 SystemConfig.AccentColor 解析为 Color；解析失败返回 null，
        /// 由调用方视作"非当前配色"。不抛异常，避免 UI 线程因坏数据中断绑定初始化链路。
        /// </summary>
        private static System.Windows.Media.Color? TryParseAccentColor()
        {
            try
            {
                string hex = App.SystemConfig?.AccentColor;
                if (string.IsNullOrWhiteSpace(hex)) return null;
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 主题/配色被外部刷新后由 ThemeManager 通知 VM 重新拉取绑定值，
        /// 避免 VM 上缓存的笔刷与全局资源脱节（例如从设置页跨页触发主题切换）。
        /// </summary>
        private void OnAppThemeChanged()
        {
            // All four theme-dependent properties are computed on read, so raising them is enough
            // for bindings to pick up the new config.
            RaisePropertyChanged(nameof(IsDarkMode));
            RaisePropertyChanged(nameof(ThemeIcon));
            RaisePropertyChanged(nameof(ThemeDisplayName));
            RaisePropertyChanged(nameof(AccentBrush));
        }

        /// <summary>窗口加载后调用:导航到首页并启动状态刷新定时器。</summary>
        public void OnLoaded()
        {
            Navigate("HomeView");
            StartTimer();
        }

        private void InitNavItems()
        {
            // 左侧导航
            AddNav(LeftNavItems, "首页", "HomeView", "M10,20V14H14V20H19V12H22L12,3L2,12H5V20H10Z");
            AddNav(LeftNavItems, "产品", "ProductView", "M12,2L2,7V17L12,22L22,17V7L12,2Z M12,2V12 M2,7L12,12L22,7");
            AddNav(LeftNavItems, "设置", "SettingView", "M19.14,12.94C19.18,12.64 19.2,12.33 19.2,12C19.2,11.68 19.18,11.36 19.13,11.06L21.16,9.48C21.34,9.34 21.39,9.07 21.27,8.87L19.35,5.55C19.23,5.33 18.96,5.25 18.73,5.33L16.38,6.28C15.88,5.89 15.35,5.56 14.76,5.32L14.4,2.81C14.36,2.57 14.16,2.4 13.92,2.4H10.08C9.83,2.4 9.63,2.57 9.59,2.81L9.24,5.32C8.65,5.56 8.11,5.89 7.62,6.28L5.27,5.33C5.04,5.25 4.77,5.33 4.65,5.55L2.73,8.87C2.61,9.07 2.66,9.34 2.84,9.48L4.87,11.06C4.82,11.36 4.8,11.68 4.8,12C4.8,12.33 4.82,12.64 4.87,12.94L2.84,14.52C2.66,14.66 2.61,14.93 2.73,15.13L4.65,18.45C4.77,18.67 5.04,18.75 5.27,18.67L7.62,17.72C8.11,18.11 8.65,18.44 9.24,18.68L9.6,21.19C9.64,21.43 9.84,21.6 10.08,21.6H13.92C14.17,21.6 14.37,21.43 14.41,21.19L14.76,18.68C15.35,18.44 15.89,18.11 16.38,17.72L18.73,18.67C18.96,18.75 19.23,18.67 19.35,18.45L21.27,15.13C21.39,14.93 21.34,14.66 21.16,14.52L19.14,12.94ZM12,15.6C10.02,15.6 8.4,13.98 8.4,12C8.4,10.02 10.02,8.4 12,8.4C13.98,8.4 15.6,10.02 15.6,12C15.6,13.98 13.98,15.6 12,15.6Z");
            // 右侧导航
            AddNav(RightNavItems, "标定", "CalibrationView", "M14.06,9L15,9.94L5.92,19H5V18.08L14.06,9M17.66,3C17.41,3 17.15,3.1 16.96,3.29L15.13,5.12L18.88,8.87L20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18.17,3.09 17.92,3 17.66,3M14.06,6.19L3,17.25V21H6.75L17.81,9.94L14.06,6.19Z");
            AddNav(RightNavItems, "统计", "StatisticsView", "M3,3H21V21H3V3Z M7,17V11 M12,17V7 M17,17V13");
            AddNav(RightNavItems, "用户", "UserView", "M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z");
        }

        private void AddNav(ObservableCollection<NavItem> collection, string title, string viewName, string iconData)
        {
            var icon = Geometry.Parse(iconData);
            // Freezing makes the parsed geometry read-only, so it can be shared and rendered
            // without change tracking.
            icon.Freeze();
            var item = new NavItem { Title = title, ViewName = viewName, IconData = icon };
            // Comparing against CurrentView keeps SyncNavSelection from starting another
            // navigation. It sets the shown page's item to true after every navigation.
            item.SelectRequested += nav =>
            {
                if (CurrentView != nav.ViewName) Navigate(nav.ViewName);
            };
            collection.Add(item);
        }

        private void Navigate(string viewName)
        {
            // A null or empty view name is ignored and never sent to the region manager.
            if (string.IsNullOrEmpty(viewName)) return;
            // Navigation reports its outcome in a callback; on failure it is logged, the region
            // keeps the previous page and the highlight returns to it, so a retry navigates again.
            _regionManager.RequestNavigate("ContentRegion", viewName, r =>
            {
                if (r.Result != true)
                {
                    // 沿 InnerException 链取最深根因，否则只能看到 RegionNavigationException 顶层消息，
                    // 真正的视图类型解析/构造失败信息反而丢失。
                    var rootCause = r.Error;
                    // The guard caps the walk at ten steps below the top exception; a deeper chain
                    // stops there and that exception's message is logged.
                    int guard = 0;
                    while (rootCause?.InnerException != null && guard++ < 10)
                        rootCause = rootCause.InnerException;
                    AppLogger.Error("导航到 " + viewName + " 失败，内容区保持原页面 | " +
                                    "根因: " + rootCause?.Message, r.Error, "Navigation");
                }
                else CurrentView = viewName;
                // Runs after CurrentView is settled, so both nav lists highlight exactly the items
                // whose ViewName equals it, and none if no item matches.
                SyncNavSelection();
            });
        }

        private void SyncNavSelection()
        {
            foreach (var item in LeftNavItems) item.IsSelected = item.ViewName == CurrentView;
            foreach (var item in RightNavItems) item.IsSelected = item.ViewName == CurrentView;
        }

        private void StartTimer()
        {
            // A second OnLoaded call keeps the existing timer instead of adding another.
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        /// <summary>
        /// DispatcherTimer raises Tick on its dispatcher's thread, so bound collections and
        /// properties are updated directly here.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            RefreshDeviceStatuses();
            UpdateSystemInfo();
        }

        private void RefreshDeviceStatuses()
        {
            var statuses = CoreManager.GetAllDeviceStatuses();
            // When the device count changes, the list is rebuilt; otherwise items are updated in
            // place by position and only changed properties notify. For example, 3 statuses
            // against 3 items update items 0 to 2, while 4 against 3 clears and adds 4.
            if (DeviceStatusItems.Count != statuses.Count)
            {
                DeviceStatusItems.Clear();
                foreach (var s in statuses)
                    DeviceStatusItems.Add(new DeviceStatusItem { Name = s.Name, Category = L10n.T(s.Category), IsConnected = s.IsConnected });
            }
            else
            {
                for (int i = 0; i < statuses.Count; i++)
                {
                    DeviceStatusItems[i].Name = statuses[i].Name;
                    // Category is passed through L10n.T on every tick, not only when the item is
                    // created.
                    DeviceStatusItems[i].Category = L10n.T(statuses[i].Category);
                    DeviceStatusItems[i].IsConnected = statuses[i].IsConnected;
                }
            }
        }

        private void UpdateSystemInfo()
        {
            // The using declaration disposes the Process object at the end of each tick.
            using var process = Process.GetCurrentProcess();
            // PrivateMemorySize64 is in bytes and is divided by 1024 twice with integer division;
            // 157,286,400 bytes shows as 150 MB.
            MemoryUsage = L10n.F("内存: {0} MB", process.PrivateMemorySize64 / 1024 / 1024);
            CurrentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    /// <summary>
    /// One status bar row. Each setter raises change notification, so the in-place updates from
    /// RefreshDeviceStatuses reach the UI.
    /// </summary>
    public class DeviceStatusItem : BindableBase
    {
        private string _name;
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        private string _category;
        public string Category { get => _category; set => SetProperty(ref _category, value); }

        private bool _isConnected;
        public bool IsConnected { get => _isConnected; set => SetProperty(ref _isConnected, value); }
    }
}
