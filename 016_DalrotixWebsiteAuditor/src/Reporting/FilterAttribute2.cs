
/*
 * Tags a property with the data type its filter uses; only that data type is stored.
 */
namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class FilterAttribute2 : Attribute
{
    public FieldDataType DataType { get; }

    public FilterAttribute2(FieldDataType dataType, ReportUrlScope scope = ReportUrlScope.Internal)
    {
        DataType = dataType;
    }
}
