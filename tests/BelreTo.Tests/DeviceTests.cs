/*
 * Exercises the camera, robot, motion-card and communication managers against the simulated cell
 * and the loaded plugins. Each test first points PathHelper.BaseDir at a fresh temporary folder,
 * so saved device lists start empty. Most tests add device records through a manager and build a
 * second manager to show the records were saved. They also check that connections open on the
 * first Get call rather than on Add, and drop on CloseAll. The class is in the Serial collection
 * because the base folder, plugin loader, manager singletons and simulated cell are shared by the
 * whole process.
 */
using System.Net;
using System.Net.Sockets;
using BelreTo.Camera;
using BelreTo.Camera.Models;
using BelreTo.Communication;
using BelreTo.Core;
using BelreTo.Motion;
using BelreTo.Motion.Models;
using BelreTo.Robot;
using BelreTo.Robot.Models;
using SimDevices;

namespace BelreTo.Tests
{
    [Collection("Serial")]
    public class DeviceTests
    {
        [Fact]
        public void CameraSearchAddAndGrab()
        {
            // The base folder is set before any manager exists, so the list this test reads back
            // holds only what it adds.
            TestEnv.UseTempBase();
            TestEnv.LoadPlugins();
            var mgr = new CameraManager();

            // Brands come back as (key, display name, flag) tuples, and the Sim brand is present
            // only because plugins were loaded above.
            Assert.Contains(("Sim", "仿真相机", true), mgr.GetAvailableBrands());
            var found = Assert.Single(mgr.DiscoverByBrand("Sim"));
            // An unknown brand discovers nothing, and GetBrandDisplayName falls back to returning
            // the key itself.
            Assert.Empty(mgr.DiscoverByBrand("Nope"));
            Assert.Equal("Nope", mgr.GetBrandDisplayName("Nope"));

            var cam = found.Copy();
            // The name is built as brand display name, a dash, then the serial number.
            cam.CameraName = mgr.GetBrandDisplayName(cam.CameraBrand) + "-" + cam.SerialNumber;
            // A record whose brand has no plugin is still stored and listed, but GetCamera returns
            // null for it, as it does for an unknown id.
            var orphan = new CameraInfo { CameraName = "X", CameraBrand = "Nope" };
            mgr.AddCameras(new[] { cam, orphan });

            var again = new CameraManager();
            // A second manager over the same folder lists both records in the order they were
            // added, which shows that AddCameras saved them.
            Assert.Equal(new[] { cam.Id, orphan.Id }, again.GetAllCameraInfos().Select(c => c.Id));
            Assert.Null(again.GetCamera(orphan.Id));
            Assert.Null(again.GetCamera(Guid.NewGuid()));
            Assert.False(again.IsOpen(cam.Id));

            // 标定块放在视野中
            SimCell.MoveFlange(new RPoint { X = SimCell.ViewCenterX, Y = SimCell.ViewCenterY });
            // The gripper is switched on and then off with the flange over the view centre; the
            // pixel check below expects the block to lie in view.
            SimCell.SetGripper(true);
            SimCell.SetGripper(false);
            var camera = again.GetCamera(cam.Id);
            // GetCamera opens the camera on its first call and returns the same instance on later
            // calls.
            Assert.Same(camera, again.GetCamera(cam.Id));
            Assert.True(again.IsOpen(cam.Id));
            var img = camera.Grab();
            Assert.Equal((800, 600), (img.Width, img.Height));
            // The block's world position is mapped to pixel coordinates. The buffer is row-major
            // and indexed y * Width + x, so (400, 300) in an 800-wide image is index 240400. The
            // pixel there must be bright (above 150), while the top-left pixel stays dark (below
            // 100).
            var (px, py) = SimCell.ToPixel(SimCell.Block.X, SimCell.Block.Y);
            Assert.True(img.Pixels[(int)py * img.Width + (int)px] > 150);
            Assert.True(img.Pixels[0] < 100);

            // CloseAll closes the instance already handed out, not just the manager's bookkeeping.
            again.CloseAll();
            Assert.False(camera.IsOpen);
            Assert.False(again.IsOpen(cam.Id));
        }

        [Fact]
        public async Task RobotConnectMoveAndUpdate()
        {
            TestEnv.UseTempBase();
            TestEnv.LoadPlugins();
            var mgr = new RobotManager();
            Assert.Contains("Sim", mgr.Brands);
            var info = new RobotInfo { Name = "R1", Brand = "Sim", IP = "127.0.0.1", Port = 2000 };
            // AddRobot only stores the record; the robot stays disconnected until GetRobot is
            // called.
            mgr.AddRobot(info);
            Assert.Null(mgr.GetRobot(Guid.NewGuid()));
            Assert.False(mgr.IsConnected(info.Id));

            var robot = mgr.GetRobot(info.Id);
            Assert.True(robot.IsConnected);
            Assert.True(mgr.IsConnected(info.Id));
            var target = new RPoint { X = 230, Y = 60, Z = -5, U = 30 };
            // After the move, the simulated robot reports exactly the target pose in all four
            // coordinates.
            await robot.MoveToAsync(target, 50);
            var pos = await robot.GetRobotPosAsync();
            Assert.Equal((230d, 60d, -5d, 30d), (pos.X, pos.Y, pos.Z, pos.U));

            var edited = info.Clone();
            edited.Name = "R2";
            // UpdateRobot, given a renamed clone, disconnects the live robot and saves the change,
            // which a fresh manager sees as a single record named R2. The next GetRobot builds and
            // connects a new instance.
            mgr.UpdateRobot(edited);
            Assert.False(robot.IsConnected);
            Assert.Equal("R2", Assert.Single(new RobotManager().GetAllRobotInfos()).Name);
            var next = mgr.GetRobot(info.Id);
            Assert.NotSame(robot, next);
            Assert.True(next.IsConnected);

            mgr.CloseAll();
            Assert.False(next.IsConnected);
        }

