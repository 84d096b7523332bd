using BelreTo.Camera;
using BelreTo.Camera.Models;
using BelreTo.Core;
using BelreTo.Robot;
using BelreTo.Robot.Interfaces;
using BelreTo.Robot.Models;
using BelreTo.Vision.Calibration.Enums;
using BelreTo.Vision.Calibration.Interfaces;
using BelreTo.Vision.Calibration.Models;
using BelreTo.Vision.Calibration.Services;
using SimDevices;

namespace BelreTo.Tests
{
    /// <summary>
    /// Runs the calibration service against the simulated cell. Each routine test builds a Sim
    /// robot and a Sim camera through the managers, then wires a service whose capture callback
    /// sets exposure and gain, grabs, undistorts and locates the mark. The recovered geometry is
    /// checked against SimCell's constants, along with whether the block was let go afterwards. The
    /// failure paths (black image, cancelled token, disconnected robot, refused prompt) must return
    /// ok false rather than throw. A last test saves calibrations through CalibrationStore and
    /// reads them back with a fresh store.
    /// </summary>
    [Collection("Serial")]
    public class CalibrationTests
    {
        /// <summary>The simulated cell through the managers, and a service wired the way CalibrationViewModel wires it.</summary>
        private static (CameraCalibrationService svc, CalibrationInfo calib, IRobot robot) Cell(bool prompt = true)
        {
            TestEnv.UseTempBase();
            TestEnv.LoadPlugins();
            var robots = new RobotManager();
            var ri = new RobotInfo { Name = "R1", Brand = "Sim" };
            robots.AddRobot(ri);
            var cameras = new CameraManager();
            var ci = new CameraInfo { CameraName = "C1", CameraBrand = "Sim" };
            cameras.AddCameras(new[] { ci });
            var cam = cameras.GetCamera(ci.Id);
            var vision = PluginLoader.Instance.CreateInstances<ICalibrationVisionProvider>().First();
            // CenterPoint sits at the robot point seen at the image centre, (250, 50). At 4 px/mm
            // the 800×600 image spans 200×150 mm, so points within ±100 mm in X and ±75 mm in Y of
            // it stay in view.
            var calib = new CalibrationInfo
            {
                Id = Guid.NewGuid(), Name = "C", CenterPoint = new RPoint { X = SimCell.ViewCenterX, Y = SimCell.ViewCenterY },
                Speed = 20, Width = 100, Height = 80, Angle = 180, WaitBlow = 0, WaitPhoto = 5, WaitSuction = 0,
                ExposureTime = 5000, IsDistortionCorrection = true,
            };
            var svc = new CameraCalibrationService
            {
                // What CalibrationViewModel.CaptureAndProcessAsync does.
                CaptureAndProcessCallback = async () =>
                {
                    cam.SetExposureTime(calib.ExposureTime); cam.SetGain(calib.Gain);
                    var img = cam.Grab();
                    // Grab can give null (SimCamera does once closed); returning success false
                    // lets the service report a failed capture.
                    if (img == null) return (false, 0, 0, 0, 0, 0);
                    if (calib.IsDistortionCorrection) img = await vision.Undistort(img);
                    var r = await vision.FindCalibPoint(img);
                    return (r.success, r.pixelX, r.pixelY, r.angle, img.Width, img.Height);
                },
                PromptPlaceCalibrationBlockCallback = () => Task.FromResult(prompt),
            };
            return (svc, calib, robots.GetRobot(ri.Id));
        }

        [Fact]
        public async Task NinePointRecoversTheCameraAndValidationAgrees()
        {
            var (svc, calib, robot) = Cell();
            var r = await svc.AutoNinePointCalibration(calib, robot, CancellationToken.None);
            Assert.True(r.ok);
            Assert.Equal(9, r.points.Count);
            Assert.True(r.result.RMS < 0.02, $"RMS {r.result.RMS}");
            Assert.True(r.result.MaxErrorValue >= r.result.RMS);
            // The camera's pixel x-axis is turned 1.5° in robot axes, so the fit must recover that
            // angle to within 0.02°.
            Assert.Equal(SimCell.CameraRotationDeg, r.result.Rotate, 0.02);
            // Read as the robot X and Y gained per image-x pixel, s·cosθ and s·sinθ, these two
            // entries have length s; at 4 px/mm, s is 0.25 mm per pixel.
            Assert.Equal(1 / SimCell.PixelsPerMm, Math.Sqrt(r.affine[0] * r.affine[0] + r.affine[3] * r.affine[3]), 0.001);
            Assert.False(SimCell.Holding);

            // Validation runs with the matrix just fitted; ToArray gives the calibration its own
            // copy.
            calib.AffineTransformationMaterial = r.affine.ToArray();
            var v = await svc.ExecuteCalibrationValidation(calib, robot, CancellationToken.None);
            Assert.True(v.ok);
            Assert.True(v.result.RMSEX < 0.03 && v.result.RMSEY < 0.03, $"RMSE {v.result.RMSEX} {v.result.RMSEY}");
            // Back at P0 and the block let go there.
            Assert.Equal(SimCell.ViewCenterX, SimCell.Flange.X, 6);
            Assert.False(SimCell.Holding);
        }

