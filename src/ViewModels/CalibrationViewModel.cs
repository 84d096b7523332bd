/*
 * Drives a seven-step wizard that calibrates a camera against a robot and stores the result. The
 * constructor loads the stored calibrations and selects the newest one. It then fills the robot
 * and camera lists, hands the capture and block-placement callbacks to the calibration algorithm
 * service, and takes the calibration view from the vision engine. Calib is the shared state:
 * device selections, teach commands and algorithm results all write into it, and Save passes it to
 * the store after the engine has saved its tool. Long operations run through RunGuarded, which
 * uses IsBusy to let one run at a time and disposes each run's cancellation source. A small
 * bindable class at the end holds the on/off and brightness state of one lighting channel.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Data;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using BelreTo.Camera.Interfaces;
using BelreTo.Camera.Models;
using BelreTo.Robot.Enums;
using BelreTo.Robot.Interfaces;
using BelreTo.Robot.Models;
using BelreTo.Vision;
using BelreTo.Vision.Calibration.Enums;
using BelreTo.Vision.Calibration.Interfaces;
using BelreTo.Vision.Calibration.Models;
using BelreTo.Vision.Calibration.Services;

namespace BelreTo.ViewModels
{
    /// <summary>
    /// Calib must be non-null once the constructor finishes, because the robot and camera setters
    /// and RefreshDevices write into it without a null check.
    /// </summary>
    public class CalibrationViewModel : BindableBase
    {
        #region --依赖 & 状态--
        private readonly IRobotManager _robotManager;
        private readonly ICameraManager _cameraManager;
        private readonly CameraCalibrationService _calibService;  //算法
        private readonly ICalibrationService _store;           //持久化
        /// <summary>
        /// A new source is created for each calibration run; only RunGuarded's finally block
        /// cancels and disposes it, then clears the field.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Steps are numbered 0 to 6, so CanNext turns false on step 6.
        /// </summary>
        public const int StepCount = 7;

        public ObservableCollection<RobotInfo> Robots { get; } = new ObservableCollection<RobotInfo>();
        public ObservableCollection<CameraInfo> Cameras { get; } = new ObservableCollection<CameraInfo>();
        public ObservableCollection<CalibrationInfo> Calibrations { get; } = new ObservableCollection<CalibrationInfo>();

        private CalibrationInfo _Calib;
        public CalibrationInfo Calib { get => _Calib; set => SetProperty(ref _Calib, value); }

        private int _StepIndex;
        public int StepIndex
        {
            get => _StepIndex;
            // CanBack and CanNext are computed from StepIndex, so change notices for both are
            // raised here by hand.
            set { SetProperty(ref _StepIndex, value); RaisePropertyChanged(nameof(CanBack)); RaisePropertyChanged(nameof(CanNext)); }
        }

        private bool _IsBusy;
        /// <summary>
        /// The Next and Back commands re-query CanNext and CanBack through ObservesProperty on
        /// IsBusy.
        /// </summary>
        public bool IsBusy { get => _IsBusy; set => SetProperty(ref _IsBusy, value); }

        private string _StatusText = "就绪";
        public string StatusText { get => _StatusText; set => SetProperty(ref _StatusText, value); }

        private FrameworkElement _EngineCalibrationView;

        /// <summary>
        /// This is null when no engine could be found or loaded.
        /// </summary>
        public FrameworkElement EngineCalibrationView
        {
            get => _EngineCalibrationView;
            set => SetProperty(ref _EngineCalibrationView, value);
        }
        #endregion

        #region --构造--
        /// <summary>
        /// Order matters: the store must be loaded before the list is built. RefreshCalibrationList
        /// sets Calib (or selects a calibration, which sets it) before RefreshDevices reads
        /// Calib.RobotId.
        /// </summary>
        public CalibrationViewModel(IRobotManager robotManager, ICameraManager cameraManager)
        {
            _robotManager = robotManager;
            _cameraManager = cameraManager;
            _calibService = new CameraCalibrationService();
            _store = new CalibrationStore();
            _store.LoadAll();

            RefreshCalibrationList();
            RefreshDevices();
            WireCallbacks();

            // If no engine is active yet, one is loaded by the name in the system configuration,
            // and that name may be null.
            var engine = VisualEngineManager.Instance.Current
                         ?? VisualEngineManager.Instance.GetOrLoad(App.SystemConfig?.Vision?.EngineName);
            EngineCalibrationView = engine?.GetCalibrationView();
        }
        #endregion

        #region --属性选择--
        private CalibrationInfo _SelectedCalibration;
        public CalibrationInfo SelectedCalibration
        {
            get => _SelectedCalibration;
            set
            {
                // Only a real change to a non-null item loads it; setting null leaves Calib and
                // the step unchanged.
                if (SetProperty(ref _SelectedCalibration, value) && value != null)
                {
                    Calib = value;
                    // Loading a calibration restarts the wizard at step 0, and RefreshDevices then
                    // selects that calibration's robot and camera.
                    StepIndex = 0;
                    RefreshDevices();
                    var provider = Provider;
                    if (provider != null && !string.IsNullOrEmpty(value.VisionToolRef))
                    {
                        // A missing or unreadable tool file must not stop the calibration from
                        // loading; the status then reports the tool failure instead of success.
                        try { provider.LoadTool(value.VisionToolRef); }
                        catch (Exception ex) { SetStatus($"已加载标定：{value.Name}，视觉工具加载失败：{ex.Message}"); return; }
                    }
                    SetStatus($"已加载标定：{value.Name}");
                }
            }
        }

        private RobotInfo _SelectedRobot;
        public RobotInfo SelectedRobot
        {
            get => _SelectedRobot;
            // A null robot leaves Calib.RobotId untouched, so clearing the selection does not
            // forget the saved robot.
            set { SetProperty(ref _SelectedRobot, value); if (value != null) Calib.RobotId = value.Id; }
        }

        private CameraInfo _SelectedCamera;
        public CameraInfo SelectedCamera
        {
            get => _SelectedCamera;
            set
            {
                SetProperty(ref _SelectedCamera, value);
                // Unlike the robot, a null camera clears the calibration's camera id and name.
                if (value != null) { Calib.CameraID = value.Id; Calib.CameraName = value.CameraName; }
                else { Calib.CameraID = Guid.Empty; Calib.CameraName = ""; }
            }
        }

        /// <summary>
        /// These three enum lists back the option pickers and are rebuilt on each read.
        /// </summary>
        public System.Collections.Generic.IEnumerable<CameraMount> CameraMounts =>
            Enum.GetValues(typeof(CameraMount)).Cast<CameraMount>();

        public System.Collections.Generic.IEnumerable<PickPlaceModel> PickModels =>
            Enum.GetValues(typeof(PickPlaceModel)).Cast<PickPlaceModel>();

        public System.Collections.Generic.IEnumerable<CalibTechP0Mode> P0Modes =>
            Enum.GetValues(typeof(CalibTechP0Mode)).Cast<CalibTechP0Mode>();
        #endregion

        #region --步骤导航--

        public bool CanBack => StepIndex > 0 && !IsBusy;
        public bool CanNext => StepIndex < StepCount - 1 && !IsBusy;
        #endregion

        #region --当前设备--
        /// <summary>
        /// The live robot is looked up by id on every access, so a robot removed from the manager
        /// after selection comes back as whatever GetRobot returns for that id.
        /// </summary>
        private IRobot CurrentRobot => SelectedRobot != null ? _robotManager.GetRobot(SelectedRobot.Id) : null;
        private ICamera CurrentCamera => SelectedCamera != null ? _cameraManager.GetCamera(SelectedCamera.Id) : null;
        /// <summary>
        /// This is null when the active engine does not implement the calibration interface;
        /// nothing here loads an engine on demand.
        /// </summary>
        private ICalibrationVisionProvider Provider => VisualEngineManager.Instance.Current as ICalibrationVisionProvider;
        #endregion

        #region --命令--
        private DelegateCommand _NextCommand;

        /// <summary>
        /// The command is created on first access, and ObservesProperty re-evaluates CanNext
        /// whenever IsBusy or StepIndex changes.
        /// </summary>
        public DelegateCommand NextCommand =>
            _NextCommand ?? (_NextCommand = new DelegateCommand(ExecuteNext, () => CanNext)
                                                .ObservesProperty(() => IsBusy)
                                                .ObservesProperty(() => StepIndex));

        private DelegateCommand _BackCommand;

        public DelegateCommand BackCommand =>
            _BackCommand ?? (_BackCommand = new DelegateCommand(ExecuteBack, () => CanBack)
                                                .ObservesProperty(() => IsBusy)
                                                .ObservesProperty(() => StepIndex));

        private DelegateCommand _NewCommand;

        public DelegateCommand NewCommand =>
            _NewCommand ?? (_NewCommand = new DelegateCommand(() =>
            {
                // The backing field is cleared directly so the selection setter does not run, and
                // the notice only refreshes the list's highlight.
                _SelectedCalibration = null; RaisePropertyChanged(nameof(SelectedCalibration));
                Calib = NewCalibration();
                StepIndex = 0;
                // RefreshDevices is called with the fresh Calib, whose ids are empty, so the
                // current device selections are copied into it.
                RefreshDevices();
                StatusText = "已新建标定";
            }));

        private DelegateCommand _TestCaptureCommand;

        /// <summary>
        /// RunGuarded catches any exception from the capture, so the async lambda does not let
        /// errors escape the command.
        /// </summary>
        public DelegateCommand TestCaptureCommand =>
            _TestCaptureCommand ?? (_TestCaptureCommand = new DelegateCommand(async () => await RunGuarded(TestCaptureAsync)));

        private DelegateCommand _TeachCenterCommand;

        /// <summary>
        /// The lambda writes the taught pose into whichever Calib is current at run time, not the
        /// one present when the command was built.
        /// </summary>
        public DelegateCommand TeachCenterCommand =>
            _TeachCenterCommand ?? (_TeachCenterCommand = new DelegateCommand(async () => await RunGuarded(() => TeachPointAsync(p => Calib.CenterPoint = p, "中心点"))));

        private DelegateCommand _TeachHomeCommand;

        public DelegateCommand TeachHomeCommand =>
            _TeachHomeCommand ?? (_TeachHomeCommand = new DelegateCommand(async () => await RunGuarded(() => TeachPointAsync(p => Calib.HomePoint = p, "待机点"))));

        private DelegateCommand _TeachMarkCommand;

        public DelegateCommand TeachMarkCommand =>
            _TeachMarkCommand ?? (_TeachMarkCommand = new DelegateCommand(async () => await RunGuarded(() => TeachPointAsync(p => Calib.MarkPoint = p, "Mark点"))));

        private DelegateCommand<bool?> _gripperCommand;

        /// <summary>
        /// A null parameter counts as off, because only true switches the output on.
        /// </summary>
        public DelegateCommand<bool?> GripperCommand =>
            _gripperCommand ?? (_gripperCommand = new DelegateCommand<bool?>(async v => await RunGuarded(() => GripperAsync(v == true))));

        private DelegateCommand _RunTcpCommand;

        public DelegateCommand RunTcpCommand =>
            _RunTcpCommand ?? (_RunTcpCommand = new DelegateCommand(async () => await RunGuarded(RunTcpAsync)));

        private DelegateCommand _RunNinePointCommand;

        public DelegateCommand RunNinePointCommand =>
            _RunNinePointCommand ?? (_RunNinePointCommand = new DelegateCommand(async () => await RunGuarded(RunNinePointAsync)));

        private DelegateCommand _RunVerifyCommand;

        public DelegateCommand RunVerifyCommand =>
            _RunVerifyCommand ?? (_RunVerifyCommand = new DelegateCommand(async () => await RunGuarded(RunVerifyAsync)));

        private DelegateCommand _SaveCommand;

        /// <summary>
        /// Save runs directly, without RunGuarded, so it is not blocked while a calibration is
        /// running.
        /// </summary>
        public DelegateCommand SaveCommand =>
            _SaveCommand ?? (_SaveCommand = new DelegateCommand(Save));

        private DelegateCommand _LoadVisionToolCommand;

        public DelegateCommand LoadVisionToolCommand =>
            _LoadVisionToolCommand ?? (_LoadVisionToolCommand = new DelegateCommand(LoadVisionTool));
        #endregion

        #region --初始化逻辑--
        /// <summary>
        /// The name uses the local time to the second, so two calibrations created in the same
        /// second share a name. IsCreate marks the calibration as not yet saved.
        /// </summary>
        private CalibrationInfo NewCalibration() => new CalibrationInfo
        {
            Id = Guid.NewGuid(),
            Name = "Calib_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"),
            DateTime = DateTime.Now,
            CenterPoint = new RPoint(),
            HomePoint = new RPoint(),
            MarkPoint = new RPoint(),
            Pick = new PickInfo(),
            Tool = new RobotTool(),
            Arm = default(BelreTo.Robot.Models.Robot.RobotArm),
            CalibPoints = new ObservableCollection<BelreTo.Robot.Models.Robot.RobotPixelPoint>(),
            Speed = 20,
            Accel = 20,
            Power = true,
            Width = 100,
            Height = 80,
            Angle = 180,
            WaitBlow = 200,
            WaitPhoto = 200,
            WaitSuction = 200,
            ExposureTime = 5000,
            Gain = 0,
            IsCreate = true,
        };

        /// <summary>
        /// When entries exist, the one with the latest DateTime is chosen through the selection
        /// setter, so its tool is loaded and its devices are selected; otherwise Calib becomes a
        /// blank new calibration.
        /// </summary>
        private void RefreshCalibrationList()
        {
            Calibrations.Clear();
            foreach (var c in _store.GetAllCalibrations()) Calibrations.Add(c);
            if (Calibrations.Count > 0)
                SelectedCalibration = Calibrations.OrderByDescending(c => c.DateTime).First();
            else
                Calib = NewCalibration();
        }

        /// <summary>
        /// The device lists are rebuilt from the managers each time, so a selection must be found
        /// again by id in the new lists.
        /// </summary>
        private void RefreshDevices()
        {
            Robots.Clear();
            foreach (var r in _robotManager.GetAllRobotInfos()) Robots.Add(r);
            Cameras.Clear();
            foreach (var c in _cameraManager.GetAllCameraInfos()) Cameras.Add(c);

            // An empty id means no device was ever chosen, so the current selection is left as is
            // and written into the calibration; an id not in the list sets the selection to null.
            // A missing camera is cleared through the field, so the setter keeps the calibration's
            // own camera id and name.
            if (Calib.RobotId != Guid.Empty)
                SelectedRobot = Robots.FirstOrDefault(x => x.Id == Calib.RobotId);
            else if (SelectedRobot != null) Calib.RobotId = SelectedRobot.Id;
            if (Calib.CameraID != Guid.Empty)
            {
                var camera = Cameras.FirstOrDefault(x => x.Id == Calib.CameraID);
                if (camera != null) SelectedCamera = camera;
                else { _SelectedCamera = null; RaisePropertyChanged(nameof(SelectedCamera)); }
            }
            else if (SelectedCamera != null) { Calib.CameraID = SelectedCamera.Id; Calib.CameraName = SelectedCamera.CameraName; }
        }

        /// <summary>
        /// 把图像处理/提示对话框注入给标定算法层，解除其对 UI 的依赖。
        /// </summary>
        private void WireCallbacks()
        {
            // These are assigned once; the algorithm service calls back into this class for every
            // image capture and every placement prompt.
            _calibService.CaptureAndProcessCallback = CaptureAndProcessAsync;
            _calibService.PromptPlaceCalibrationBlockCallback = PromptPlaceBlockAsync;
        }

        /// <summary>
        /// UI 回调：采集相机图像；畸变矫正与特征提取交给当前视觉引擎，取像素坐标。
        /// </summary>
        private async Task<(bool success, double pixelX, double pixelY, double angle, int imageW, int imageH)> CaptureAndProcessAsync()
        {
            var cam = CurrentCamera;
            var provider = Provider;
            if (cam == null || provider == null)
            {
                SetStatus("未选择相机或当前视觉引擎不支持自动取点");
                return (false, 0, 0, 0, 0, 0);
            }
            // 若当前引擎未持有标定工具，且指定了工具路径则尝试加载
            if (provider.CurrentTool == null && !string.IsNullOrEmpty(Calib.VisionToolRef))
            {
                // An exception from this load is not caught here; when reached from a command, it
                // propagates to RunGuarded and shows up as the status.
                provider.LoadTool(Calib.VisionToolRef);
            }

            // 曝光/增益（如果已配置）
            try { cam.SetExposureTime(Calib.ExposureTime); cam.SetGain(Calib.Gain); } catch { }

            // 采集原始图像
            var img = cam.Grab();
            // A failed grab returns failure without setting a status message, unlike the
            // missing-device case above.
            if (img == null) return (false, 0, 0, 0, 0, 0);

            // 畸变矫正：由视觉引擎完成
            if (Calib.IsDistortionCorrection)
                img = await provider.Undistort(img);

            // 标定特征提取：由视觉引擎完成
            var r = await provider.FindCalibPoint(img);
            return (r.success, r.pixelX, r.pixelY, r.angle, img.Width, img.Height);
        }

        /// <summary>
        /// UI 回调：弹出提示让操作者摆放标定块。
        /// </summary>
        private Task<bool> PromptPlaceBlockAsync()
        {
            // When called off the UI thread, the dialog is shown through Dispatcher.Invoke, which
            // blocks the calling thread until the operator answers. The result comes back as an
            // already finished task.
            bool ok = false;
            var app = Application.Current;
            if (app != null && app.Dispatcher != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() =>
                {
                    ok = MessageBox.Show("请将标定块摆放到中心/吸嘴下，摆好后点击“确定”继续。",
                                     "标定提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
                });
            }
            else
            {
                ok = MessageBox.Show("请将标定块摆放到中心/吸嘴下，摆好后点击“确定”继续。",
                                 "标定提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
            }
            return Task.FromResult(ok);
        }

        private async Task TestCaptureAsync()
        {
            // The capture runs the same path the algorithm uses, so this checks the camera, the
            // tool and the feature search without moving the robot.
            var r = await CaptureAndProcessAsync();
            SetStatus(r.success
                ? $"取点成功：像素=({r.pixelX:F2}, {r.pixelY:F2}) 角度={r.angle:F2} 图像={r.imageW}x{r.imageH}"
                : "取点失败：未找到特征点或相机/引擎不可用");
        }

        /// <summary>
        /// The label is used only in status text. The assign delegate receives the robot's current
        /// pose, which is stored in the matching Calib point.
        /// </summary>
        private async Task TeachPointAsync(Action<RPoint> assign, string label)
        {
            var robot = CurrentRobot;
            if (robot == null || !robot.IsConnected) { SetStatus("机器人未连接，无法示教" + label); return; }
            var pos = await robot.GetRobotPosAsync();
            assign(pos);
            SetStatus($"{label}已示教：({pos.X:F3}, {pos.Y:F3}, {pos.Z:F3}, U={pos.U:F3})");
        }

        private async Task GripperAsync(bool on)
        {
            var robot = CurrentRobot;
            if (robot == null || !robot.IsConnected) { SetStatus("机器人未连接"); return; }
            // True switches the calibration output on (suck or grip) and false releases it.
            await robot.CalibOutIOAsync(on);
            SetStatus(on ? "已吸气/夹紧" : "已破真空/张开");
        }
        #endregion

        #region --标定执行--
        private async Task RunTcpAsync()
        {
            var robot = CurrentRobot;
            if (!EnsureReady(robot)) return;

            // The token is passed to the algorithm run and cancelled in RunGuarded's finally block
            // after the run ends.
            _cts = new CancellationTokenSource();
            // On success the status shows the tool offset to three decimals and the pixel scale in
            // mm per pixel to five decimals.
            var r = await _calibService.CalibrateUncalibratedCameraTool(Calib, robot, _cts.Token);
            SetStatus(r.ok
                ? $"工具坐标标定完成：Tool=({r.toolX:F3}, {r.toolY:F3}) 像素比例=({r.scaleX:F5}, {r.scaleY:F5}) mm/px"
                : "工具坐标标定失败");
        }

        private async Task RunNinePointAsync()
        {
            var robot = CurrentRobot;
            if (!EnsureReady(robot)) return;

            _cts = new CancellationTokenSource();
            var r = await _calibService.AutoNinePointCalibration(Calib, robot, _cts.Token);
            if (!r.ok) { SetStatus("九点标定失败"); return; }

            // Results are copied into Calib only on success; a failed run leaves the previous
            // matrix, points and result in place.
            Calib.AffineTransformationMaterial = r.affine.ToArray();   // 保存仿射矩阵
            // A new collection replaces CalibPoints instead of refilling the old one.
            Calib.CalibPoints = new ObservableCollection<BelreTo.Robot.Models.Robot.RobotPixelPoint>(r.points);
            Calib.CalibrationResult = r.result;
            SetStatus($"九点标定完成：RMS={r.result.RMS:F4} mm 最大误差={r.result.MaxErrorValue:F4} mm 旋转={r.result.Rotate:F3}°");
        }

        private async Task RunVerifyAsync()
        {
            var robot = CurrentRobot;
            if (!EnsureReady(robot)) return;
            // Verification needs the matrix from a nine-point run in this session or from the
            // loaded calibration.
            if (Calib.AffineTransformationMaterial == null) { SetStatus("请先完成九点标定"); return; }

            _cts = new CancellationTokenSource();
            var r = await _calibService.ExecuteCalibrationValidation(Calib, robot, _cts.Token);
            if (!r.ok) { SetStatus("验证失败"); return; }

            Calib.CalibrationTestResult = r.result;
            SetStatus($"验证完成：RMSE=({r.result.RMSEX:F4}, {r.result.RMSEY:F4}) mm");
        }
        #endregion

        #region --模板 / 保存 / 视觉工具--
        /// <summary>
        /// Exceptions from the tool save or the store are caught and shown in the status, and the
        /// rest of the save is skipped.
        /// </summary>
        private void Save()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Calib.Name))
                {
                    SetStatus("名称为空，无法保存");
                    return;
                }
                var provider = Provider;
                if (provider != null)
                {
                    // For example, a calibration named A gives the base path Calibration\A under
                    // the application directory, and the engine's returned tool reference is
                    // stored in Calib.
                    string baseName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calibration", Calib.Name);
                    Calib.VisionToolRef = provider.SaveTool(baseName);
                }
                _store.AddOrUpdateCalibration(Calib);
                // IsCreate is cleared only after the store accepts the calibration.
                Calib.IsCreate = false;
                // A calibration saved for the first time is added to the list here; one already
                // listed is not added again.
                if (!Calibrations.Any(x => x == Calib)) Calibrations.Add(Calib);
                // The field is set directly so the selection setter does not reload the tool or
                // reset the step after saving.
                _SelectedCalibration = Calib; RaisePropertyChanged(nameof(SelectedCalibration));
                SetStatus($"已保存标定：{Calib.Name}");
            }
            catch (Exception ex)
            {
                SetStatus($"保存失败：{ex.Message}");
            }
        }

        /// <summary>
        /// The chosen path is written into Calib before the engine loads it, and it is persisted
        /// only by the next Save.
        /// </summary>
        private void LoadVisionTool()
        {
            var provider = Provider;
            if (provider == null) { SetStatus("当前视觉引擎不支持标定工具"); return; }

            var dlg = new OpenFileDialog { Filter = "VisionPro 工具块|*.vpp|所有文件|*.*" };
            if (dlg.ShowDialog() == true)
            {
                Calib.VisionToolRef = dlg.FileName;
                provider.LoadTool(dlg.FileName);
                SetStatus($"已加载视觉标定工具：{Path.GetFileName(dlg.FileName)}");
            }
        }
        #endregion

        #region --通用--
        /// <summary>
        /// Checks that the robot is connected and the engine can find calibration points. It also
        /// fills in a default Pick so the algorithm can read its settings.
        /// </summary>
        private bool EnsureReady(IRobot robot)
        {
            if (robot == null || !robot.IsConnected) { SetStatus("机器人未连接"); return false; }
            if (Provider == null) { SetStatus("当前视觉引擎不支持自动标定取点"); return false; }
            if (Calib.Pick == null) Calib.Pick = new PickInfo();
            return true;
        }

        /// <summary>
        /// Step 3 is skipped for lock-mechanism mounts. For example, from step 2 next becomes 3 and
        /// is raised to 4. From step 6, next is 7, which is not below StepCount, so nothing
        /// happens.
        /// </summary>
        private void ExecuteNext()
        {
            int next = StepIndex + 1;
            // 锁机构安装时跳过第 4 步
            if (next == 3 && Calib.CameraMount == CameraMount.InstallByLockMechanism) next = 4;
            if (next < StepCount) StepIndex = next;
        }

        private void ExecuteBack()
        {
            int prev = StepIndex - 1;
            // This mirrors the skip in ExecuteNext: from step 4 with a lock mount, prev 3 becomes
            // 2.
            if (prev == 3 && Calib.CameraMount == CameraMount.InstallByLockMechanism) prev = 2;
            if (prev >= 0) StepIndex = prev;
        }

        /// <summary>
        /// Status updates can come from background threads during a calibration run, so they are
        /// marshalled to the UI thread before the bound property is set.
        /// </summary>
        private void SetStatus(string msg)
        {
            var app = Application.Current;
            if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                app.Dispatcher.Invoke(() => StatusText = msg);
            else StatusText = msg;
        }

        /// <summary>
        /// A second command started while one is running returns at once. Every exception from the
        /// action ends up in the status instead of escaping the command.
        /// </summary>
        private async Task RunGuarded(Func<Task> action)
        {
            if (IsBusy) return;
            IsBusy = true;
            try { await action(); }
            catch (Exception ex) { SetStatus($"执行异常：{ex.Message}"); }
            finally
            {
                // Cleanup errors are swallowed so that IsBusy is always reset and the commands
                // become usable again.
                try { if (_cts != null && !_cts.IsCancellationRequested) _cts.Cancel(); _cts?.Dispose(); } catch { /* ignore */ }
                _cts = null;
                IsBusy = false;
            }
        }
        #endregion
    }
    /// <summary>
    /// A bindable row for one lighting channel; StatusText is derived from IsOn.
    /// </summary>
    public class ChannelBrightnessInfo : BindableBase
    {
        private int _channel;
        public int Channel { get => _channel; set => SetProperty(ref _channel, value); }

        private string _channelName;
        public string ChannelName { get => _channelName; set => SetProperty(ref _channelName, value); }

        private int _brightness;
        public int Brightness { get => _brightness; set => SetProperty(ref _brightness, value); }

        private bool _isOn;
        public bool IsOn
        {
            get => _isOn;
            // The StatusText notice is raised only when IsOn actually changes.
            set { if (SetProperty(ref _isOn, value)) RaisePropertyChanged(nameof(StatusText)); }
        }

        public string StatusText => _isOn ? "💡 ON" : "⚫ OFF";
    }
}
