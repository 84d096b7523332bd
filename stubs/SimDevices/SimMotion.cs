// Stand-in for a motion-control card and its vendor adapter (no card here): the card only opens and closes.
using BelreTo.Motion.AdapterFactorys;
using BelreTo.Motion.Models;

namespace SimDevices
{
    public class SimMotionFactory : IDeviceAdapterFactory
    {
        public string Key => "Sim";
        public IMotionDevice Create(MotionDeviceConfig config) => new SimMotionCard();
    }

    public class SimMotionCard : IMotionDevice
    {
        public bool IsConnected { get; private set; }
        public bool Open() => IsConnected = true;
        public void Close() => IsConnected = false;
    }
}
