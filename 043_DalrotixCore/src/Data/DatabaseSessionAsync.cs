/*
 * Declares an internal class with only an empty parameterless constructor.
 */
using System.Data.SQLite;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Data
{
    internal class DatabaseSessionAsync
    {
        public DatabaseSessionAsync()
        {
        }
    }
}
