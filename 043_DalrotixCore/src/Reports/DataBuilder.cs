/*
 * Builds the column, filter and header metadata that report views and exports use, by reflecting
 * over the public properties of a row type and reading their ReportColumn, AuditTypeScope,
 * Obsolete, QueryFilter and Columns attributes. AuditTypeScopes turns crawl settings into a list
 * of active audit scopes. The two group builders drop properties whose audit scope is inactive or
 * that are obsolete, then filter what remains by URL scope. Those builders cache results in the
 * shared _columns dictionary per type, URL scope and crawl id, each under its own lock, and
 * property lists are cached per type in _typeProperties. The header methods map query field
 * expressions back to display labels.
 */
using System;
using System.Linq;
using System.Threading;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Configuration.Crawler;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Reports;

/// <summary>
/// Static and shared by all threads; the caches below are only ever added to, so they live for the
/// whole process.
/// </summary>
public static class DataBuilder
{
    /// <summary>
    /// Each group builder holds its own lock for its whole check-build-store sequence, so a second
    /// caller asking for the same key waits and then finds it cached. The two builders write keys
    /// with different suffixes, so separate locks do not make them collide in _columns.
    /// </summary>
    private static readonly Lock ExplorerColumnsGroupsLocker = new();
    private static readonly Lock ColumnsGroupsLocker = new();
    /// <summary>
    /// Public property lists per type, keyed by the type's short Name rather than its FullName,
    /// filled lazily by GetTypeProperties.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<PropertyInfo>> _typeProperties = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached group lists from ExplorerColumnsGroups and ColumnsGroups. A cache hit hands back the
    /// stored list instance itself, so adding to or removing from a returned list changes what
    /// later callers get for that key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<ExplorerColumnGroup>> _columns = new(StringComparer.Ordinal);

    /// <summary>
    /// Joins the type's FullName and the scope's enum name with a colon; callers append a method
    /// tag and the crawl id to finish the key.
    /// </summary>
    private static string BuildKey<T>(ReportUrlScope scope)
    {
        var type = typeof(T);
        return $"{type.FullName}:{scope}";
    }

    /// <summary>
    /// Collects the database column names that the given predicates depend on, as declared by
    /// ColumnsAttribute on the property each predicate's Field names. Fields with no matching
    /// public property are skipped, and the HashSet merges names shared by several predicates so
    /// each appears once. GetProperty is case-sensitive here, so a Field must match the property
    /// name's casing exactly.
    /// </summary>
    public static List<string> HintColumns<T>(List<Predicate> predicates)
    {
        HashSet<string> columns = new HashSet<string>(StringComparer.Ordinal);
        var type = typeof(T);
        foreach (var predicate in predicates)
        {
            var property = type.GetProperty(predicate.Field);
            if (property == null)
            {
                continue;
            }

            var customAttributes = property.GetCustomAttributes(true);

            // Every ColumnsAttribute on the property contributes its names, not only the first.
            foreach (var customAttribute in customAttributes)
            {
                if (customAttribute is ColumnsAttribute attribute)
                {
                    foreach (var columnName in attribute.ColumnNames)
                    {
                        columns.Add(columnName);
                    }
                }
            }
        }

        return columns.ToList();
    }

    /// <summary>
    /// Returns a copy of the names from the first ColumnsAttribute on the named property. It
    /// returns an empty list when the property does not exist or carries none, and any later
    /// ColumnsAttributes are ignored, unlike in the predicate overload.
    /// </summary>
    public static List<string> HintColumns<T>(string propertyName)
    {
        var property = typeof(T).GetProperty(propertyName);

        if (property != null)
        {
            var customAttributes = property.GetCustomAttributes(true);
            foreach (var customAttribute in customAttributes)
            {
                if (customAttribute is ColumnsAttribute attribute)
                {
                    return [..attribute.ColumnNames];
                }
            }
        }

        return new List<string>(0);
    }

    /// <summary>
    /// Maps Internal, External and Resources to their URL scopes and every other query type to All.
    /// It then returns the flattened columns for that scope with the Url column moved to the front.
    /// </summary>
    public static List<ExplorerColumn> Columns(WebsiteAuditCrawl websiteAuditCrawl, ReportQueryType reportQueryType,
        bool includeDisplayScopeNone)
    {
        List<ExplorerColumn> columns = [];

        switch (reportQueryType)
        {
            case ReportQueryType.Internal:
                columns.AddRange(Columns(websiteAuditCrawl, ReportUrlScope.Internal, includeDisplayScopeNone));
                break;
            case ReportQueryType.External:
                columns.AddRange(Columns(websiteAuditCrawl, ReportUrlScope.External, includeDisplayScopeNone));
                break;
            case ReportQueryType.Resources:
                columns.AddRange(Columns(websiteAuditCrawl, ReportUrlScope.Resource, includeDisplayScopeNone));
                break;
            default:
                columns.AddRange(Columns(websiteAuditCrawl, ReportUrlScope.All, includeDisplayScopeNone));
                break;
        }

        // The exports write these columns in order under HeaderNames, which puts the URL label
        // first, so the Url column leads here too.
        var urlIndex = columns.FindIndex(c => string.Equals(c.PropertyName, nameof(UrlResource.Url), StringComparison.Ordinal));
        // Worked example: for [A, B, Url, C] urlIndex is 2. Inserting at 0 gives [Url, A, B, Url,
        // C], where the old copy now sits at urlIndex + 1 = 3, so removing it leaves [Url, A, B,
        // C]. An index of 0 needs no move, and -1 means there is no Url column.
        if (urlIndex > 0)
        {
            columns.Insert(0, columns[urlIndex]);
            columns.RemoveAt(urlIndex + 1);
        }

        return columns;
    }

