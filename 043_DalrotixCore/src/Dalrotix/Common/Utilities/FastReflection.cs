using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace Dalrotix.Common.Utilities;

/// <summary>
/// Compiled getters for the public instance properties of a type, keyed by exact (ordinal)
/// property name and cached per type.
/// </summary>
public static class FastReflection
{
    private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, Func<object, object>>> Getters = new();

    public static IReadOnlyDictionary<string, Func<object, object>> GetAllPropertyGetters<T>() => GetAllPropertyGetters(typeof(T));

    public static IReadOnlyDictionary<string, Func<object, object>> GetAllPropertyGetters(Type type)
    {
        return Getters.GetOrAdd(type, static t =>
        {
            var getters = new Dictionary<string, Func<object, object>>(StringComparer.Ordinal);
            foreach (var property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || getters.ContainsKey(property.Name))
                {
                    continue;
                }

                var instance = Expression.Parameter(typeof(object), "instance");
                var body = Expression.Convert(Expression.Property(Expression.Convert(instance, t), property), typeof(object));
                getters[property.Name] = Expression.Lambda<Func<object, object>>(body, instance).Compile();
            }

            return getters;
        });
    }

    /// <summary>
    /// The value of the named public property, or null when the object has no such property.
    /// </summary>
    public static object? GetPropertyValue(object instance, string propertyName)
    {
        return GetAllPropertyGetters(instance.GetType()).TryGetValue(propertyName, out var getter) ? getter(instance) : null;
    }
}
