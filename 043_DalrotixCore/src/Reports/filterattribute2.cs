/*
 * Property attribute recording the field data type used when filtering on the marked property.
 */
using System;

namespace Dalrotix.Core.Reports
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class FilterAttribute2 : Attribute
    {
        public FieldDataType DataType { get; }

        public FilterAttribute2(FieldDataType dataType, ReportUrlScope scope = ReportUrlScope.Internal)
        {
            DataType = dataType;
        }
    }
}
