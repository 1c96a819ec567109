using System.Reflection;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor;

/// <summary>
/// Provides functionality to detect changes between two WebsiteAuditCrawlSettings instances.
/// </summary>
public static class WebsiteAuditCrawlSettingsChangeDetection
{
    /// <summary>
    /// Represents the category of settings for crawl configuration changes.
    /// </summary>
    private enum SettingCategory
    {
        Crawl,        // Crawl configuration settings
        Analysis,     // Analysis and audit settings
        Performance,  // Performance and timeout settings
        Integration   // External integration settings (Google, Sheets, etc.)
    }

    /// <summary>
    /// Detects changes between two WebsiteAuditCrawlSettings instances and returns a comprehensive
    /// result categorizing all setting changes with old and new values.
    /// </summary>
    /// <param name="oldSettings">The original settings (left side).</param>
    /// <param name="newSettings">The new settings (right side).</param>
    /// <returns>
    /// A SettingsChangeDetectionResult containing all changes categorized by type.
    /// If either input is null, returns a result indicating all settings are either new or removed.
    /// </returns>
    public static SettingsChangeDetectionResult DetectChanges(WebsiteAuditCrawlSettings? oldSettings, WebsiteAuditCrawlSettings? newSettings)
    {
        // Handle null cases
        if (oldSettings == null && newSettings == null)
        {
            // With both sides null there is nothing to compare, so every category list is empty
            // rather than null.
            return new SettingsChangeDetectionResult(
                Array.Empty<SettingChange>(),
                Array.Empty<SettingChange>(),
                Array.Empty<SettingChange>(),
                Array.Empty<SettingChange>());
        }

        // Changes are collected in property-name order first and only sorted into categories
        // afterwards, so each category keeps that ordinal order.
        var allChanges = new List<SettingChange>();

        // When only one side is null, every readable property is reported, including ones whose
        // value is null or default.
        if (oldSettings == null)
        {
            // All settings in newSettings are new
            allChanges.AddRange(GetAllSettingsAsNew(newSettings!));
        }
        else if (newSettings == null)
        {
            // All settings in oldSettings are removed
            allChanges.AddRange(GetAllSettingsAsRemoved(oldSettings));
        }
        else
        {
            // Compare settings
            allChanges.AddRange(CompareSettings(oldSettings, newSettings));
        }

        // Categorize all changes
        var crawlChanges = new List<SettingChange>();
        var analysisChanges = new List<SettingChange>();
        var performanceChanges = new List<SettingChange>();
        var integrationChanges = new List<SettingChange>();

        foreach (var change in allChanges)
        {
            // The category is derived from the name alone, so a nested change such as "Proxy.Host"
            // follows the keywords in its full dotted name.
            var category = CategorizeProperty(change.PropertyName);
            switch (category)
            {
                case SettingCategory.Crawl:
                    crawlChanges.Add(change);
                    break;
                case SettingCategory.Analysis:
                    analysisChanges.Add(change);
                    break;
                case SettingCategory.Performance:
                    performanceChanges.Add(change);
                    break;
                case SettingCategory.Integration:
                    integrationChanges.Add(change);
                    break;
            }
        }

        return new SettingsChangeDetectionResult(
            crawlChanges,
            analysisChanges,
            performanceChanges,
            integrationChanges);
    }

    /// <summary>
    /// Returns all settings as "new" when oldSettings is null.
    /// </summary>
    private static IEnumerable<SettingChange> GetAllSettingsAsNew(WebsiteAuditCrawlSettings settings)
    {
        // The runtime type is used, so properties of a derived settings type are included as well.
        var properties = GetComparableProperties(settings.GetType());
        foreach (var property in properties)
        {
            var value = property.GetValue(settings);
            yield return new SettingChange(property.Name, null, value, SettingChangeType.Added);
        }
    }

    /// <summary>
    /// Returns all settings as "removed" when newSettings is null.
    /// </summary>
    private static IEnumerable<SettingChange> GetAllSettingsAsRemoved(WebsiteAuditCrawlSettings settings)
    {
        var properties = GetComparableProperties(settings.GetType());
        foreach (var property in properties)
        {
            var value = property.GetValue(settings);
            yield return new SettingChange(property.Name, value, null, SettingChangeType.Removed);
        }
    }

