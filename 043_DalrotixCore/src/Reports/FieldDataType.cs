/*
 * Lists the data types a report field can have, starting with None.
 */
namespace Dalrotix.Core.Reports
{
    public enum FieldDataType
    {
        None,
        Text,
        Integer,
        Real,
        Boolean,
        DateTime,
        Object
    }
}
