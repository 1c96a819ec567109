/*
 * Property attribute holding placeholder text and optional numeric bounds. Min and Max stay null
 * unless the two- or three-argument constructors set them, so an absent bound can be told apart
 * from zero.
 */
using System;

namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class QueryFilterAttribute : Attribute
{
	public QueryFilterAttribute(string placeHolderText)
	{
		PlaceHolderText = placeHolderText;
	}

	public QueryFilterAttribute(string placeHolderText, int min)
	{
		PlaceHolderText = placeHolderText;
		Min = min;
	}

	public QueryFilterAttribute(string placeHolderText, int min, int max)
	{
		PlaceHolderText = placeHolderText;
		Min = min;
		Max = max;
	}

	public string PlaceHolderText { get; }

	public int? Min { get; }

	public int? Max { get; }
}
