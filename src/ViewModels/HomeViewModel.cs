/*
 * Drives the home page: it lists products from ProductManager, loads the chosen one into
 * FlowRunner as the run product, starts and stops the run loop, and exposes RunStatistics. The
 * home toolbar can also switch theme and accent colour; each switch writes App.SystemConfig,
 * applies through ThemeManager and saves the config. RefreshEngineView rebuilds the vision
 * engine's home layout from the product's frame configuration. It runs at construction, after a
 * successful product load and on HomeFrameConfigChanged. Run-state and theme properties are
 * computed on read, so RefreshRunState and RefreshThemeState tell bindings to read them again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using Prism.Commands;
using BelreTo.FlowEditor;
using BelreTo.FlowEngine.Execution;
using BelreTo.Theme;
using BelreTo.Vision;

namespace BelreTo.ViewModels
{
    /// <summary>强调色预设项,这里只存主色。</summary>
    public class AccentColorOption
    {
        /// <summary>中文名称。</summary>
        public string Name { get; set; }
        /// <summary>十六进制色值（写入 App.SystemConfig.AccentColor）。</summary>
        public string Hex { get; set; }
        /// <summary>用于色块预览的笔刷。</summary>
        public Brush Brush { get; set; }
    }

    public class HomeViewModel : BindableBase
    {
        public ObservableCollection<string> Products { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Starts empty, so RefreshProducts, which keeps a selection only if it is still in the
        /// list, picks the first product on the first fill.
        /// </summary>
        private string _selectedProduct = "";
        public string SelectedProduct
        {
            get => _selectedProduct;
            set => SetProperty(ref _selectedProduct, value);
        }

        private object _engineMainView;

        public DelegateCommand LoadProductCommand { get; }
        public DelegateCommand ResetStatisticsCommand { get; }
        public DelegateCommand RunCommand { get; }
        public DelegateCommand StopCommand { get; }

        /// <summary>
        /// These read FlowRunner on each get and raise no notification of their own, so
        /// RefreshRunState must be called after the runner's state changes.
        /// </summary>
        public bool IsRunning => FlowRunner.Instance.IsRunning;
        public bool CanRun => !IsRunning && !string.IsNullOrEmpty(FlowRunner.Instance.RunProductName);
        public bool CanStop => IsRunning;

        public void RefreshRunState()
        {
            RaisePropertyChanged(nameof(IsRunning));
            RaisePropertyChanged(nameof(CanRun));
            RaisePropertyChanged(nameof(CanStop));
            RaisePropertyChanged(nameof(RunProductName));
        }

        private async void RunAll()
        {
            // With no run product loaded there is nothing to run, so the user is warned and the
            // loop is not started.
            if (string.IsNullOrEmpty(FlowRunner.Instance.RunProductName))
            {
                DialogHelper.ShowWarning("请先加载运行产品", "警告");
                return;
            }
            await FlowRunner.Instance.RunLoopAsync();
        }

        private void StopAll()
        {
            FlowRunner.Instance.Stop();
        }

        /// <summary>
        /// Returns the shared RunStatistics singleton, the same instance that
        /// ResetStatisticsCommand resets.
        /// </summary>
        public RunStatistics Stats => RunStatistics.Instance;
        public string RunProductName => FlowRunner.Instance.RunProductName;

        #region 外观(主题/配色):首页工具栏直接暴露切换入口,避免只能绕到设置页

        /// <summary>当前是否深色,MainWindow 与 HomeViewModel 共用同一来源 App.SystemConfig.Theme。</summary>
        public bool IsDarkMode => string.Equals(App.SystemConfig?.Theme, "Dark", StringComparison.OrdinalIgnoreCase);

        /// <summary>切换按钮图标:深色态显示"太阳"提示可切浅色,浅色态显示"月亮"提示可切深色。</summary>
        public string ThemeIcon => IsDarkMode ? "☀️" : "🌙";

        /// <summary>首页工具栏展示的高亮色盒(动态 SolidColorBrush)。</summary>
        public Brush AccentBrush
        {
            get
            {
                try
                {
                    // ConvertFromString throws on an unparseable or missing value, and the catch
                    // then falls back to DodgerBlue. Alpha is dropped and the brush is frozen so
                    // it is read-only and can be shared.
                    var c = (Color)ColorConverter.ConvertFromString(App.SystemConfig?.AccentColor);
                    var b = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
                    b.Freeze();
                    return b;
                }
                catch
                {
                    return Brushes.DodgerBlue;
                }
            }
            // Assigning a brush from a colour picker goes through ApplyAccent, which ignores
            // anything that is not a SolidColorBrush.
            set => ApplyAccent(value);
        }

        public DelegateCommand ToggleThemeCommand { get; }
        public DelegateCommand<string> SetAccentCommand { get; }
        /// <summary>调色板里的预设色块集合，模式仿 MainWindowViewModel.AccentColors（两边硬编码同一组）。</summary>
        public ObservableCollection<AccentColorOption> AccentColors { get; } = new ObservableCollection<AccentColorOption>();

        /// <summary>把取色板选中的颜色落实到全局并通知首页重绑 AccentBrush。</summary>
        public void ApplyAccent(Brush brush)
        {
            if (!(brush is SolidColorBrush solid)) return;

            // Only RGB is compared. Picking the colour already stored returns early and skips the
            // write, the save and the notification.
            var picked = Color.FromRgb(solid.Color.R, solid.Color.G, solid.Color.B);
            var current = TryParseAccentColor();
            if (current.HasValue
                && current.Value.R == picked.R
                && current.Value.G == picked.G
                && current.Value.B == picked.B)
            {
                return;
            }

            // The config is written first, so both UpdateAccent's follow-up save and the re-read
            // AccentBrush getter see the new value.
            App.SystemConfig.AccentColor = picked.ToString();
            ThemeManager.UpdateAccent(picked);
            App.SaveSystemConfig();
            RaisePropertyChanged(nameof(AccentBrush));
        }

        /// <summary>
        /// 尝试把 SystemConfig.AccentColor 解析为 Color；解析失败返回 null，
        /// 由调用方视作"非当前配色"。不抛异常，避免首页绑定初始化链路被一个坏色值拖死。
        /// </summary>
        private static Color? TryParseAccentColor()
        {
            try
            {
                string hex = App.SystemConfig?.AccentColor;
                if (string.IsNullOrWhiteSpace(hex)) return null;
                return (Color)ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>外部改动主题/配色后通知首页刷新按钮状态，避免两个入口之间不同步。</summary>
        public void RefreshThemeState()
        {
            // Raising AccentBrush makes its getter re-parse the config, so a change made elsewhere
            // shows without any cached brush.
            RaisePropertyChanged(nameof(IsDarkMode));
            RaisePropertyChanged(nameof(ThemeIcon));
            RaisePropertyChanged(nameof(AccentBrush));
        }

        #endregion

        public HomeViewModel()
        {
            LoadProductCommand = new DelegateCommand(LoadProduct);
            ResetStatisticsCommand = new DelegateCommand(() => RunStatistics.Instance.Reset());
            RunCommand = new DelegateCommand(RunAll);
            StopCommand = new DelegateCommand(StopAll);

            // 主题切换:同步 App.SystemConfig 并落盘
            ToggleThemeCommand = new DelegateCommand(() =>
            {
                // Theme is flipped first, so IsDarkMode on the next line already reads the new
                // state, which is what ApplyTheme receives.
                App.SystemConfig.Theme = IsDarkMode ? "Light" : "Dark";
                ThemeManager.ApplyTheme(IsDarkMode, App.SystemConfig.AccentColor);
                App.SaveSystemConfig();
                RaisePropertyChanged(nameof(IsDarkMode));
                RaisePropertyChanged(nameof(ThemeIcon));
            });
            // Unlike ApplyAccent, a preset hex string is stored as given, with no parse or
            // same-colour check; blank input is ignored.
            SetAccentCommand = new DelegateCommand<string>(hex =>
            {
                if (string.IsNullOrWhiteSpace(hex)) return;
                App.SystemConfig.AccentColor = hex;
                ThemeManager.UpdateAccent(hex);
                App.SaveSystemConfig();
                RaisePropertyChanged(nameof(AccentBrush));
            });
            // Presets and products are filled before the ProductManager subscriptions.
            // RefreshEngineView then runs once so EngineMainView is set before the page first
            // reads it.
            InitAccentColors();

            RefreshProducts();
            ProductManager.Instance.ProductListChanged += OnProductListChanged;
            ProductManager.Instance.HomeFrameConfigChanged += RefreshEngineView;

            RefreshEngineView();
        }

        /// <summary>视觉引擎提供的首页主视图;无引擎时为 null。</summary>
        public object EngineMainView
        {
            get => _engineMainView;
            private set => SetProperty(ref _engineMainView, value);
        }

        /// <summary>按当前(或运行)产品的首页画面配置重新布局视觉引擎并注册画面。</summary>
        public void RefreshEngineView()
        {
            var engineManager = VisualEngineManager.Instance;
            // With no engine available, only EngineMainView is cleared; frames registered earlier
            // in VisualFrameManager are left as they were.
            var engine = engineManager.GetOrLoad(App.SystemConfig?.Vision?.EngineName);
            if (engine == null)
            {
                EngineMainView = null;
                return;
            }

            engineManager.SetCurrent(engine.EngineName);
            var productManager = ProductManager.Instance;
            // The run product takes precedence; the product being edited is used only when no run
            // product is loaded.
            string productName = string.IsNullOrEmpty(productManager.RunProductName)
                ? productManager.CurrentProductName
                : productManager.RunProductName;
            var meta = productManager.GetHomeFrameConfig(productName);
            // A null HomeFrames list counts as zero frames, so the layout is still applied, with
            // no frames registered.
            int frameCount = meta.HomeFrames?.Count ?? 0;
            engine.ApplyHomeLayout(frameCount, (int)meta.HomeFrameArrange);
            // Clearing first drops frames from an earlier layout before the new ones are
            // registered.
            VisualFrameManager.Clear();
            for (int i = 0; i < frameCount; i++)
            {
                // Keys are 1-based while engine frame indexes are 0-based: frame i = 0 registers
                // as "home:1".
                string key = string.Format("home:{0}", i + 1);
                string caption = meta.GetFrameName(i);
                bool showDot = meta.GetFrameShowDot(i);
                VisualFrameManager.Register(key, caption, "Home");
                engine.SetFrameCaption(i, caption);
                engine.SetFrameDotVisible(i, showDot);
            }
            EngineMainView = engine.GetMainView();
        }

        // 删除运行产品会清空运行产品名，运行按钮随之刷新
        private void OnProductListChanged() { RefreshProducts(); RefreshRunState(); }

        private void InitAccentColors()
        {
            // 一组预设主色,默认蓝在第一格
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
            // Each preset hex is parsed once into a preview brush. The list is built only from the
            // constructor.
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

        public void RefreshProducts()
        {
            Products.Clear();
            var list = ProductManager.Instance.GetProductList();
            foreach (var p in list) Products.Add(p);
            // If the previous selection is gone, the first product is chosen, or an empty string
            // when none remain. For example, after B is deleted from [A, B], A is selected.
            if (!Products.Contains(SelectedProduct))
                SelectedProduct = Products.Count > 0 ? Products.First() : "";
        }

        private void LoadProduct()
        {
            if (string.IsNullOrEmpty(SelectedProduct)) return;
            // Any running flow is stopped and registered frames are cleared before the switch. If
            // loading fails, frames stay cleared and the engine view is not rebuilt.
            FlowRunner.Instance.Stop();
            VisualFrameManager.Clear();
            if (FlowRunner.Instance.LoadRunProduct(SelectedProduct))
            {
                RefreshEngineView();
                RefreshRunState();
                DialogHelper.Success("运行产品已切换为: " + SelectedProduct);
            }
            else
            {
                DialogHelper.ShowError("加载运行产品失败: " + SelectedProduct, "错误");
            }
        }
    }
}
