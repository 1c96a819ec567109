/*
 * Exposes a database path string that implementers can both read and set.
 */
namespace Dalrotix.Core.Data
{
    internal interface IDatabasePath
    {
        string DatabasePath { get; set; }
    }
}