    /// <summary>
    /// Compares all properties between two settings instances.
    /// </summary>
    private static IEnumerable<SettingChange> CompareSettings(WebsiteAuditCrawlSettings oldSettings, WebsiteAuditCrawlSettings newSettings)
    {
        // Properties come from the old instance's runtime type; if the new instance is a different
        // derived type, only the old type's properties are read.
        var type = oldSettings.GetType();
        var properties = GetComparableProperties(type);

        foreach (var property in properties)
        {
            var oldValue = property.GetValue(oldSettings);
            var newValue = property.GetValue(newSettings);

            // This check compares collections element by element, so a reordered list counts as
            // changed, and class values fall back to Equals, which for plain classes is reference
            // identity.
            if (!AreValuesEqual(oldValue, newValue))
            {
                // For complex types (collections, nested objects), compare member by member
                if (IsComplexType(property.PropertyType))
                {
                    // Handle complex types by recursively comparing
                    foreach (var nestedChange in CompareComplexProperty(property.Name, oldValue, newValue))
                    {
                        // A nested object whose members all compare equal yields nothing here,
                        // even though the outer check reported a difference.
                        yield return nestedChange;
                    }
                }
                else
                {
                    yield return new SettingChange(
                        property.Name,
                        oldValue,
                        newValue,
                        SettingChangeType.Changed);
                }
            }
        }
    }

    /// <summary>
    /// Compares complex properties (collections, nested objects) and returns individual changes.
    /// </summary>
    private static IEnumerable<SettingChange> CompareComplexProperty(string propertyName, object? oldValue, object? newValue)
    {
        // If both are null, no change
        if (oldValue == null && newValue == null)
        {
            yield break;
        }

        // If one is null and the other isn't, the entire property changed
        if (oldValue == null)
        {
            // A complex property that appears or disappears is reported once as a whole, not
            // member by member.
            yield return new SettingChange(propertyName, null, newValue, SettingChangeType.Added);
            yield break;
        }

        if (newValue == null)
        {
            yield return new SettingChange(propertyName, oldValue, null, SettingChangeType.Removed);
            yield break;
        }

        // Handle collections - compare element by element
        if (oldValue is System.Collections.IEnumerable oldEnumerable &&
            newValue is System.Collections.IEnumerable newEnumerable &&
            oldValue is not string && newValue is not string)
        {
            // Elements are compared with their own Equals, so element types without value equality
            // differ between two separately built collections.
            var oldList = oldEnumerable.Cast<object>().ToList();
            var newList = newEnumerable.Cast<object>().ToList();

            // Only the item counts reach the report, so a change that keeps the count (for example
            // 3 items to 3 items) shows identical old and new text.
            if (oldList.Count != newList.Count || !oldList.SequenceEqual(newList))
            {
                yield return new SettingChange(
                    propertyName,
                    $"Collection with {oldList.Count} items",
                    $"Collection with {newList.Count} items",
                    SettingChangeType.Changed);
            }
            // Collections stop here and are never inspected as objects with properties.
            yield break;
        }

        // For complex objects, compare their properties
        var type = oldValue.GetType();
        // Nested objects are compared only one level deep; a member that is itself an object is
        // compared with Equals and reported whole.
        var properties = GetComparableProperties(type);

        foreach (var property in properties)
        {
            var oldProp = property.GetValue(oldValue);
            var newProp = property.GetValue(newValue);

            if (!AreValuesEqual(oldProp, newProp))
            {
                yield return new SettingChange(
                    $"{propertyName}.{property.Name}",
                    oldProp,
                    newProp,
                    SettingChangeType.Changed);
            }
        }
    }

    /// <summary>
    /// Determines if a type is complex (should be recursively compared).
    /// </summary>
    private static bool IsComplexType(Type type)
    {
        // Primitives, strings, dates and enums are simple
        if (type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type.IsEnum)
        {
            // Nullable value types, decimal, TimeSpan and other structs reach the final check and
            // are treated as simple because they are neither classes nor interfaces.
            return false;
        }

        // Check for collections
        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type != typeof(string))
        {
            return true;
        }

