/*
 * Drives one WinUSB device like SMPUSBImpl does, with control pipe, bulk-in
 * index 1 and bulk-out index 3. Read time-outs here come from ConnectionTimeoutInterval, which
 * starts at 3000 ms and is applied after the 300 ms drain in open. transmit sends chunks without
 * any readiness poll. The heartbeat alternates HEART_BEAT_ZERO and HEART_BEAT_ONE, and close()
 * sends HEART_BEAT_END_CONNECTION. A read that exhausts its retries closes the device before
 * throwing, so open() is needed again afterwards.
 */
using System;
using System.Threading;

namespace Seldelio.Comm.intern.ServiceMasterConnect
{
    public class SMCUSBImpl : ICommunicationChannel
    {
        /// <summary>
        /// Starting value of ConnectionTimeoutInterval.
        /// </summary>
        private const int PIPE_LONG_READ_TIMEOUT = 3000;  // Was 21,000 in SMPUSB
        /// <summary>
        /// Drain time-out, so the drain in open ends after 300 ms without data.
        /// </summary>
        private const int PIPE_SHORT_READ_TIMEOUT = 300;

        /// <summary>
        /// Read by read() and by open() when it restores the pipe time-out.
        /// </summary>
        public uint ConnectionTimeoutInterval
        {
            get { return mConnectionTimeoutInterval;  }
            private set { mConnectionTimeoutInterval = value; }
        }

        /// <summary>
        /// Shared by all instances; each FindDevices call disposes it and replaces it.
        /// </summary>
        private static WinUsbNet.WinUsbManager m_WinUsb;
        private WinUsbNet.UsbDevice m_device;
        private byte[] m_receiveBuffer = new byte[65536+7];
        /// <summary>
        /// Accumulates sent bytes, but no flow-control check reads it here.
        /// </summary>
        private int m_bytesSentCounter = 0;

        private Thread m_oThread;
        private bool m_connectionHeartBeat;

        /// <summary>
        /// Before any setter call, read() uses 3000, which gives 1000 ms per attempt.
        /// </summary>
        private uint mConnectionTimeoutInterval = PIPE_LONG_READ_TIMEOUT;

        public const int WRITE_TIMEOUT_IN_MILLISECONDS    = 50;
        public const int CTS_CHECK_EVERY_NUMBER_OF_BYTES  = 10000; 
        public const int CONNECTION_HEART_BEAT_INTERVAL   = 2000;

        public const int MAX_SEND_AT_ONCE_DATA_SIZE  = 4088; // (64*64)-8; // 4096-8
        public const int MAX_READ_AT_ONCE_DATA_SIZE  = 4096; // 64*64;     // 4096

        public const ushort USB_HEADER_TYPE_PACKET   = 1;
        public const ushort USB_HEADER_TYPE_ACK      = 2;
        public const ushort USB_HEADER_TYPE_NACK     = 3;

        /// <summary>
        /// wValue codes for the control write 0x21/0x22. 0 and 1 alternate while connected, and 2
        /// is sent once by close().
        /// </summary>
        public const ushort HEART_BEAT_ZERO			 = 0;
        public const ushort HEART_BEAT_ONE			 = 1;
        public const ushort HEART_BEAT_END_CONNECTION = 2;

        /// <summary>
        /// Prints a column header 00 to 15, then the bytes in rows of 16 in hex, each row led by
        /// its row number from 0.
        /// </summary>
        private static void hexdump(byte[] byteArray, int offset, int length)
        {
            Console.WriteLine("Hexdump length: " + length);
            Console.Write("    ");
            for (int i = 0; i <= 15; i++)
            {
                Console.Write("{0:d02} ", i);
            }
            Console.WriteLine("\r\n___________________________________________________");
            Console.Write("\r\n");

            for (int i = 0; i < length; i++)
            {
                if (i % 16 == 0)
                {
                    Console.Write("{0:d02}| ", (i + 1) / 16);
                }
                Console.Write("{0:x02} ", byteArray[offset + i]);
                if ((i + 1) % 16 == 0)
                {
                    Console.Write("\r\n");
                }
            }
            Console.Write("\r\n");
        }

