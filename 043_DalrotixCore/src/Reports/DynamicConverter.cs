/*
 * Turns report rows, either typed objects or dictionary-backed dynamic objects, into
 * ExpandoObjects whose values are ready for display: booleans become "Yes"/"No", enums become
 * description text, nulls become configured default export values or "Not Set", dates stay
 * DateTime, and other values become invariant-culture strings. A static constructor reflects once
 * over a fixed set of report types and freezes three lookups: property defaults, property-type
 * maps and enum description tables. Convert turns one typed item into a dictionary and then into
 * an expando. ConvertList builds one enum description table from the first row and reuses it for
 * every row. Both build that table with GetOrBuildEnumDescriptions and then run rows through
 * ConvertInternal, which sends each key to ProcessNullValue or ProcessValue.
 */
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Reports;

internal static class DynamicConverter
{
    /// <summary>
    /// Default export values keyed by property name alone and shared across all loaded types. When
    /// two types declare a default for the same name, the first type loaded keeps its value because
    /// LoadDefaultValues uses TryAdd. Enum defaults are stored as their description text, not as
    /// the enum value.
    /// </summary>
    private static readonly FrozenDictionary<string, object> DefaultValues;
    /// <summary>
    /// Maps a type's short Name to its property names and their non-nullable types. It is written
    /// only during static construction, and PropertyTypeDictionary hands the maps out as they are.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Type>> TypeColumnDataTypes;
    /// <summary>
    /// Maps a type's short Name to flattened enum description entries keyed "EnumName-Member" and
    /// "EnumName-Member-description".
    /// </summary>
    private static readonly FrozenDictionary<string, FrozenDictionary<string, string>> EnumDescriptionCache;

