/*
 * Declares an empty internal exporter class with no members.
 */
namespace Dalrotix.Core.Exporting
{
    internal class BaseCsvExporter
    {
    }
}
