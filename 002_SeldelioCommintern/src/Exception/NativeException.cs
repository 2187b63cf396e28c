/*
 * Thrown when a transfer fails. It keeps the error code and, as InnerException, the failure of
 * the USB call underneath.
 */
namespace Seldelio.Comm.Exception
{
    public class NativeException : System.Exception
    {
        public int ErrorCode { get; private set; }

        public NativeException(int errorCode, System.Exception innerException)
            : base("USB transfer failed (error " + errorCode + "): " + innerException.Message, innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
