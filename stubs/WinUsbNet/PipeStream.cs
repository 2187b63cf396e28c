/*
 * Stand-in for WinUsbNet's PipeStream: one pipe of the stand-in UsbDevice. The out pipe puts what
 * is written to it into the in pipe's buffer. A read waits up to ReadTimeout ms for data, returns
 * what has come up to the count asked, and throws TimeoutException when nothing came. Once the
 * device is pulled out and the buffer is empty, a read returns 0, the end of the stream.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace WinUsbNet
{
    public class PipeStream
    {
        private readonly UsbDevice m_device;
        private readonly PipeStream m_loopback;
        private readonly Queue<byte> m_buffer = new Queue<byte>();

        public int PipeId { get; private set; }
        public int ReadTimeout { get; set; }
        public bool ReadUseShortPacket { get; set; }

        internal PipeStream(UsbDevice device, int pipeId, PipeStream loopback)
        {
            m_device = device;
            PipeId = pipeId;
            m_loopback = loopback;
        }

        public bool CanRead
        {
            get { return m_loopback == null; }
        }

        public bool CanWrite
        {
            get { return m_loopback != null; }
        }

        public void ClearReadBuffer()
        {
            lock (m_buffer)
            {
                m_buffer.Clear();
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            m_device.checkOpen();
            lock (m_buffer)
            {
                while (m_buffer.Count == 0)
                {
                    if (m_device.PulledOut)
                    {
                        return 0;
                    }
                    if (!Monitor.Wait(m_buffer, ReadTimeout))
                    {
                        throw new TimeoutException("The pipe read timed out.");
                    }
                }
                int n = Math.Min(count, m_buffer.Count);
                for (int i = 0; i < n; i++)
                {
                    buffer[offset + i] = m_buffer.Dequeue();
                }
                return n;
            }
        }

        public int ReadByte()
        {
            byte[] b = new byte[1];
            return Read(b, 0, 1) == 0 ? -1 : b[0];
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            m_device.checkConnected();
            lock (m_loopback.m_buffer)
            {
                for (int i = 0; i < count; i++)
                {
                    m_loopback.m_buffer.Enqueue(buffer[offset + i]);
                }
                Monitor.PulseAll(m_loopback.m_buffer);
            }
        }

        public void WriteByte(byte value)
        {
            Write(new byte[] { value }, 0, 1);
        }
    }
}
