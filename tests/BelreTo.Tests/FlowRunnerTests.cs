/*
 * Drives FlowRunner end to end on the simulated cell. A robot and camera are set up, and a
 * nine-point calibration is computed and stored. A flow of grab, locate, move and delay steps then
 * runs until enough cycles are counted. LoadRun saves and loads a one-flow product and zeroes the
 * statistics; RunUntil starts the loop, polls a condition and stops the loop. A second test checks
 * that heartbeat lines reach the configured link.
 */
using System.Net;
using System.Net.Sockets;
using BelreTo.Camera;
using BelreTo.Camera.Models;
using BelreTo.Communication;
using BelreTo.Core;
using BelreTo.FlowEditor;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.ProductModels;
using BelreTo.FlowEngine.Execution;
using BelreTo.Robot;
using BelreTo.Robot.Models;
using BelreTo.Vision.Calibration.Interfaces;
using BelreTo.Vision.Calibration.Models;
using BelreTo.Vision.Calibration.Services;
using SimDevices;

namespace BelreTo.Tests;
[Collection("Serial")]
public class FlowRunnerTests
{
    /// <summary>Saves flow "F" in product "P" and loads it to run.</summary>
    private static void LoadRun(params FlowStep[] steps)
    {
        var pm = ProductManager.Instance;
        pm.CreateProduct("P");
        pm.SaveAllFlows("P", new[] { new FlowTab("F", steps) });
        Assert.True(FlowRunner.Instance.LoadRunProduct("P"));
        // Statistics are reset after loading, so Total counts only the cycles of the coming run.
        RunStatistics.Instance.Reset();
    }

    /// <summary>Runs the loop until `until` holds, then stops it.</summary>
    private static async Task RunUntil(Func<bool> until)
    {
        var loop = FlowRunner.Instance.RunLoopAsync();
        // The condition is polled every 20 ms for at most 500 rounds, about 10 seconds, and the
        // loop must still be running when polling ends.
        for (int i = 0; i < 500 && !until(); i++) await Task.Delay(20);
        Assert.True(FlowRunner.Instance.IsRunning);
        FlowRunner.Instance.Stop();
        // Stop must end the loop task within 5 seconds; WhenAny returns the loop task only if it
        // finishes first.
        Assert.Same(loop, await Task.WhenAny(loop, Task.Delay(5000)));
        Assert.False(FlowRunner.Instance.IsRunning);
    }

