/*
 * Works out which audit hints fire for one crawled URL and groups the hints that fire by section.
 * Execute loads the UrlResource row by id through Dapper inside the caller's transaction.
 * BuildHints then loads the crawl's hints, keeps the HintType.Hint entries and passes them to
 * BuildTriggeredHintsBySections, which filters them with CanIncludeHint and tests each one with
 * IsTriggered. IsTriggered reads URL properties through getters named by each predicate's Field
 * and applies the predicate's operator. A hint fires only when no predicate fails and at least one
 * matches. GetUrlTriggeredHints runs the same test but returns a flat list, with no inclusion
 * filter and no grouping.
 */
namespace Dalrotix.Core.Hints
{
    using System.Data;
    using System.Globalization;
    using Dapper;
    using Dalrotix.Common.Extensions;
    using Dalrotix.Common.Utilities;
    using Dalrotix.Core.WebsiteAuditor;
    using Dalrotix.Core.WebsiteAuditor.Models.Responses;
    using Dalrotix.Core.WebsiteAuditor.Urls;
    using Dalrotix.License.Abstractions;
    using Dalrotix.WebsiteAuditor.Abstractions.Data;
    using Dalrotix.WebsiteAuditor.Reporting;

    /// <summary>
    /// Implements IDatabaseQuery so a caller can run it against a connection and a transaction; the
    /// public static helpers need no instance and can be called on their own.
    /// </summary>
    public sealed class UrlHintsQuery : IDatabaseQuery<SectionHintsResponse>
    {
        /// <summary>
        /// Primary key of the UrlResource row to load; if no row has it, the response comes back
        /// with no sections.
        /// </summary>
        private readonly long _id;
        /// <summary>
        /// Crawl whose Id selects the hint set and whose Settings and HintStatistics decide which
        /// hints may be included.
        /// </summary>
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        /// <summary>
        /// Session exposed through the query contract and handed on to HintsClient.LoadCache in
        /// BuildHints.
        /// </summary>
        public IProcessDatabaseSession DatabaseSession { get; }

        /// <summary>
        /// Only stores the arguments; no database work happens until Execute runs.
        /// </summary>
        public UrlHintsQuery(long id, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
        {
            _id = id;
            _websiteAuditCrawl = websiteAuditCrawl;
            DatabaseSession = databaseSession;
        }

        /// <summary>
        /// Runs the lookup on the given connection within the given transaction, so the read sees
        /// that transaction's state.
        /// </summary>
        public SectionHintsResponse Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // FirstOrDefault yields null when no row has the id; the null url is passed on and
            // produces an empty SectionHintsResponse rather than an error.
            var query = connection.Query<UrlResource>(
                "SELECT * FROM UrlResource WHERE Id = @Id",
                new { Id = _id },
                transaction)
                .FirstOrDefault();

            return BuildHints(_websiteAuditCrawl, query, DatabaseSession);
        }

        /// <summary>
        /// Public entry point for callers that already hold a loaded UrlResource; Execute is simply
        /// a database read followed by this call.
        /// </summary>
        public static SectionHintsResponse BuildHints(
            WebsiteAuditCrawl websiteAuditCrawl,
            UrlResource url,
            IProcessDatabaseSession databaseSession)
        {
            // The cache is loaded for the crawl before FetchAll reads hints by the crawl's Id, and
            // it is always loaded with LicenseType.Pro, whatever the caller passes.
            HintsClient.LoadCache(websiteAuditCrawl, databaseSession, LicenseType.Pro);

            // Only entries typed HintType.Hint go on. The title ordering here does not survive
            // into the response, because each section's list is sorted again by importance and
            // then title.
            var hints = HintsClient.FetchAll(websiteAuditCrawl.Id)
                .Where(h => h.Type == HintType.Hint)
                .OrderBy(h => h.Title, StringComparer.Ordinal);

            return BuildTriggeredHintsBySections(websiteAuditCrawl, url, hints);
        }

        /// <summary>
        /// Returns the hints whose predicates pass for url, in input order. Unlike
        /// BuildTriggeredHintsBySections it skips the CanIncludeHint filter and leaves empty titles
        /// alone; a null url gives an empty list.
        /// </summary>
        public static List<Hint> GetUrlTriggeredHints(UrlResource url, IEnumerable<Hint> hints)
        {
            var sectionHints = new List<Hint>();
            // The type is read once and passed to IsTriggered for every hint.
            var urlResourceType = typeof(UrlResource);

            if (url is not null)
            {
                foreach (var hint in hints)
                {
                    if (IsTriggered(hint, url, urlResourceType))
                    {
                        sectionHints.Add(hint);
                    }
                }
            }

            return sectionHints;
        }

