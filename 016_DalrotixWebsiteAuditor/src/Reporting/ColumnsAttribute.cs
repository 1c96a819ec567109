/*
 * Attaches column names to a property, storing the array as passed.
 */
namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ColumnsAttribute : Attribute
{
    public string[] ColumnNames { get; }

    public ColumnsAttribute(params string[] columnNames)
    {
        ColumnNames = columnNames;
    }
}