        // Any class or interface is complex
        return type.IsClass || type.IsInterface;
    }

    /// <summary>
    /// Determines whether two values are equal, comparing collections element by element.
    /// </summary>
    private static bool AreValuesEqual(object? oldValue, object? newValue)
    {
        if (oldValue == null && newValue == null)
        {
            return true;
        }

        if (oldValue == null || newValue == null)
        {
            return false;
        }

        // Handle collections
        if (oldValue is System.Collections.IEnumerable oldEnumerable &&
            newValue is System.Collections.IEnumerable newEnumerable)
        {
            // Check if this is a string (strings are IEnumerable but we want to compare them directly)
            if (oldValue is not string && newValue is not string)
            {
                var oldList = oldEnumerable.Cast<object>().ToList();
                var newList = newEnumerable.Cast<object>().ToList();

                return oldList.SequenceEqual(newList);
            }
        }

        return oldValue.Equals(newValue);
    }

    /// <summary>
    /// Gets all comparable properties from a type.
    /// </summary>
    private static PropertyInfo[] GetComparableProperties(Type type)
    {
        // Obsolete properties and "IgnoredHintIds" never appear in any result, and ordinal name
        // order keeps the output stable between runs.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => !p.GetCustomAttributes<ObsoleteAttribute>().Any()) // Exclude obsolete properties
            .Where(p => p.CanRead)
            .Where(p => !string.Equals(p.Name, "IgnoredHintIds", StringComparison.Ordinal))
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Categorizes a property into one of the defined categories.
    /// </summary>
    private static SettingCategory CategorizeProperty(string propertyName)
    {
        // Integration settings (Google, Sheets, etc.)
        if (propertyName.Contains("Google") ||
            propertyName.Contains("Analytics") ||
            propertyName.Contains("SearchConsole") ||
            propertyName.Contains("Sheets") ||
            propertyName.Contains("Proxy") ||
            propertyName.Contains("HttpHeader") ||
            propertyName.Contains("HttpCookie") ||
            propertyName.Contains("Cookie") ||
            propertyName.Contains("Authentication") ||
            (propertyName.Contains("Header") && !propertyName.Contains("Header1")) ||
            propertyName.Contains("Export") ||
            propertyName.Contains("Email") ||
            propertyName.Contains("Language"))
        {
            // Integration is checked first, so a name that matches several groups lands here; for
            // example "ExportCrawlUrls" is Integration, not Crawl. "Header1" is excluded here so
            // it can reach Analysis.
            return SettingCategory.Integration;
        }

        // Crawl settings (URLs, crawl scope and crawler options)
        if (propertyName.Contains("Crawl") ||
            propertyName.Contains("Url") ||
            propertyName.Contains("Redirect") ||
            propertyName.Contains("Robots") ||
            propertyName.Contains("Sitemap") ||
            propertyName.Contains("Depth") ||
            propertyName.Contains("Pages") ||
            propertyName.Contains("Parameter") ||
            propertyName.Contains("Thread") ||
            propertyName.Contains("UserAgent") ||
            propertyName.Contains("Subdomain") ||
            propertyName.Contains("External") ||
            propertyName.Contains("Internal") ||
            propertyName.Contains("Nofollow") ||
            propertyName.Contains("Noindex") ||
            propertyName.Contains("Canonical") ||
            propertyName.Contains("Alternate") ||
            propertyName.Contains("Pagination") ||
            propertyName.Contains("Disallow") ||
            propertyName.Contains("Seed") ||
            propertyName.Contains("Include") ||
            propertyName.Contains("Exclude") ||
            string.Equals(propertyName, "FirstInFirstOut", StringComparison.Ordinal) ||
            string.Equals(propertyName, "CrawlerType", StringComparison.Ordinal) ||
            string.Equals(propertyName, "AuditType", StringComparison.Ordinal) ||
            string.Equals(propertyName, "IsMobile", StringComparison.Ordinal) ||
            string.Equals(propertyName, "StagingSite", StringComparison.Ordinal))
        {
            // Crawl is checked before Performance, so "MaximumCrawlDepth" is Crawl and
            // "MaximumPages" is Crawl through "Pages".
            return SettingCategory.Crawl;
        }

        // Performance settings
        if (propertyName.Contains("Timeout") ||
            propertyName.Contains("Retry") ||
            propertyName.Contains("Delay") ||
            propertyName.Contains("Speed") ||
            propertyName.Contains("Performance") ||
            propertyName.Contains("Budget") ||
            propertyName.Contains("Maximum") ||
            propertyName.Contains("Limit") ||
            propertyName.Contains("PageSize") ||
            propertyName.Contains("Chrome") ||
            propertyName.Contains("Network") ||
            propertyName.Contains("JavaScript") ||
            propertyName.Contains("Render") ||
            propertyName.Contains("Statistics") ||
            propertyName.Contains("Block"))
        {
            // "Maximum" and "Limit" place any remaining limit settings here ahead of the Analysis
            // rules below.
            return SettingCategory.Performance;
        }

        // Analysis settings (Do* properties are mostly analysis-related)
        if (propertyName.StartsWith("Do", StringComparison.Ordinal) ||
            propertyName.Contains("Analysis") ||
            propertyName.Contains("Audit") ||
            propertyName.Contains("Title") ||
            propertyName.Contains("MetaDescription") ||
            propertyName.Contains("Header1") ||
            propertyName.Contains("Screenshot") ||
            propertyName.Contains("Html") ||
            propertyName.Contains("Content") ||
            propertyName.Contains("Schema") ||
            propertyName.Contains("Axe") ||
            propertyName.Contains("SpellChecker") ||
            propertyName.Contains("Template") ||
            propertyName.Contains("Cms"))
        {
            // Names beginning with "Do" are tested only after the other groups, so
            // "DoCrawlSitemap" is Crawl.
            return SettingCategory.Analysis;
        }

        // Default to Crawl for everything else
        return SettingCategory.Crawl;
    }
}
