/*
 * Drives one WinUSB device through its control pipe, bulk-in pipe index 1 and bulk-out pipe index
 * 3. The static FindDevices and GetDeviceName enumerate and label devices before any instance
 * exists. An instance wraps one device, and open() must run first: it opens the device, drains
 * stale input with a short time-out, sets the long time-out and starts a heartbeat thread. read
 * and write pass through receive and transmit, which move data in chunks. transmit pauses for a
 * one-byte readiness poll once enough bytes have gone out. close() stops the heartbeat, sends a
 * final control write and closes the device. The heartbeat, transmit and sendBulk all lock on the
 * instance, so control and bulk writes never overlap.
 */
using System;
using System.Threading;

namespace Seldelio.Comm.intern.ServiceMasterPlus
{
    public class SMPUSBImpl : ICommunicationChannel
    {
        /// <summary>
        /// Used by read(); receive divides it by 3, so each read attempt waits 7000 ms.
        /// </summary>
        private const int PIPE_LONG_READ_TIMEOUT = 21000;
        /// <summary>
        /// Applied to read-only pipes during open, so the drain ends after 2.5 s without data.
        /// </summary>
        private const int PIPE_SHORT_READ_TIMEOUT = 2500;

        /// <summary>
        /// Stored by setConnetionTimeoutInterval, but read() passes PIPE_LONG_READ_TIMEOUT and
        /// receive resets ReadTimeout on every call.
        /// </summary>
        public uint ConnectionTimeoutInterval { get; private set; }

        /// <summary>
        /// Shared by all instances; each FindDevices call disposes it and replaces it.
        /// </summary>
        private static WinUsbNet.WinUsbManager m_WinUsb;
        private WinUsbNet.UsbDevice m_device;
        private byte[] m_receiveBuffer = new byte[65536+7];
        /// <summary>
        /// Counts bytes across transmit calls, not per call, and returns to 0 each time a readiness
        /// poll runs.
        /// </summary>
        private int m_bytesSentCounter = 0;

        private Thread m_oThread;
        /// <summary>
        /// Flipped only by the heartbeat thread, so successive heartbeats alternate wValue.
        /// </summary>
        private bool m_connectionHeartBeat;

        public const int WRITE_TIMEOUT_IN_MILLISECONDS    = 50;
        public const int CTS_CHECK_EVERY_NUMBER_OF_BYTES  = 10000; 
        public const int CONNECTION_HEART_BEAT_INTERVAL   = 2000;

        public const int MAX_SEND_AT_ONCE_DATA_SIZE  = 4088; // (64*64)-8; // 4096-8
        public const int MAX_READ_AT_ONCE_DATA_SIZE  = 4096; // 64*64;     // 4096

        public const ushort USB_HEADER_TYPE_PACKET   = 1;
        public const ushort USB_HEADER_TYPE_ACK      = 2;
        public const ushort USB_HEADER_TYPE_NACK     = 3;