        /// <summary>
        /// Filters, evaluates and buckets hints in one pass, then sorts each bucket. A null url
        /// skips the loop, so the response has an empty SectionHints collection.
        /// </summary>
        public static SectionHintsResponse BuildTriggeredHintsBySections(
            WebsiteAuditCrawl websiteAuditCrawl,
            UrlResource url,
            IEnumerable<Hint> hints)
        {
            // Maps each section name to the hints from it that fired; the ordinal comparer keeps
            // names that differ only in case as separate sections.
            var sectionHintLookup = new Dictionary<string, List<Hint>>(StringComparer.Ordinal);

            var urlResourceType = typeof(UrlResource);

            if (url is not null)
            {
                foreach (var hint in hints)
                {
                    // Hints that the crawl's settings and statistics exclude are dropped before
                    // any of their predicates are evaluated.
                    if (HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint, false) == false)
                    {
                        continue;
                    }

                    if (IsTriggered(hint, url, urlResourceType))
                    {
                        // The placeholder is written onto the Hint object itself, so any other
                        // code holding the same instance sees the new title too.
                        if (hint.Title.IsNullOrEmpty())
                        {
                            hint.Title = $"NO TITLE FOR {hint.Id}";
                        }

                        // A section's list is created the first time one of its hints fires, so
                        // sections with no firing hints never appear in the result.
                        if (!sectionHintLookup.TryGetValue(hint.Section, out var sectionHint))
                        {
                            sectionHint = new List<Hint>();
                            sectionHintLookup.Add(hint.Section, sectionHint);
                        }

                        sectionHint.Add(hint);
                    }
                }
            }

            // No explicit ordering is applied to the sections; they come out in the order in which
            // the dictionary enumerates them.
            var result = new SectionHintsResponse();

            foreach (var kvp in sectionHintLookup)
            {
                // Within a section, higher Importance comes first, and ties fall back to ordinal
                // title order. For example, (3,"B"), (1,"A") and (3,"A") come out as (3,"A"),
                // (3,"B"), (1,"A").
                result.SectionHints.Add(new SectionHint
                {
                    Name = kvp.Key,
                    Hints = kvp.Value
                        .OrderByDescending(x => x.Importance)
                        .ThenBy(x => x.Title, StringComparer.Ordinal)
                        .ToList()
                });
            }

            return result;
        }