        [Fact]
        public void MotionCardAddOpenCloseAndReopenAfterRestart()
        {
            TestEnv.UseTempBase();
            TestEnv.LoadPlugins();
            var mgr = new MotionManager();
            // Adapters are registered by key in the plugin manager's factory dictionary.
            Assert.Contains("Sim", mgr.DevicePluginManager.Factories.Keys);

            // 两张同名的卡各有其设备
            var first = new MotionDeviceConfig { Name = "卡1", AdapterKey = "Sim", AxisCount = 4 };
            var second = new MotionDeviceConfig { Name = "卡1", AdapterKey = "Sim", AxisCount = 4 };
            mgr.Add(first);
            mgr.Add(second);
            // Devices is keyed by the config object, not by Name, so two configs sharing a name
            // get two distinct devices, both already connected by Add.
            var cards = new[] { mgr.Devices[first], mgr.Devices[second] };
            Assert.NotSame(cards[0], cards[1]);
            Assert.All(cards, c => Assert.True(c.IsConnected));
            mgr.CloseAll();
            Assert.All(cards, c => Assert.False(c.IsConnected));
            // CloseAll disconnects every card and also empties Devices.
            Assert.Empty(mgr.Devices);

            var restarted = new MotionManager();
            // A new manager reloads both configs with their duplicate names and reconnects each
            // one without any Get call.
            Assert.Equal(new[] { "卡1", "卡1" }, restarted.Cards.Select(c => c.Name));
            Assert.All(restarted.Cards, c => Assert.True(restarted.Devices[c].IsConnected));
            restarted.CloseAll();
        }

        [Fact]
        public void DeviceStatusesReportWithoutConnecting()
        {
            TestEnv.UseTempBase();
            TestEnv.LoadPlugins();
            // The shared Instance singletons are used because GetAllDeviceStatuses reports the
            // devices added to them.
            var cam = new CameraInfo { CameraName = "状态相机", CameraBrand = "Sim" };
            var robot = new RobotInfo { Name = "状态机器人", Brand = "Sim" };
            CameraManager.Instance.AddCameras(new[] { cam });
            RobotManager.Instance.AddRobot(robot);
            MotionManager.Instance.Add(new MotionDeviceConfig { Name = "状态卡", AdapterKey = "Sim" });

            // Statuses are (name, category, connected) tuples. The camera and robot report false
            // until fetched, while the card reports true because Add connects it. Building the
            // list opens nothing, as the two checks after it show.
            var statuses = CoreManager.GetAllDeviceStatuses();
            Assert.Contains(("状态相机", "相机", false), statuses);
            Assert.Contains(("状态机器人", "机器人", false), statuses);
            Assert.Contains(("状态卡", "运动控制卡", true), statuses);
            // A communication entry appears exactly when the link is configured.
            Assert.Equal(CoreManager.Communication.IsConfigured, statuses.Any(s => s.Category == "通讯"));
            Assert.False(CameraManager.Instance.IsOpen(cam.Id));
            Assert.False(RobotManager.Instance.IsConnected(robot.Id));

            CameraManager.Instance.GetCamera(cam.Id);
            RobotManager.Instance.GetRobot(robot.Id);
            statuses = CoreManager.GetAllDeviceStatuses();
            Assert.Contains(("状态相机", "相机", true), statuses);
            Assert.Contains(("状态机器人", "机器人", true), statuses);

            // The singletons outlive the test, so their connections are closed here.
            CameraManager.Instance.CloseAll();
            RobotManager.Instance.CloseAll();
            MotionManager.Instance.CloseAll();
        }

        [Fact]
        public void CommunicationSendsLineOrSaysFalse()
        {
            TestEnv.UseTempBase();
            // Without a saved settings file, the service is unconfigured and Send returns false.
            Assert.False(new CommunicationService().IsConfigured);
            Assert.False(new CommunicationService().Send("x"));

            // Port 0 lets the OS pick a free port, which is read back and saved to
            // Communication.json before the service is built.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            JsonFile.Save(PathHelper.ConfigurationFile("Communication.json"), new CommunicationSettings { Host = "127.0.0.1", Port = port });
            var svc = new CommunicationService();
            Assert.Equal($"127.0.0.1:{port}", svc.Name);

            // Send connects on demand and writes the text as one line, which the accepted peer
            // reads back.
            Assert.True(svc.Send("心跳"));
            Assert.True(svc.IsConnected);
            using (var peer = listener.AcceptTcpClient())
            using (var reader = new StreamReader(peer.GetStream()))
                Assert.Equal("心跳", reader.ReadLine());
            listener.Stop();

            // With the listener stopped, a new service on the same settings cannot connect, so
            // Send returns false and the service stays disconnected.
            var none = new CommunicationService();
            Assert.False(none.Send("心跳"));
            Assert.False(none.IsConnected);
        }
    }
}
