/*
 * Runs the loaded product's flows in an endless cycle and counts each cycle as OK or NG.
 * LoadRunProduct must succeed first: it fills the private flow list and resets the result stores,
 * and RunLoopAsync refuses to start without flows. Each cycle runs the flows in order on the
 * thread pool; within a flow the grabbed image feeds Locate and the located robot coordinates feed
 * Move, while positions go to ResultRegistry.Main and step outcomes to ResultRegistry.Debug. Stop
 * cancels the loop's token, and a cancelled cycle is not recorded. StartHeartbeat runs
 * independently of the run loop.
 */
using BelreTo.Camera;
using BelreTo.Camera.Interfaces;
using BelreTo.Camera.Models;
using BelreTo.Communication;
using BelreTo.FlowEditor;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.ProductModels;
using BelreTo.Robot;
using BelreTo.Robot.Interfaces;
using BelreTo.Robot.Models;
using BelreTo.Vision.Calibration.Interfaces;
using BelreTo.Vision.Calibration.Models;
using BelreTo.Vision.Calibration.Services;

namespace BelreTo.FlowEngine.Execution
{
    /// <summary>产量统计：总数、OK、NG 与良率（%）。</summary>
    public class RunStatistics : BindableBase
    {
        public static RunStatistics Instance { get; } = new RunStatistics();

        private readonly object _sync = new object();
        private int _total, _ok, _ng;

        public int Total => _total;
        public int Ok => _ok;
        public int Ng => _ng;
        /// <summary>
        /// Percentage of OK cycles, 0 when nothing is recorded; e.g. 7 OK out of 8 gives 87.5.
        /// </summary>
        public double Yield => _total == 0 ? 0 : _ok * 100.0 / _total;

        public void Record(bool ok)
        {
            lock (_sync) { _total++; if (ok) _ok++; else _ng++; }
            // 空名称：通知全部属性
            RaisePropertyChanged("");
        }

        public void Reset()
        {
            // The chained assignment zeroes all three counters under one lock.
            lock (_sync) _total = _ok = _ng = 0;
            RaisePropertyChanged("");
        }
    }

    /// <summary>流程运行器：循环执行运行产品的全部流程，并向产线发送心跳。</summary>
    public class FlowRunner
    {
        public static FlowRunner Instance { get; } = new FlowRunner();

        public CommunicationService Communication { get; set; }

        public ICalibrationVisionProvider Vision { get; set; }

        public bool IsRunning { get; private set; }

        public string RunProductName => ProductManager.Instance.RunProductName;

        public event Action RunStateChanged;

        /// <summary>
        /// Replaced wholesale by LoadRunProduct; RunLoopAsync keeps its own reference, so a reload
        /// during a run does not change the flows of the running loop.
        /// </summary>
        private List<FlowModel> _flows = new List<FlowModel>();
        /// <summary>
        /// Points at the latest loop's token source so Stop can cancel it; each new run replaces
        /// it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set by the first StartHeartbeat call; later calls return without starting another task.
        /// </summary>
        private bool _heartbeatStarted;

        /// <summary>加载运行产品：流程、产品变量，并刷新结果区；产品不存在时返回 false。</summary>
        public bool LoadRunProduct(string name)
        {
            var pm = ProductManager.Instance;
            // An unknown or empty name leaves the current flows, variables and run product
            // untouched.
            if (string.IsNullOrEmpty(name) || !pm.GetProductList().Contains(name)) return false;
            _flows = pm.LoadFlows(name);
            pm.LoadProductGlobalVars(name);
            pm.RunProductName = name;
            // Runs after the product's global variables are loaded, so Main is reseeded from them
            // and the previous product's Debug entries are cleared.
            ResultRegistry.RefreshGlobals();
            RunStateChanged?.Invoke();
            return true;
        }

        /// <summary>一个周期接一个周期地运行，直到 Stop()；没有运行产品（如已删除）时不运行。</summary>
        public async Task RunLoopAsync()
        {
            // IsRunning blocks a second concurrent loop; an empty run product or an empty flow
            // list returns without raising RunStateChanged.
            if (IsRunning || string.IsNullOrEmpty(RunProductName)) return;
            var flows = _flows;
            if (flows.Count == 0) return;
            // The loop watches this local source, so a later run assigning _cts does not change
            // which token this loop checks.
            var cts = new CancellationTokenSource();
            _cts = cts;
            SetRunning(true);
            try
            {
                // Calibrations are read from disk once per run, so calibrations saved during a run
                // are used only from the next start.
                var store = new CalibrationStore();
                store.LoadAll();
                var calibrations = store.GetAllCalibrations();
                while (!cts.IsCancellationRequested)
                {
                    bool ok = true;
                    // Every flow in the cycle runs even after one fails; ok &= folds the results,
                    // so e.g. true, false, true makes the cycle NG.
                    foreach (var flow in flows)
                        ok &= await Task.Run(() => RunFlowAsync(flow, calibrations, cts.Token));
                    // 被停止打断的周期不计数
                    if (cts.IsCancellationRequested) break;
                    RunStatistics.Instance.Record(ok);
                }
            }
            finally
            {
                // In finally so IsRunning is cleared and listeners are notified even when
                // calibration loading or a flow throws.
                SetRunning(false);
            }
        }

        /// <summary>
        /// Only requests cancellation: the loop exits once the running step observes the token, and
        /// a Delay step is cut short.
        /// </summary>
        public void Stop() => _cts?.Cancel();

        private void SetRunning(bool running)
        {
            IsRunning = running;
            RunStateChanged?.Invoke();
        }