        /// <summary>
        /// Prints a column header 00 to 15, then the bytes in rows of 16 in hex, each row led by
        /// its row number from 0. For length 20 it prints row 00 with 16 bytes and row 01 with 4
        /// bytes.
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
        /// Disposes any earlier manager and builds one for the given device interface GUID. The
        /// DeviceChange handler only logs.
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
        /// Reads the 18-byte standard device descriptor with GET_DESCRIPTOR (request 0x06, type 1
        /// in the high byte of 0x100). It then looks up the string indexes at its bytes 14, 15 and
        /// 16, which are manufacturer, product and serial number. The result reads as
        /// "manufacturer/product/serial" and is cached in dev.Tag. Any exception gives "Can't open:
        /// " plus the message and leaves Tag unset. Close runs in both cases.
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
        /// Index 0 means the device has no such string, so it returns empty. Otherwise it requests
        /// descriptor type 3 with the index in the low byte, language 0x409 (US English). Byte 0 is
        /// the total length and the UTF-16 text starts at byte 2. For example, b[0] = 10 decodes 8
        /// bytes as 4 characters.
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
        /// Once the reference is null, close() does nothing because of its null check.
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
        /// Logs any failure and returns null. transmit treats null as "not ready yet" and polls
        /// again; the fourth null in one wait ends it.
        /// </summary>
        private byte[] receiveControlMSG(byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex, ushort wLength)
        {
            try
            {
                return m_device.ControlRead(bmRequestType, bRequest, wValue, wIndex, wLength);
            }
            catch (System.Exception ex)
            {
                SimpleLogger.log.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed heartbeat does not end the heartbeat
        /// thread.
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
        /// Only stores the device. Nothing is opened until open().
        /// </summary>
        public SMPUSBImpl(WinUsbNet.UsbDevice device)
        {
            m_device = device;
        }

        /// <summary>
        /// Only drops the reference. It neither closes the device nor stops the heartbeat thread.
        /// </summary>
        ~SMPUSBImpl()
        {
            m_device = null;
        }

        /// <summary>
        /// Runs until close() aborts it. The flag starts false, so it sends wValue 0, 1, 0, 1, ...
        /// every 2000 ms. Each send takes the instance lock and so waits for any transmit in
        /// progress.
        /// </summary>
        private void connectionHeartBeatThread(Object oThreadParameter)
        {
            while (true)
            {
                if (m_connectionHeartBeat)
                {
                    m_connectionHeartBeat = false;
                    sendControlMSG(null, 0x21, 0x22, 1, 0);
                }
                else
                {
                    m_connectionHeartBeat = true;
                    sendControlMSG(null, 0x21, 0x22, 0, 0);
                }
                Thread.Sleep(CONNECTION_HEART_BEAT_INTERVAL);
            }
        }

        /// <summary>
        /// Static and appended to by every open() call, so entries from earlier opens and other
        /// instances build up.
        /// </summary>
        private static System.Collections.Generic.List<EndpointItem> endpointItemList = new System.Collections.Generic.List<EndpointItem>();

        /// <summary>
        /// Throws DeviceDisconnectedException if the device cannot be opened. Otherwise it logs
        /// each pipe, drains pipe 1 and starts the heartbeat. It must run before read, write or
        /// close, since they use the opened pipes and the thread.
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
            // Read-only pipes get the short time-out and full-packet reads, and their read buffer
            // is cleared before the drain.
            foreach (WinUsbNet.PipeStream pipeStream in m_device.PipeStreams)
            {
                if (pipeStream != null)
                {
                    string txt = pipeStream.PipeId.ToString();
                    if (pipeStream.CanRead && pipeStream.CanWrite)
                        txt += " (In, Out)";
                    else if (pipeStream.CanRead)
                    {
                        pipeStream.ReadTimeout = PIPE_SHORT_READ_TIMEOUT;  // 4.1 Use a short time-out for the initial data read, then restore the time-out value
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
            // retVal starts at 0 so the loop is entered. It ends on a -1 return or, more usually,
            // when a read times out and throws. In that case nBytesRead counts only the bytes read
            // successfully.
            int retVal = 0;
            int nBytesRead = 0;
            // The same stream index that receive reads from.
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
            readStream.ReadTimeout = PIPE_LONG_READ_TIMEOUT;  

            // Started only after the drain and time-out reset. The busy loop below returns only
            // once the thread is running.
            m_oThread = new Thread(connectionHeartBeatThread);
            m_oThread.Priority = System.Threading.ThreadPriority.AboveNormal;
            m_oThread.Start(this);
            while(!m_oThread.IsAlive);

            SimpleLogger.log.WriteLine("Device attached.");
        }

        /// <summary>
        /// Aborts the heartbeat first, so its toggling cannot follow the final wValue 0 write. It
        /// then waits 500 ms before closing.
        /// </summary>
        public void close()
        {
            if (m_device != null && m_device.IsOpen)
            {
                m_oThread.Abort();
                sendControlMSG(null, 0x21, 0x22, 0x0, 0);
                SimpleLogger.log.WriteLine("closing device");
                Thread.Sleep(500);
                m_device.Close();
            }
        }

        /// <summary>
        /// With 21000 ms, each attempt in receive waits 7000 ms.
        /// </summary>
        public void read(byte[] data, int offset, int len)
        {
            receive(data, offset, len, PIPE_LONG_READ_TIMEOUT);
        }

        public void write(byte[] data, int offset, int len)
        {
            transmit(data, offset, len);
        }

        /// <summary>
        /// Sets the per-attempt time-out to timeout / 3. A single byte is read without retries.
        /// Longer reads loop until len bytes have arrived, and each Read may return fewer than
        /// asked.
        /// </summary>
        public void receive(byte[] data, int offset, int len, int timeout)
        {
            int bytesRead  = 0;
            int receivedBytes = 0;
            int tryCount = 0;
            WinUsbNet.PipeStream readStream = m_device.PipeStreams[1];
            readStream.ReadTimeout = timeout / 3;

            // If ReadByte returns -1, the pipe has ended: it logs and throws, leaving data[offset]
            // unwritten.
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
                // Asks for at most 4096 bytes. For len 10000 the requests are 4096, 4096 and 1808
                // when every Read fills its request.
                bytesRead = MAX_READ_AT_ONCE_DATA_SIZE < (len - receivedBytes) ? MAX_READ_AT_ONCE_DATA_SIZE : (len - receivedBytes);
                tryCount = 3;
                while(true)
                {
                    try
                    {
                        bytesRead = readStream.Read(data, offset + receivedBytes, bytesRead);
                        // 0 is the end of the stream, which counts as a failed attempt.
                        if (bytesRead == 0)
                        {
                            throw new System.IO.EndOfStreamException();
                        }
                        break;
                    }
                    catch(System.Exception e)
                    {
                        SimpleLogger.log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy-HH:mm:ss.ffff") + "Read timeout");
                        // tryCount goes 3, 2, 1, 0 on the first four failures. The fourth failure
                        // finds 0 < 1 and throws, so a chunk gets four attempts, up to 28000 ms
                        // with read().
                        if(tryCount-- < 1)
                        {   
                            throw new Seldelio.Comm.Exception.NativeException(0, e);
                        }
                    }
                }
                receivedBytes += bytesRead;
            }
        }

        /// <summary>
        /// Sends in chunks of at most 4088 bytes, sleeping 1 ms after each chunk. The whole call
        /// holds the instance lock, so heartbeats wait until it ends. Any failure, including one in
        /// the readiness poll, is rethrown as NativeException with code 0.
        /// </summary>
        public void transmit(byte[] data, int offset, int len)
        {
            lock(this)
            {
                int retSend = 0;
                int sentBytes = 0;
                byte[] receiveBytes;
                bool ctsSatisfied = false;
                int tryCount = 0;

                try
                {
                    while (sentBytes < len)
                    {
                        // For len 10000 the chunks are 4088, 4088 and 1824.
                        retSend = ((len - sentBytes) > MAX_SEND_AT_ONCE_DATA_SIZE) ? MAX_SEND_AT_ONCE_DATA_SIZE : (len - sentBytes);
                        
                        m_bytesSentCounter += retSend;

                        // Counting starts fresh on a new instance. Chunks of 4088, 4088 and 1824
                        // reach exactly 10000, which does not trigger a poll. The next chunk goes
                        // over and does. The counter then returns to 0, so the triggering chunk is
                        // not counted toward the next window.
                        if(m_bytesSentCounter > CTS_CHECK_EVERY_NUMBER_OF_BYTES)
                        {
                            m_bytesSentCounter = 0;
                            tryCount = 3;
                            do
                            {
                                // Polls a one-byte control read until the first byte is non-zero.
                                // A failed or empty read waits 500 ms and logs a dot; the fourth
                                // one takes the device as gone and throws. A zero byte waits 200 ms.
                                receiveBytes = receiveControlMSG(0x21, 0x20, 0x00, 0x0000, 0x0001);
                                if(receiveBytes == null || receiveBytes.Length == 0)
                                {
                                    if(tryCount-- < 1)
                                    {
                                        throw new Seldelio.Comm.Exception.DeviceDisconnectedException();
                                    }
                                    Thread.Sleep(500);
                                    SimpleLogger.log.Write(".");
                                    // In a do-while, continue jumps to the condition. ctsSatisfied
                                    // is still false, so polling goes on.
                                    continue;
                                }
                                if(receiveBytes[0] == 0)
                                {
                                    Thread.Sleep(200);
                                }
                                else
                                {
                                    ctsSatisfied = true;
                                }
                            }
                            while (ctsSatisfied == false);
                            // Cleared so the next poll starts from "not ready".
                            ctsSatisfied = false;
                        }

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
        /// Index 3 is the bulk-out stream. The lock can be taken again because transmit already
        /// holds it on this thread. A one-element array always writes data[0], whatever offset and
        /// len are.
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
        /// Writes go straight to the pipe in sendBulk, and no buffer is kept here.
        /// </summary>
        public void flush()
        {
        }

        /// <summary>
        /// Applies the value to pipe 1 at once. receive sets ReadTimeout again on its next call.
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
