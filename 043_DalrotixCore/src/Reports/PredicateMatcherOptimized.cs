/*
 * Decides whether a UrlResource satisfies every predicate in a list, failing on the first
 * predicate that does not hold. IsTriggered resolves each predicate's Field through a cached,
 * case-insensitive map of compiled property getters. It settles Empty, NotEmpty and null values
 * inline, then hands the rest to Evaluate, which switches on operator and DataType. Evaluate turns
 * the page value into a number, bool or string with the TryGet helpers. It reads the predicate's
 * Value through the Ensure helpers, which parse once and store the result on a ParsedPredicate.
 * All caches are static and shared across calls: per type for properties and enum names, and per
 * Predicate object for parsed values.
 */
#nullable enable

namespace Dalrotix.Core.Reports;

using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;

using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public sealed class PredicateMatcherOptimized {
    /// <summary>
    /// Only public instance properties become matchable fields; static and non-public members are
    /// never looked up.
    /// </summary>
    private const BindingFlags Bindings = BindingFlags.Public | BindingFlags.Instance;

    // Caches
    private static readonly ConcurrentDictionary<Type, FrozenDictionary<string, PropertyMeta>> PropertyMapCache = new();
    private static readonly ConcurrentDictionary<Type, bool> IsEnumCache = new();
    /// <summary>
    /// Enum name to integer value, with case-insensitive names, filled by GetEnumNameMap and used
    /// when an Integer predicate names an enum member instead of a number.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, FrozenDictionary<string, int>> EnumNameToValueCache = new();

    // Per-predicate parse cache so Value.ToString / TryParse / enum lookups do not repeat across urls.
    // Tied to the predicate's lifetime via ConditionalWeakTable.
    private static readonly ConditionalWeakTable<Predicate, ParsedPredicate> ParsedCache = new();

    /// <summary>
    /// Every lookup in IsTriggered uses this one type, so a single property map serves all calls.
    /// </summary>
    private static readonly Type UrlResourceType = typeof(UrlResource);

    /// <summary>
    /// Eager JIT warmup of IsTriggered and its helpers, run once when the module is loaded.
    /// </summary>
    [ModuleInitializer]
    public static void WarmupJit() {
        // A fresh UrlResource with an empty list, so the call returns true at the first check and
        // needs no predicates or field values.
        IsTriggered(new UrlResource(), new(0));
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static bool IsTriggered(UrlResource url, List<Predicate> predicates) {
        // No predicates means nothing can fail, so a null or empty list always triggers.
        if (predicates == null || predicates.Count == 0) return true;

        var map = GetOrCreatePropertyMap(UrlResourceType);
        // The span reads the list's backing array directly, so the list must not be added to or
        // removed from while this loop runs.
        var span = CollectionsMarshal.AsSpan(predicates);

        for (int idx = 0; idx < span.Length; idx++) {
            var predicate = span[idx];

            // Resolve meta once (Field -> property)
            if (!map.TryGetValue(predicate.Field, out var meta)) return false;

            // Value-type properties come back boxed; a Nullable property with no value comes back
            // as null, which the checks below rely on.
            var value = meta.Getter(url);

            var op = predicate.PredicateOperator;

            // Fast-path empty checks
            if (op == PredicateOperator.Empty) {
                // Empty passes for null or a zero-length string only; a whitespace string such as
                // " " is not empty here.
                if (value is null) continue;
                if (value is string s) { if (s.Length != 0) return false; continue; }
                // value is non-null and not a string – not empty
                return false;
            }
            // NotEmpty passes any non-null non-string value, so a numeric 0 or false counts as not
            // empty.
            if (op == PredicateOperator.NotEmpty) {
                if (value is null) return false;
                if (value is string s) { if (s.Length == 0) return false; continue; }
                continue; // not empty - passes NotEmpty
            }

            // From here on value is non-null, so Evaluate and the TryGet helpers never receive
            // null.
            if (value is null) {
                // A null value passes Empty and LessThanOrEmptyOrZero; every other operator fails
                if (op != PredicateOperator.Empty && op != PredicateOperator.LessThanOrEmptyOrZero) return false;
                continue;
            }

            // Common predicate cost: get/create parsed predicate from per-predicate cache
            var parsed = ParsedCache.GetValue(predicate, static p => new ParsedPredicate(p.Value?.ToString()));

            if (!Evaluate(meta, predicate, parsed, value)) {
                return false;
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Evaluate(in PropertyMeta meta, Predicate predicate, ParsedPredicate parsed, object value) {
        var op = predicate.PredicateOperator;

        switch (op) {
            case PredicateOperator.Contain:
            case PredicateOperator.DoesNotContain:
            case PredicateOperator.StartsWith:
            case PredicateOperator.EndsWith: {
                // Zero-allocation when value is string
                var haystack = value as string ?? value.ToString() ?? string.Empty;
                // An empty or null needle makes Contain, StartsWith and EndsWith pass and
                // DoesNotContain fail, since every string contains the empty string.
                var needle = parsed.Raw ?? string.Empty;
                return op switch {
                    PredicateOperator.Contain => haystack.Contains(needle, StringComparison.OrdinalIgnoreCase),
                    PredicateOperator.DoesNotContain => !haystack.Contains(needle, StringComparison.OrdinalIgnoreCase),
                    PredicateOperator.StartsWith => haystack.StartsWith(needle, StringComparison.OrdinalIgnoreCase),
                    PredicateOperator.EndsWith => haystack.EndsWith(needle, StringComparison.OrdinalIgnoreCase),
                    _ => false
                };
            }

            case PredicateOperator.GreaterThan:
            case PredicateOperator.GreaterOrEqualTo:
            case PredicateOperator.LessThan:
            case PredicateOperator.LessOrEqualTo: {
                decimal lhs;

                if (predicate.DataType == FieldDataType.Integer) {
                    // predicate side: int (or enum name) first, then decimal
                    if (EnsureInt(parsed, meta.NonNullableType, out var ri)) {
                        lhs = ri;
                    } else if (!EnsureDecimal(parsed, out lhs)) {
                        return false;
                    }
                } else if (!EnsureDecimal(parsed, out lhs)) {
                    return false;
                }

                // Example: predicate Value "100" with GreaterThan and a page value of 150 gives
                // rhs 150 and lhs 100, so the result is true.
                if (!TryGetDecimal(value, out var rhs)) return false;

                return op switch {
                    PredicateOperator.GreaterThan => rhs > lhs,
                    PredicateOperator.GreaterOrEqualTo => rhs >= lhs,
                    PredicateOperator.LessThan => rhs < lhs,
                    PredicateOperator.LessOrEqualTo => rhs <= lhs,
                    _ => false
                };
            }

            case PredicateOperator.Between: {
                // Bounds are inclusive, written as "low-high"; "10-20" splits at index 2 into "10"
                // and "20", and a page value of 15 passes while 21 fails.
                if (predicate.DataType == FieldDataType.Integer) {
                    // If the raw string looks like integers, use int parse; fallback to decimal range otherwise
                    if (string.IsNullOrEmpty(parsed.Raw)) return false;
                    var s = parsed.Raw.AsSpan().Trim();
                    var dash = s.IndexOf('-');
                    // The dash must have text on both sides, so "-10", "10-" and a lower bound
                    // written with a leading minus sign, whose first dash sits at index 0, are all
                    // rejected.
                    if (dash <= 0 || dash >= s.Length - 1) return false;
                    var leftStr = s[..dash].ToString();
                    var rightStr = s[(dash + 1)..].ToString();
                    // These throwaway ParsedPredicate objects are not cached, so the split and int
                    // parse repeat on every call for Integer ranges.
                    var leftParts = new ParsedPredicate(leftStr);
                    var rightParts = new ParsedPredicate(rightStr);
                    // Both halves may be enum names for an enum property, for example "Low-High",
                    // which EnsureInt maps to their integer values.
                    if (EnsureInt(leftParts, meta.NonNullableType, out var li) && EnsureInt(rightParts, meta.NonNullableType, out var ri)) {
                        decimal lo = li, hi = ri;
                        if (TryGetDecimal(value, out var dv)) return dv >= lo && dv <= hi;
                        return false;
                    }
                    // A range such as "1.5-3.5" fails int parsing on either side and falls through
                    // to the cached decimal range.
                    if (!EnsureRange(parsed, out var lo1, out var hi1)) return false;
                    if (!TryGetDecimal(value, out var dv1)) return false;
                    return dv1 >= lo1 && dv1 <= hi1;
                } else {
                    if (!EnsureRange(parsed, out var lo, out var hi)) return false;
                    if (!TryGetDecimal(value, out var dv)) return false;
                    return dv >= lo && dv <= hi;
                }
            }

            case PredicateOperator.In:
            case PredicateOperator.NotIn: {
                // In: value equals any item in list (Integer fast path avoids per-element parse)
                switch (predicate.DataType) {
                    case FieldDataType.Integer:
                        // An unreadable page value counts as not in the list. In fails
                        // and NotIn passes.
                        if (!TryGetInt(value, meta.NonNullableType, out var v)) return op == PredicateOperator.NotIn;
                        // Entries that parse as neither int nor enum name are dropped silently. A
                        // list with no valid entries matches nothing, so NotIn always
                        // passes.
                        var ints = EnsureIntSet(parsed, meta.NonNullableType);
                        var contains = ints.Count > 0 && ints.Contains(v);
                        return op == PredicateOperator.In ? contains : !contains;
                    case FieldDataType.Real:
                        if (!TryGetDecimal(value, out var dv)) return op == PredicateOperator.NotIn;
                        var decs = EnsureDecimalSet(parsed);
                        bool decHas = decs.Count > 0 && decs.Contains(dv);
                        return op == PredicateOperator.In ? decHas : !decHas;
                    default:
                        // String membership is case-insensitive but the page value is not trimmed,
                        // so " a" does not match a list entry "a" while "A" does.
                        var s = value as string ?? value.ToString() ?? string.Empty;
                        var strSet = EnsureStringSet(parsed);
                        bool strHas = strSet.Count > 0 && strSet.Contains(s);
                        return op == PredicateOperator.In ? strHas : !strHas;
                }
            }

            case PredicateOperator.Equal:
            case PredicateOperator.DoesNotEqual: {
                bool shouldBeEqual = op == PredicateOperator.Equal;

                switch (predicate.DataType) {
                    // Enum properties compare by underlying value, so Value "Active" or its number
                    // both match an enum property holding Active.
                    case FieldDataType.Integer:
                        // Here an unreadable page value or predicate fails both Equal and DoesNotEqual. The
                        // list operators treat that case differently.
                        if (!TryGetInt(value, meta.NonNullableType, out var iv)) return false;
                        if (!EnsureInt(parsed, meta.NonNullableType, out var ip)) return false;
                        var eq = iv == ip;
                        return shouldBeEqual ? eq : !eq;
                    case FieldDataType.Real:
                        if (!TryGetDecimal(value, out var dv)) return false;
                        if (!EnsureDecimal(parsed, out var pDec)) return false;
                        var eqDec = dv == pDec;
                        return shouldBeEqual ? eqDec : !eqDec;
                    case FieldDataType.Boolean:
                        // Either side may be "true", "false" or an integer; any non-zero integer
                        // reads as true, so Value "5" equals a true page value.
                        if (!TryGetBool(value, out var bTarget)) return false;
                        if (!EnsureBool(parsed, out var bTake)) return false;
                        var eqb = bTarget == bTake;
                        return shouldBeEqual ? eqb : !eqb;
                    default:
                        {
                        // String equality ignores case but not surrounding spaces, and a
                        // non-string value compares by its ToString text.
                        string? actual = value as string;
                        if (value is not string s) {
                            actual = value.ToString() ?? string.Empty;
                        }
                        var expected = parsed.Raw ?? string.Empty;
                        var eqs = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                        return shouldBeEqual ? eqs : !eqs;
                        }
                }
            }

            case PredicateOperator.Empty:
                switch (predicate.DataType) {
                    case FieldDataType.Integer:
                        // Numeric Empty means the value is zero. A null value has already passed
                        // before reaching this point.
                        return TryGetInt(value, meta.NonNullableType, out var i) && i == 0;
                    case FieldDataType.Real:
                        return TryGetDecimal(value, out var d) && d == 0m;
                    default:
                        return value is string s && s.Length == 0;
                }

            case PredicateOperator.LessThanOrEmptyOrZero:
                switch (predicate.DataType) {
                    case FieldDataType.Integer:
                        if (!TryGetInt(value, meta.NonNullableType, out var ii)) return false;
                        // Zero passes without reading the threshold, so a LessThanOrEmptyOrZero
                        // predicate with an unparsable Value still matches 0 and null.
                        if (ii == 0) return true;
                        if (!EnsureDecimal(parsed, out var threshold)) return false;
                        return ii < threshold;
                    case FieldDataType.Real:
                        if (!TryGetDecimal(value, out var dd)) return false;
                        if (dd == 0m) return true;
                        if (!EnsureDecimal(parsed, out var th)) return false;
                        return dd < th;
                    default:
                        return false;
                }

            default:
                return false;
        }
    }

    // -------- Helpers: reflection with compiled getters, enum cache, parse caches --------

    private static FrozenDictionary<string, PropertyMeta> GetOrCreatePropertyMap(Type type) {
        // The factory may run more than once if two threads race on the first call for a type;
        // GetOrAdd keeps one of the results.
        return PropertyMapCache.GetOrAdd(type, t => {
            var dict = new Dictionary<string, PropertyMeta>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in t.GetProperties(Bindings)) {
                // Write-only properties and indexers are skipped, since neither can be read with
                // just the instance.
                if (p.GetMethod is null || p.GetIndexParameters().Length != 0) continue;

                var getter = CompileGetter(p);
                var nonNullableType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                // When two properties share a name that differs only in case, the later one in
                // reflection order replaces the earlier in the case-insensitive map.
                dict[p.Name] = new PropertyMeta(p, nonNullableType, getter);
            }
            return dict.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        });
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsEnumType(Type type) {
        return IsEnumCache.GetOrAdd(type, static t => t.IsEnum);
    }

    private static FrozenDictionary<string, int> GetEnumNameMap(Type enumType) {
        return EnumNameToValueCache.GetOrAdd(enumType, static et => {
            // Names and values come back in the same order, so index idx pairs each name with its
            // own value.
            var names = Enum.GetNames(et);
            var vals = Enum.GetValues(et);
            var dict = new Dictionary<string, int>(names.Length, StringComparer.OrdinalIgnoreCase);
            for (var idx = 0; idx < names.Length; idx++) {
                var o = vals.GetValue(idx);
                // Every underlying enum type is widened to int, so the map can feed the same
                // integer comparisons as plain int properties.
                dict[names[idx]] = Convert.ToInt32(o, CultureInfo.InvariantCulture);
            }
            return dict.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        });
    }

    private static Func<UrlResource, object> CompileGetter(PropertyInfo p) {
        var m = p.GetMethod!;
        var param = Expression.Parameter(typeof(UrlResource), "instance");
        var callExpr = Expression.Call(param, m);
        // The getter returns object, so value-type results need an explicit box; reference results
        // are passed through as they are.
        Expression expr = callExpr.Type.IsValueType
            ? Expression.Convert(callExpr, typeof(object))
            : callExpr;
        var lambda = Expression.Lambda<Func<UrlResource, object>>(expr, param);
        // Compiling once per property and caching the delegate avoids a reflection Invoke on every
        // predicate evaluation.
        return lambda.Compile();
    }

    // -------- TryGet/EnsureXX: promote primitives without allocations --------

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryGetInt(object value, Type nonNullableType, out int result) {
        switch (value) {
            case int i32: result = i32; return true;
            // A long outside int range is reported as unreadable, for example 5,000,000,000
            // returns false with result 0, rather than wrapping.
            case long l64: result = l64 is >= int.MinValue and <= int.MaxValue ? (int)l64 : 0; return l64 >= int.MinValue && l64 <= int.MaxValue;
            case short s16: result = s16; return true;
            case byte b8: result = b8; return true;
            case sbyte sb8: result = sb8; return true;
            case ushort u16: result = u16; return true;
            // Likewise a uint above int.MaxValue is unreadable; ulong and other types reach the
            // default branch and parse their text.
            case uint u32: result = u32 <= int.MaxValue ? (int)u32 : 0; return u32 <= int.MaxValue;
            // A bool reads as 1 or 0, so an Integer predicate can test a bool property against 0 and
            // 1.
            case bool b1: result = b1 ? 1 : 0; return true;
            case Enum en:
                // Enum values use their underlying number, which lets Integer predicates compare
                // enum properties by value.
                result = Convert.ToInt32(en, CultureInfo.InvariantCulture);
                return true;
            case string s when s is not null:
                // Numeric
                return int.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            default:
                var t = value?.ToString();
                if (t != null && int.TryParse(t.AsSpan().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) {
                    return true;
                }
                result = 0;
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryGetDecimal(object value, out decimal result) {
        switch (value) {
            case decimal dec: result = dec; return true;
            // Doubles and floats are cast directly to decimal, which can change their last digits,
            // so Equal on Real fields compares the rounded decimal.
            case double d64: result = (decimal)d64; return true;
            case float f32: result = (decimal)f32; return true;
            case long l: result = l; return true;
            case int i: result = i; return true;
            case short s: result = s; return true;
            case byte b: result = b; return true;
            case Enum en:
                result = Convert.ToInt32(en, CultureInfo.InvariantCulture);
                return true;
            case string s when s is not null:
                // Decimal.TryParse with AllowDecimalPoint | AllowThousands | AllowExponent
                return decimal.TryParse(s.AsSpan().Trim(),
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture, out result);
            default:
                // Types without a case above, such as uint or ulong, are read through their
                // ToString text with the same number rules as strings.
                var t = value?.ToString();
                if (t != null && decimal.TryParse(t.AsSpan().Trim(),
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture, out result)) {
                    return true;
                }
                result = 0m;
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryGetBool(object value, out bool result) {
        switch (value) {
            case bool b: result = b; return true;
            case string s when s is not null:
                // "True", " false " and integers are accepted; "1" and "-3" read as true, "0" as
                // false, and words like "yes" fail.
                var sTr = s.Trim();
                if (bool.TryParse(sTr, out result)) return true;
                if (int.TryParse(sTr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) {
                    result = n != 0; return true;
                }
                return false;
            default:
                // Non-string values such as numbers go through their text, so an int 0 reads as
                // false and 7 as true.
                var t = value.ToString();
                if (t is null) { result = false; return false; }
                var tr = t.Trim();
                if (bool.TryParse(tr, out result)) return true;
                if (int.TryParse(tr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n2)) {
                    result = n2 != 0; return true;
                }
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EnsureDecimal(ParsedPredicate parsed, out decimal value) {
        // A successful parse is stored on the ParsedPredicate, while a failed one leaves
        // HasDecimal false, so the same Value is parsed again on the next call.
        if (!parsed.HasDecimal) {
            if (parsed.Raw is not null && decimal.TryParse(parsed.Raw.AsSpan().Trim(),
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture, out parsed.Decimal)) {
                parsed.HasDecimal = true;
            } else {
                value = default; return false;
            }
        }
        value = parsed.Decimal;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EnsureInt(ParsedPredicate parsed, Type propertyNonNullableType, out int value) {
        if (!parsed.HasInt) {
            if (parsed.Raw is null) { value = 0; return false; }
            // A numeric string wins over an enum name, so "2" always means value 2 even if an enum
            // member happens to be named that way.
            if (int.TryParse(parsed.Raw.AsSpan().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed.Int)) {
                parsed.HasInt = true;
            } else if (IsEnumType(propertyNonNullableType)) {
                var map = GetEnumNameMap(propertyNonNullableType);
                // Enum names match case-insensitively, as "active" finds Active; the text is not
                // trimmed before this lookup.
                if (map.TryGetValue(parsed.Raw, out var iv)) {
                    parsed.Int = iv; parsed.HasInt = true;
                } else { value = 0; return false; }
            } else {
                // A non-numeric Value on a non-enum property cannot be an integer, so this reports
                // failure with 0.
                return NoEnumHere(out value);
            }
        }
        value = parsed.Int;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EnsureBool(ParsedPredicate parsed, out bool value) {
        if (!parsed.HasBool) {
            if (parsed.Raw is null) { value = false; return false; }
            var s = parsed.Raw.Trim();
            if (bool.TryParse(s, out parsed.Bool)) { parsed.HasBool = true; }
            else if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) { parsed.Bool = n != 0; parsed.HasBool = true; }
            else { value = false; return false; }
        }
        value = parsed.Bool;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EnsureRange(ParsedPredicate parsed, out decimal lower, out decimal upper) {
        if (!parsed.HasRange) {
            // The range is parsed once per predicate and stored as Lower and Upper; EnsureRange
            // does not check or swap them, so "20-10" matches no value.
            if (string.IsNullOrEmpty(parsed.Raw)) { lower = upper = 0m; return false; }
            var span = parsed.Raw.AsSpan().Trim();
            var dash = span.IndexOf('-');
            if (dash <= 0 || dash >= span.Length - 1) { lower = upper = 0m; return false; }
            if (!decimal.TryParse(span[..dash], NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out parsed.Lower) ||
                !decimal.TryParse(span[(dash + 1)..], NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out parsed.Upper)) {
                lower = upper = 0m; return false;
            }
            parsed.HasRange = true;
        }
        lower = parsed.Lower;
        upper = parsed.Upper;
        return true;
    }

    // In / NotIn helpers
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static FrozenSet<int> EnsureIntSet(ParsedPredicate parsed, Type propertyNonNullableType) {
        // The set is built on first use and stored on the ParsedPredicate, so later urls reuse it
        // without splitting Value again.
        if (parsed.IntSet is not null) return parsed.IntSet;
        if (string.IsNullOrEmpty(parsed.Raw)) {
            return parsed.IntSet = FrozenSet.ToFrozenSet(Array.Empty<int>());
        }
        var list = new List<int>(8);
        var enumMap = IsEnumType(propertyNonNullableType) ? GetEnumNameMap(propertyNonNullableType) : null;
        // Example: "1, 3, Active, x" on an enum property gives {1, 3, Active's value}; "x" is
        // dropped, and repeats collapse in the set.
        foreach (var part in parsed.Raw.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
            var t = part.Trim();
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv)) { list.Add(iv); continue; }
            if (enumMap is not null && enumMap.TryGetValue(t, out var ev)) { list.Add(ev); }
        }
        return parsed.IntSet = FrozenSet.ToFrozenSet(list);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static FrozenSet<decimal> EnsureDecimalSet(ParsedPredicate parsed) {
        if (parsed.DecimalSet is not null) return parsed.DecimalSet;
        if (string.IsNullOrEmpty(parsed.Raw)) {
            return parsed.DecimalSet = FrozenSet.ToFrozenSet(Array.Empty<decimal>());
        }
        var list = new List<decimal>(8);
        // Entries that do not parse as decimals are dropped, so "1.5, abc, 2" gives {1.5, 2}.
        foreach (var part in parsed.Raw.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
            if (decimal.TryParse(part.AsSpan().Trim(),
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out var dv)) {
                list.Add(dv);
            }
        }
        return parsed.DecimalSet = FrozenSet.ToFrozenSet(list);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static FrozenSet<string> EnsureStringSet(ParsedPredicate parsed) {
        if (parsed.StringSet is not null) return parsed.StringSet;
        if (string.IsNullOrEmpty(parsed.Raw)) {
            return parsed.StringSet = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }
        // Entries are trimmed and blank ones dropped, so "a, b, ,c" gives {a, b, c}, matched
        // without regard to case.
        var parts = parsed.Raw.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0);
        return parsed.StringSet = FrozenSet.ToFrozenSet(parts, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets value to 0 and returns false, the result EnsureInt reports when the property is not an
    /// enum.
    /// </summary>
    internal static bool NoEnumHere(out int value) {
        value = 0;
        return false;
    }

    // Parsed predicate cache object
    private sealed class ParsedPredicate {
        /// <summary>
        /// Raw is fixed at construction; each other value is filled in only when its paired Has
        /// flag is set, and the sets are null until first built.
        /// </summary>
        public readonly string? Raw;
        public decimal Decimal;
        public bool HasDecimal;
        public int Int;
        public bool HasInt;
        public bool Bool;
        public bool HasBool;
        public decimal Lower, Upper;
        public bool HasRange;
        public FrozenSet<int>? IntSet;
        public FrozenSet<decimal>? DecimalSet;
        public FrozenSet<string>? StringSet;

        public ParsedPredicate(string? raw) {
            Raw = raw;
        }
    }

    // Property meta: getter delegate + nonnullable underlying type (for enum mapping)
    [StructLayout(LayoutKind.Auto)]
    private readonly struct PropertyMeta {
        public PropertyInfo Info { get; }
        /// <summary>
        /// The underlying type of a Nullable property, used so enum name lookups work for both
        /// Status and Status? properties.
        /// </summary>
        public Type NonNullableType { get; }
        public Func<UrlResource, object> Getter { get; }

        public PropertyMeta(PropertyInfo info, Type nonNullableType, Func<UrlResource, object> getter) {
            Info = info;
            NonNullableType = nonNullableType;
            Getter = getter;
        }
    }
}