    /// <summary>
    /// Flattens the cached ColumnsGroups result for UrlResource into one list. Each group's own
    /// columns come first, followed by the columns of its subgroups in subgroup order. The list is
    /// newly built, so adding to or removing from it leaves the cached groups untouched.
    /// </summary>
    public static List<ExplorerColumn> Columns(WebsiteAuditCrawl websiteAuditCrawl, ReportUrlScope scope,
        bool includeDisplayScopeNone)
    {
        var columnsGroups = ColumnsGroups<UrlResource>(scope, websiteAuditCrawl);
        List<ExplorerColumn> columns = [];

        foreach (var columnsGroup in columnsGroups)
        {
            if (columnsGroup.Columns.HasItems())
            {
                columns.AddRange([..columnsGroup.Columns]);
            }

            if (!columnsGroup.SubGroups.HasItems())
            {
                continue;
            }
            
            foreach (var groupSubGroup in columnsGroup.SubGroups)
            {
                if (groupSubGroup.Columns.HasItems())
                {
                    columns.AddRange([..groupSubGroup.Columns]);
                }
            }
        }

        return columns;
    }

    /// <summary>
    /// Builds flat column groups for the explorer, in which a column with a subgroup goes into a
    /// group named "Main / Sub" instead of a nested subgroup. Each column here carries only its
    /// property and display names. The first result built for a key is kept and returned to every
    /// later call for it.
    /// </summary>
    public static List<ExplorerColumnGroup> ExplorerColumnsGroups<T>(ReportUrlScope scope,
        WebsiteAuditCrawl websiteAuditCrawl)
    {
        // The scope returned by EnterScope releases the lock when the using block ends, including
        // on an exception.
        using (ExplorerColumnsGroupsLocker.EnterScope())
        {
            // The key combines type, URL scope and crawl id, e.g.
            // "Dalrotix.X.UrlResource:Internal-ExplorerColumnsGroups-42". The suffix keeps this
            // method's entries apart from ColumnsGroups entries in the shared _columns dictionary.
            // Changes to a crawl's settings are not seen again for the same id.
            var key = $"{BuildKey<T>(scope)}-ExplorerColumnsGroups-{websiteAuditCrawl.Id}";
            if (_columns.TryGetValue(key, out var cachedColumns))
            {
                return cachedColumns;
            }

            // Computed once per build; each property's AuditTypeScopeAttribute is checked against
            // this list.
            var activeAuditTypeScopes = AuditTypeScopes<T>(websiteAuditCrawl.Settings, websiteAuditCrawl.PerformanceInsightsEnabled);

            HashSet<string> excludedPropertyNames = new HashSet<string>(StringComparer.Ordinal);
            var properties = GetTypeProperties(typeof(T));
            Dictionary<string, ExplorerColumnGroup> columnGroups = new Dictionary<string, ExplorerColumnGroup>(StringComparer.Ordinal);

            foreach (var property in properties)
            {
                var customAttributes = property.GetCustomAttributes(true);

                // A property stays in unless its first AuditTypeScopeAttribute reports it out of
                // scope; a property without that attribute passes this check.
                var typeCrawlCheck = true;

                foreach (var customAttribute in customAttributes)
                {
                    if (customAttribute is AuditTypeScopeAttribute attribute)
                    {
                        typeCrawlCheck = attribute.IsInScope(activeAuditTypeScopes);
                        break;
                    }
                }

                // ObsoleteAttribute drops the property whatever its audit scope. Because this
                // check runs second, it can only turn a keep into a drop.
                foreach (var customAttribute in customAttributes)
                {
                    if (customAttribute is ObsoleteAttribute)
                    {
                        typeCrawlCheck = false;
                        break;
                    }
                }

                if (typeCrawlCheck == false)
                {
                    excludedPropertyNames.Add(property.Name);
                    continue;
                }

                // Every ReportColumnAttribute on the property that passes the URL scope test adds
                // its own column, so a property carrying two such attributes can appear twice.
                foreach (var customAttribute in customAttributes)
                {
                    if (customAttribute is not ReportColumnAttribute attribute)
                    {
                        continue;
                    }

                    // The continue statements inside the switch move on to the next attribute,
                    // skipping this one. ReportUrlScope.All or any unlisted scope applies no URL
                    // filter, and attributes valid for all scopes skip the test entirely.
                    if (attribute.AllScopes() == false)
                    {
                        switch (scope)
                        {
                            case ReportUrlScope.Internal:
                                if (attribute.IsInternalScope() == false)
                                {
                                    continue;
                                }
                                break;
                            case ReportUrlScope.External:
                                if (attribute.IsExternalScope() == false)
                                {
                                    continue;
                                }
                                break;
                            case ReportUrlScope.Resource:
                                if (attribute.IsResourceScope() == false)
                                {
                                    continue;
                                }
                                break;
                        }
                    }

                    // Example: MainGroupName "Content" with SubGroupName "Titles" gives the group
                    // "Content / Titles"; with an empty or null subgroup the group is just
                    // "Content".
                    var mainGroupName = attribute.SubGroupName.IsNotNullOrEmpty()
                        ? attribute.MainGroupName + " / " + attribute.SubGroupName
                        : attribute.MainGroupName;

                    ExplorerColumnGroup mainGroup;
                    // Groups are created on first use, so every group in the result holds at least
                    // one column.
                    if (!columnGroups.TryGetValue(mainGroupName, out var mainGroupValue))
                    {
                        mainGroup = new ExplorerColumnGroup();
                        mainGroup.Name = mainGroupName;

                        mainGroup.Columns = [];

                        columnGroups.Add(mainGroupName, mainGroup);
                    }
                    else
                    {
                        mainGroup = mainGroupValue;
                    }

                    mainGroup.Columns.Add(new()
                    {
                        PropertyName = property.Name,
                        DisplayName = attribute.DisplayName,
                    });
                }
            }

            var output = columnGroups.Values.ToList();

            // If an entry already exists, the groups are appended to it. Otherwise this list
            // becomes the entry, and the caller then holds the same instance as the cache.
            if (_columns.TryGetValue(key, out var existingCachedColumns))
            {
                existingCachedColumns.AddRange(output);
            }
            else
            {
                _columns.TryAdd(key, output);
            }

            return output;
        }

    }

