/*
 * Stand-in for WinUsbNet's UsbDevice: a plain device in memory, no USB underneath. A caller plugs
 * one in under an interface GUID with its three strings and may pull it out again, after which its
 * control requests and writes fail and its in pipe ends once emptied. It answers
 * GET_DESCRIPTOR from those strings and the readiness request 0x21/0x20 with 1 (ready), keeps the
 * control requests it gets in order, and has an in pipe at index 1 that returns what is written to
 * the out pipe at index 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WinUsbNet
{
    public class UsbDevice
    {
        private static readonly List<UsbDevice> m_plugged = new List<UsbDevice>();
        internal static event EventHandler<DeviceChangeEventArgs> Changed;

        internal readonly Guid m_guid;
        private readonly string[] m_strings;
        private readonly List<ushort[]> m_controlRequests = new List<ushort[]>();

        public object Tag { get; set; }
        public bool IsOpen { get; private set; }
        public PipeStream[] PipeStreams { get; private set; }

        private UsbDevice(Guid guid, string[] strings)
        {
            m_guid = guid;
            m_strings = strings;
            PipeStream inPipe = new PipeStream(this, 0x81, null);
            PipeStreams = new PipeStream[] { null, inPipe, null, new PipeStream(this, 0x02, inPipe) };
        }

        public static UsbDevice PlugIn(Guid guid, string manufacturer, string product, string serial)
        {
            UsbDevice device = new UsbDevice(guid, new string[] { manufacturer, product, serial });
            lock (m_plugged)
            {
                m_plugged.Add(device);
            }
            raiseChanged(device);
            return device;
        }

        public void PullOut()
        {
            lock (m_plugged)
            {
                m_plugged.Remove(this);
            }
            raiseChanged(this);
        }

        private static void raiseChanged(UsbDevice device)
        {
            EventHandler<DeviceChangeEventArgs> changed = Changed;
            if (changed != null)
            {
                changed(device, new DeviceChangeEventArgs());
            }
        }

        internal static List<UsbDevice> present(Guid guid)
        {
            lock (m_plugged)
            {
                return m_plugged.FindAll(device => device.m_guid == guid);
            }
        }

        /// <summary>
        /// Each control request in the order it came: bmRequestType, bRequest, wValue, wIndex.
        /// </summary>
        public ushort[][] ControlRequests
        {
            get { lock (m_controlRequests) { return m_controlRequests.ToArray(); } }
        }

        internal bool PulledOut
        {
            get { lock (m_plugged) { return !m_plugged.Contains(this); } }
        }

        public void Open()
        {
            if (PulledOut)
            {
                throw new IOException("The device is not connected.");
            }
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        internal void checkOpen()
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The device is not open.");
            }
        }

        internal void checkConnected()
        {
            checkOpen();
            if (PulledOut)
            {
                throw new IOException("The device is not connected.");
            }
        }

        private void keep(byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex)
        {
            checkConnected();
            lock (m_controlRequests)
            {
                m_controlRequests.Add(new ushort[] { bmRequestType, bRequest, wValue, wIndex });
            }
        }

        public byte[] ControlRead(byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex, ushort wLength)
        {
            keep(bmRequestType, bRequest, wValue, wIndex);
            byte[] answer;
            int index = wValue & 0xFF;
            if (bRequest == 0x06 && wValue == 0x100)
            {
                // Device descriptor: manufacturer, product and serial are strings 1, 2 and 3.
                answer = new byte[] { 18, 1, 0x00, 0x02, 0, 0, 0, 64, 0, 0, 0, 0, 0x00, 0x01, 1, 2, 3, 1 };
            }
            else if (bRequest == 0x06 && (wValue >> 8) == 3 && index >= 1 && index <= m_strings.Length)
            {
                byte[] text = Encoding.Unicode.GetBytes(m_strings[index - 1]);
                answer = new byte[text.Length + 2];
                answer[0] = (byte)answer.Length;
                answer[1] = 3;
                text.CopyTo(answer, 2);
            }
            else if (bmRequestType == 0x21 && bRequest == 0x20)
            {
                answer = new byte[] { 1 };
            }
            else
            {
                throw new IOException("The device stalled the control request.");
            }
            Array.Resize(ref answer, Math.Min(answer.Length, (int)wLength));
            return answer;
        }

        public void ControlWrite(byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex, byte[] data)
        {
            keep(bmRequestType, bRequest, wValue, wIndex);
        }
    }
}