        /// <summary>
        /// Disposes any earlier manager and builds one for the given interface GUID. Device changes
        /// are only logged.
        /// </summary>
        public static WinUsbNet.UsbDeviceCollection FindDevices(Guid guid)
        {
            if (m_WinUsb != null)
            {
                m_WinUsb.Dispose();
            }

            m_WinUsb = new WinUsbNet.WinUsbManager(guid);
            m_WinUsb.DeviceChange += new EventHandler<WinUsbNet.DeviceChangeEventArgs>(OnDeviceChange);
            return m_WinUsb.UsbDevices;
        }

        /// <summary>
        /// Reads the standard device descriptor and joins the strings whose indexes stand at its
        /// bytes 14, 15 and 16 (manufacturer, product, serial) with '/'. Any exception gives
        /// "Can't open: " plus the message. Close runs either way.
        /// </summary>
        public static string GetDeviceName(WinUsbNet.UsbDevice dev)
        {
            string name;
            try
            {
                dev.Open();
                byte[] data = dev.ControlRead(0x00, 0x06, 0x100, 0, 18);
                name = GetStringDescriptor(dev, data[14]);
                name += '/';
                name += GetStringDescriptor(dev, data[15]);
                name += '/';
                name += GetStringDescriptor(dev, data[16]);
                dev.Tag = name;
            }
            catch (System.Exception ex)
            {
                name = "Can't open: " + ex.Message;
            }
            dev.Close();
            return name;
        }

        /// <summary>
        /// Index 0 yields empty. Byte 0 of the descriptor is its length, so the UTF-16 text is b[0]
        /// - 2 bytes from offset 2.
        /// </summary>
        private static string GetStringDescriptor(WinUsbNet.UsbDevice dev, int iString)
        {
            if (iString != 0)
            {
                byte[] b = dev.ControlRead(0x00, 0x06, (ushort)(0x300 | iString), 0x409, 255);
                if (b.Length >= 4)
                {
                    return System.Text.Encoding.Unicode.GetString(b, 2, b[0] - 2);
                }
            }
            return string.Empty;
        }
        
        /// <summary>
        /// After this, close() does nothing because of its null check.
        /// </summary>
        void DeviceDetached()
        {
            SimpleLogger.log.WriteLine("Detached");
            m_device = null;
        }

        private static void OnDeviceChange(object sender, WinUsbNet.DeviceChangeEventArgs e)
        {
            SimpleLogger.log.WriteLine("device change event");
        }