    /// <summary>
    /// Builds nested column groups: columns without a subgroup sit directly on their main group,
    /// and the rest go into named subgroups. Each column carries type, display name, property name
    /// and query filter. Properties are read in two passes: the first records which ones the audit
    /// scopes or ObsoleteAttribute rule out, and the second builds columns for the rest. The whole
    /// method runs under ColumnsGroupsLocker and caches per type, URL scope and crawl id.
    /// </summary>
    public static List<ExplorerColumnGroup> ColumnsGroups<T>(ReportUrlScope scope, WebsiteAuditCrawl websiteAuditCrawl)
    {
        using (ColumnsGroupsLocker.EnterScope())
        {
            // The "-ColumnsGroups-" tag keeps these entries apart from the explorer entries for
            // the same type, scope and crawl.
            var key = $"{BuildKey<T>(scope)}-ColumnsGroups-{websiteAuditCrawl.Id}";
            if (_columns.TryGetValue(key, out var cachedColumns))
            {
                return cachedColumns;
            }

            // Deferred query over the cached property list. Both passes enumerate it again, which
            // reruns the attribute check but yields the same properties.
            var reportProps = GetTypeProperties(typeof(T))
                .Where(prop => Attribute.IsDefined(prop, typeof(ReportColumnAttribute)));

            var groups = new Dictionary<string, List<ReportColumnAttribute>>(StringComparer.Ordinal);

            var activeAuditTypeScopes = AuditTypeScopes<T>(websiteAuditCrawl.Settings, websiteAuditCrawl.PerformanceInsightsEnabled);

            HashSet<string> excludedPropertyNames = new HashSet<string>(StringComparer.Ordinal);
            
            // First pass. Exclusion follows the same rules as ExplorerColumnsGroups: the first
            // AuditTypeScopeAttribute decides, and ObsoleteAttribute overrides it.
            foreach (var propertyInfo in reportProps)
            {
                var customAttributes = propertyInfo.GetCustomAttributes(true);

                var typeAuditCheck = true;

                foreach (var customAttribute in customAttributes)
                {
                    if (customAttribute is AuditTypeScopeAttribute attribute)
                    {
                        typeAuditCheck = attribute.IsInScope(activeAuditTypeScopes);
                        break;
                    }
                }

                foreach (var customAttribute in customAttributes)
                {
                    if (customAttribute is ObsoleteAttribute)
                    {
                        typeAuditCheck = false;
                        break;
                    }
                }

                if (typeAuditCheck == false)
                {
                    excludedPropertyNames.Add(propertyInfo.Name);
                    continue;
                }
                
                ReportColumnAttribute? columnAttribute = null;
                
                foreach (var customAttribute in customAttributes)
                {
                    columnAttribute = customAttribute as ReportColumnAttribute;
                    if (columnAttribute != null)
                    {
                        if (columnAttribute.AllScopes() == false)
                        {
                            switch (scope)
                            {
                                case ReportUrlScope.Internal:
                                    if (columnAttribute.IsInternalScope() == false)
                                    {
                                        continue;
                                    }
                                    break;
                                case ReportUrlScope.External:
                                    if (columnAttribute.IsExternalScope() == false)
                                    {
                                        continue;
                                    }
                                    break;
                                case ReportUrlScope.Resource:
                                    if (columnAttribute.IsResourceScope() == false)
                                    {
                                        continue;
                                    }
                                    break;
                            }
                        }
                    }
                }

                if (columnAttribute == null)
                {
                    continue;
                }

                // Groups registered here may still get no columns in the second pass; the output
                // step drops any group left with neither columns nor subgroups.
                if (!groups.ContainsKey(columnAttribute.MainGroupName))
                {
                    List<ReportColumnAttribute> columnAttributes = new List<ReportColumnAttribute>();
                    groups.Add(columnAttribute.MainGroupName, columnAttributes);
                }
            }

            // Second pass: only properties not recorded in excludedPropertyNames get columns.
            foreach (var propertyInfo in reportProps)
            {
                if (excludedPropertyNames.Contains(propertyInfo.Name))
                {
                    continue;
                }

                var customAttributes = propertyInfo.GetCustomAttributes(true);

                // The first QueryFilterAttribute on the property, if any, is attached to the
                // property's column below.
                QueryFilterAttribute? queryFilterAttribute = null;
                foreach (var customAttribute in customAttributes)
                {
                    var filterAttribute = customAttribute as QueryFilterAttribute;
                    if (filterAttribute != null)
                    {
                        queryFilterAttribute = filterAttribute;
                        break;
                    }
                }

                // Unlike ExplorerColumnsGroups, only the first ReportColumnAttribute that passes
                // the URL scope test is used, because of the break after it is added.
                foreach (var customAttribute in customAttributes)
                {
                    if (customAttribute is not ReportColumnAttribute attribute)
                    {
                        continue;
                    }

                    if (attribute.AllScopes() == false)
                    {
                        switch (scope)
                        {
                            case ReportUrlScope.Internal:
                                if (attribute.IsInternalScope() == false)
                                {
                                    continue;
                                }
                                break;
                            case ReportUrlScope.External:
                                if (attribute.IsExternalScope() == false)
                                {
                                    continue;
                                }
                                break;
                            case ReportUrlScope.Resource:
                                if (attribute.IsResourceScope() == false)
                                {
                                    continue;
                                }
                                break;
                        }
                    }

                    // Example: a property of type int? is reduced to int here, so nullable int
                    // columns also receive the default number filter below.
                    var type = propertyInfo.PropertyType;

                    // identify base types like TimeSpan? not TimeSpan
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Nullable<>))
                    {
                        type = type.GetGenericArguments()[0];
                    }

                    // These values are written onto the attribute object so the output step can
                    // read them back from the grouped attribute lists.
                    attribute.Type = type;
                    attribute.PropertyName = propertyInfo.Name;

                    // An explicit QueryFilterAttribute wins. Otherwise int columns get a default
                    // filter built from "Enter a number" and 0, and columns of other types get no
                    // filter.
                    if (queryFilterAttribute != null)
                    {
                        attribute.QueryFilterAttribute = queryFilterAttribute;
                    }
                    else if (type == typeof(int))
                    {
                        attribute.QueryFilterAttribute = new QueryFilterAttribute("Enter a number", 0);
                    }

                    // Creates the group here if the first pass did not register it.
                    if (!groups.TryGetValue(attribute.MainGroupName, out var mainGroup))
                    {
                        mainGroup = new List<ReportColumnAttribute>();
                        groups.Add(attribute.MainGroupName, mainGroup);
                    }

                    mainGroup.Add(attribute);
                    break;
                }
            }

