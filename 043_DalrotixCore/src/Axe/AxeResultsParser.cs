/*
 * Maps axe violation ids onto nullable bool flags of a UrlResource through reflection. The static
 * constructor builds a case-insensitive lookup once. It starts from a few fixed label mappings,
 * then adds the Accessibility hints, turning each hyphenated ExternalId into a PascalCase property
 * name. Only public properties typed bool? qualify. Callers then pass an AxeResult, and each
 * violation with an entry sets its property to true, while unknown ids are ignored.
 */
using System.Reflection;
using System.Text;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Serilog;

namespace Dalrotix.Core.Axe;

public static class AxeResultsParser
{
    internal const string ViolationFailedTemplate = "Error processing Axe Violation {ViolationId}";

    private static readonly ILogger Logger;

    private static readonly Dictionary<string, PropertyInfo> ViolationLabelUrlResourceLookup;

    private static readonly PropertyInfo[] UrlResourceProperties;

    /// <summary>
    /// Order matters: InitViolationLabels logs through Logger and resolves names against
    /// UrlResourceProperties, so both must be assigned before it runs.
    /// </summary>
    static AxeResultsParser()
    {
        Logger = Serilog.Log.ForContext(typeof(AxeResultsParser));
        UrlResourceProperties = InitUrlResourceProperties();
        ViolationLabelUrlResourceLookup = InitViolationLabels();
    }

    public static void SetUrlResourceViolationProperties(
        AxeResult axeResult,
        UrlResource urlResource,
        ILogger logger,
        RepeatedEventLog repeatedEvents = null)
    {
        RepeatedEventLog repeatedEventLog = repeatedEvents ?? RepeatedEventLog.None;
        // A failure on one violation is caught so the remaining ones are still applied; the
        // repeated-event log decides whether the warning is written.
        foreach (AxeResultItem violation in axeResult.Violations)
        {
            try
            {
                SetUrlResourceProperty(urlResource, violation.Id);
            }
            catch (Exception ex)
            {
                if (repeatedEventLog.ShouldLog(logger, ViolationFailedTemplate, ex, violation.Id))
                {
                    logger.Warning(ex, ViolationFailedTemplate, violation.Id);
                }
            }
        }
    }

    public static void SetUrlResourceProperty(UrlResource urlResource, string violation)
    {
        // The lookup ignores case, so an id of "accesskeys" finds the "Accesskeys" entry; ids
        // without an entry leave the resource unchanged.
        if (ViolationLabelUrlResourceLookup.TryGetValue(violation, out var value))
        {
            value.SetValue(urlResource, (bool?)true);
        }
    }

    private static Dictionary<string, PropertyInfo> InitViolationLabels()
    {
        Dictionary<string, PropertyInfo> dictionary =
            new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var legacyMappings = new (string Label, string PropertyName)[]
            {
                ("Accesskeys", "AccessKeys"),
                ("Listitem", "ListItem"),
                ("Region", "LandmarkRegion")
            };

            // These go in first with indexer assignment, and the hint loop below uses TryAdd, so a
            // hint with the same id cannot replace them.
            foreach ((string label, string propertyName) in legacyMappings)
            {
                PropertyInfo value = ResolveBoolProperty(propertyName);
                if (value != null)
                {
                    dictionary[label] = value;
                }
            }

            char[] separator = new char[1] { '-' };
            StringBuilder stringBuilder = new StringBuilder();
            foreach (Hint hint in HintsClient.Hints)
            {
                try
                {
                    if (!hint.Section.Equals("Accessibility", StringComparison.OrdinalIgnoreCase) ||
                        string.IsNullOrEmpty(hint.ExternalId))
                    {
                        continue;
                    }

                    // Empty segments are dropped, so text[0] always exists; for example
                    // "color-contrast" becomes "ColorContrast".
                    string[] array = hint.ExternalId.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string text in array)
                    {
                        stringBuilder.Append(char.ToUpper(text[0]));
                        stringBuilder.Append(text[1..]);
                    }

                    string text2 = stringBuilder.ToString();
                    stringBuilder.Clear();
                    PropertyInfo value2 = ResolveBoolProperty(text2);
                    if (value2 != null)
                    {
                        // The key is the original hyphenated ExternalId, not the PascalCase name;
                        // when two hints share an id the first one added is kept.
                        dictionary.TryAdd(hint.ExternalId, value2);
                    }
                }
                catch (Exception ex)
                {
                    // A hint that throws is logged and skipped without stopping the loop.
                    Logger.Error(ex, "Error Adding {HintId} to Axe Violation Property Lookup", hint.Id);
                }
            }
        }
        catch (Exception ex2)
        {
            // Entries added before the failure are still returned.
            Logger.Error(ex2, "Error building AXE violation property lookup, processed {HintCount} hints",
                HintsClient.Hints.Count);
        }

        return dictionary;
    }

    private static PropertyInfo ResolveBoolProperty(string propertyName)
    {
        // The name match is ordinal, so casing must match the property exactly, unlike the lookup
        // built from it.
        var match = UrlResourceProperties.FirstOrDefault(p =>
            string.Equals(p.Name, propertyName, StringComparison.Ordinal));

        if (match == null)
        {
            return null;
        }

        // Only bool? properties are accepted, because SetUrlResourceProperty writes a boxed
        // (bool?)true into whatever it finds.
        if (match.PropertyType != typeof(bool?))
        {
            Logger.Warning(
                "Skipping AXE→UrlResource mapping for property {Property}: expected bool? but found {ActualType}",
                propertyName,
                match.PropertyType);
            return null;
        }

        return match;
    }

    private static PropertyInfo[] InitUrlResourceProperties()
    {
        // Public instance properties, inherited ones included, are read once and reused for every
        // name lookup.
        return typeof(UrlResource)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public);
    }
}
