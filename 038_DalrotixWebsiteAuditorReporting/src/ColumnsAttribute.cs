/*
 * Property attribute that stores the column names passed to it, in the given order.
 */
using System;

namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ColumnsAttribute : Attribute
{
	public ColumnsAttribute(params string[] columnNames)
	{
		ColumnNames = columnNames;
	}

	public string[] ColumnNames { get; }
}
