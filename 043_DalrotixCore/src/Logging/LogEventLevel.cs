/*
 * Values rise from Verbose 0 to Fatal 5, so levels compare numerically.
 */
namespace Dalrotix.Core.Logging
{
    public enum LogEventLevel
    {
        Verbose = 0,
        Debug = 1,
        Information = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5
    }
}
