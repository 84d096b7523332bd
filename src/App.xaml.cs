/*
 * Bootstraps the WPF application on Prism with DryIoc. OnStartup first points native DLL lookup at
 * the runtime folder, adds a cached fallback assembly resolver and loads plugins, so later plugin
 * and vendor loads can find their dependencies. It then reads the shared static SystemConfig,
 * which localization, theme, fonts, plugin logging and vision engine selection all read. Next it
 * registers a scaling hook for every window and process-wide exception logging. The final
 * base.OnStartup call hands over to Prism, which goes on to RegisterTypes, CreateShell and
 * OnInitialized. SaveSystemConfig writes the same static config back to disk.
 */
using System;
using System.Windows;
using Prism.Ioc;
using BelreTo.Camera;
using BelreTo.Communication;
using BelreTo.Core;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEngine;
using BelreTo.FlowEngine.Execution;
using BelreTo.Logging;
using BelreTo.Localization;
using PropertyGridLib.Localization;
using BelreTo.Models;
using BelreTo.Motion;
using BelreTo.Robot;
using BelreTo.Vision;

namespace BelreTo
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Prism.DryIoc.PrismApplication
	{
        #region Native DLL 解析（Standalone / 混合部署）

        /// <summary>
        /// [DllImport("kernel32.dll", SetDllDirectory)] 把进程原生 DLL 搜索路径指向
        /// &lt;Runtime&gt;\dll\x64（或 \x86）。必须在任何原生 DLL 被加载之前调用。
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// 程序运行根目录（由 PathHelper 决定）。
        /// 私有程序集探测路径、SetDllDirectory 路径都相对这个根目录。
        /// </summary>
        public static string RuntimeDir => PathHelper.RuntimeDir;

        /// <summary>
        /// CLR 程序集加载失败回退：先查缓存，再从运行根目录查找，最后在 exe 目录下查找同名 .dll。
        /// </summary>
        private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs e)
        {
            // Every failure, including a malformed name or a LoadFrom error, ends in the final
            // return null, so the CLR reports its own load failure.
            try
            {
                var assemblyName = new System.Reflection.AssemblyName(e.Name).Name;
                if (string.IsNullOrEmpty(assemblyName))
                    return null;
                System.Reflection.Assembly cached;
                // A hit returns the Assembly already loaded for this name, so repeated requests do
                // not call LoadFrom again.
                if (_resolvedCache.TryGetValue(assemblyName, out cached))
                    return cached;
                // 优先运行根目录
                var fromRuntime = TryFindAssembly(RuntimeDir, assemblyName);
                // Only successful loads are cached; a name that was not found is searched again on
                // the next request.
                if (fromRuntime != null) { _resolvedCache[assemblyName] = fromRuntime; return fromRuntime; }
                // 兜底：在 exe 目录下定位同名 .dll
                var probe = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, assemblyName + ".dll");
                // With BaseDirectory C:\App\ and name Foo, this probes C:\App\Foo.dll at the top
                // level only, with no subfolder search.
                if (System.IO.File.Exists(probe))
                {
                    var asm = System.Reflection.Assembly.LoadFrom(probe);
                    _resolvedCache[assemblyName] = asm;
                    return asm;
                }
            }
            catch { }
            // Reached when neither the runtime tree nor the exe folder has the file.
            return null;
        }

        /// <summary>
        /// 优先 Runtime\Plugins\{name}.dll，其次在 root 下递归查找同名 .dll 并 LoadFrom。
        /// </summary>
        private static System.Reflection.Assembly TryFindAssembly(string rootDir, string name)
        {
            // A missing root returns null at once, and the caller then falls back to the exe
            // folder.
            if (!System.IO.Directory.Exists(rootDir)) return null;
            string targetDllName = name + ".dll";
            string match = null;
            // The Plugins folder directly under the root is checked first, and only at its own top
            // level.
            var pluginsDir = System.IO.Path.Combine(rootDir, "Plugins");
            if (System.IO.Directory.Exists(pluginsDir))
            {
                string p = System.IO.Path.Combine(pluginsDir, targetDllName);
                if (System.IO.File.Exists(p)) match = p;
            }
            if (match == null)
            {
                // Recursive search through every subfolder of the root. The loop stops at the
                // first file the enumeration yields.
                foreach (var f in System.IO.Directory.EnumerateFiles(rootDir, targetDllName, System.IO.SearchOption.AllDirectories))
                {
                    match = f;
                    break;
                }
            }
            if (match == null) return null;
            // A file that exists but fails to load yields null, which sends the caller on to the
            // exe-folder probe.
            try { return System.Reflection.Assembly.LoadFrom(match); }
            catch { return null; }
        }

        /// <summary>
        /// SetDllDirectory(&lt;RuntimeDir&gt;\dll\x64|x86)。
        /// 原生厂商 DLL 的依赖解析要靠它。
        /// </summary>
        private static void SetupNativeDllSearchPath()
        {
            try
            {
                // IntPtr.Size is 8 in a 64-bit process, so RuntimeDir D:\Run gives D:\Run\dll\x64,
                // and a 32-bit process gives D:\Run\dll\x86.
                string bits = IntPtr.Size == 8 ? "x64" : "x86";
                string dir = System.IO.Path.Combine(RuntimeDir, "dll", bits);
                // When the folder is absent, the process keeps the default native search order.
                if (System.IO.Directory.Exists(dir))
                {
                    SetDllDirectory(dir);
                }
            }
            catch { /* 静默容忍：缺少 native DLL 不影响界面启动 */ }
        }

        #endregion

        /// <summary>应用系统配置（启动时读 Configuration/SystemConfig.json）</summary>
        public static SystemConfiguration SystemConfig { get; set; } = new SystemConfiguration();

        /// <summary>
        /// OrdinalIgnoreCase matches Windows file names and assembly simple names, which are
        /// case-insensitive. Concurrent, because resolution can run on the UI and background
        /// threads at once.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Reflection.Assembly> _resolvedCache
            = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Reflection.Assembly>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The shell comes from the container, so MainWindow's constructor dependencies are
        /// supplied by DryIoc.
        /// </summary>
        protected override Window CreateShell()
		{
			return Container.Resolve<MainWindow>();
		}

        /// <summary>注册导航目标（ContentRegion 内切换的页面）</summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Only SettingView is paired with a view model here; the other pages are registered by
            // view type alone.
            containerRegistry.RegisterForNavigation<Views.HomeView>();
            containerRegistry.RegisterForNavigation<Views.ProductView>();
            containerRegistry.RegisterForNavigation<Views.SettingView, ViewModels.SettingViewModel>();
            containerRegistry.RegisterForNavigation<Views.CalibrationView>();
            containerRegistry.RegisterForNavigation<Views.StatisticsView>();
        }
        /// <summary>
        /// The order of steps matters: native path, resolver, plugins, then config, then everything
        /// that reads config, and Prism's own startup last.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // 必须最先执行：让原生 DLL 能找到依赖
            SetupNativeDllSearchPath();

            // 兜底：CLR 找不到的装配件，主动去 Runtime/Plugins/ 或 Runtime/ 查找并加载。
            System.AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(CurrentDomain_AssemblyResolve);

            // 加载插件目录中的插件装配
            // Plugins load after AssemblyResolve is hooked, so their dependencies can be found
            // through it.
            PluginLoader.Instance.LoadFrom(PathHelper.PluginsDir);

            // Config must be loaded before InitializeLocalization, which reads
            // SystemConfig.Language, and before SetCurrent reads the vision engine name.
            LoadSystemConfig();
            InitializeLocalization();   // 🔥 初始化多语言系统
            GlobalVariableManager.Instance.LoadGlobalScoped();

            // 切换工序（START_RECIPE_B）共享号槽：同一次运行的重启周期内 A/B 切换靠号槽后端检索同一号槽，
            // 不依赖工序上下文 hashtable 的成败；每次全新运行起始于 A（Slot 0）。
            BelreTo.Logging.RunSlot.Initialize();

            // 工序结果区初始化
            ResultRegistry.Initialize();

            // 视检引擎发现
            VisualEngineManager.Instance.Discover();
            // When SystemConfig or its Vision section is null, SetCurrent receives null.
            VisualEngineManager.Instance.SetCurrent(SystemConfig?.Vision?.EngineName);

            // 窗体自适应缩放：全局 Loaded 钩子（AttachMain / Attach）
            System.Windows.EventManager.RegisterClassHandler(
                typeof(System.Windows.Window),
                System.Windows.FrameworkElement.LoadedEvent,
                new System.Windows.RoutedEventHandler(OnAnyWindowLoaded),
                handledEventsToo: true);

            // 全局异常捕获 + 写日志文件
            Application.Current.DispatcherUnhandledException += (s, args) =>
            {
                // Setting Handled keeps the application running after a UI-thread exception. The
                // exception is only logged.
                AppLogger.Error($"UI 线程未处理异常: {args.Exception.Message}", args.Exception, "App");
                args.Handled = true;
            };
            // This event cannot stop the process from ending. If ExceptionObject is not an
            // Exception, the cast yields null and only the message text carries it.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
                AppLogger.Error($"致命未处理异常(进程即将退出): {args.ExceptionObject}", args.ExceptionObject as Exception, "App");
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                AppLogger.Error($"未观察的任务异常: {args.Exception.Message}", args.Exception, "App");
                // SetObserved marks the faulted task's exception as observed, so the runtime
                // treats it as handled after it has been logged.
                args.SetObserved();
            };
            // This call comes after all the hooks, so Prism's RegisterTypes, CreateShell and
            // OnInitialized run with config, localization and exception logging already in place.
            base.OnStartup(e);
        }

        /// <summary>
        /// 全局 Window.Loaded 处理：主窗口以 1600x900 为参考尺寸挂接缩放，其余窗口直接挂接。
        /// 见 <see cref="UiScaler"/>（AttachMain + Attach）。
        /// </summary>
        private static void OnAnyWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Because it is registered as a class handler with handledEventsToo, this runs for
            // every Window's Loaded event, even one another handler marked handled.
            var win = sender as System.Windows.Window;
            if (win == null) return;
            // The match depends on Application.MainWindow already pointing at the shell when it
            // loads. Every other window gets the plain Attach.
            if (ReferenceEquals(System.Windows.Application.Current.MainWindow, win))
                UiScaler.AttachMain(win, 1600d, 900d, 0.6, 2d);
            else
                UiScaler.Attach(win);
        }
        /// <summary>
        /// Prism calls this after the shell exists. Communication is assigned first so the
        /// heartbeat starts with the service in place.
        /// </summary>
        protected override void OnInitialized()
        {
            // 把通讯服务注入 FlowRunner
            FlowEngine.Execution.FlowRunner.Instance.Communication = BelreTo.Core.CoreManager.Communication;

            FlowRunner.Instance.StartHeartbeat();
            base.OnInitialized();
        }

        /// <summary>
        /// Each close sits in its own try, so a camera failure cannot stop the motion close or
        /// base.OnExit.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // 退出时关闭相机与运动控制
            try { BelreTo.Camera.CameraManager.Instance.CloseAll(); } catch { }
            try { BelreTo.Motion.MotionManager.Instance.CloseAll(); } catch { }
            base.OnExit(e);
        }

        /// <summary>
        /// Reads the config file if it exists, then always applies plugin logging, fonts and theme
        /// from whatever SystemConfig holds.
        /// </summary>
        private static void LoadSystemConfig()
        {
            try
            {
                string configPath = PathHelper.SystemConfigurationFile;
                // When there is no file, SystemConfig keeps its current instance, which is the
                // default at startup.
                if (System.IO.File.Exists(configPath))
                {
                    string json = System.IO.File.ReadAllText(configPath);
                    var cfg = System.Text.Json.JsonSerializer.Deserialize<SystemConfiguration>(json);
                    // JSON "null" deserializes to null, so defaults are used. A missing file keeps
                    // the existing default instance, and a parse error is logged and resets to defaults.
                    SystemConfig = cfg ?? new SystemConfiguration();
                }
            }
            catch (Exception ex) { AppLogger.Error("系统配置读取失败，使用默认配置", ex, "App"); SystemConfig = new SystemConfiguration(); }
            // These three run whether the read succeeded, failed or was skipped.
            BelreTo.Logging.PluginLogger.Configure(SystemConfig.PluginLog);
            // At startup MainWindow is still null, so the title goes only into the CenterTitleText
            // resource.
            UpdateFontResources();
            ApplyTheme();
        }

        /// <summary>
        /// 初始化多语言系统：
        /// 1. 加载 Resources/Locales/ 下的 JSON 语言包
        /// 2. 设置当前语言
        /// 3. 将 PropertyGridLib 的翻译器接入全局多语言管理器
        /// </summary>
        private static void InitializeLocalization()
        {
            try
            {
                // If this or any later step throws, the rest of the setup is skipped, including
                // the LanguageChanged subscription.
                string localizationDir = PathHelper.ResolveLocalizationDir();

                // 1. 加载语言包
                GlobalLocalizationManager.Instance.LoadLanguagePacks(localizationDir);
                // The same "zh-CN" is also the default current language when the config gives
                // none.
                GlobalLocalizationManager.Instance.FallbackLanguage = "zh-CN";

                // 2. 将 PropertyGridLib 的翻译委托接入 GlobalLocalizationManager
                LocalizationManager.TextResolver = (text) =>
                    GlobalLocalizationManager.Instance.Translate(text, null);

                // 3. 使用系统配置中的语言设置
                string lang = SystemConfig?.Language ?? "zh-CN";
                // When SystemConfig or Language is null, this becomes "zh-CN".
                GlobalLocalizationManager.Instance.CurrentLanguage = lang;

                // 4. 同步 PropertyGridLib 的语言
                SyncPropertyGridLanguage();

                // 5. 监听语言切换事件，自动同步
                GlobalLocalizationManager.Instance.LanguageChanged += (s, e) =>
                {
                    // Keeps PropertyGridLib's culture in step with later language switches. The
                    // subscription is made once and is not removed here.
                    SyncPropertyGridLanguage();
                };

                Console.WriteLine($"[Localization] 多语言系统已初始化，当前语言: {lang}");
            }
            catch (Exception ex)
            {
                // A failure is only written to the console, and startup continues with whatever
                // state the manager reached.
                Console.WriteLine($"[Localization] 初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 将全局多语言管理器的当前语言同步到 PropertyGridLib
        /// </summary>
        private static void SyncPropertyGridLanguage()
        {
            // Copies the language code string unchanged, for example "zh-CN", into
            // PropertyGridLib.
            LocalizationManager.CurrentCulture = GlobalLocalizationManager.Instance.CurrentLanguage;
        }

        /// <summary>把系统配置中的字号/尺寸与标题写入应用资源</summary>
        public static void UpdateFontResources()
        {
            // A null Font section uses the values of a new FontSizeSettings.
            var font = SystemConfig?.Font ?? new FontSizeSettings();
            var resources = System.Windows.Application.Current?.Resources;
            // Without a current Application there are no resources to update, so the method
            // returns without effect.
            if (resources == null) return;
            resources["NavButtonFontSize"] = font.NavButtonFont;
            resources["NavButtonWidth"] = font.NavButtonWidth;
            resources["NavButtonHeight"] = font.NavButtonHeight;
            resources["NavIconSize"] = font.NavIconSize;
            resources["TopBarHeight"] = font.TopBarHeight;
            resources["CenterTitleFontSize"] = font.CenterTitleFont;
            resources["ThemeIconFontSize"] = font.ThemeIconSize;
            resources["StatusBarHeight"] = font.StatusBarHeight;
            resources["StatusBarFontSize"] = font.StatusBarFont;
            // When the config title is null, "BelreTo" is used for both the resource and the
            // window title.
            string title = SystemConfig?.Title ?? "BelreTo";
            resources["CenterTitleText"] = title;
            // This is null during startup; later calls, after the shell exists, also retitle the
            // main window.
            if (System.Windows.Application.Current.MainWindow != null)
                System.Windows.Application.Current.MainWindow.Title = title;
        }

        /// <summary>启动时根据 Theme/AccentColor 配置切换主题</summary>
        public static void ApplyTheme()
        {
            var cfg = SystemConfig ?? new SystemConfiguration();
            // The comparison ignores case, so "dark" and "DARK" also count. Any other value, null
            // included, gives dark = false.
            bool dark = string.Equals(cfg.Theme, "Dark", System.StringComparison.OrdinalIgnoreCase);
            AppLogger.Info($"ApplyTheme: dark={dark}, accent={cfg.AccentColor}", "App");
            Theme.ThemeManager.ApplyTheme(dark, cfg.AccentColor);
        }

        /// <summary>
        /// Serializes the shared SystemConfig as indented JSON over the config file path that
        /// LoadSystemConfig reads.
        /// </summary>
        public static void SaveSystemConfig()
        {
            try
            {
                string path = PathHelper.SystemConfigurationFile;
                string json = System.Text.Json.JsonSerializer.Serialize(SystemConfig, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // The plugin logger is reconfigured only after the write succeeds; a throw here
                // skips it.
                System.IO.File.WriteAllText(path, json);
                BelreTo.Logging.PluginLogger.Configure(SystemConfig.PluginLog);
            }
            catch (Exception ex)
            {
                // On failure the in-memory SystemConfig stays as it is; only the file is left
                // unwritten.
                AppLogger.Error("系统配置保存失败", ex, "App");
            }
        }
    }
}
