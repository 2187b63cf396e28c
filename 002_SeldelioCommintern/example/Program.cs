/*
 * Example of the library's use. It does the host's part with the stand-in devices of
 * stubs/WinUsbNet: it plugs in one ServiceMaster Plus and one ServiceMaster Connect under
 * interface GUIDs of its own. Then, as a caller would, for each kind it finds and names the
 * devices, opens the first, writes the text given on the command line, reads as many bytes back,
 * prints them and closes the device.
 */
using System;
using System.Text;
using Seldelio.Comm.intern.ServiceMasterConnect;
using Seldelio.Comm.intern.ServiceMasterPlus;
using WinUsbNet;

namespace Seldelio.Comm.intern.Example
{
    static class Program
    {
        private static readonly Guid SMP_GUID = new Guid("5d1b2c1e-0001-4c6e-9a57-5e1de1105e01");
        private static readonly Guid SMC_GUID = new Guid("5d1b2c1e-0002-4c6e-9a57-5e1de1105e02");

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Example.exe TEXT");
                return;
            }
            byte[] text = Encoding.UTF8.GetBytes(string.Join(" ", args));
            UsbDevice.PlugIn(SMP_GUID, "Seldelio", "ServiceMaster Plus", "SMP-0001");
            UsbDevice.PlugIn(SMC_GUID, "Seldelio", "ServiceMaster Connect", "SMC-0001");

            UsbDeviceCollection devices = SMPUSBImpl.FindDevices(SMP_GUID);
            foreach (UsbDevice dev in devices)
            {
                Console.WriteLine("Found: " + SMPUSBImpl.GetDeviceName(dev));
            }
            echo(new SMPUSBImpl(devices[0]), text);

            devices = SMCUSBImpl.FindDevices(SMC_GUID);
            foreach (UsbDevice dev in devices)
            {
                Console.WriteLine("Found: " + SMCUSBImpl.GetDeviceName(dev));
            }
            echo(new SMCUSBImpl(devices[0]), text);
        }

        private static void echo(ICommunicationChannel channel, byte[] text)
        {
            channel.open();
            channel.write(text, 0, text.Length);
            byte[] answer = new byte[text.Length];
            channel.read(answer, 0, answer.Length);
            Console.WriteLine("Read back: " + Encoding.UTF8.GetString(answer));
            channel.close();
        }
    }
}