    [Fact]
    public async Task RunMovesTheRobotToTheLocatedBlockAndCountsCycles()
    {
        TestEnv.UseTempBase();
        TestEnv.LoadPlugins();
        string id = Guid.NewGuid().ToString();
        var ci = new CameraInfo { CameraName = "Cam" + id, CameraBrand = "Sim" };
        CameraManager.Instance.AddCameras(new[] { ci });
        var ri = new RobotInfo { Name = "Rob" + id, Brand = "Sim" };
        RobotManager.Instance.AddRobot(ri);
        var robot = RobotManager.Instance.GetRobot(ri.Id);
        var cam = CameraManager.Instance.GetCamera(ci.Id);
        // The first calibration vision provider among the loaded plugins both finds the
        // calibration point here and locates the block during the flow.
        var vision = PluginLoader.Instance.CreateInstances<ICalibrationVisionProvider>().First();

        var calib = new CalibrationInfo
        {
            Id = Guid.NewGuid(), Name = "Cal", CenterPoint = new RPoint { X = SimCell.ViewCenterX, Y = SimCell.ViewCenterY },
            Speed = 50, Width = 100, Height = 80,
        };
        // The capture callback grabs a frame and returns the found pixel, the angle and the image
        // size. The placement prompt is answered yes at once, so calibration runs without
        // interaction.
        var svc = new CameraCalibrationService
        {
            CaptureAndProcessCallback = async () =>
            {
                var r = await vision.FindCalibPoint(cam.Grab());
                return (r.success, r.pixelX, r.pixelY, r.angle, SimCell.ImageWidth, SimCell.ImageHeight);
            },
            PromptPlaceCalibrationBlockCallback = () => Task.FromResult(true),
        };
        var nine = await svc.AutoNinePointCalibration(calib, robot, CancellationToken.None);
        Assert.True(nine.ok);
        // The affine result is stored under the name Cal, which the Locate step names as its
        // target.
        calib.AffineTransformationMaterial = nine.affine;
        new CalibrationStore().AddOrUpdateCalibration(calib);

        // Block let go at (270, 62); the robot moves away.
        await robot.CalibOutIOAsync(true);
        await robot.MoveToAsync(new RPoint { X = 270, Y = 62 }, 50);
        await robot.CalibOutIOAsync(false);
        await robot.MoveToAsync(new RPoint { X = 200, Y = 20, Z = -5 }, 50);

        FlowRunner.Instance.Vision = vision;
        // Step targets are looked up by camera name, calibration name and robot name.
        LoadRun(new FlowStep { Kind = FlowStepKind.Grab, Target = ci.CameraName },
                new FlowStep { Kind = FlowStepKind.Locate, Target = "Cal" },
                new FlowStep { Kind = FlowStepKind.Move, Target = ri.Name, Value = 50 },
                new FlowStep { Kind = FlowStepKind.Delay, Value = 10 });
        await RunUntil(() => RunStatistics.Instance.Total >= 2);

        var main = ResultRegistry.Main._store;
        // Locate writes the block's world position to Main as F.X and F.Y, which must match (270,
        // 62) to one decimal place. The Move step must then bring the flange there at Z -5.
        Assert.Equal(270, (double)main["F.X"], 1);
        Assert.Equal(62, (double)main["F.Y"], 1);
        Assert.Equal((270, 62, -5), (Math.Round(SimCell.Flange.X, 1), Math.Round(SimCell.Flange.Y, 1), SimCell.Flange.Z));
        var stats = RunStatistics.Instance;
        // Every counted cycle is OK, so Ng is 0 and the yield is 100.
        Assert.Equal((stats.Total, 0, 100.0), (stats.Ok, stats.Ng, stats.Yield));
        // Debug holds each step's outcome under flow.index.kind with a 1-based index, so the third
        // step is F.3.Move.
        Assert.Equal("OK", ResultRegistry.Debug._store["F.3.Move"]);

        // An unknown camera ends the flow and makes the cycle NG.
        LoadRun(new FlowStep { Kind = FlowStepKind.Grab, Target = "nope" },
                new FlowStep { Kind = FlowStepKind.Delay, Value = 10 });
        await RunUntil(() => RunStatistics.Instance.Total >= 1);

        Assert.Equal((0, stats.Total), (stats.Ok, stats.Ng));
        // The failed Grab is recorded with an NG prefix. The Delay after it never runs, so it has
        // no Debug entry.
        Assert.StartsWith("NG", (string)ResultRegistry.Debug._store["F.1.Grab"]);
        Assert.False(ResultRegistry.Debug._store.ContainsKey("F.2.Delay"));
    }

    [Fact]
    public async Task HeartbeatLinesReachTheLink()
    {
        TestEnv.UseTempBase();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        JsonFile.Save(PathHelper.ConfigurationFile("Communication.json"),
            new CommunicationSettings { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });
        // The runner sends through whatever service is assigned here; finally resets it to null so
        // later tests start without a link.
        FlowRunner.Instance.Communication = new CommunicationService();
        try
        {
            FlowRunner.Instance.StartHeartbeat();
            using var cts = new CancellationTokenSource(5000);
            // The 5-second token bounds the accept and both reads, so a missing heartbeat fails
            // the test instead of hanging it.
            using var client = await listener.AcceptTcpClientAsync(cts.Token);
            using var reader = new StreamReader(client.GetStream());
            Assert.Equal("HEARTBEAT", await reader.ReadLineAsync(cts.Token));
            // A second line shows that the heartbeat repeats rather than firing once.
            Assert.Equal("HEARTBEAT", await reader.ReadLineAsync(cts.Token));
        }
        finally
        {
            FlowRunner.Instance.Communication = null;
            listener.Stop();
        }
    }
}
