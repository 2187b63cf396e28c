/*
 * Thrown by open() when the device cannot be opened, for example because it was pulled out.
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
