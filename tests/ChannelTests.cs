/*
 * Runs the same checks on both channel kinds against in-memory WinUsbNet devices. Each subclass
 * supplies the lookup, naming and construction for one kind, plus the values where the kinds
 * differ: the read time-out set on open, the last heartbeat value, readiness polling, and whether
 * a failed read leaves the device open. Tests open channels through open() so Dispose closes them.
 * They judge each channel by the device's recorded control requests, its pipe time-outs and its
 * IsOpen flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seldelio.Comm;
using Seldelio.Comm.Exception;
using Seldelio.Comm.intern.ServiceMasterConnect;
using Seldelio.Comm.intern.ServiceMasterPlus;
using WinUsbNet;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs that both channels share, run on stand-in devices. Each test gets its own GUID, and
    /// every channel that a test opens is closed afterwards, so no heartbeat outlives it.
    /// </summary>
    public abstract class ChannelTests : IDisposable
    {
        protected readonly Guid m_guid = Guid.NewGuid();
        private readonly List<ICommunicationChannel> m_channels = new List<ICommunicationChannel>();

        protected abstract UsbDeviceCollection findDevices(Guid guid);
        protected abstract string getDeviceName(UsbDevice dev);
        protected abstract ICommunicationChannel create(UsbDevice dev);
        protected abstract int longReadTimeout { get; }
        protected abstract ushort closingValue { get; }
        protected abstract bool pollsReadiness { get; }
        protected abstract uint connectionTimeoutInterval(ICommunicationChannel channel);
        protected abstract void readNothing(ICommunicationChannel channel);
        protected abstract bool openAfterFailedRead { get; }

        /// <summary>
        /// The channel is listed before open() runs, so Dispose still closes it when open() throws.
        /// </summary>
        protected ICommunicationChannel open(UsbDevice dev)
        {
            ICommunicationChannel channel = create(dev);
            m_channels.Add(channel);
            channel.open();
            return channel;
        }

        public void Dispose()
        {
            // Runs close() on every channel a test opened, including one the test has already
            // closed itself, as the round trip does.
            m_channels.ForEach(channel => channel.close());
        }

        [Fact]
        public void findDevicesListsThoseUnderTheGuid()
        {
            // Three devices go under the test's GUID and one under another. The middle one is then
            // pulled out, so only the first and third, in plug-in order, may be listed.
            UsbDevice first = UsbDevice.PlugIn(m_guid, "M", "P", "1");
            UsbDevice gone = UsbDevice.PlugIn(m_guid, "M", "P", "2");
            UsbDevice second = UsbDevice.PlugIn(m_guid, "M", "P", "3");
            UsbDevice.PlugIn(Guid.NewGuid(), "M", "P", "4");
            gone.PullOut();

            Assert.Equal(new[] { first, second }, findDevices(m_guid));
        }

        [Fact]
        public void getDeviceNameJoinsTheStringDescriptors()
        {
            UsbDevice dev = UsbDevice.PlugIn(m_guid, "Seldelio", "ServiceMaster", "SN-42");
            Assert.Equal("Seldelio/ServiceMaster/SN-42", getDeviceName(dev));
            // Naming a device also stores the name in its Tag and leaves the device closed.
            Assert.Equal("Seldelio/ServiceMaster/SN-42", dev.Tag);
            Assert.False(dev.IsOpen);

            // Once pulled out, the device can't be opened, and naming it must give an error text
            // instead of throwing.
            dev.PullOut();
            Assert.StartsWith("Can't open: ", getDeviceName(dev));
        }

        [Fact]
        public void openOnAPulledOutDeviceThrows()
        {
            UsbDevice dev = UsbDevice.PlugIn(m_guid, "M", "P", "S");
            dev.PullOut();
            Assert.Throws<DeviceDisconnectedException>(() => create(dev).open());
        }

        [Fact]
        public void roundTripDrainsChunksBeatsAndCloses()
        {
            UsbDevice dev = UsbDevice.PlugIn(m_guid, "M", "P", "S");
            dev.Open();
            // Leaves three stray bytes in the in pipe before the channel opens. The later
            // comparison of sent and received only holds if the channel discards them.
            dev.PipeStreams[3].Write(new byte[] { 9, 9, 9 }, 0, 3);
            dev.Close();

            ICommunicationChannel channel = open(dev);
            Assert.Equal(longReadTimeout, dev.PipeStreams[1].ReadTimeout);
            // Byte i is i * 7 cut to a byte, so for example i = 40 gives 280, stored as 24.
            byte[] sent = Enumerable.Range(0, 12345).Select(i => (byte)(i * 7)).ToArray();
            channel.write(sent, 0, sent.Length);
            channel.flush();
            byte[] received = new byte[sent.Length];
            channel.read(received, 0, received.Length);
            Assert.Equal(sent, received);

            // Heartbeats are the class requests 0x21/0x22. The loop waits up to 5000 ms, in 100 ms
            // steps, until at least two have come.
            Func<ushort[][]> heartbeats = () => dev.ControlRequests.Where(r => r[0] == 0x21 && r[1] == 0x22).ToArray();
            for (int waited = 0; heartbeats().Length < 2 && waited < 5000; waited += 100)
            {
                Thread.Sleep(100);
            }
            channel.close();
            // The first two heartbeats carry wValue 0 then 1. After close() the last one carries
            // the subclass's closingValue.
            Assert.Equal(new ushort[] { 0, 1 }, heartbeats().Take(2).Select(r => r[2]));
            Assert.Equal(closingValue, heartbeats().Last()[2]);
            // Readiness requests 0x21/0x20 must show up for SMP and must not for SMC.
            Assert.Equal(pollsReadiness, dev.ControlRequests.Any(r => r[0] == 0x21 && r[1] == 0x20));
            Assert.False(dev.IsOpen);
        }

        [Fact]
        public void aPulledOutDeviceFailsWritesAndReads()
        {
            UsbDevice dev = UsbDevice.PlugIn(m_guid, "M", "P", "S");
            ICommunicationChannel channel = open(dev);
            // 10000 bytes bring SMP's next write to a readiness poll.
            channel.write(new byte[10000], 0, 10000);
            // Empties the in pipe, so once the device is pulled out its reads find no data and
            // end.
            dev.PipeStreams[1].ClearReadBuffer();
            dev.PullOut();

            // A write and reads of 1 and of 8 bytes on the pulled-out device must each end in
            // NativeException.
            Assert.Throws<NativeException>(() => channel.write(new byte[1], 0, 1));
            Assert.Throws<NativeException>(() => channel.read(new byte[1], 0, 1));
            Assert.Throws<NativeException>(() => channel.read(new byte[8], 0, 8));
        }

        [Fact]
        public void timeoutIsAppliedAndAFailedReadThrows()
        {
            UsbDevice dev = UsbDevice.PlugIn(m_guid, "M", "P", "S");
            ICommunicationChannel channel = open(dev);
            // The 300 ms must reach both the channel's own property and the in pipe's ReadTimeout.
            channel.setConnetionTimeoutInterval(300);
            Assert.Equal(300u, connectionTimeoutInterval(channel));
            Assert.Equal(300, dev.PipeStreams[1].ReadTimeout);

            DateTime start = DateTime.Now;
            // Nothing was written, so the read times out. The NativeException must wrap the pipe's
            // TimeoutException and come after at least 300 ms but within 2000 ms.
            NativeException e = Assert.Throws<NativeException>(() => readNothing(channel));
            Assert.IsType<TimeoutException>(e.InnerException);
            Assert.InRange((DateTime.Now - start).TotalMilliseconds, 300, 2000);
            // After the failed read, SMP keeps its device open and SMC has closed it.
            Assert.Equal(openAfterFailedRead, dev.IsOpen);
        }
    }

    public class SMPUSBImplTests : ChannelTests
    {
        protected override UsbDeviceCollection findDevices(Guid guid) { return SMPUSBImpl.FindDevices(guid); }
        protected override string getDeviceName(UsbDevice dev) { return SMPUSBImpl.GetDeviceName(dev); }
        protected override ICommunicationChannel create(UsbDevice dev) { return new SMPUSBImpl(dev); }
        /// <summary>
        /// The in pipe's ReadTimeout that open() must set: 21000 ms for SMP, 3000 ms for SMC.
        /// </summary>
        protected override int longReadTimeout { get { return 21000; } }
        protected override ushort closingValue { get { return 0; } }
        protected override bool pollsReadiness { get { return true; } }
        protected override uint connectionTimeoutInterval(ICommunicationChannel channel) { return ((SMPUSBImpl)channel).ConnectionTimeoutInterval; }
        // read() would wait 21000 ms an attempt, so the failure goes through receive's own time-out.
        protected override void readNothing(ICommunicationChannel channel) { ((SMPUSBImpl)channel).receive(new byte[8], 0, 8, 300); }
        protected override bool openAfterFailedRead { get { return true; } }
    }

    public class SMCUSBImplTests : ChannelTests
    {
        protected override UsbDeviceCollection findDevices(Guid guid) { return SMCUSBImpl.FindDevices(guid); }
        protected override string getDeviceName(UsbDevice dev) { return SMCUSBImpl.GetDeviceName(dev); }
        protected override ICommunicationChannel create(UsbDevice dev) { return new SMCUSBImpl(dev); }
        protected override int longReadTimeout { get { return 3000; } }
        protected override ushort closingValue { get { return SMCUSBImpl.HEART_BEAT_END_CONNECTION; } }
        protected override bool pollsReadiness { get { return false; } }
        protected override uint connectionTimeoutInterval(ICommunicationChannel channel) { return ((SMCUSBImpl)channel).ConnectionTimeoutInterval; }
        /// <summary>
        /// A plain read fails on the 300 ms the test set, since 300 ms is the in pipe's read
        /// time-out by then.
        /// </summary>
        protected override void readNothing(ICommunicationChannel channel) { channel.read(new byte[8], 0, 8); }
        protected override bool openAfterFailedRead { get { return false; } }
    }
}
