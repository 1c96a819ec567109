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

    public string MainGroupName { get; private set; }

    public string SubGroupName { get; }

    public string PropertyName { get; set; }

    public Type Type { get; set; }

    public object DefaultExportValue { get; set; }

    public QueryFilterAttribute QueryFilterAttribute { get; set; }

    /// <summary>
    /// Property-form names of DisplayName, MainGroupName and UrlScopes.
    /// </summary>
    public string Display
    {
        get => DisplayName;
        set => DisplayName = value;
    }

    public string Group
    {
        get => MainGroupName;
        set => MainGroupName = value;
    }

    public ReportUrlScope[] Scope
    {
        get => UrlScopes;
        set => UrlScopes = value;
    }

    /// <summary>
    /// Property form: [ReportColumn(Display = ..., Group = ReportColumnGroup.X, Scope = new[] { ... })].
    /// </summary>
    public ReportColumnAttribute()
    {
        UrlScopes = new ReportUrlScope[1];
    }

    /// <summary>
    /// A column of one URL scope; nullText is what an export shows when the value is missing.
    /// </summary>
    public ReportColumnAttribute(string name, string mainGroupName, ReportUrlScope scope, string nullText = null)
        : this(name, mainGroupName, null, nullText, scope)
    {
    }

    /// <summary>
    /// A column of every URL scope; empty is what an export shows when the value is missing.
    /// </summary>
    public ReportColumnAttribute(string name, string mainGroupName, object empty)
        : this(name, mainGroupName, null, empty)
    {
    }

    public ReportColumnAttribute(
        string name,
        string mainGroupName,
        string subGroupName = null,
        object defaultValue = null,
        params ReportUrlScope[] scopes
        )
    {
        // An empty or missing scope list becomes one element holding the enum's zero value, so the
        // scope checks below always have an array to read.
        if (scopes == null || scopes.Length == 0)
        {
            UrlScopes = new ReportUrlScope[1];
        }
        else
        {
            UrlScopes = scopes;
        }

        DisplayName = name;
        DefaultExportValue = defaultValue;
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
