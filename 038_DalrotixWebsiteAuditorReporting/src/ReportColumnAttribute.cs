/*
 * Property attribute that describes a report column: its display name, its group names, a default
 * export value and the URL scopes it applies to. PropertyName, Type and QueryFilterAttribute are
 * not set by the constructor and can only be filled in later through their setters.
 */
using System;
using System.Linq;

namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ReportColumnAttribute : Attribute
{
	public ReportColumnAttribute(string name, string mainGroupName, string? subGroupName = null, object? defaultExportValue = null, params ReportUrlScope[] urlScopes)
	{
		// A column declared without scopes gets the single scope All, so UrlScopes is never null
		// or empty after construction.
		if (urlScopes == null || urlScopes.Length == 0)
			UrlScopes = new[] { ReportUrlScope.All };
		else
			UrlScopes = urlScopes;

		DisplayName = name;
		DefaultExportValue = defaultExportValue;
		MainGroupName = mainGroupName;
		SubGroupName = subGroupName;
	}

	public ReportUrlScope[] UrlScopes { get; set; }

	/// <summary>
	/// True only when All is listed. Scopes {Internal, External} give false here, even though they
	/// cover more than one scope.
	/// </summary>
	public bool AllScopes() => UrlScopes.Any(r => r == ReportUrlScope.All);

	public bool IsInternalScope() => UrlScopes.Any(r => r == ReportUrlScope.Internal);

	public bool IsExternalScope() => UrlScopes.Any(r => r == ReportUrlScope.External);

	public bool IsResourceScope() => UrlScopes.Any(r => r == ReportUrlScope.Resource);

	public const string NotFound = "--";

	private string _displayName;

	public string DisplayName
	{
		get => _displayName;
		set => _displayName = value;
	}

	public string MainGroupName { get; }

	public string? SubGroupName { get; }

	public string? PropertyName { get; set; }

	public Type? Type { get; set; }

	public object? DefaultExportValue { get; set; }

	public QueryFilterAttribute? QueryFilterAttribute { get; set; }
}
