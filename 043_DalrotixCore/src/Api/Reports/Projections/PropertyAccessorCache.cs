using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Linq.Expressions;
using System.Reflection;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Per-type cache of compiled, case-sensitive property getter delegates. Replaces
/// per-row runtime reflection (<see cref="MemberInfo"/>, repeated through
/// <see cref="Type.GetProperty(string)"/> based probes) with one compiled lambda per
/// (type, property-name) pair, cached for the lifetime of the process.
///
/// <para>
/// Properties only — Dalrotix query results are POCOs with properties; public fields aren't
/// part of the contract for this codebase. If a field-shaped DTO is later added, the cache
/// can be extended without changing call-site code.
/// </para>
/// </summary>
internal static class PropertyAccessorCache
{
    private const BindingFlags Bindings = BindingFlags.Public | BindingFlags.Instance;

    /// <summary>
    /// Entries are never evicted, so every distinct runtime type that reaches this class keeps its
    /// compiled getters for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, FrozenDictionary<string, Func<object, object?>>> GettersByType
        = new();

    /// <summary>
    /// Tries to return a compiled, case-sensitive getter for the named property on
    /// <paramref name="type"/>. Returns <c>null</c> if the property doesn't exist.
    /// </summary>
    internal static Func<object, object?>? TryGet(Type type, string name)
    {
        // Under concurrency GetOrAdd may run BuildGetters more than once for the same type, but
        // only one result is stored; that is harmless because building has no side effects.
        var dict = GettersByType.GetOrAdd(type, static t => BuildGetters(t));
        return dict.TryGetValue(name, out var getter) ? getter : null;
    }

    /// <summary>
    /// Tries each candidate name in order and returns the first non-null result. If every
    /// candidate exists but the property value is null, returns null overall — the caller
    /// is responsible for treating "no usable value" as a miss.
    /// </summary>
    internal static object? TryGetFirstNonNull(object item, Type type, string[] candidateNames)
    {
        var dict = GettersByType.GetOrAdd(type, static t => BuildGetters(t));
        foreach (var name in candidateNames)
        {
            if (dict.TryGetValue(name, out var getter))
            {
                // A getter that throws propagates to the caller; only null results move on to the
                // next candidate.
                var value = getter(item);
                if (value is not null)
                {
                    return value;
                }
            }
        }
        return null;
    }

    private static FrozenDictionary<string, Func<object, object?>> BuildGetters(Type type)
    {
        // Comparer.Ordinal preserves the original semantics of GetProperty() exact-name lookup.
        var dict = new Dictionary<string, Func<object, object?>>(StringComparer.Ordinal);
        var props = type.GetProperties(Bindings);
        foreach (var p in props)
        {
            // Indexed properties (e.g. this[int]) take a parameter array.
            // The compiled getter takes only `instance`, so the indexer would throw
            // TargetParameterCountException when invoked. Skip them outright.
            if (p.GetMethod is null || p.GetIndexParameters().Length != 0)
            {
                continue;
            }
            // When a derived property hides a base property by name, GetProperties can return
            // both; the indexer assignment keeps whichever comes last rather than throwing.
            dict[p.Name] = CompileGetter(type, p);
        }
        return dict.ToFrozenDictionary(StringComparer.Ordinal);
    }

    private static Func<object, object?> CompileGetter(Type declaringType, PropertyInfo property)
    {
        var instanceParam = Expression.Parameter(typeof(object), "instance");
        // The cast targets the type the cache is keyed on, so the delegate must only be called
        // with instances of exactly that type or a subtype.
        var cast = Expression.Convert(instanceParam, declaringType);
        var accessor = Expression.Property(cast, property);
        // The boxing convert turns value-type results into object; reference-type results pass
        // through unchanged.
        var box = Expression.Convert(accessor, typeof(object));
        return Expression.Lambda<Func<object, object?>>(box, instanceParam).Compile();
    }
}