        /// <summary>
        /// Never reads the device and ignores its arguments. It always returns a single byte 1.
        /// </summary>
        private byte[] receiveControlMSG(byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex, ushort wLength)
        {
            try
            {
                byte[] lByte = {1};
                return lByte;
            }
            catch (System.Exception ex)
            {
                SimpleLogger.log.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Control-write failures are logged and swallowed, so the heartbeat thread keeps running.
        /// </summary>
        private void sendControlMSG(byte[] arbData, byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex)
        {
            lock (this) {
                try
                {
                    m_device.ControlWrite(bmRequestType, bRequest, wValue, wIndex, arbData);
                }
                catch (System.Exception ex)
                {
                    SimpleLogger.log.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Only stores the device. open() must run before any I/O.
        /// </summary>
        public SMCUSBImpl(WinUsbNet.UsbDevice device)
        {
            m_device = device;
        }

        /// <summary>
        /// Only drops the reference. The device stays open.
        /// </summary>
        ~SMCUSBImpl()
        {
            m_device = null;
        }

        /// <summary>
        /// The flag starts false, so it sends ZERO, ONE, ZERO, ... every 2000 ms until close()
        /// aborts the thread.
        /// </summary>
        private void connectionHeartBeatThread(Object oThreadParameter)
        {
            while (true)
            {
                if (m_connectionHeartBeat)
                {
                    m_connectionHeartBeat = false;
                    sendControlMSG(null, 0x21, 0x22, HEART_BEAT_ONE, 0);
                }
                else
                {
                    m_connectionHeartBeat = true;
                    sendControlMSG(null, 0x21, 0x22, HEART_BEAT_ZERO, 0);
                }
                Thread.Sleep(CONNECTION_HEART_BEAT_INTERVAL);
            }
        }

        /// <summary>
        /// Static and appended to on every open(), across all instances.
        /// </summary>
        private static System.Collections.Generic.List<EndpointItem> endpointItemList = new System.Collections.Generic.List<EndpointItem>();

        /// <summary>
        /// Throws DeviceDisconnectedException if opening fails. Otherwise it lists pipes, drains
        /// pipe 1 with the 300 ms time-out, restores ConnectionTimeoutInterval and starts the
        /// heartbeat.
        /// </summary>
        public void open()
        {
            try
            {
                m_device.Open();
            }
            catch (System.Exception e)
            {
                SimpleLogger.log.WriteLine("Unable to open device: " + e.Message);
                throw new Seldelio.Comm.Exception.DeviceDisconnectedException();
            }
            // The control pipe has no pipe id, so -1 marks it.
            endpointItemList.Add(new EndpointItem("Control", -1));
            foreach (WinUsbNet.PipeStream pipeStream in m_device.PipeStreams)
            {
                if (pipeStream != null)
                {
                    string txt = pipeStream.PipeId.ToString();
                    if (pipeStream.CanRead && pipeStream.CanWrite)
                        txt += " (In, Out)";
                    else if (pipeStream.CanRead)
                    {
                        pipeStream.ReadTimeout = PIPE_SHORT_READ_TIMEOUT;  // 4.1 Toggle time-out to 300ms for initial data read, then restore time-out value
                        pipeStream.ReadUseShortPacket = false;
                        pipeStream.ClearReadBuffer();
                        txt += " (In)";
                    }
                    else if (pipeStream.CanWrite)
                        txt += " (Out)";

                    SimpleLogger.log.WriteLine("Endpoint found: " + txt);
                    endpointItemList.Add(new EndpointItem(txt, pipeStream.PipeId));
                }
            }

            // 4.1 Since this endpoint is suppose to have no incoming data, we should consume any data now since stream
            // ahs already been open
            SimpleLogger.log.WriteLine("reading pipe until no more data will be received");
            // The loop ends when ReadByte returns -1 or a read times out and throws. The logged
            // count holds only the bytes read successfully.
            int retVal = 0;
            int nBytesRead = 0;
            WinUsbNet.PipeStream readStream = m_device.PipeStreams[1];

            try
            {
                while(retVal > -1)
                {
                    retVal = readStream.ReadByte();
                    nBytesRead++;
                }
            }
            catch(System.Exception e)
            {
                SimpleLogger.log.WriteLine(e.Message);
                SimpleLogger.log.WriteLine("Read " + nBytesRead + " bytes");
            }

            // 4.1 All bytes should now be removed from pipe, restore time-out value
            readStream.ReadTimeout = (int)this.ConnectionTimeoutInterval;

            // Started after the drain. The busy loop below returns once the thread is running.
            m_oThread = new Thread(connectionHeartBeatThread);
            m_oThread.Priority = System.Threading.ThreadPriority.AboveNormal;
            m_oThread.Start(this);
            while(!m_oThread.IsAlive);

            SimpleLogger.log.WriteLine("Device attached.");
        }

        /// <summary>
        /// Aborts the heartbeat before sending END_CONNECTION, so a ZERO or ONE cannot follow it.
        /// It then waits 500 ms and closes the device.
        /// </summary>
        public void close()
        {
            if (m_device != null && m_device.IsOpen)
            {
                m_oThread.Abort();
                sendControlMSG(null, 0x21, 0x22, HEART_BEAT_END_CONNECTION, 0);
                SimpleLogger.log.WriteLine("closing device");
                Thread.Sleep(500);
                m_device.Close();
            }
        }

        /// <summary>
        /// For example, an interval of 3000 ms gives 1000 ms per attempt in receive.
        /// </summary>
        public void read(byte[] data, int offset, int len)
        {
            receive(data, offset, len, ((int)this.ConnectionTimeoutInterval));
        }

        public void write(byte[] data, int offset, int len)
        {
            transmit(data, offset, len);
        }

        /// <summary>
        /// Per-attempt time-out is timeout / 3. A single byte is read once without retry, and -1,
        /// the end of the stream, logs and throws. Longer reads go in requests of at most 4096
        /// bytes, advancing by the count Read actually returns; a 0 counts as a failed attempt.
        /// </summary>
        public void receive(byte[] data, int offset, int len, int timeout)
        {
            int bytesRead  = 0;
            int receivedBytes = 0;
            int tryCount = 0;
            WinUsbNet.PipeStream readStream = m_device.PipeStreams[1];
            readStream.ReadTimeout = timeout / 3;

            if (len == 1)
            {
                bytesRead = readStream.ReadByte();
                if (bytesRead == -1)
                {
                    bytesRead = 0;
                    SimpleLogger.log.WriteLine("############ Read Byte Error #############");
                    throw new Seldelio.Comm.Exception.NativeException(0, new System.IO.EndOfStreamException());
                }
                data[offset] = (byte)bytesRead;
                bytesRead = 1;
                return;
            }
            
            while (receivedBytes < len)
            {
                bytesRead = MAX_READ_AT_ONCE_DATA_SIZE < (len - receivedBytes) ? MAX_READ_AT_ONCE_DATA_SIZE : (len - receivedBytes);
                tryCount = 3;
                while(true)
                {
                    try
                    {
                        bytesRead = readStream.Read(data, offset + receivedBytes, bytesRead);
                        if (bytesRead == 0)
                        {
                            throw new System.IO.EndOfStreamException();
                        }
                        break;
                    }
                    catch(System.Exception e)
                    {
                        SimpleLogger.log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy-HH:mm:ss.ffff") + "Read timeout");
                        // tryCount goes 3, 2, 1, 0, so the fourth failure of a chunk throws.
                        // close() runs first, which stops the heartbeat and closes the device.
                        if(tryCount-- < 1)
                        {   
                            close();
                            throw new Seldelio.Comm.Exception.NativeException(0, e);
                        }
                    }
                }
                receivedBytes += bytesRead;
            }
        }

        /// <summary>
        /// Splits data into chunks of at most 4088 bytes, for example 10000 into 4088, 4088 and
        /// 1824, with 1 ms between chunks. It sends them under the instance lock with no readiness
        /// poll. Failures become NativeException with code 0.
        /// </summary>
        public void transmit(byte[] data, int offset, int len)
        {
            lock(this)
            {
                int retSend = 0;
                int sentBytes = 0;

                try
                {
                    while (sentBytes < len)
                    {
                        retSend = ((len - sentBytes) > MAX_SEND_AT_ONCE_DATA_SIZE) ? MAX_SEND_AT_ONCE_DATA_SIZE : (len - sentBytes);
                        
                        m_bytesSentCounter += retSend;

                        sendBulk(data, offset+sentBytes, retSend);
                        sentBytes += retSend;

                        Thread.Sleep(1);
                    }
                }
                catch (System.Exception e)
                {
                    throw new Seldelio.Comm.Exception.NativeException(0, e);
                }
            }
        }

        /// <summary>
        /// Index 3 is the bulk-out stream, and the lock can be taken again because transmit holds
        /// it on this thread. A one-element array always writes data[0], whatever offset and len
        /// are.
        /// </summary>
        private void sendBulk(byte[] data, int offset, int len)
        {
            lock (this) {
                WinUsbNet.PipeStream writeStream = m_device.PipeStreams[3];

                if (data.Length == 1)
                {
                    writeStream.WriteByte(data[0]);
                    return;
                }

                writeStream.Write(data, offset, len);
            }
        }

        /// <summary>
        /// Writes go straight to the pipe, so nothing is held back here.
        /// </summary>
        public void flush()
        {
        }

        /// <summary>
        /// Stores the value for later read() calls and applies it to pipe 1 at once. The next
        /// receive replaces it with a third of its timeout.
        /// </summary>
        public void setConnetionTimeoutInterval(uint timeoutInterval)
        {
            System.Console.WriteLine("Setting timeout interval to: {0}", timeoutInterval);
            this.ConnectionTimeoutInterval = timeoutInterval;
            WinUsbNet.PipeStream readStream = m_device.PipeStreams[1];
            if (readStream != null)
            {
                readStream.ReadTimeout = (int)this.ConnectionTimeoutInterval;
            }
        }
    }
}
