/*
 * Runs hand-eye calibration routines on a robot holding a calibration block: tool offset,
 * nine-point pixel-to-robot affine, and validation. Each routine hands its motion sequence to
 * RunHoldingBlock, which prompts the operator, picks P0, switches the holding output on, runs the
 * sequence, returns to P0 and switches the output off again. Sequences move through MoveAndCapture
 * or Measure, which call CaptureAndProcessCallback for the pixel point, so both callbacks must be
 * set beforehand. Results are fitted with the shared least-squares Fit. Only the tool routine
 * writes back into calib; the others return their results.
 */
using BelreTo.Robot.Interfaces;
using BelreTo.Robot.Models;
using BelreTo.Vision.Calibration.Enums;
using BelreTo.Vision.Calibration.Models;
using RobotPixelPoint = BelreTo.Robot.Models.Robot.RobotPixelPoint;

namespace BelreTo.Vision.Calibration.Services
{
    /// <summary>
    /// 手眼标定算法：工具（吸嘴）偏移、九点仿射、标定验证。取图与操作提示由调用方通过回调注入。
    /// 任一步取点失败、机器人未连接或被取消时返回 false，不抛异常。
    /// </summary>
    public class CameraCalibrationService
    {
        /// <summary>采集并取标定点：成功标志、像素坐标、角度、图像宽高。</summary>
        public Func<Task<(bool success, double pixelX, double pixelY, double angle, int imageW, int imageH)>> CaptureAndProcessCallback { get; set; }

        /// <summary>提示操作者摆放标定块；返回 false 表示取消。</summary>
        public Func<Task<bool>> PromptPlaceCalibrationBlockCallback { get; set; }

        #region --工具标定--
        /// <summary>
        /// 工具标定：在 P0 沿 X、Y 各走一步得到每轴 mm/px 与机器人坐标轴在图像中的方向；
        /// 在 P0 分几步转 U 轴 calib.Angle 度，标记点落在圆上，拟合圆心（即法兰）；
        /// 工具 = 圆心指向 P0 处标记点的向量，按机器人坐标轴换算为 mm，写入 calib.Tool。
        /// </summary>
        public async Task<(bool ok, RobotTool tool, double toolX, double toolY, double scaleX, double scaleY)> CalibrateUncalibratedCameraTool(
            CalibrationInfo calib, IRobot robot, CancellationToken token)
        {
            (bool, RobotTool, double, double, double, double) result = default;
            bool ok = await RunHoldingBlock(calib, robot, token, async p0 =>
            {
                // Axis steps are half the grid size; e.g. Width 20 gives a 10 mm X step.
                double sx = calib.Width / 2, sy = calib.Height / 2;
                var m0 = await MoveAndCapture(calib, robot, Offset(p0, 0, 0, 0), token);
                // Each capture runs only if the previous one succeeded; any null leaves my null
                // and aborts the sequence.
                var mx = m0 == null ? null : await MoveAndCapture(calib, robot, Offset(p0, sx, 0, 0), token);
                var my = mx == null ? null : await MoveAndCapture(calib, robot, Offset(p0, 0, sy, 0), token);
                if (my == null) return false;
                // 机器人 X、Y 轴每 mm 在图像中的像素向量
                double vxx = (mx.Value.X - m0.Value.X) / sx, vxy = (mx.Value.Y - m0.Value.Y) / sx;
                double vyx = (my.Value.X - m0.Value.X) / sy, vyy = (my.Value.Y - m0.Value.Y) / sy;

                // Four rotation steps plus the starting mark give five points on the circle; e.g.
                // Angle 40 rotates by 10, 20, 30 and 40 degrees.
                const int steps = 4;
                var marks = new List<(double X, double Y)> { m0.Value };
                for (int k = 1; k <= steps; k++)
                {
                    var m = await MoveAndCapture(calib, robot, Offset(p0, 0, 0, calib.Angle * k / steps), token);
                    if (m == null) return false;
                    marks.Add(m.Value);
                }
                // 最小二乘圆拟合 x²+y²+Dx+Ey+F=0（坐标先去均值）
                double ox = marks.Average(m => m.X), oy = marks.Average(m => m.Y);
                // Fit solves -(x²+y²) ≈ D·x + E·y + F, so the centre in centred coordinates is
                // (-D/2, -E/2), shifted back by the mean.
                var (d, e, _) = Fit(marks.Select(m => (m.X - ox, m.Y - oy, -((m.X - ox) * (m.X - ox) + (m.Y - oy) * (m.Y - oy)))).ToList());
                // t is the pixel vector from the rotation centre to the mark at P0.
                double tx = m0.Value.X - (ox - d / 2), ty = m0.Value.Y - (oy - e / 2);
                // 解 [vx vy]·(toolX, toolY) = t
                double det = vxx * vyy - vyx * vxy;
                // Cramer's rule on the 2×2 system; e.g. vx = (10, 0), vy = (0, 10) and t = (30,
                // -20) give a tool of (3, -2) mm.
                var tool = new RobotTool { X = (tx * vyy - vyx * ty) / det, Y = (vxx * ty - tx * vxy) / det };
                calib.Tool = tool;
                // The scale outputs are mm per pixel along each robot axis, the inverse length of
                // that axis's pixel vector; e.g. 10 px/mm gives 0.1.
                result = (true, tool, tool.X, tool.Y, 1 / Math.Sqrt(vxx * vxx + vxy * vxy), 1 / Math.Sqrt(vyx * vyx + vyy * vyy));
                return true;
            });
            // On failure result is still default, so an explicit failure tuple is returned.
            return ok ? result : (false, null, 0, 0, 0, 0);
        }
        #endregion