        /// <summary>某步失败则结束该流程并返回 false。</summary>
        private async Task<bool> RunFlowAsync(FlowModel flow, List<CalibrationInfo> calibrations, CancellationToken token)
        {
            // image and located live only within this call, so each flow starts with no image or
            // location from earlier flows.
            var main = ResultRegistry.Main._store;
            ImageData image = null;
            (double X, double Y)? located = null;
            // The token is checked before each step; a flow stopped here returns true, but the run
            // loop discards the cycle since cancellation is requested.
            for (int i = 0; i < flow.Steps.Count && !token.IsCancellationRequested; i++)
            {
                var step = flow.Steps[i];
                // Debug key such as "Feed.2.Locate" for the second step of a flow named Feed; step
                // numbers are 1-based.
                string key = $"{flow.Name}.{i + 1}.{step.Kind}";
                try
                {
                    switch (step.Kind)
                    {
                        case FlowStepKind.Grab:
                            // Grab replaces the image used by later Locate steps; a null frame
                            // fails the step.
                            image = FindCamera(step.Target).Grab() ?? throw Fail("采图失败");
                            break;
                        case FlowStepKind.Locate:
                            if (image == null || Vision == null) throw Fail("没有图像或视觉工具");
                            // The calibration is matched by name against step.Target; with
                            // repeated names the first match wins.
                            var cal = calibrations.FirstOrDefault(c => c.Name == step.Target) ?? throw Fail($"找不到标定: {step.Target}");
                            var m = cal.AffineTransformationMaterial;
                            // Fewer than six coefficients means no usable affine is stored for
                            // this calibration.
                            if (m == null || m.Length < 6) throw Fail($"标定未完成: {step.Target}");
                            // Only calibrations flagged for distortion correction undistort the
                            // image before the point search.
                            var img = cal.IsDistortionCorrection ? await Vision.Undistort(image) : image;
                            var (found, px, py, _) = await Vision.FindCalibPoint(img);
                            if (!found) throw Fail("未找到目标");
                            // Pixel to robot via the stored affine; e.g. m = [0.1, 0, 5, 0, 0.1,
                            // -3] and pixel (100, 200) give (15, 17).
                            located = (m[0] * px + m[1] * py + m[2], m[3] * px + m[4] * py + m[5]);
                            // Published as "<flow>.X" and "<flow>.Y" in Main, overwriting the
                            // previous cycle's values.
                            main[$"{flow.Name}.X"] = located.Value.X;
                            main[$"{flow.Name}.Y"] = located.Value.Y;
                            break;
                        case FlowStepKind.Move:
                            if (located == null) throw Fail("没有定位结果");
                            var robot = FindRobot(step.Target);
                            var pos = await robot.GetRobotPosAsync();
                            // Only X and Y come from the location; Z and U are kept from the
                            // robot's current pose, and step.Value is passed as the speed.
                            await robot.MoveToAsync(new RPoint { X = located.Value.X, Y = located.Value.Y, Z = pos.Z, U = pos.U }, step.Value);
                            break;
                        case FlowStepKind.Delay:
                            // step.Value is taken as milliseconds; the token lets Stop cut the
                            // wait short.
                            await Task.Delay(TimeSpan.FromMilliseconds(step.Value), token);
                            break;
                    }
                    // Reached only when the step finished without throwing; a step kind with no
                    // case here also records OK.
                    ResultRegistry.Debug._store[key] = "OK";
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation during a step writes no Debug entry and ends the flow as
                    // failed; the run loop then discards the cycle.
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other exception, including the Fail messages, is stored as NG text and
                    // ends the flow, skipping its later steps.
                    ResultRegistry.Debug._store[key] = "NG: " + ex.Message;
                    AppLogger.Info($"{key} 失败: {ex.Message}", nameof(FlowRunner));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Step failures are plain InvalidOperationException, so the generic catch in RunFlowAsync
        /// turns them into NG entries.
        /// </summary>
        private static Exception Fail(string message) => new InvalidOperationException(message);

        private static ICamera FindCamera(string name)
        {
            // Looks the camera up by name, then opens it by Id; a miss at either stage becomes a
            // step failure.
            var info = CameraManager.Instance.GetAllCameraInfos().FirstOrDefault(c => c.CameraName == name) ?? throw Fail($"找不到相机: {name}");
            return CameraManager.Instance.GetCamera(info.Id) ?? throw Fail($"相机打不开: {name}");
        }

        private static IRobot FindRobot(string name)
        {
            var info = RobotManager.Instance.GetAllRobotInfos().FirstOrDefault(r => r.Name == name) ?? throw Fail($"找不到机器人: {name}");
            // A null from GetRobot (unknown Id or no driver for the brand) fails the step; an
            // unconnected robot is still returned and used.
            return RobotManager.Instance.GetRobot(info.Id) ?? throw Fail($"机器人连不上: {name}");
        }

        /// <summary>每秒经产线通讯发送一次心跳（配置了通讯时；Send 按需连接）。</summary>
        public void StartHeartbeat()
        {
            if (_heartbeatStarted) return;
            _heartbeatStarted = true;
            Task.Run(async () =>
            {
                while (true)
                {
                    // Reread on each tick, so assigning Communication later takes effect without
                    // restarting the task.
                    var link = Communication;
                    if (link != null && link.IsConfigured) link.Send("HEARTBEAT");
                    // The send comes before the delay, so the first heartbeat goes out
                    // immediately.
                    await Task.Delay(1000);
                }
            });
        }
    }
}
