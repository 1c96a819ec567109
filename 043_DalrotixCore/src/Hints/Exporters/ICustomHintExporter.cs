/*
 * Contract for types that write their own hint data to a TextWriter.
 */
namespace Dalrotix.Core.Hints.Exporters
{
    public interface ICustomHintExporter
    {
        void WriteData(TextWriter writer);
    }
}