            List<ExplorerColumnGroup> output = new List<ExplorerColumnGroup>();

            foreach (var groupName in groups.Keys)
            {
                var columnAttributes = groups[groupName];

                var group = new ExplorerColumnGroup();
                group.Name = groupName;
                var groupColumns = new List<ExplorerColumn>();
                List<ExplorerColumnGroup> subGroups = new List<ExplorerColumnGroup>();

                foreach (var reportColumnGroupAttribute in columnAttributes)
                {
                    // An empty SubGroupName puts the column directly on the group. Otherwise the
                    // column joins the subgroup with exactly that name, created when the name is
                    // first met, so subgroups appear in the order of their first column.
                    if (string.IsNullOrEmpty(reportColumnGroupAttribute.SubGroupName))
                    {
                        groupColumns.Add(new()
                        {
                            QueryFilterAttribute = reportColumnGroupAttribute.QueryFilterAttribute,
                            Type = reportColumnGroupAttribute.Type,
                            DisplayName = reportColumnGroupAttribute.DisplayName,
                            PropertyName = reportColumnGroupAttribute.PropertyName
                        });
                    }
                    else
                    {
                        if (subGroups.Exists(g => string.Equals(g.Name, reportColumnGroupAttribute.SubGroupName, StringComparison.Ordinal)))
                        {
                            subGroups.First(g => string.Equals(g.Name, reportColumnGroupAttribute.SubGroupName, StringComparison.Ordinal)).Columns!.Add(new()
                            {
                                QueryFilterAttribute = reportColumnGroupAttribute.QueryFilterAttribute,
                                Type = reportColumnGroupAttribute.Type,
                                DisplayName = reportColumnGroupAttribute.DisplayName,
                                PropertyName = reportColumnGroupAttribute.PropertyName
                            });
                            continue;
                        }

                        var exportSubGroup = new ExplorerColumnGroup();
                        exportSubGroup.Name = reportColumnGroupAttribute.SubGroupName;
                        exportSubGroup.Columns = [];

                        exportSubGroup.Columns.Add(new()
                        {
                            QueryFilterAttribute = reportColumnGroupAttribute.QueryFilterAttribute,
                            Type = reportColumnGroupAttribute.Type,
                            DisplayName = reportColumnGroupAttribute.DisplayName,
                            PropertyName = reportColumnGroupAttribute.PropertyName
                        });

                        subGroups.Add(exportSubGroup);
                    }
                }

                group.Columns = groupColumns.ToList();
                group.SubGroups = subGroups.ToList();

                // A group with neither direct columns nor subgroups is left out of the result.
                if (group.Columns.HasItems() || group.SubGroups.HasItems())
                {
                    output.Add(group);
                }
            }

