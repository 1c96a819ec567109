/*
 * Property attribute listing column names; because of params, callers pass any number of names,
 * which are stored as given.
 */
using System;

namespace Dalrotix.Core.Reports
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class ColumnsAttribute : Attribute
    {
        public string[] ColumnNames { get; }

        public ColumnsAttribute(params string[] columnNames)
        {
            ColumnNames = columnNames;
        }
    }
}
