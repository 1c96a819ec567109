// Stand-in for Rebex's logging base class and licence key holder (Rebex, a paid licensed library that is not used):
// TLS sockets write their handshake steps to a LogWriterBase. Only the members the project calls.
namespace Rebex
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Error,
        Off,
    }

    public abstract class LogWriterBase
    {
        /// <summary>Messages below this level are not written.</summary>
        public LogLevel Level { get; set; } = LogLevel.Error;

        protected abstract void WriteMessage(string message);

        internal void Write(LogLevel level, string message)
        {
            if (level >= Level && Level != LogLevel.Off)
                WriteMessage(message);
        }
    }

    /// <summary>Holds the key the application assigns for the Rebex components; nothing here checks it.</summary>
    public static class Licensing
    {
        public static string Key { get; set; }
    }
}

namespace Rebex.Security.Cryptography
{
    public static class CryptoHelper
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> Options = new();

        /// <summary>Sets a named option process-wide (target null) for the cryptography the sockets use.</summary>
        public static void SetOption(object target, string name, object value) => Options[name] = value;
    }
}