        [Fact]
        public async Task ToolRoutineFindsTheToolOffsetAndScaleFromTheCurrentPosition()
        {
            var (svc, calib, robot) = Cell();
            // With CurrentPosition the routine starts from wherever the robot stands, so the move
            // below sets that start pose (240, 55, U 30°).
            calib.P0Mode = CalibTechP0Mode.CurrentPosition;
            await robot.MoveToAsync(new RPoint { X = SimCell.ViewCenterX - 10, Y = SimCell.ViewCenterY + 5, U = 30 }, 20);
            var r = await svc.CalibrateUncalibratedCameraTool(calib, robot, CancellationToken.None);
            Assert.True(r.ok);
            double a = 30 * Math.PI / 180;
            // At U = 30° the offset (12, −7) turns to 12·cos30° + 7·sin30° ≈ 13.892 mm and
            // 12·sin30° − 7·cos30° ≈ −0.062 mm, the same rotation SimCell applies when it holds
            // the block.
            Assert.Equal(SimCell.ToolX * Math.Cos(a) - SimCell.ToolY * Math.Sin(a), r.toolX, 0.05);
            Assert.Equal(SimCell.ToolX * Math.Sin(a) + SimCell.ToolY * Math.Cos(a), r.toolY, 0.05);
            Assert.Equal(1 / SimCell.PixelsPerMm, r.scaleX, 0.001);
            Assert.Equal(1 / SimCell.PixelsPerMm, r.scaleY, 0.001);
            // The returned tool must be the very object stored on the calibration.
            Assert.Same(r.tool, calib.Tool);
            // U must end at the starting 30°.
            Assert.Equal(30, SimCell.Flange.U, 6);
            Assert.False(SimCell.Holding);
        }

        [Fact]
        public async Task RoutinesFailWithoutThrowingAndLetTheBlockGo()
        {
            var (svc, calib, robot) = Cell();
            // A matrix that fits the cell: read as X = 0.25·px + 150 and Y = 0.25·py − 25, it maps
            // the image centre (400, 300) to the view centre (250, 50).
            calib.AffineTransformationMaterial = new double[] { 0.25, 0, 150, 0, 0.25, -25 };
            // No exposure: a black image, so no mark is found.
            calib.ExposureTime = 0;
            Assert.False((await svc.CalibrateUncalibratedCameraTool(calib, robot, CancellationToken.None)).ok);
            Assert.False(SimCell.Holding);
            Assert.False((await svc.AutoNinePointCalibration(calib, robot, CancellationToken.None)).ok);
            Assert.False(SimCell.Holding);
            Assert.False((await svc.ExecuteCalibrationValidation(calib, robot, CancellationToken.None)).ok);
            Assert.False(SimCell.Holding);

            // Exposure is restored so that the next two runs fail only because of the cancelled
            // token and then the disconnected robot.
            calib.ExposureTime = 5000;
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // The token is cancelled before the call; the routine must report failure, not throw.
            Assert.False((await svc.AutoNinePointCalibration(calib, robot, cancelled.Token)).ok);
            robot.Disconnect();
            // SimRobot throws InvalidOperationException when it is not connected; the routine must
            // turn that into ok false.
            Assert.False((await svc.AutoNinePointCalibration(calib, robot, CancellationToken.None)).ok);

            // A new Cell gives a new, connected robot, but SimCell's static state carries over
            // from the runs above.
            var (refusing, calib2, robot2) = Cell(prompt: false);
            Assert.False((await refusing.CalibrateUncalibratedCameraTool(calib2, robot2, CancellationToken.None)).ok);
            Assert.False(SimCell.Holding);
        }

        [Fact]
        public void StoreKeepsCalibrationsReplacedById()
        {
            TestEnv.UseTempBase();
            var store = new CalibrationStore();
            // Loading before anything has been saved must give an empty set.
            store.LoadAll();
            Assert.Empty(store.GetAllCalibrations());
            var c = new CalibrationInfo { Id = Guid.NewGuid(), Name = "A", AffineTransformationMaterial = new double[] { 1, 2, 3, 4, 5, 6 } };
            store.AddOrUpdateCalibration(c);
            store.AddOrUpdateCalibration(new CalibrationInfo { Id = Guid.NewGuid(), Name = "B" });
            // This has the same Id as c, so it replaces A rather than adding a third entry, and it
            // keeps A's place in the order.
            store.AddOrUpdateCalibration(new CalibrationInfo { Id = c.Id, Name = "A2", AffineTransformationMaterial = c.AffineTransformationMaterial });

            // A fresh store that loads again must see the result of all three writes: A2 first,
            // then B.
            var again = new CalibrationStore();
            again.LoadAll();
            var all = again.GetAllCalibrations();
            Assert.Equal(new[] { "A2", "B" }, all.Select(x => x.Name));
            // Assert.Equal compares the arrays element by element, so all six values must survive
            // the save and load.
            Assert.Equal(c.AffineTransformationMaterial, all[0].AffineTransformationMaterial);
        }
    }
}