        #region --九点标定--
        /// <summary>在 P0 周围 calib.Width × calib.Height 的 3×3 网格取点，最小二乘求像素→机器人仿射。</summary>
        public async Task<(bool ok, double[] affine, List<RobotPixelPoint> points, CalibrationResult result)> AutoNinePointCalibration(
            CalibrationInfo calib, IRobot robot, CancellationToken token)
        {
            var points = new List<RobotPixelPoint>();
            bool ok = await RunHoldingBlock(calib, robot, token, async p0 =>
            {
                // Row by row from (-1, -1) to (1, 1), so points ends with nine entries in that
                // order; e.g. Width 20 puts the columns at -10, 0 and +10 mm from P0.
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++)
                    {
                        var pt = await Measure(calib, robot, Offset(p0, i * calib.Width / 2, j * calib.Height / 2, 0), token);
                        if (pt == null) return false;
                        points.Add(pt);
                    }
                return true;
            });
            // On failure the points gathered so far are still returned, with a null affine and
            // result.
            if (!ok) return (false, null, points, null);

            // X and Y are fitted separately as planes over the pixel coordinates, giving the six
            // coefficients in the order Apply expects.
            var (a, b, c) = Fit(points.Select(p => (p.PixelX, p.PixelY, p.RobotX)).ToList());
            var (d, e, f) = Fit(points.Select(p => (p.PixelX, p.PixelY, p.RobotY)).ToList());
            var affine = new[] { a, b, c, d, e, f };
            var res = points.Select(p =>
            {
                var (x, y) = Apply(affine, p.PixelX, p.PixelY);
                // The residual is the Euclidean distance between the mapped pixel and the robot's
                // reported position.
                return Math.Sqrt((x - p.RobotX) * (x - p.RobotX) + (y - p.RobotY) * (y - p.RobotY));
            }).ToList();
            var result = new CalibrationResult
            {
                RMS = Math.Sqrt(res.Average(r => r * r)),
                MaxErrorValue = res.Max(),
                Rotate = Math.Atan2(d, a) * 180 / Math.PI,
            };
            return (true, affine, points, result);
        }
        #endregion

        #region --标定验证--
        /// <summary>走网格内非标定点的 4 个位置，用已存仿射换算像素，与机器人实际位置比较，给出 X、Y 的 RMSE。</summary>
        public async Task<(bool ok, CalibrationTestResult result)> ExecuteCalibrationValidation(
            CalibrationInfo calib, IRobot robot, CancellationToken token)
        {
            // Validation needs a stored affine; without one it fails before moving the robot.
            if (calib.AffineTransformationMaterial == null) return (false, null);
            var points = new List<RobotPixelPoint>();
            bool ok = await RunHoldingBlock(calib, robot, token, async p0 =>
            {
                // Quarter offsets fall halfway between grid points, e.g. ±5 mm for Width 20, so
                // none of them coincides with a nine-point position.
                foreach (var (i, j) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    var pt = await Measure(calib, robot, Offset(p0, i * calib.Width / 4, j * calib.Height / 4, 0), token);
                    if (pt == null) return false;
                    points.Add(pt);
                }
                return true;
            });
            if (!ok) return (false, null);

            // Each measured pixel is mapped with the stored affine and compared per axis with the
            // reported robot position.
            var err = points.Select(p => (p, m: Apply(calib.AffineTransformationMaterial, p.PixelX, p.PixelY))).ToList();
            return (true, new CalibrationTestResult
            {
                RMSEX = Math.Sqrt(err.Average(t => (t.m.X - t.p.RobotX) * (t.m.X - t.p.RobotX))),
                RMSEY = Math.Sqrt(err.Average(t => (t.m.Y - t.p.RobotY) * (t.m.Y - t.p.RobotY))),
            });
        }
        #endregion

