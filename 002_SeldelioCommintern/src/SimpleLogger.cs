/*
 * The channels' log. It goes to standard error, so a caller's own output stays apart from it.
 */
namespace Seldelio.Comm
{
    public static class SimpleLogger
    {
        public static readonly System.IO.TextWriter log = System.Console.Error;
    }
}
