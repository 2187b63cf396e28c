/*
 * Thrown by open() when the device cannot be opened, for example because it was pulled out, and
 * inside a NativeException by SMPUSBImpl's transmit when its readiness polls keep failing.
 */
namespace Seldelio.Comm.Exception
{
    public class DeviceDisconnectedException : System.Exception
    {
        public DeviceDisconnectedException() : base("Device disconnected")
        {
        }
    }
}