            // Same store step as in ExplorerColumnsGroups: append to an existing entry, or else
            // make this list the cached one.
            if (_columns.TryGetValue(key, out var existingCachedColumns))
            {
                existingCachedColumns.AddRange(output);
            }
            else
            {
                _columns.TryAdd(key, output);
            }
            
            return output;
        }
    }

    /// <summary>
    /// Turns crawl settings into the set of active audit scopes that columns are checked against.
    /// The type argument T is not used inside. AuditTypeScope.All is active for every audit.
    /// </summary>
    public static List<AuditTypeScope> AuditTypeScopes<T>(WebsiteAuditCrawlSettings settings, bool performanceInsightsEnabled)
    {
        // All is always present, so attributes scoped to All match any crawl. Example: a site
        // crawl with only the SEO audit on and a non-Browser crawler yields [All, Crawler, SEO,
        // SiteSpeed].
        List<AuditTypeScope> scopes = new List<AuditTypeScope> { AuditTypeScope.All };

        if (settings.CrawlWebsite)
        {
            scopes.Add(AuditTypeScope.Crawler);
        }

        if (settings.CrawlUrlList)
        {
            scopes.Add(AuditTypeScope.UrlList);
        }

        if (settings.DoSitemapAnalysis)
        {
            scopes.Add(AuditTypeScope.XmlSitemaps);
        }

        if (settings.DoSeoAudit)
        {
            // SiteSpeed is enabled together with the SEO audit and has no setting of its own.
            scopes.Add(AuditTypeScope.SEO);
            scopes.Add(AuditTypeScope.SiteSpeed);

            // Link analysis, readability, duplicate content and social only count when the SEO audit
            // is on. Their own flags are ignored otherwise.
            if (settings.DoLinkAnalysis)
            {
                scopes.Add(AuditTypeScope.Links);
            }
            if (settings.DoReadability)
            {
                scopes.Add(AuditTypeScope.Readability);
            }
            if (settings.DoDuplicateContent)
            {
                scopes.Add(AuditTypeScope.DuplicateContent);
            }
            if (settings.DoSocial)
            {
                scopes.Add(AuditTypeScope.Social);
            }
        }

        // PageAuditAuditType scope 
        if (settings.DoFrontend)
        {
            scopes.Add(AuditTypeScope.Frontend);
            scopes.Add(AuditTypeScope.Performance);
            scopes.Add(AuditTypeScope.WebVitals);
            scopes.Add(AuditTypeScope.PerformanceBudget);

            if (performanceInsightsEnabled)
            {
                scopes.Add(AuditTypeScope.PerformanceInsights);
            }

            if (settings.DoCodeCoverageAnalysis)
            {
                scopes.Add(AuditTypeScope.CodeCoverage);
            }
        }

        // Contrast analysis (FrontendChrome) requires the frontend audit and the Browser crawler together.
        // Heading tag order (InternalChrome) and the rendering columns (JavaScript) need only the Browser crawler.
        if (settings.DoFrontend && settings.CrawlerType == CrawlerType.Browser)
        {
            scopes.Add(AuditTypeScope.FrontendChrome);
        }

        if (settings.CrawlerType == CrawlerType.Browser)
        {
            scopes.Add(AuditTypeScope.InternalChrome);
            scopes.Add(AuditTypeScope.JavaScript);
        }

        if (settings.DoChromeUxReportAnalysis)
        {
            scopes.Add(AuditTypeScope.Crux);
        }

        if (settings.DoGoogleAnalytics)
        {
            scopes.Add(AuditTypeScope.GoogleAnalytics);
        }

        if (settings.DoGoogleSearchConsole)
        {
            scopes.Add(AuditTypeScope.GoogleSearchConsole);
        }

        // UrlInspection and Keywords each need DoGoogleSearchConsole on as well as their own flag.
        if (settings.DoGoogleSearchConsole && settings.DoUrlInspection)
        {
            scopes.Add(AuditTypeScope.UrlInspection);
        }

        if (settings.DoGoogleSearchConsole && settings.DoKeywordsAnalysis)
        {
            scopes.Add(AuditTypeScope.Keywords);
        }

        if (settings.DoInternationalAnalysis)
        {
            scopes.Add(AuditTypeScope.International);
        }

        if (settings.DoAmpAnalysis)
        {
            scopes.Add(AuditTypeScope.Amp);
        }

        if (settings.DoResourceAnalysis)
        {
            scopes.Add(AuditTypeScope.Resources);
        }

        if (settings.DoAccessibility)
        {
            scopes.Add(AuditTypeScope.Accessibility);
        }

        if (settings.DoSchema)
        {
            scopes.Add(AuditTypeScope.Schema);
        }

        if (settings.SpellChecker)
        {
            scopes.Add(AuditTypeScope.Spelling);
        }

        if (settings.DoSecurity)
        {
            scopes.Add(AuditTypeScope.Security);
        }

        // Each scope is added by exactly one statement, so the list never holds duplicates.
        return scopes;
    }

    /// <summary>
    /// True only when the property's first AuditTypeScopeAttribute lists PerformanceInsights; a
    /// missing attribute or a null Scopes gives false.
    /// </summary>
    public static bool IsPerformanceInsightsColumn(PropertyInfo property)
    {
        var attribute = property.GetCustomAttribute<AuditTypeScopeAttribute>();
        return attribute?.Scopes?.Contains(AuditTypeScope.PerformanceInsights) ?? false;
    }

    /// <summary>
    /// Returns false for a null crawl or null settings. Otherwise it is true only when DoFrontend
    /// is on and the crawl's PerformanceInsightsEnabled is set, since that is the only path by
    /// which AuditTypeScopes adds PerformanceInsights.
    /// </summary>
    public static bool HasPerformanceInsightsColumns(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var settings = websiteAuditCrawl?.Settings;

        if (settings == null)
        {
            return false;
        }

        var activeAuditTypeScopes = AuditTypeScopes<UrlResource>(settings, websiteAuditCrawl!.PerformanceInsightsEnabled);

        return activeAuditTypeScopes.Contains(AuditTypeScope.PerformanceInsights);
    }

    /// <summary>
    /// Returns every ReportColumnAttribute property of T for export, leaving out
    /// PerformanceInsights columns unless that scope is active for the crawl. Other audit scopes,
    /// ObsoleteAttribute and URL scope are not applied here, so this set can be wider than what
    /// ColumnsGroups offers.
    /// </summary>
    public static List<PropertyInfo> ExportProperties<T>(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var includePerformanceInsights = HasPerformanceInsightsColumns(websiteAuditCrawl);
        return GetTypeProperties(typeof(T))
            .Where(prop => IsOfferedReportColumn(prop, includePerformanceInsights))
            .ToList();
    }

    /// <summary>
    /// Shared by ExportProperties and Filters so both start from the same property set.
    /// </summary>
    private static bool IsOfferedReportColumn(PropertyInfo property, bool includePerformanceInsights)
        => Attribute.IsDefined(property, typeof(ReportColumnAttribute))
           && (includePerformanceInsights || !IsPerformanceInsightsColumn(property));

    /// <summary>
    /// Builds filter groups for the explorer and rebuilds them on every call, with no cache.
    /// Properties are chosen as in ExportProperties, and each ReportColumnAttribute passing the URL
    /// scope test adds a filter under its main group or under a named subgroup of it. A property
    /// whose name exactly matches a preloaded predicate's Field is left out of the offered filters.
    /// </summary>
    public static List<ExplorerFilterGroup> Filters<T>(IProcessDatabaseSession databaseSession, ReportUrlScope scope, WebsiteAuditCrawl websiteAuditCrawl, List<Predicate> preloadedPredicates = null)
    {
        var includePerformanceInsights = HasPerformanceInsightsColumns(websiteAuditCrawl);

        var reportProps = GetTypeProperties(typeof(T))
            .Where(prop => IsOfferedReportColumn(prop, includePerformanceInsights));

        Dictionary<string, ExplorerFilterGroup> filterGroups = new Dictionary<string, ExplorerFilterGroup>(StringComparer.Ordinal);

        foreach (var propertyInfo in reportProps)
        {
            var customAttributes = propertyInfo.GetCustomAttributes(true);
            foreach (var customAttribute in customAttributes)
            {
                if (customAttribute is not ReportColumnAttribute columnAttribute)
                {
                    continue;
                }

                if (columnAttribute.AllScopes() == false)
                {
                    switch (scope)
                    {
                        case ReportUrlScope.Internal:
                            if (columnAttribute.IsInternalScope() == false)
                            {
                                continue;
                            }
                            break;
                        case ReportUrlScope.External:
                            if (columnAttribute.IsExternalScope() == false)
                            {
                                continue;
                            }
                            break;
                        case ReportUrlScope.Resource:
                            if (columnAttribute.IsResourceScope() == false)
                            {
                                continue;
                            }
                            break;
                    }
                }

                if (preloadedPredicates != null)
                {
                    var preloadedPredicate = preloadedPredicates.Any(p => string.Equals(p.Field, propertyInfo.Name, StringComparison.Ordinal));
                    if (preloadedPredicate)
                    {
                        continue;
                    }
                }

                ExplorerFilterGroup filterGroupMain;

                if (filterGroups.TryGetValue(columnAttribute.MainGroupName, out var existingFilterGroup))
                {
                    // Main Group already exists
                    filterGroupMain = existingFilterGroup;
                }
                else
                {
                    // No filter group for this yet, create
                    filterGroupMain = new ExplorerFilterGroup
                    {
                        Filters = [],
                        SubGroups = [],
                        Name = columnAttribute.MainGroupName
                    };

                    filterGroups.Add(columnAttribute.MainGroupName, filterGroupMain);
                }

                var filterGroup = filterGroupMain;

                // Subgroups are matched by exact name within their main group and created on first
                // use; filters without a subgroup go straight onto the main group.
                if (!string.IsNullOrEmpty(columnAttribute.SubGroupName))
                {
                    // Define sub groups
                    var existingSubGroup = filterGroupMain.SubGroups.FirstOrDefault(g => string.Equals(g.Name, columnAttribute.SubGroupName, StringComparison.Ordinal));
                    if (existingSubGroup == null)
                    {
                        existingSubGroup = new ExplorerFilterGroup
                        {
                            Filters = [],
                            Name = columnAttribute.SubGroupName
                        };

                        filterGroupMain.SubGroups.Add(existingSubGroup);
                    }
                    
                    filterGroup = existingSubGroup;
                }

                filterGroup.Filters.Add(new()
                {
                    DisplayName = columnAttribute.DisplayName,
                    PropertyName = propertyInfo.Name
                });
            }
        }

        List<ExplorerFilterGroup> filterGroupArray = [];
        foreach (KeyValuePair<string, ExplorerFilterGroup> keyValuePair in filterGroups)
        {
            filterGroupArray.Add(keyValuePair.Value);
        }

        return filterGroupArray;
    }

    /// <summary>
    /// Merges member names and values from every enum or nullable enum property type of T into one
    /// dictionary. When two enums share a member name, the first enum met keeps it and later ones
    /// are skipped, so each name maps to a single value.
    /// </summary>
    public static Dictionary<string, int> GetEnumStringValues<T>()
    {
        Dictionary<string, int> enumValues = new Dictionary<string, int>(StringComparer.Ordinal);

        var reportProps = GetTypeProperties(typeof(T));

        foreach (var prop in reportProps)
        {
            var type = prop.PropertyType;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = type.GetGenericArguments()[0];
            }

            if (type == typeof(System.Enum) || type.BaseType == typeof(System.Enum))
            {
                foreach (var name in Enum.GetNames(type))
                {
                    if (enumValues.ContainsKey(name))
                    {
                        continue;
                    }

                    var value = (int)Enum.Parse(type, name);

                    enumValues.Add(name, value);
                }
            }
        }

        return enumValues;
    }

    /// <summary>
    /// Lists the report columns of T for querying, using the first ReportColumnAttribute of each
    /// property. An alias prefixes the property name, e.g. alias "u" turns Url into "u.Url", while
    /// a null or empty alias leaves the bare name. Nullable types are unwrapped as in
    /// ColumnsGroups.
    /// </summary>
    public static List<Column> Columns<T>(string alias = null, ReportUrlScope urlScope = ReportUrlScope.All)
    {
        var reportProps = GetTypeProperties(typeof(T))
            .Where(prop => Attribute.IsDefined(prop, typeof(ReportColumnAttribute)));

        List<Column> columns = new List<Column>();

        foreach (var propertyInfo in reportProps)
        {
            var customAttributes = propertyInfo.GetCustomAttributes(true);
            foreach (var customAttribute in customAttributes)
            {
                if (customAttribute is not ReportColumnAttribute attribute)
                {
                    continue;
                }

                // With a specific URL scope, a property whose first ReportColumnAttribute does not
                // list that scope is dropped entirely; the break stops later attributes from being
                // tried.
                if (urlScope != ReportUrlScope.All)
                {
                    if (attribute.UrlScopes.Contains(urlScope) == false)
                    {
                        break;
                    }
                }

                var type = propertyInfo.PropertyType;

                // identify base types like TimeSpan? not TimeSpan
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    type = type.GetGenericArguments()[0];
                }

                columns.Add(new()
                {
                    DisplayName = attribute.DisplayName,
                    PropertyName = string.IsNullOrEmpty(alias) ? propertyInfo.Name : alias + "." + propertyInfo.Name,
                    Type = type,
                });
                break;
            }
        }

        return columns;
    }

    /// <summary>
    /// Turns query field expressions into export header labels. For each entry, the text after " as
    /// " is run through SplitCamelCase; the exact name "p.Url" becomes "Parent URL"; otherwise the
    /// part after the last dot is matched case-insensitively to a ReportColumnAttribute property of
    /// the given types, and its DisplayName is used. Unmatched entries and repeated DisplayNames
    /// add nothing, so the result can be shorter than propertyNames and positions need not line up.
    /// </summary>
    public static List<string> HeaderNames(List<string> propertyNames, Type[] types, bool moveUrlToFirstColumn = true)
    {
        List<PropertyInfo> reportProps = new List<PropertyInfo>();

        foreach (var type in types)
        {
            var props = GetTypeProperties(type);

            reportProps.AddRange(props
                .Where(prop => Attribute.IsDefined(prop, typeof(ReportColumnAttribute))));
        }

        var labels = new List<string>();

        // The URL label is added whenever this flag is set, whether or not a Url field appears in
        // propertyNames.
        if (moveUrlToFirstColumn)
        {
            labels.Insert(0, "URL");
        }

        foreach (var propertyName in propertyNames)
        {
            string key;

            // Example: "u.Title as PageTitle" splits into "u.Title" and "PageTitle", and the last
            // piece becomes the label source.
            if (propertyName.IndexOf(" as ", StringComparison.OrdinalIgnoreCase) > -1)
            {
                var withLabel = propertyName.Split([" as "], StringSplitOptions.RemoveEmptyEntries)
                    .LastOrDefault();

                if (withLabel is not null)
                {
                    labels.Add(withLabel.SplitCamelCase());
                    continue;
                }
            }

            // Example: "u.StatusCode" gives the key "StatusCode". A string of only dots splits
            // into nothing, so key is null and the entry is skipped.
            if (propertyName.IndexOf('.') > -1)
            {
                key = propertyName.Split([
                    "."
                ], StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            }
            else
            {
                key = propertyName;
            }

            if (key is null)
            {
                continue;
            }
            
            // Compared against the whole expression, so only the exact text "p.Url" produces the
            // Parent URL label.
            if (string.Equals(propertyName, "p.Url", StringComparison.Ordinal))
            {
                labels.Add("Parent URL");
                continue;
            }

            // Only the first property with a case-insensitive name match counts, searching the
            // types in the order given.
            foreach (var prop in reportProps)
            {
                if (!string.Equals(key, prop.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var attributes = prop.GetCustomAttributes(true);

                foreach (var attribute in attributes)
                {
                    if (attribute is not ReportColumnAttribute repAttr)
                    {
                        continue;
                    }

                    // Contains is case-sensitive and also sees the leading URL label added above.
                    if (labels.Contains(repAttr.DisplayName))
                    {
                        break;
                    }

                    labels.Add(repAttr.DisplayName);
                    break;
                }

                break;
            }
        }

        return labels;
    }

    /// <summary>
    /// Works like HeaderNames but for joined fields only. Names without a dot are skipped, there is
    /// no " as " or "p.Url" handling and no leading URL label, and lookup is limited to the report
    /// properties of T.
    /// </summary>
    public static List<string> JoinHeaderNames<T>(List<string> propertyNames)
    {
        var reportProps = GetTypeProperties(typeof(T))
            .Where(prop => Attribute.IsDefined(prop, typeof(ReportColumnAttribute)));

        var labels = new List<string>();

        foreach (var propertyName in propertyNames)
        {
            string key;

            if (propertyName.Contains('.'))
            {
                key = propertyName.Split([
                    "."
                ], StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            }
            else
            {
                continue;
            }

            if (key is null)
            {
                continue;
            }

            foreach (var prop in reportProps)
            {
                if (!string.Equals(key, prop.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var attributes = prop.GetCustomAttributes(true);

                foreach (var attribute in attributes)
                {
                    if (attribute is not ReportColumnAttribute repAttr)
                    {
                        continue;
                    }

                    if (labels.Contains(repAttr.DisplayName))
                    {
                        break;
                    }

                    labels.Add(repAttr.DisplayName);
                    break;
                }

                break;
            }
        }

        return labels;
    }

    /// <summary>
    /// Returns the cached public property list, keyed by the type's short Name, so types sharing a
    /// Name in different namespaces share one entry. If two threads miss at once, both reflect,
    /// TryAdd keeps the first list, and the other caller uses its own list.
    /// </summary>
    public static List<PropertyInfo> GetTypeProperties(Type type)
    {
        if (_typeProperties.TryGetValue(type.Name, out var typeProps))
        {
            return typeProps;
        }

        // GetProperties with no binding flags returns the public instance and static properties.
        var props = type.GetProperties().ToList();

        _typeProperties.TryAdd(type.Name, props);

        return props;
    }
}
