/*
 * Decides whether a UrlResource satisfies a list of field predicates. Each predicate's Field is
 * matched, ignoring case, to a public instance property. The property value is read by reflection,
 * turned into text and tested according to the predicate's operator and DataType. IsTriggered
 * stops at the first predicate that fails, while IsTriggeredWithResults evaluates every predicate
 * and reports each outcome. Static caches are shared by all callers and threads: property maps,
 * unwrapped Nullable types, enum checks and split In lists. Their writes go through one lock,
 * while reads skip it.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;
namespace Dalrotix.Core.Reports;

/// <summary>
/// IsMatch is true when every reported item matched, and also when there were no predicates at all.
/// </summary>
public sealed class PredicateMatcherResult
{
    public bool IsMatch { get; set; }
    public List<PredicateMatchItem> Predicates { get; set; }
}

/// <summary>
/// Value holds the property's text and ExpectedValue holds the predicate's text, so a caller can
/// show both sides of each comparison.
/// </summary>
public sealed class PredicateMatchItem
{
    public string Field { get; set; }
    public string Value { get; set; }
    public string ExpectedValue { get; set; }
    public bool IsMatch { get; set; }
}
public sealed class PredicateMatcher
{
    /// <summary>
    /// Only public instance properties can be named by a predicate; static and non-public
    /// properties never resolve.
    /// </summary>
    private const BindingFlags Bindings = BindingFlags.Public | BindingFlags.Instance;
    /// <summary>
    /// Holds one frozen name-to-property map per type, built once, with OrdinalIgnoreCase keys.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, PropertyInfo>> PropertyCache = new();
    private static readonly ConcurrentDictionary<Type, bool> IsEnumCache = new();
    /// <summary>
    /// Maps a closed Nullable&lt;T&gt; to its T, so a nullable property is compared as its
    /// underlying type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Type> NullableTypeCache = new();
    /// <summary>
    /// Serializes cache writes and the build of a new property map; reads go through the concurrent
    /// dictionaries without taking it.
    /// </summary>
    private static readonly Lock CacheLock = new();
    private static readonly Type _urlResourceType = typeof(UrlResource);
    /// <summary>
    /// Keyed by Predicate instance identity, so an entry goes away once its predicate is collected.
    /// The split is stored on the first In or NotIn evaluation, so a later change to that
    /// instance's Value keeps the old parts.
    /// </summary>
    private static readonly ConditionalWeakTable<Predicate, string[]> SplitValueCache = new();

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PredicateEvaluationContext
    {
        public PredicateOperator Operator;
        public FieldDataType DataType;
        public object PropertyValue;
        public string PredicateValue;
        public Type PropertyType;
    }
    /// <summary>
    /// Runs once when the module loads and calls IsTriggered with an empty predicate collection.
    /// </summary>
    [ModuleInitializer]
    public static void WarmupJit()
    {
        var url = new UrlResource();
        var predicates = new Hints.Hint { Predicates = [] };
        IsTriggered(url, predicates.Predicates);
    }

    /// <summary>
    /// Adds one item per predicate, in input order, before evaluating it, so the list always lines
    /// up with the input. An unknown field gives false. An exception leaves the item with its
    /// default IsMatch of false, and Value may already be filled.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static PredicateMatcherResult IsTriggeredWithResults(UrlResource url, IList<Predicate> predicates)
    {
        var result = new PredicateMatcherResult();

        // A null or empty predicate list counts as a match with no items.
        if (predicates == null || predicates.Count == 0)
        {
            result.Predicates = [];
            result.IsMatch = true;
            return result;
        }

        result.Predicates = new List<PredicateMatchItem>(predicates.Count);
        var properties = GetOrCreatePropertyCache(_urlResourceType);

        foreach (var predicate in predicates)
        {
            var item = new PredicateMatchItem
            {
                Field = predicate.Field,
                ExpectedValue = predicate.Value?.ToString()
            };

            result.Predicates.Add(item);

            try
            {
                if (!properties.TryGetValue(predicate.Field, out var propertyInfo))
                {
                    item.IsMatch = false;
                    continue;
                }

                // Unwraps Nullable<T> first, so an int? property takes the same integer and enum
                // paths as int.
                var type = GetActualType(propertyInfo.PropertyType);
                var propertyValue = propertyInfo.GetValue(url);

                // Value stays null when the property is null.
                item.Value = propertyValue?.ToString();

                item.IsMatch = EvaluatePredicate(
                    predicate,
                    propertyValue,
                    type);
            }
            catch (Exception)
            {
            }
        }

        // All is evaluated over the recorded items, so one failed or throwing predicate makes the
        // overall result false.
        result.IsMatch = result.Predicates.All(p => p.IsMatch);

        return result;
    }

    /// <summary>
    /// A field that does not exist ends evaluation with false. A predicate whose evaluation throws
    /// is skipped and so counts as passed. The result is true only when no predicate returned
    /// false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static bool IsTriggered(UrlResource url, List<Predicate> predicates)
    {
        if (predicates == null || predicates.Count == 0)
            return true;

        var properties = GetOrCreatePropertyCache(_urlResourceType);

        foreach (var predicate in predicates)
        {
            try
            {
                if (!properties.TryGetValue(predicate.Field, out var propertyInfo))
                    return false;

                var type = GetActualType(propertyInfo.PropertyType);

                var propertyValue = propertyInfo.GetValue(url);

                if (!EvaluatePredicate(
                        predicate,
                        propertyValue,
                        type))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // ignore failing predicate
            }
        }

        return true;
    }
    /// <summary>
    /// Uses double-checked lookup. The first read avoids the lock, and the second read inside the
    /// lock stops two threads that miss at once from building two maps.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static IReadOnlyDictionary<string, PropertyInfo> GetOrCreatePropertyCache(Type type)
    {
        if (PropertyCache.TryGetValue(type, out var cached))
            return cached;

        using (CacheLock.EnterScope())
        {
            if (PropertyCache.TryGetValue(type, out cached))
                return cached;

            FrozenDictionary<string, PropertyInfo> dictionary = type
                .GetProperties(Bindings)
                .ToFrozenDictionary(
                    p => p.Name,
                    p => p,
                    StringComparer.OrdinalIgnoreCase);

            PropertyCache[type] = dictionary;

            return dictionary;
        }
    }
    /// <summary>
    /// Non-generic types come back unchanged. A generic type that is not Nullable&lt;&gt; is also
    /// returned as is and is not cached. For example, int? resolves to int and is stored for later
    /// calls.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Type GetActualType(Type type)
    {
        if (!type.IsGenericType)
            return type;

        if (NullableTypeCache.TryGetValue(type, out var nullableType))
            return nullableType;

        if (type.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            var resolved = type.GetGenericArguments()[0];

            using (CacheLock.EnterScope())
            {
                NullableTypeCache[type] = resolved;
            }

            return resolved;
        }

        return type;
    }
    /// <summary>
    /// Stores the answer per type after the first check, so repeated enum tests cost one dictionary
    /// read.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsEnumType(Type type)
    {
        if (IsEnumCache.TryGetValue(type, out var cached))
            return cached;

        var result = type.IsEnum || type.BaseType == typeof(Enum);

        using (CacheLock.EnterScope())
        {
            IsEnumCache[type] = result;
        }

        return result;
    }
    /// <summary>
    /// Likely and Unlikely return their argument unchanged, so they mark branches without changing
    /// any result.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Likely(bool condition) => condition;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Unlikely(bool condition) => condition;

    /// <summary>
    /// Checks run in a fixed order: Empty, NotEmpty, null value, conversion to text, empty text,
    /// then the operator switch. For example, NotEmpty on an int property holding 0 is true because
    /// only a null or a zero-length string counts as empty. An unrecognized operator yields false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluatePredicate(Predicate predicate, object propertyValue, Type type)
    {
        if (Likely(predicate.PredicateOperator == PredicateOperator.Empty))
            return propertyValue == null || propertyValue is string str && str.Length == 0;

        if (Likely(predicate.PredicateOperator == PredicateOperator.NotEmpty))
            return propertyValue != null && (propertyValue is not string str || str.Length > 0);

        // Past the two emptiness operators above, a null value matches only EmptyOrZero.
        if (Unlikely(propertyValue == null))
            return predicate.PredicateOperator is PredicateOperator.Empty or PredicateOperator.EmptyOrZero;

        var currentValueText = propertyValue is string stringValue
            ? stringValue
            : propertyValue.ToString();

        // A null predicate Value reaches the text operators as null, and string Contains,
        // StartsWith and EndsWith throw on a null argument. The entry points' catch blocks handle
        // that throw.
        var predicateValueText = predicate.Value?.ToString();

        // A property whose ToString returns empty text is handled like the null case above.
        if (Unlikely(string.IsNullOrEmpty(currentValueText)))
            return predicate.PredicateOperator is PredicateOperator.Empty or PredicateOperator.EmptyOrZero;

        return predicate.PredicateOperator switch
        {
            PredicateOperator.GreaterOrEqualTo =>
                EvaluateNumericComparison(currentValueText, predicateValueText, type, (a, b) => a >= b),

            PredicateOperator.GreaterThan =>
                EvaluateNumericComparison(currentValueText, predicateValueText, type, (a, b) => a > b),

            PredicateOperator.LessOrEqualTo =>
                EvaluateNumericComparison(currentValueText, predicateValueText, type, (a, b) => a <= b),

            PredicateOperator.LessThan =>
                EvaluateNumericComparison(currentValueText, predicateValueText, type, (a, b) => a < b),

            PredicateOperator.Contain =>
                currentValueText.Contains(predicateValueText, StringComparison.OrdinalIgnoreCase),

            PredicateOperator.DoesNotContain =>
                !currentValueText.Contains(predicateValueText, StringComparison.OrdinalIgnoreCase),

            PredicateOperator.StartsWith =>
                currentValueText.StartsWith(predicateValueText, StringComparison.OrdinalIgnoreCase),

            PredicateOperator.EndsWith =>
                currentValueText.EndsWith(predicateValueText, StringComparison.OrdinalIgnoreCase),

            PredicateOperator.Between =>
                EvaluateBetween(currentValueText, predicateValueText),

            PredicateOperator.In =>
                EvaluateIn(predicate, currentValueText, type, true),

            PredicateOperator.NotIn =>
                EvaluateIn(predicate, currentValueText, type, false),

            PredicateOperator.Equal =>
                EvaluateEqual(predicate, currentValueText, predicateValueText, type, true),

            PredicateOperator.DoesNotEqual =>
                EvaluateEqual(predicate, currentValueText, predicateValueText, type, false),

            PredicateOperator.EmptyOrZero =>
                EvaluateEmptyOrZero(predicate, currentValueText, type),

            PredicateOperator.LessThanOrEmptyOrZero =>
                EvaluateLessThanOrEmptyOrZero(predicate, currentValueText, predicateValueText, type),

            _ => false
        };
    }
    /// <summary>
    /// Expects "min-max" split at the first dash, with at least one character on each side, and
    /// both bounds are inclusive. For example, "10-20" with property "15" gives 15 &gt;= 10 and 15
    /// &lt;= 20, so true. A negative minimum such as "-5-10" finds the dash at index 0 and returns
    /// false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateBetween(string propertyValue, string predicateValue)
    {
        var span = predicateValue.AsSpan();
        var dashIndex = span.IndexOf('-');

        if (dashIndex <= 0 || dashIndex >= span.Length - 1)
            return false;

        var value = propertyValue.ToDecimal();

        if (!decimal.TryParse(
                span[..dashIndex],
                CultureInfo.InvariantCulture,
                out var minimum))
            return false;

        if (!decimal.TryParse(
                span[(dashIndex + 1)..],
                CultureInfo.InvariantCulture,
                out var maximum))
            return false;

        return value >= minimum && value <= maximum;
    }
    /// <summary>
    /// Splits Value on commas, dropping empty entries, and dispatches on DataType. A null or empty
    /// Value returns false for both In and NotIn and stores nothing in the cache.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateIn(Predicate predicate, string propertyValue, Type type, bool isInOperator)
    {
        // Cache the split values to avoid repeated string splitting
        if (!SplitValueCache.TryGetValue(predicate, out var parts))
        {
            var values = predicate.Value?.ToString();
            if (string.IsNullOrEmpty(values))
                return false;

            parts = values.Split(',', StringSplitOptions.RemoveEmptyEntries);
            SplitValueCache.Add(predicate, parts);
        }

        // A value made only of commas, such as ",,", splits to nothing and gives false for both
        // operators.
        if (parts.Length == 0)
            return false;

        return predicate.DataType switch
        {
            FieldDataType.Integer => EvaluateIntegerIn(parts, propertyValue, type, isInOperator),
            FieldDataType.Real => EvaluateRealIn(parts, propertyValue, isInOperator),
            _ => EvaluateStringIn(parts, propertyValue, isInOperator)
        };
    }
    /// <summary>
    /// Enum properties are parsed with Enum.Parse, which accepts a member name or numeric text. If
    /// parsing or the int conversion fails, the result is NotIn true and In false. List entries
    /// that do not parse are skipped instead of failing the whole test.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateIntegerIn(string[] parts, string propertyValue, Type type, bool isInOperator)
    {
        var isEnum = IsEnumType(type);
        
        int intValue;
        if (isEnum)
        {
            try
            {
                intValue = (int)Enum.Parse(type, propertyValue);
            }
            catch
            {
                return !isInOperator;
            }
        }
        else
        {
            intValue = propertyValue.ToInt();
        }
        
        // Use SIMD for plain integer lists (no enums) with sufficient items
        if (Vector.IsHardwareAccelerated && parts.Length >= Vector<int>.Count && !isEnum)
        {
            return EvaluateIntegerInVectorized(parts, intValue, isInOperator);
        }
        
        // Fallback to scalar comparison
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;

            int targetValue;
            if (isEnum)
            {
                try
                {
                    targetValue = (int)Enum.Parse(type, trimmed);
                }
                catch
                {
                    continue;
                }
            }
            else
            {
                if (!int.TryParse(trimmed, CultureInfo.InvariantCulture, out targetValue))
                    continue;
            }

            if (intValue == targetValue)
                return isInOperator;
        }

        return !isInOperator;
    }

    /// <summary>
    /// Parses the trimmed, valid integers into a list, then compares them a full vector at a time,
    /// with a scalar tail. For example, 10 values with 8 lanes give one vector compare and then 2
    /// scalar checks. If no entry parses, the result is the "not found" answer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateIntegerInVectorized(string[] parts, int targetValue, bool isInOperator)
    {
        var validValues = new List<int>();
        
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;

            if (!int.TryParse(trimmed, CultureInfo.InvariantCulture, out var value))
                continue;
            
            validValues.Add(value);
        }
        
        if (validValues.Count == 0)
            return !isInOperator;
        
        // CollectionsMarshal.AsSpan views the list's backing array, so the list must not be
        // changed while the span is in use.
        var span = CollectionsMarshal.AsSpan(validValues);
        
        var targetVector = new Vector<int>(targetValue);
        
        // Process in chunks using SIMD
        while (span.Length >= Vector<int>.Count)
        {
            // Load chunk into vector
            var chunk = new Vector<int>(span);
            
            // Compare with target - creates vector with -1 (0xFFFFFFFF) where equal, 0 where not
            var comparison = Vector.Equals(chunk, targetVector);
            
            // Dot product with 1s gives the negated number of matches
            var matches = Vector.Dot(comparison, Vector<int>.One);
            
            // Each equal lane adds -1, so any hit makes the sum nonzero whatever the count of
            // hits.
            if (matches != 0)
                return isInOperator;
            
            span = span.Slice(Vector<int>.Count);
        }
        
        // Process remaining elements scalar-style
        for (var i = 0; i < span.Length; i++)
        {
            if (span[i] == targetValue)
                return isInOperator;
        }
        
        return !isInOperator;
    }

    /// <summary>
    /// Compares as decimals, so "1.5" in the list matches a property of "1.50". Entries are parsed
    /// with invariant culture.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateRealIn(string[] parts, string propertyValue, bool isInOperator)
    {
        var decimalValue = propertyValue.ToDecimal();
        
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;

            if (!decimal.TryParse(trimmed, CultureInfo.InvariantCulture, out var targetValue))
                continue;

            if (decimalValue == targetValue)
                return isInOperator;
        }

        return !isInOperator;
    }

    /// <summary>
    /// The list entries are trimmed but the property text is not, and the comparison ignores case.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateStringIn(string[] parts, string propertyValue, bool isInOperator)
    {
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;

            if (string.Equals(propertyValue, trimmed, StringComparison.OrdinalIgnoreCase))
                return isInOperator;
        }

        return !isInOperator;
    }
    /// <summary>
    /// A DataType other than Integer, Real, Boolean or Text returns false for both Equal and
    /// DoesNotEqual.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateEqual(Predicate predicate, string propertyValue, string predicateValue, Type type, bool isEqual)
    {
        return predicate.DataType switch
        {
            FieldDataType.Integer => EvaluateIntegerEqual(propertyValue, predicateValue, type, isEqual),
            FieldDataType.Real => EvaluateRealEqual(propertyValue, predicateValue, isEqual),
            FieldDataType.Boolean => EvaluateBooleanEqual(propertyValue, predicateValue, isEqual),
            FieldDataType.Text => EvaluateTextEqual(propertyValue, predicateValue, isEqual),
            _ => false
        };
    }
    /// <summary>
    /// An enum property compares by underlying int. A numeric predicate is compared directly,
    /// otherwise the predicate is parsed as a member name. Any parse failure returns false for both
    /// Equal and DoesNotEqual. A bool property counts as 1 or 0 against the predicate's integer, so
    /// "True" equals "1".
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateIntegerEqual(string propertyValue, string predicateValue, Type type, bool isEqual)
    {
        if (IsEnumType(type))
        {
            try
            {
                // A numeric predicate value is compared with the enum value that the property
                // text (the member name) parses to.
                if (int.TryParse(predicateValue, CultureInfo.InvariantCulture, out var predicateInt))
                {
                    var isEnumEqual = (int)Enum.Parse(type, propertyValue) == predicateInt;
                    return isEqual ? isEnumEqual : !isEnumEqual;
                }

                // An empty predicate value cannot name a member, so the comparison fails for both
                // Equal and DoesNotEqual.
                if (string.IsNullOrEmpty(predicateValue))
                    return false;

                var leftEnum = Enum.Parse(type, predicateValue);
                var rightEnum = Enum.Parse(type, propertyValue);
                var areEqual = (int)leftEnum == (int)rightEnum;

                return isEqual ? areEqual : !areEqual;
            } 
            catch
            {
                return false;
            }
        }

        if (type == typeof(bool))
        {
            var boolEqual = (propertyValue.ToBool() ? 1 : 0) == predicateValue.ToInt();
            return isEqual ? boolEqual : !boolEqual;
        }

        var intEqual = propertyValue.ToInt() == predicateValue.ToInt();
        return isEqual ? intEqual : !intEqual;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateRealEqual(string propertyValue, string predicateValue, bool isEqual)
    {
        // Decimal equality ignores trailing zeros, so "2.0" equals "2".
        var numericEqual = propertyValue.ToDecimal() == predicateValue.ToDecimal();
        return isEqual ? numericEqual : !numericEqual;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateBooleanEqual(string propertyValue, string predicateValue, bool isEqual)
    {
        var boolEqual = propertyValue.ToBool() == predicateValue.ToBool();
        return isEqual ? boolEqual : !boolEqual;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateTextEqual(string propertyValue, string predicateValue, bool isEqual)
    {
        // The property text is never empty here, so a null predicate value makes Equal false and
        // DoesNotEqual true.
        var textEqual = string.Equals(propertyValue, predicateValue, StringComparison.OrdinalIgnoreCase);
        return isEqual ? textEqual : !textEqual;
    }

    /// <summary>
    /// Every comparison is done on ints. Enums use their underlying value. Other non-int types go
    /// through decimal and then a truncating cast. For example, 3.9 GreaterThan 3 truncates to 3
    /// &gt; 3, which is false. A decimal outside the int range makes the cast throw, and the entry
    /// points catch that.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateNumericComparison(string propertyValue, string predicateValue, Type type, Func<int, int, bool> comparer)
    {
        if (IsEnumType(type))
        {
            try
            {
                if (int.TryParse(predicateValue, CultureInfo.InvariantCulture, out var predicateInt))
                {
                    return comparer((int)Enum.Parse(type, propertyValue), predicateInt);
                }

                if (string.IsNullOrEmpty(predicateValue))
                    return false;

                var left = Enum.Parse(type, propertyValue);
                var right = Enum.Parse(type, predicateValue);
                return comparer((int)left, (int)right);
            }
            catch
            {
                return false;
            }
        }

        if (type == typeof(int))
            return comparer(propertyValue.ToInt(), predicateValue.ToInt());

        return comparer((int)propertyValue.ToDecimal(), (int)predicateValue.ToDecimal());
    }
    /// <summary>
    /// Only Integer and Real fields can count as zero. Any other DataType with non-empty text is
    /// false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateEmptyOrZero(Predicate predicate, string propertyValue, Type type)
    {
        if (string.IsNullOrEmpty(propertyValue))
            return true;

        return predicate.DataType switch
        {
            FieldDataType.Integer => EvaluateIntegerZero(propertyValue, type),
            FieldDataType.Real => propertyValue.ToDecimal() == 0m,
            _ => false
        };
    }

    /// <summary>
    /// An enum value without a named member prints as digits, so numeric text is checked first. A
    /// member name is parsed after that, and a member whose value is 0 counts as zero. A parse
    /// failure gives false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateIntegerZero(string propertyValue, Type type)
    {
        if (IsEnumType(type))
        {
            try
            {
                if (int.TryParse(propertyValue, CultureInfo.InvariantCulture, out var intValue))
                    return intValue == 0;

                if (string.IsNullOrEmpty(propertyValue))
                    return true;

                var enumValue = Enum.Parse(type, propertyValue);
                return (int)enumValue == 0;
            }
            catch
            {
                return false;
            }
        }

        return propertyValue.ToInt() == 0;
    }

    /// <summary>
    /// True when the property is empty, or zero for its DataType, or less than the predicate value.
    /// For example, a Real property of "0.5" against "1" is not zero, and 0.5 &lt; 1 makes it true.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EvaluateLessThanOrEmptyOrZero(Predicate predicate, string propertyValue, string predicateValue, Type type)
    {
        if (string.IsNullOrEmpty(propertyValue))
            return true;

        if (predicate.DataType == FieldDataType.Integer && EvaluateIntegerZero(propertyValue, type))
            return true;

        if (predicate.DataType == FieldDataType.Real && propertyValue.ToDecimal() == 0m)
            return true;

        // An enum property's text is its member name, so it is compared by enum value.
        if (IsEnumType(type))
            return EvaluateNumericComparison(propertyValue, predicateValue, type, (a, b) => a < b);

        // Non-enum properties are compared as decimals here without truncating to int, unlike the
        // plain LessThan path.
        return propertyValue.ToDecimal() < predicateValue.ToDecimal();
    }
}
