/*
 * Checks each integer count on a crawl's HintStatistics against the count returned by running the
 * matching hint's own report query. ValidateAll loads the hint cache and fetches the hints. It
 * then walks the public properties of HintStatistics by reflection and splits each name into a
 * base hint id and an optional Indexable or NotIndexable suffix. ValidateSingleProperty rebuilds
 * the hint's query with an IndexableStatus filter for that suffix and records the expected and
 * actual totals. Query errors and exceptions are stored on the result instead of being thrown, so
 * one broken hint does not stop the run.
 */
using System.Reflection;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Hints.Validation;

public sealed class HintStatisticsValidator
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly IProcessDatabaseSession _processDatabaseSession;
    private readonly LicenseType _licenseType;
    private readonly HintsClient _hintsClient;

    public HintStatisticsValidator(
        WebsiteAuditCrawl websiteAuditCrawl,
        IProcessDatabaseSession processDatabaseSession,
        LicenseType licenseType = LicenseType.Pro)
    {
        // Both dependencies are required. licenseType falls back to Pro when the caller omits it.
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);
        ArgumentNullException.ThrowIfNull(processDatabaseSession);

        _websiteAuditCrawl = websiteAuditCrawl;
        _processDatabaseSession = processDatabaseSession;
        _licenseType = licenseType;
        // The license only tags the hints' links (utm_campaign); counts do not depend on it.
        _hintsClient = new HintsClient(websiteAuditCrawl, licenseType);
    }

    public HintStatisticsValidationResults ValidateAll()
    {
        var results = new HintStatisticsValidationResults();
        // The shared hint cache is loaded from this crawl, session and license before any hints
        // are fetched.
        HintsClient.LoadCache(_websiteAuditCrawl, _processDatabaseSession, _licenseType);

        var allHints = _hintsClient.FetchHintsAndInsights();
        // No hints, or no statistics on the crawl, gives an empty results object rather than null.
        if (allHints == null || allHints.Count == 0)
        {
            return results;
        }

        var hintStatistics = _websiteAuditCrawl.HintStatistics;
        if (hintStatistics == null)
        {
            return results;
        }

        var getters = FastReflection.GetAllPropertyGetters<HintStatistics>();
        // Hint ids must be unique, because ToDictionary throws ArgumentException on a repeated
        // key.
        var hintLookup = allHints.ToDictionary(h => h.Id, h => h, StringComparer.Ordinal);
        var processedProperties = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (propertyName, getter) in getters)
        {
            // The PropertyInfo is still needed for the type and attribute checks in
            // ShouldSkipProperty. A getter name with no public instance property is ignored.
            var property = typeof(HintStatistics).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property == null)
            {
                continue;
            }

            // The skip reason is discarded and no result is added, so results from this validator
            // never have Skipped set.
            if (ShouldSkipProperty(property, out _))
            {
                continue;
            }

            // For example, "BrokenLinksNotIndexable" yields the base id "BrokenLinks" with the
            // NotIndexable variant.
            var (baseHintId, variant) = ParsePropertyName(propertyName);

            if (!processedProperties.Add(propertyName))
            {
                continue;
            }

            // Statistics with no hint of the same id are dropped without a result.
            if (!hintLookup.TryGetValue(baseHintId, out var hint))
            {
                continue;
            }

            // Indexable and NotIndexable counts are only checked for hints that show the indexable
            // split.
            if (variant != IndexableVariant.None && !hint.ShowIndexable)
            {
                continue;
            }

            var result = ValidateSingleProperty(hint, property, getter, variant, hintStatistics);
            results.Results.Add(result);
        }

        return results;
    }

    private HintStatisticsValidationResult ValidateSingleProperty(
        Hint hint,
        PropertyInfo property,
        Func<object, object> getter,
        IndexableVariant variant,
        HintStatistics hintStatistics)
    {
        var propertyName = property.Name;
        // The expected count is read before the try, so every result carries it, including the
        // exception path. Any value that is not an int counts as 0.
        var expectedValue = getter(hintStatistics);
        var expectedCount = expectedValue is int count ? count : 0;

        try
        {
            // The predicates are copies, so rewriting the IndexableStatus filter leaves the hint's
            // own predicates unchanged.
            var predicates = BuildPredicatesWithIndexableFilter(hint, variant);

            var querySettings = new ReportQuerySettings<UrlResource>(
                _websiteAuditCrawl.Id,
                _websiteAuditCrawl.Settings,
                ReportQueryType.All);

            querySettings.AddPredicates(predicates);

            if (hint.Join.HasValue)
            {
                querySettings.Join = hint.Join;
            }

            if (hint.Distinct.HasValue)
            {
                querySettings.Distinct = hint.Distinct.Value;
            }

            if (hint.Sort?.Count > 0)
            {
                querySettings.AddSorts(hint.Sort);
            }

            // Id and Url are inserted at the front before Distinct. Distinct keeps the first
            // occurrence, so if the hint already lists either column, that column moves to the
            // front rather than appearing twice.
            var hintColumns = HintsClient.GetHintColumns(hint);

            if (hintColumns.HasItems())
            {
                hintColumns.Insert(0, "Id");
                hintColumns.Insert(1, "Url");
                querySettings.AddColumnsByName(hintColumns.Distinct(StringComparer.Ordinal).ToList());
            }

            // Only results.Total, the overall match count, is used from this query. The returned
            // rows are ignored.
            var query = new ReportQuery<UrlResource>("UrlResource", querySettings, 1, 1);
            var results = _processDatabaseSession.QueryWithAttach(query);

            // A reported query error gives an actual count of 0, so the result fails whatever the
            // expected count is.
            if (results.Error != null)
            {
                return new HintStatisticsValidationResult
                {
                    HintId = hint.Id,
                    PropertyName = propertyName,
                    Variant = variant,
                    ExpectedCount = expectedCount,
                    ActualCount = 0,
                    Error = results.Error,
                    Section = hint.Section,
                    SubSection = hint.SubSection
                };
            }

            return new HintStatisticsValidationResult
            {
                HintId = hint.Id,
                PropertyName = propertyName,
                Variant = variant,
                ExpectedCount = expectedCount,
                ActualCount = results.Total,
                Section = hint.Section,
                SubSection = hint.SubSection
            };
        }
        catch (Exception ex)
        {
            return new HintStatisticsValidationResult
            {
                HintId = hint.Id,
                PropertyName = propertyName,
                Variant = variant,
                ExpectedCount = expectedCount,
                ActualCount = 0,
                Error = ex.Message,
                Section = hint.Section,
                SubSection = hint.SubSection
            };
        }
    }

    private static (string BaseHintId, IndexableVariant Variant) ParsePropertyName(string propertyName)
    {
        // "NotIndexable" must be tested first because it also ends in "Indexable". Otherwise
        // "FooNotIndexable" would wrongly parse as the base "FooNot" with the Indexable variant.
        if (propertyName.EndsWith("NotIndexable", StringComparison.Ordinal))
        {
            return (propertyName[..^"NotIndexable".Length], IndexableVariant.NotIndexable);
        }

        if (propertyName.EndsWith("Indexable", StringComparison.Ordinal))
        {
            return (propertyName[..^"Indexable".Length], IndexableVariant.Indexable);
        }

        // A name with no suffix is used whole as the hint id.
        return (propertyName, IndexableVariant.None);
    }

    private static bool ShouldSkipProperty(PropertyInfo property, out string skipReason)
    {
        skipReason = null;

        // All three checks return true, so their order only decides which reason is reported. The
        // last check catches any remaining non-int type, such as long or bool.
        if (property.PropertyType == typeof(decimal))
        {
            skipReason = "Coverage property (decimal type)";
            return true;
        }

        if (property.IsDefined(typeof(HintIgnoreAttribute)))
        {
            skipReason = "Property has [HintIgnore] attribute";
            return true;
        }

        if (property.PropertyType != typeof(int))
        {
            skipReason = $"Property type is {property.PropertyType.Name}, not int";
            return true;
        }

        return false;
    }

    private static List<Predicate> BuildPredicatesWithIndexableFilter(Hint hint, IndexableVariant variant)
    {
        // Null predicates become an empty list, so a hint without filters still gets the indexable
        // filter added below.
        var predicates = hint.Predicates?.Select(p => new Predicate
        {
            Field = p.Field,
            PredicateOperator = p.PredicateOperator,
            Value = p.Value,
            DataType = p.DataType,
            ConditionOperator = p.ConditionOperator
        }).ToList() ?? [];

        if (variant == IndexableVariant.None)
        {
            return predicates;
        }

        var hasIndexableFilter = false;
        foreach (var predicate in predicates)
        {
            // Only the first IndexableStatus predicate is rewritten. It always compares against
            // Indexable, using Equal for the Indexable variant and DoesNotEqual for NotIndexable.
            if (string.Equals(predicate.Field, "IndexableStatus", StringComparison.Ordinal))
            {
                predicate.Value = IndexableStatus.Indexable;
                if (variant == IndexableVariant.Indexable)
                {
                    predicate.PredicateOperator = PredicateOperator.Equal;
                }
                else
                {
                    predicate.PredicateOperator = PredicateOperator.DoesNotEqual;
                }
                hasIndexableFilter = true;
                break;
            }
        }

        if (!hasIndexableFilter)
        {
            // When the hint has no IndexableStatus filter, one is appended with the same
            // comparison. Its ConditionOperator is left at its default.
            var indexablePredicate = new Predicate
            {
                Field = "IndexableStatus",
                Value = IndexableStatus.Indexable,
                DataType = FieldDataType.Integer
            };

            if (variant == IndexableVariant.Indexable)
            {
                indexablePredicate.PredicateOperator = PredicateOperator.Equal;
            }
            else
            {
                indexablePredicate.PredicateOperator = PredicateOperator.DoesNotEqual;
            }

            predicates.Add(indexablePredicate);
        }

        return predicates;
    }
}