    static DynamicConverter()
    {
        var defaultValues = new Dictionary<string, object>(StringComparer.Ordinal);
        var typeDataTypes = new Dictionary<string, Dictionary<string, Type>>(StringComparer.Ordinal);
        var enumCache = new Dictionary<string, FrozenDictionary<string, string>>(StringComparer.Ordinal);

        // Order matters here: a default declared by an earlier type for a shared property name
        // wins over one declared by a later type.
        LoadDefaultValues<WebsiteAuditor.Urls.UrlResource>(defaultValues, typeDataTypes, enumCache);
        LoadDefaultValues<WebsiteAuditor.Resources.Resource>(defaultValues, typeDataTypes, enumCache);
        LoadDefaultValues<Google.GoogleSearchConsole.GoogleSearchConsoleData>(defaultValues, typeDataTypes, enumCache);
        LoadDefaultValues<WebsiteAuditor.Links.Link>(defaultValues, typeDataTypes, enumCache);
        LoadDefaultValues<WebsiteAuditor.Links.AnchorText>(defaultValues, typeDataTypes, enumCache);
        LoadDefaultValues<Analysers.StructuredData.StructuredDataObject>(defaultValues, typeDataTypes, enumCache);
        LoadDefaultValues<Analysers.StructuredData.StructuredDataProperty>(defaultValues, typeDataTypes, enumCache);

        // The indexer overwrites any loaded "Count" default, so a null Count always falls back to
        // 0.
        defaultValues["Count"] = 0;

        DefaultValues = defaultValues.ToFrozenDictionary(StringComparer.Ordinal);
        TypeColumnDataTypes = typeDataTypes;
        EnumDescriptionCache = enumCache.ToFrozenDictionary(StringComparer.Ordinal);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static object GetDefaultValue(string propertyName)
    {
        // Returns null for names without a default, and ProcessNullValue reads null as "no
        // default".
        return DefaultValues.GetValueOrDefault(propertyName);
    }

    private static void LoadDefaultValues<T>(Dictionary<string, object> defaultValues,
        Dictionary<string, Dictionary<string, Type>> typeDataTypes,
        Dictionary<string, FrozenDictionary<string, string>> enumCache)
    {
        var type = typeof(T);
        var properties = DataBuilder.GetTypeProperties(type);

        var enumDescriptions = new Dictionary<string, string>(StringComparer.Ordinal);
        var propertyTypes = new Dictionary<string, Type>(properties.Count, StringComparer.Ordinal);

        foreach (var property in properties)
        {
            // Nullable wrappers are stripped so that int? and int are treated alike, and a bool?
            // property still gets Yes/No formatting.
            var actualType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            propertyTypes[property.Name] = actualType;

            if (Attribute.IsDefined(property, typeof(ReportColumnAttribute)))
            {
                var attr = property.GetCustomAttribute<ReportColumnAttribute>();
                if (attr?.DefaultExportValue != null)
                {
                    if (actualType.IsEnum)
                    {
                        // The default is made into a string before parsing, so it may be given as
                        // an enum value, a member name or a numeric string. A default that fails
                        // to parse adds no default at all.
                        var valueString = attr.DefaultExportValue.ToString();
                        if (Enum.TryParse(actualType, valueString, out var parsedEnum))
                        {
                            var enumString = parsedEnum.ToString();
                            var members = actualType.GetMember(enumString);
                            if (members.Length > 0)
                            {
                                // Uses the member's Description attribute when it has one;
                                // otherwise it falls back to SplitCamelCase on the member name.
                                var description = members[0].GetCustomAttribute<DescriptionAttribute>()?.Description
                                               ?? enumString.SplitCamelCase();
                                defaultValues.TryAdd(property.Name, description);
                                // Only enums used by a property with an enum default get a
                                // description table here; enum properties without a default add
                                // nothing.
                                BuildEnumDescriptionsForType(actualType, enumDescriptions);
                            }
                        }
                    }
                    else
                    {
                        defaultValues.TryAdd(property.Name, attr.DefaultExportValue);
                    }
                }
            }
        }

        // Every loaded type gets a property-type map, even when it declares no defaults.
        typeDataTypes[type.Name] = propertyTypes;

        if (enumDescriptions.Count > 0)
        {
            // Stored under the Name of T, not the enum's Name. Types without an enum default get
            // no entry.
            enumCache[type.Name] = enumDescriptions.ToFrozenDictionary(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Adds one entry per enum member, keyed "EnumName-Member" and holding the SplitCamelCase name.
    /// When the member has a Description attribute, it also adds an "EnumName-Member-description"
    /// entry holding that text.
    /// </summary>
    private static void BuildEnumDescriptionsForType(Type enumType, Dictionary<string, string> descriptions)
    {
        foreach (var enumValue in Enum.GetValues(enumType))
        {
            var enumName = enumValue.ToString();
            var cacheKey = $"{enumType.Name}-{enumValue}";

            // Aliased members that share a value give the same name from ToString, so ContainsKey
            // skips the repeated work.
            if (!descriptions.ContainsKey(cacheKey))
            {
                descriptions[cacheKey] = enumName.SplitCamelCase();

                var enumMemberInfo = enumType.GetMember(enumName);
                if (enumMemberInfo.Length > 0)
                {
                    var descriptionAttr = enumMemberInfo[0].GetCustomAttribute<DescriptionAttribute>();
                    if (descriptionAttr != null)
                    {
                        descriptions[cacheKey + "-description"] = descriptionAttr.Description;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads properties through TypeDescriptor on typeof(T), so the declared type's properties are
    /// used, not those of a runtime subtype.
    /// </summary>
    internal static object Convert<T>(T item, bool camelCaseKey)
    {
        var type = typeof(T);
        var properties = TypeDescriptor.GetProperties(type);

        // Case-insensitive, so two properties differing only in case, such as "Url" and "URL",
        // collapse to whichever is read first.
        var dictionary = new Dictionary<string, object>(properties.Count, StringComparer.OrdinalIgnoreCase);
        // Also case-insensitive: types are stored under the original name, but ProcessValue later
        // looks them up with the camelCased key, so "pageTitle" finds the entry for "PageTitle".
        var propertyTypes = new Dictionary<string, Type>(properties.Count, StringComparer.OrdinalIgnoreCase);

        // Precompute keys and values
        for (var i = 0; i < properties.Count; i++)
        {
            var property = properties[i];
            var originalName = property.Name;
            var key = camelCaseKey ? ToCamelCase(originalName) : originalName;

            if (!dictionary.ContainsKey(key))
            {
                dictionary[key] = property.GetValue(item);

                var actualType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                propertyTypes[originalName] = actualType;
            }
        }

        var expando = DictionaryToExpandoObject(dictionary);
        // Built from the expando's own keys, so description keys carry the same camelCased or
        // original key as the values.
        var enumDescriptions = GetOrBuildEnumDescriptions(propertyTypes, expando);

        return ConvertInternal(expando, propertyTypes, enumDescriptions);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static string ToCamelCase(string name)
    {
        // Only the first character is lowered: "PageTitle" becomes "pageTitle" and "URL" becomes
        // "uRL". Names that already start lowercase are returned without allocating.
        if (name.Length > 0 && char.IsLower(name[0]))
        {
            return name;
        }

        // string.Create writes the copy straight into the new string, with no intermediate char
        // array.
        return string.Create(name.Length, name, static (span, source) =>
        {
            source.AsSpan().CopyTo(span);
            span[0] = char.ToLowerInvariant(span[0]);
        });
    }

    /// <summary>
    /// Assumes every item has the same keys as the first, because enum descriptions come from
    /// items[0] alone. An enum key that appears only in later items falls back to SplitCamelCase.
    /// propertyNameTypes is searched with each item's keys, using whatever comparer the caller's
    /// dictionary has.
    /// </summary>
    internal static List<object> ConvertList(this List<object> items, IDictionary<string, Type> propertyNameTypes)
    {
        var itemCount = items.Count;
        if (itemCount == 0)
        {
            // Returns a new empty list rather than the input.
            return new List<object>();
        }

        var list = new List<object>(itemCount);

        // We know from the first object what the expando structure looks like
        var enumDescriptions = GetOrBuildEnumDescriptions(propertyNameTypes, items[0]);

        // Reads the list's backing array directly, so items must not be added or removed while the
        // loop runs.
        var itemsSpan = CollectionsMarshal.AsSpan(items);
        for (var i = 0; i < itemsSpan.Length; i++)
        {
            list.Add(ConvertInternal(itemsSpan[i], propertyNameTypes, enumDescriptions));
        }

        return list;
    }

    /// <summary>
    /// Builds an ordinal table of enum description text, keyed by property key, for the keys
    /// present in dynamicItem. An item that is not a dictionary yields an empty table.
    /// </summary>
    private static FrozenDictionary<string, string> GetOrBuildEnumDescriptions(IDictionary<string, Type> propertyNameTypes, object dynamicItem)
    {
        if (dynamicItem is not IDictionary<string, object> dict)
        {
            return FrozenDictionary<string, string>.Empty;
        }

        var descriptions = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var (key, _) in dict)
        {
            // Only keys whose mapped type is an enum contribute; all other keys are skipped.
            if (propertyNameTypes.TryGetValue(key, out var type) && type.IsEnum)
            {
                var typeName = type.Name;

                // Looked up by the enum type's Name. When no entry exists, the table is built
                // directly from the enum through BuildEnumDescriptionsForProperty.
                if (EnumDescriptionCache.TryGetValue(typeName, out var cachedDescriptions))
                {
                    var typeNameSpan = typeName.AsSpan();
                    foreach (var (cacheKey, description) in cachedDescriptions)
                    {
                        var cacheSpan = cacheKey.AsSpan();
                        // Only cache entries that begin with the enum's Name, followed by '-' and
                        // some further text, are rewritten under the property key. TryAdd keeps
                        // the first entry written for a result key.
                        if (cacheSpan.Length > typeNameSpan.Length + 1 &&
                            cacheSpan.StartsWith(typeNameSpan, StringComparison.Ordinal) &&
                            cacheSpan[typeNameSpan.Length] == '-')
                        {
                            var typeLength = typeNameSpan.Length;
                            var resultKey = string.Create(key.Length + cacheSpan.Length - typeLength - 1, (key, cacheKey, typeLength), static (span, state) =>
                            {
                                state.key.AsSpan().CopyTo(span);
                                state.cacheKey.AsSpan()[(state.typeLength + 1)..].CopyTo(span[state.key.Length..]);
                            });
                            descriptions.TryAdd(resultKey, description);
                        }
                    }
                }
                else
                {
                    BuildEnumDescriptionsForProperty(type, key, descriptions);
                }
            }
        }

        return descriptions.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Produces keys in the form ProcessValue looks up. For property "status" and member
    /// "NotFound", "status-NotFound" holds the SplitCamelCase name. If the member has a Description
    /// attribute, "status-NotFound-description" holds that text.
    /// </summary>
    private static void BuildEnumDescriptionsForProperty(Type enumType, string propertyName, Dictionary<string, string> descriptions)
    {
        foreach (var enumValue in Enum.GetValues(enumType))
        {
            var enumName = enumValue.ToString();
            var key = string.Create(propertyName.Length + 1 + enumName.Length, (propertyName, enumName), static (span, state) =>
            {
                state.propertyName.AsSpan().CopyTo(span);
                span[state.propertyName.Length] = '-';
                state.enumName.AsSpan().CopyTo(span[(state.propertyName.Length + 1)..]);
            });

            if (!descriptions.ContainsKey(key))
            {
                descriptions[key] = enumName.SplitCamelCase();

                var enumMemberInfo = enumType.GetMember(enumName);
                if (enumMemberInfo.Length > 0)
                {
                    var descriptionAttr = enumMemberInfo[0].GetCustomAttribute<DescriptionAttribute>();
                    if (descriptionAttr != null)
                    {
                        // 12 is the length of "-description", so for "status-NotFound" (15
                        // characters) the buffer is 27 characters.
                        var descKey = string.Create(key.Length + 12, key, static (span, key) =>
                        {
                            key.AsSpan().CopyTo(span);
                            "-description".AsSpan().CopyTo(span[key.Length..]);
                        });

                        descriptions[descKey] = descriptionAttr.Description;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Items that are not dictionaries pass through unchanged. A dictionary is rebuilt into a new
    /// ExpandoObject with each value replaced by its display form, and the input is left as it was.
    /// </summary>
    internal static object ConvertInternal(object item, IDictionary<string, Type> propertyNameTypes, FrozenDictionary<string, string> enumDescriptions)
    {
        if (item is not IDictionary<string, object> dictionary)
        {
            return item;
        }

        var output = new Dictionary<string, object>(dictionary.Count, StringComparer.Ordinal);

        foreach (var (key, obj) in dictionary)
        {
            if (output.ContainsKey(key))
            {
                continue;
            }

            if (obj == null)
            {
                // Nulls never reach ProcessValue, so its type-based formatting sees only real
                // values.
                output[key] = ProcessNullValue(key, propertyNameTypes);
                continue;
            }

            output[key] = ProcessValue(key, obj, propertyNameTypes, enumDescriptions);
        }

        return DictionaryToExpandoObject(output);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static object ProcessNullValue(string key, IDictionary<string, Type> propertyNameTypes)
    {
        // Tries the key as given, then with its first letter upper-cased, so camelCased keys from
        // Convert still find PascalCase defaults. For example, a null "count" misses, then "Count"
        // yields 0, shown as "0" unless the property is bool.
        var defaultValue = GetDefaultValue(key)
            ?? (key.Length > 0 && char.IsLower(key[0]) ? GetDefaultValue(char.ToUpperInvariant(key[0]) + key[1..]) : null);

        // The bool mapping needs both a default and a known type; a bool property with no default
        // shows "Not Set".
        if (defaultValue != null && propertyNameTypes.TryGetValue(key, out var type))
        {
            if (type == typeof(bool))
            {
                // A bool default maps directly. Any other default counts as true only when its
                // text is exactly "1", so the string "true" gives "No".
                var isTrue = defaultValue switch
                {
                    bool b => b,
                    _ => string.Equals(defaultValue.ToString(), "1", StringComparison.Ordinal)
                };
                return isTrue ? "Yes" : "No";
            }
        }

        // Reached for non-bool types, unknown keys or missing defaults; a missing default becomes
        // "Not Set".
        return FormatInvariant(defaultValue) ?? "Not Set";
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static string FormatInvariant(object value)
    {
        // Numbers, dates and other IFormattable values use the invariant culture, so 1.5 prints as
        // "1.5" whatever the thread culture. Null stays null so that callers can substitute "Not
        // Set".
        return value switch
        {
            IFormattable f => f.ToString(format: null, CultureInfo.InvariantCulture),
            null => null,
            _ => value.ToString()
        };
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static object ProcessValue(string key, object obj, IDictionary<string, Type> propertyNameTypes, FrozenDictionary<string, string> enumDescriptions)
    {
        // Keys with no known type are only stringified; no bool, enum or date handling applies to
        // them.
        if (!propertyNameTypes.TryGetValue(key, out var propType))
        {
            return FormatInvariant(obj) ?? "Not Set";
        }

        if (propType == typeof(bool))
        {
            // Same rule as for defaults: a value that is not bool is true only when its text is
            // exactly "1". So the int 1 gives "Yes" and "Y" gives "No".
            var result = obj switch
            {
                bool b => b,
                _ => string.Equals(obj.ToString(), "1", StringComparison.Ordinal)
            };
            return result ? "Yes" : "No";
        }

        if (propType.IsEnum)
        {
            // Enum.ToObject accepts enum or integral values; a string or any other type throws
            // ArgumentException.
            var enumString = Enum.ToObject(propType, obj).ToString();

            // Description text wins over the split name. For key "status" and member "NotFound",
            // the first lookup is "status-NotFound-description", which is 6+1+8+12 = 27
            // characters.
            var lookupKey = string.Create(key.Length + 1 + enumString.Length + 12,
                (key, enumString), static (span, state) =>
                {
                    state.key.AsSpan().CopyTo(span);
                    span[state.key.Length] = '-';
                    state.enumString.AsSpan().CopyTo(span[(state.key.Length + 1)..]);
                    "-description".AsSpan().CopyTo(span[(state.key.Length + 1 + state.enumString.Length)..]);
                });

            if (enumDescriptions.TryGetValue(lookupKey, out var description))
            {
                return description;
            }

            var simpleKey = string.Create(key.Length + 1 + enumString.Length,
                (key, enumString), static (span, state) =>
                {
                    state.key.AsSpan().CopyTo(span);
                    span[state.key.Length] = '-';
                    state.enumString.AsSpan().CopyTo(span[(state.key.Length + 1)..]);
                });

            // Then tries "status-NotFound"; when neither entry is present, the member name is
            // split directly.
            return enumDescriptions.TryGetValue(simpleKey, out var simpleDesc)
                ? simpleDesc
                : enumString.SplitCamelCase();
        }

        if (propType == typeof(DateTime))
        {
            // DateTime values are returned as DateTime, not as text, so output rows can mix
            // strings and dates.
            if (obj is DateTime dateValue)
            {
                return dateValue;
            }

            var objStr = obj.ToString();
            // Other values are parsed as invariant-culture text; text that fails to parse falls
            // through and is returned as a string.
            if (!string.IsNullOrWhiteSpace(objStr) &&
                DateTime.TryParse(objStr.AsSpan(), CultureInfo.InvariantCulture, out var date))
            {
                return date;
            }
        }

        return FormatInvariant(obj) ?? "Not Set";
    }

    /// <summary>
    /// Returns the cached map for the seven types loaded at startup, the same instance on every
    /// call and not copied. Lookup is by Type.Name without namespace. Any other type gets a fresh
    /// map built from its public properties on each call, and that map is not cached.
    /// </summary>
    internal static Dictionary<string, Type> PropertyTypeDictionary<T>()
    {
        var type = typeof(T);
        var typeName = type.Name;

        // Try cached first
        if (TypeColumnDataTypes.TryGetValue(typeName, out var cached))
        {
            return cached;
        }

        // Fallback if not cached
        var properties = type.GetProperties();
        // Ordinal keys, unlike the case-insensitive map that Convert builds.
        var dict = new Dictionary<string, Type>(properties.Length, StringComparer.Ordinal);

        var propsSpan = properties.AsSpan();
        for (var i = 0; i < propsSpan.Length; i++)
        {
            var prop = propsSpan[i];
            var propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            dict[prop.Name] = propType;
        }

        return dict;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static ExpandoObject DictionaryToExpandoObject(IDictionary<string, object> dict)
    {
        // Entries are added rather than assigned, so a key already present would throw. A source
        // dictionary with an ordinal or case-insensitive comparer cannot produce such a duplicate.
        var expando = new ExpandoObject();
        var expandoDict = (IDictionary<string, object>)expando;

        foreach (var kvp in dict)
        {
            expandoDict.Add(kvp);
        }

        return expando;
    }
}
