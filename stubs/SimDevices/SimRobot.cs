// Stand-in for a robot driver and its robot controller (no robot here): the robot moves the simulated cell's flange
// and switches its gripper output.
using BelreTo.Robot.Interfaces;
using BelreTo.Robot.Models;

namespace SimDevices
{
    public class SimRobotDriver : IRobotDriver
    {
        public string Brand => "Sim";
        public IRobot Create(RobotInfo info) => new SimRobot();
    }

    public class SimRobot : IRobot
    {
        public bool IsConnected { get; private set; }

        public bool Connect() => IsConnected = true;

        public void Disconnect() => IsConnected = false;

        private void EnsureConnected()
        {
            if (!IsConnected) throw new InvalidOperationException("机器人未连接");
        }

        public Task<RPoint> GetRobotPosAsync()
        {
            EnsureConnected();
            return Task.FromResult(SimCell.Flange);
        }

        public async Task MoveToAsync(RPoint target, double speed)
        {
            EnsureConnected();
            await Task.Delay(1);
            SimCell.MoveFlange(target);
        }

        public Task CalibOutIOAsync(bool on)
        {
            EnsureConnected();
            SimCell.SetGripper(on);
            return Task.CompletedTask;
        }
    }
}
