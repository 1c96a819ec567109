/*
 * Property attribute that records the FieldDataType of a filterable property and exposes it
 * through DataType.
 */
using System;

namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class FilterAttribute2 : Attribute
{
	public FilterAttribute2(FieldDataType dataType, ReportUrlScope scope = ReportUrlScope.Internal)
	{
		DataType = dataType;
	}

	public FieldDataType DataType { get; }
}