        /// <summary>
        /// Evaluates all of a hint's predicates against one URL as a conjunction. Each predicate
        /// yields true, false or undecided, and the first false or undecided result ends the loop
        /// with false.
        /// </summary>
        public static bool IsTriggered(Hint hint, UrlResource url, Type urlResourceType)
        {
            // Holds the tri-state outcome: null until a predicate is decided, true once one
            // matches, false as soon as one fails. A hint with no predicates leaves it null and so
            // returns false.
            bool? matches = null;
            // Getters are keyed by property name of urlResourceType, and each predicate's Field
            // must name one of them.
            var propertyGetterLookup = FastReflection.GetAllPropertyGetters(urlResourceType);

            foreach (var predicate in hint.Predicates)
            {
                try
                {
                    // A Field with no getter ends evaluation of the whole hint with false,
                    // whatever the later predicates hold.
                    if (!propertyGetterLookup.TryGetValue(predicate.Field, out var getter))
                    {
                        matches = false; // Field not found => false evaluation
                        break;
                    }

                    // The value comes back boxed; for an enum property its runtime type is the
                    // enum type itself, which the enum branches below rely on.
                    var actualValue = getter(url);

                    // Handle nullable types - get the underlying type if it is nullable
                    var type = actualValue?.GetType() ?? typeof(object);
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        type = type.GetGenericArguments()[0];
                    }

                    // Stays null when no case assigns it, for example for an operator with no case
                    // or a Between value without exactly two parts; null is then treated as a
                    // failure.
                    bool? isMatched = null;
                    var targetValue = predicate.Value?.ToString();

                    // Empty and NotEmpty are settled here for both null and non-null values.
                    // Their cases further down are only reached if this check is removed.
                    if (predicate.PredicateOperator == PredicateOperator.Empty)
                    {
                        // Tests the value's text, so an int field holding 0 gives "0", which is
                        // not empty, and Empty fails for it.
                        isMatched = string.IsNullOrEmpty(actualValue?.ToString());
                    }
                    else if (predicate.PredicateOperator == PredicateOperator.NotEmpty)
                    {
                        isMatched = string.IsNullOrEmpty(actualValue?.ToString()) == false;
                    }
                    else
                    {
                        // From here on, every operator compares against the predicate's value as
                        // text, or against null when the predicate has no value.
                        targetValue = predicate.Value?.ToString();

                        // A null field matches only EmptyOrZero and LessThanOrEmptyOrZero here,
                        // since Empty never gets this far. Every comparison against a missing value fails.
                        if (actualValue is null)
                        {
                            switch (predicate.PredicateOperator)
                            {
                                case PredicateOperator.Empty:
                                case PredicateOperator.EmptyOrZero:
                                case PredicateOperator.LessThanOrEmptyOrZero:
                                    isMatched = true;
                                    break;
                                default:
                                    isMatched = false;
                                    break;
                            }
                        }
                        else
                        {
                            // numeric comparators
                            var value = actualValue.ToString();
                            // Every case below works on the field's ToString text and converts it
                            // back to a number, enum or bool as the case needs.
                            switch (predicate.PredicateOperator)
                            {
                                case PredicateOperator.GreaterOrEqualTo:
                                    // Example: a field of 404 with predicate value "400" compares
                                    // 404 >= 400, so the predicate matches.
                                    isMatched = value.ToDecimal() >= targetValue.ToDecimal();
                                    break;
                                case PredicateOperator.GreaterThan:
                                    isMatched = value.ToDecimal() > targetValue.ToDecimal();
                                    break;
                                case PredicateOperator.LessOrEqualTo:
                                    isMatched = value.ToDecimal() <= targetValue.ToDecimal();
                                    break;
                                case PredicateOperator.LessThan:
                                    isMatched = value.ToDecimal() < targetValue.ToDecimal();
                                    break;

                                // string comparators
                                case PredicateOperator.Contain:
                                    // A case-insensitive substring test, so a field of
                                    // "/Blog/Post" contains "blog".
                                    isMatched = value.IndexOf(targetValue, StringComparison.OrdinalIgnoreCase) > -1;
                                    break;
                                case PredicateOperator.DoesNotContain:
                                    isMatched = value.Contains(targetValue, StringComparison.OrdinalIgnoreCase) == false;
                                    break;
                                case PredicateOperator.StartsWith:
                                    isMatched = value.StartsWith(targetValue, StringComparison.OrdinalIgnoreCase);
                                    break;
                                case PredicateOperator.EndsWith:
                                    isMatched = value.EndsWith(targetValue, StringComparison.OrdinalIgnoreCase);
                                    break;

                                case PredicateOperator.Between:
                                    // The range is written as low-high: "10-20" splits into "10"
                                    // and "20", and a field of 15 matches because both bounds are
                                    // inclusive.
                                    var input = targetValue.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                                    // Any other part count, such as "10-20-30" or "10", leaves
                                    // isMatched null, so the hint fails.
                                    if (input.Length != 2)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        var low = input[0].ToDecimal();
                                        var high = input[1].ToDecimal();
                                        var actual = value.ToDecimal();

                                        isMatched = actual >= low && actual <= high;
                                        break;
                                    }

                                case PredicateOperator.In:
                                case PredicateOperator.NotIn:

                                    // The predicate value is a comma list, and RemoveEmptyEntries
                                    // drops empty pieces such as the one between ",,".
                                    var inputParts = targetValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                                    // DataType decides how list items and the field are compared:
                                    // as ints, as decimals, or as strings.
                                    if (predicate.DataType == FieldDataType.Integer)
                                    {
                                        var allowedValues = new List<int>();

                                        // Try to handle both enum types and Enum base type
                                        if (type == typeof(Enum) || type.BaseType == typeof(Enum))
                                        {
                                            // Parse string values or numeric values for enum
                                            foreach (var part in inputParts)
                                            {
                                                var trimmedPart = part.Trim();
                                                if (!string.IsNullOrEmpty(trimmedPart))
                                                {
                                                    // Each part may be a member name or a numeric
                                                    // string. A part that Enum.Parse rejects throws, and
                                                    // the catch at the end of the loop takes over.
                                                    var enumValue = Enum.Parse(type, trimmedPart);
                                                    allowedValues.Add((int)enumValue);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // If type information isn't available, treat as integers
                                            foreach (var part in inputParts)
                                            {
                                                var trimmedPart = part.Trim();

                                                // Items that do not parse are dropped without
                                                // notice, so "1, x, 3" allows only 1 and 3.
                                                if (!string.IsNullOrEmpty(trimmedPart) && int.TryParse(trimmedPart, CultureInfo.InvariantCulture, out var intValue))
                                                {
                                                    allowedValues.Add(intValue);
                                                }
                                            }
                                        }

                                        // An enum field's text is its member name, so it is parsed as
                                        // the enum, as Equal does, before it is compared.
                                        var actualNumber = type == typeof(Enum) || type.BaseType == typeof(Enum)
                                            ? (int)Enum.Parse(type, value)
                                            : value.ToInt();
                                        // Example: a field of 2 with the list "1,2,3" matches In
                                        // and fails NotIn.
                                        if (predicate.PredicateOperator == PredicateOperator.In)
                                        {
                                            isMatched = allowedValues.Contains(actualNumber);
                                        }
                                        else // NotIn
                                        {
                                            isMatched = !allowedValues.Contains(actualNumber);
                                        }
                                    }
                                    else if (predicate.DataType == FieldDataType.Real)
                                    {
                                        // Used for Real fields; membership compares decimal
                                        // values, so 2.50 and 2.5 are equal.
                                        var allowedValues = new List<decimal>();

                                        foreach (var item in inputParts)
                                        {
                                            var val = item.Trim();
                                            // Parsed with the invariant culture, so '.' is the
                                            // decimal point, and "1,5" has already been split into
                                            // "1" and "5" by the comma split.
                                            if (!string.IsNullOrEmpty(val) &&
                                                decimal.TryParse(val, CultureInfo.InvariantCulture, out var dec))
                                            {
                                                allowedValues.Add(dec);
                                            }
                                        }

                                        if (predicate.PredicateOperator == PredicateOperator.In)
                                        {
                                            isMatched = allowedValues.Contains(value.ToDecimal());
                                        }
                                        else // NotIn
                                        {
                                            isMatched = !allowedValues.Contains(value.ToDecimal());
                                        }
                                    }
                                    else // Text or other types
                                    {
                                        // Text items are trimmed and empty ones dropped, so " a ,
                                        // b" allows "a" and "b".
                                        var stringValues = new List<string>();

                                        foreach (var item in inputParts)
                                        {
                                            var val = item.Trim();

                                            if (!string.IsNullOrEmpty(val))
                                            {
                                                stringValues.Add(val);
                                            }
                                        }

                                        if (predicate.PredicateOperator == PredicateOperator.In)
                                        {
                                            // String lists compare case-insensitively under the
                                            // invariant culture. Equal and Contain use ordinal
                                            // ignore-case instead.
                                            isMatched = stringValues.Contains(value, StringComparer.InvariantCultureIgnoreCase);
                                        }
                                        else // NotIn
                                        {
                                            isMatched = !stringValues.Contains(value, StringComparer.InvariantCultureIgnoreCase);
                                        }
                                    }
                                    break;

                                case PredicateOperator.NotEmpty:
                                    isMatched = string.IsNullOrEmpty(value) == false;
                                    break;

                                case PredicateOperator.Empty:
                                    isMatched = string.IsNullOrEmpty(value);
                                    break;

                                case PredicateOperator.LessThanOrEmptyOrZero:
                                    // An empty field text matches at once, before any numeric
                                    // parsing.
                                    if (string.IsNullOrEmpty(value))
                                    {
                                        isMatched = true;
                                        break;
                                    }

                                    // For Integer and Real fields this operator reduces to a zero
                                    // test, and the predicate value is not consulted.
                                    if (predicate.DataType == FieldDataType.Integer)
                                    {
                                        if (type == typeof(Enum) || type.BaseType == typeof(Enum))
                                        {
                                            var enumValue = Enum.Parse(type, value);
                                            isMatched = (int)enumValue == 0;
                                        }
                                        else
                                        {
                                            // If type information isn't available, treat as integer
                                            isMatched = value.ToInt() == 0;
                                        }
                                    }
                                    else if (predicate.DataType == FieldDataType.Real)
                                    {
                                        // Example: a field of 0.00 converts to decimal zero and
                                        // matches, while 0.01 does not.
                                        isMatched = value.ToDecimal() == 0;
                                    }

                                    // This comparison against the predicate value is reached only
                                    // for data types other than Integer and Real, such as Text
                                    // or Boolean.
                                    isMatched ??= value.ToDecimal() < targetValue.ToDecimal();
                                    break;

                                case PredicateOperator.EmptyOrZero:
                                    // An empty field text matches at once, before any numeric
                                    // parsing.
                                    if (string.IsNullOrEmpty(value))
                                    {
                                        isMatched = true;
                                        break;
                                    }

                                    // Unlike LessThanOrEmptyOrZero, there is no fallback here. Data types
                                    // other than Integer and Real leave isMatched null, so the
                                    // hint fails.
                                    if (predicate.DataType == FieldDataType.Integer)
                                    {
                                        // Enum fields compare their numeric value to zero, so the
                                        // enum member whose value is 0 counts as empty.
                                        if (type == typeof(Enum) || type.BaseType == typeof(Enum))
                                        {
                                            var enumValue = Enum.Parse(type, value);
                                            isMatched = (int)enumValue == 0;
                                        }
                                        else
                                        {
                                            // If type information isn't available, treat as integer
                                            isMatched = value.ToInt() == 0;
                                        }
                                    }
                                    else if (predicate.DataType == FieldDataType.Real)
                                    {
                                        isMatched = value.ToDecimal() == 0;
                                    }
                                    break;

                                case PredicateOperator.Equal:
                                case PredicateOperator.DoesNotEqual:
                                    // An empty field fails both Equal and DoesNotEqual.
                                    if (string.IsNullOrEmpty(value))
                                    {
                                        // Both operators fail on empty text, so a missing field
                                        // cannot satisfy DoesNotEqual.
                                        isMatched = false;
                                    }
                                    else if (predicate.DataType == FieldDataType.Integer)
                                    {
                                        if (type == typeof(Enum) || type.BaseType == typeof(Enum))
                                        {
                                            // Parse both values as the enum type and compare
                                            var targetEnumValue = Enum.Parse(type, targetValue);
                                            // Both the predicate value and the field text are
                                            // parsed as the field's enum type, so the predicate
                                            // may give either a member name or its number.
                                            var enumValue = Enum.Parse(type, value);

                                            isMatched = predicate.PredicateOperator == PredicateOperator.Equal
                                                ? (int)targetEnumValue == (int)enumValue  // Compare enum values numerically
                                                : (int)targetEnumValue != (int)enumValue; // Compare enum values numerically
                                        }
                                        else
                                        {
                                            // If type information isn't available, compare as integers
                                            isMatched = predicate.PredicateOperator == PredicateOperator.Equal
                                                ? value.ToInt() == targetValue.ToInt()
                                                : value.ToInt() != targetValue.ToInt();
                                        }
                                    }
                                    else if (predicate.DataType == FieldDataType.Real)
                                    {
                                        // Decimal comparison ignores trailing zeros, so a field of
                                        // "1.50" equals a predicate value of "1.5".
                                        isMatched = predicate.PredicateOperator == PredicateOperator.Equal
                                            ? value.ToDecimal() == targetValue.ToDecimal()
                                            : value.ToDecimal() != targetValue.ToDecimal();
                                    }
                                    else if (predicate.DataType == FieldDataType.Boolean)
                                    {
                                        // Both sides go through ToBool before they are compared,
                                        // so the predicate value must be written in a form ToBool
                                        // accepts.
                                        isMatched = predicate.PredicateOperator == PredicateOperator.Equal
                                            ? value.ToBool() == targetValue.ToBool()
                                            : value.ToBool() != targetValue.ToBool();
                                    }
                                    else if (predicate.DataType == FieldDataType.Text)
                                    {
                                        // Whole-text equality ignoring case ordinally, so "Home"
                                        // equals "home" but not "Home ".
                                        isMatched = predicate.PredicateOperator == PredicateOperator.Equal
                                            ? value.Equals(targetValue, StringComparison.OrdinalIgnoreCase)
                                            : value.Equals(targetValue, StringComparison.OrdinalIgnoreCase) == false;
                                    }
                                    break;
                            }
                        }
                    }

                    // Any undecided or failed predicate fails the hint at once, and the remaining
                    // predicates are not evaluated.
                    if (isMatched is null or false)
                    {
                        matches = false;
                        break;
                    }

                    // Reached only with isMatched true, so matches records that at least one
                    // predicate has passed.
                    if (isMatched == true)
                    {
                        matches = true;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Returns true only when at least one predicate matched and none failed. A predicate
            // that throws leaves matches unchanged, so it neither passes nor fails the hint, and
            // the loop goes on to the next predicate.
            return matches is true;
        }
    }
}
