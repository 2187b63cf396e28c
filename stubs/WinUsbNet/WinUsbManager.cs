/*
 * Stand-in for WinUsbNet's WinUsbManager and its collection and event types: it lists the
 * stand-in devices plugged in under one interface GUID and raises DeviceChange when one of them
 * comes or goes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WinUsbNet
{
    public class WinUsbManager : IDisposable
    {
        private readonly Guid m_guid;

        public event EventHandler<DeviceChangeEventArgs> DeviceChange;

        public WinUsbManager(Guid guid)
        {
            m_guid = guid;
            UsbDevice.Changed += onChanged;
        }

        public UsbDeviceCollection UsbDevices
        {
            get { return new UsbDeviceCollection(UsbDevice.present(m_guid)); }
        }

        private void onChanged(object sender, DeviceChangeEventArgs e)
        {
            EventHandler<DeviceChangeEventArgs> deviceChange = DeviceChange;
            if (((UsbDevice)sender).m_guid == m_guid && deviceChange != null)
            {
                deviceChange(this, e);
            }
        }

        public void Dispose()
        {
            UsbDevice.Changed -= onChanged;
        }
    }

    public class UsbDeviceCollection : ReadOnlyCollection<UsbDevice>
    {
        internal UsbDeviceCollection(IList<UsbDevice> devices) : base(devices)
        {
        }
    }

    public class DeviceChangeEventArgs : EventArgs
    {
    }
}
