/*
 * The calls that a caller makes on a channel to one device, whatever its kind: open it, move
 * bytes, set the read time-out and close it again.
 */
namespace Seldelio.Comm
{
    public interface ICommunicationChannel
    {
        void open();
        void close();
        void read(byte[] data, int offset, int len);
        void write(byte[] data, int offset, int len);
        void flush();
        void setConnetionTimeoutInterval(uint timeoutInterval);
    }
}
