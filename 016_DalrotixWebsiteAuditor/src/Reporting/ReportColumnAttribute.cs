namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ReportColumnAttribute : Attribute
{
    /// <summary>
    /// Placeholder text for a column value that could not be found.
    /// </summary>
    public const string NotFound = "--";

    private string _displayName;

    public ReportUrlScope[] UrlScopes { get; set; }

    public string DisplayName
    {
        get { return _displayName; }
        set { _displayName = value; }
    }

    public string MainGroupName { get; }

    public string SubGroupName { get; }

    public string PropertyName { get; set; }

    public Type Type { get; set; }

    public object DefaultExportValue { get; set; }

    public QueryFilterAttribute QueryFilterAttribute { get; set; }

    public ReportColumnAttribute(
        string name,
        string mainGroupName,
        string subGroupName = null,
        object defaultExportValue = null,
        params ReportUrlScope[] urlScopes
        )
    {
        // An empty or missing scope list becomes one element holding the enum's zero value, so the
        // scope checks below always have an array to read.
        if (urlScopes == null || urlScopes.Length == 0)
        {
            UrlScopes = new ReportUrlScope[1];
        }
        else
        {
            UrlScopes = urlScopes;
        }

        DisplayName = name;
        DefaultExportValue = defaultExportValue;
        MainGroupName = mainGroupName;
        SubGroupName = subGroupName;
    }

    /// <summary>
    /// Each check is true if the scope appears anywhere in UrlScopes. AllScopes does not imply the
    /// other checks.
    /// </summary>
    public bool AllScopes()
    {
        return UrlScopes.Any(r => r == ReportUrlScope.All);
    }

    public bool IsInternalScope()
    {
        return UrlScopes.Any(r => r == ReportUrlScope.Internal);
    }

    public bool IsExternalScope()
    {
        return UrlScopes.Any(r => r == ReportUrlScope.External);
    }

    public bool IsResourceScope()
    {
        return UrlScopes.Any(r => r == ReportUrlScope.Resource);
    }
}