        #region --公共步骤--
        /// <summary>提示摆放 → 吸住标定块（等 WaitSuction）→ 执行 → 回到 P0；最后放开（等 WaitBlow），失败时也放开。</summary>
        private async Task<bool> RunHoldingBlock(CalibrationInfo calib, IRobot robot, CancellationToken token, Func<RPoint, Task<bool>> body)
        {
            try
            {
                // Checked before prompting, so a disconnected robot or an already cancelled token
                // never triggers the prompt or the output.
                if (robot == null || !robot.IsConnected || token.IsCancellationRequested) return false;
                if (PromptPlaceCalibrationBlockCallback == null || !await PromptPlaceCalibrationBlockCallback()) return false;
                // P0 is read once and shared by the body and the final return move.
                var p0 = calib.P0Mode == CalibTechP0Mode.CurrentPosition ? await robot.GetRobotPosAsync() : calib.CenterPoint;
                // Switched on before the inner try, so the finally that switches it off runs only
                // after it was turned on.
                await robot.CalibOutIOAsync(true);
                try
                {
                    await Task.Delay(calib.WaitSuction, token);
                    // A body failure or a dropped connection skips the return move, but finally
                    // still releases the block.
                    if (!await body(p0) || !robot.IsConnected) return false;
                    await robot.MoveToAsync(Offset(p0, 0, 0, 0), calib.Speed);
                    return true;
                }
                finally
                {
                    await robot.CalibOutIOAsync(false);
                    // No token is passed here, so the release wait completes even after
                    // cancellation.
                    await Task.Delay(calib.WaitBlow);
                }
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                // Other exceptions, such as from the robot driver or the callbacks, are logged and
                // reported as false.
                AppLogger.Error("标定执行异常", ex, "Calibration");
                return false;
            }
        }

        /// <summary>移动（calib.Speed）、等待 WaitPhoto 后取点；失败返回 null。</summary>
        private async Task<(double X, double Y)?> MoveAndCapture(CalibrationInfo calib, IRobot robot, RPoint target, CancellationToken token)
        {
            // Throws on cancellation rather than returning null; RunHoldingBlock turns this into
            // false.
            token.ThrowIfCancellationRequested();
            if (!robot.IsConnected || CaptureAndProcessCallback == null) return null;
            await robot.MoveToAsync(target, calib.Speed);
            await Task.Delay(calib.WaitPhoto, token);
            var r = await CaptureAndProcessCallback();
            // The angle and image size from the callback are not used here.
            return r.success ? (r.pixelX, r.pixelY) : null;
        }

        /// <summary>取点并记下机器人实际所在位置。</summary>
        private async Task<RobotPixelPoint> Measure(CalibrationInfo calib, IRobot robot, RPoint target, CancellationToken token)
        {
            var m = await MoveAndCapture(calib, robot, target, token);
            if (m == null) return null;
            // The pose is read after capture, so each point pairs the pixel with the actual rather
            // than the commanded position.
            var pos = await robot.GetRobotPosAsync();
            return new RobotPixelPoint { RobotX = pos.X, RobotY = pos.Y, PixelX = m.Value.X, PixelY = m.Value.Y };
        }

        /// <summary>
        /// Z is always copied from p, so calibration moves stay at P0's height.
        /// </summary>
        private static RPoint Offset(RPoint p, double dx, double dy, double du) =>
            new RPoint { X = p.X + dx, Y = p.Y + dy, Z = p.Z, U = p.U + du };

        private static (double X, double Y) Apply(double[] m, double px, double py) =>
            (m[0] * px + m[1] * py + m[2], m[3] * px + m[4] * py + m[5]);

        /// <summary>最小二乘 r ≈ p·u + q·v + s（先去均值，化为 2×2 方程）。</summary>
        private static (double p, double q, double s) Fit(List<(double u, double v, double r)> pts)
        {
            // Centring lets the intercept follow from the means: s = mr - p·mu - q·mv.
            double mu = pts.Average(t => t.u), mv = pts.Average(t => t.v), mr = pts.Average(t => t.r);
            double suu = 0, suv = 0, svv = 0, sur = 0, svr = 0;
            foreach (var (u0, v0, r0) in pts)
            {
                double u = u0 - mu, v = v0 - mv, r = r0 - mr;
                suu += u * u; suv += u * v; svv += v * v; sur += u * r; svr += v * r;
            }
            // Normal equations on centred sums, solved by Cramer's rule; e.g. points (0,0,1),
            // (1,0,3), (0,1,2) fit r = 2u + v + 1.
            double det = suu * svv - suv * suv, p = (sur * svv - suv * svr) / det, q = (suu * svr - suv * sur) / det;
            return (p, q, mr - p * mu - q * mv);
        }
        #endregion
    }
}
