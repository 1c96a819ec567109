/*
 * Property attribute holding a display name, a main group name, an optional subgroup name and an
 * ordering number. subGroupName defaults to null and displayOrder to 0.
 */
using System;

namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class DisplayNameAttribute2 : Attribute
{
	public DisplayNameAttribute2(string name, string mainGroupName, string? subGroupName = null, int displayOrder = 0)
	{
		DisplayOrder = displayOrder;
		Name = name;
		MainGroupName = mainGroupName;
		SubGroupName = subGroupName;
	}

	public int DisplayOrder { get; }

	public string? Name { get; }

	public string MainGroupName { get; }

	public string? SubGroupName { get; }
}
