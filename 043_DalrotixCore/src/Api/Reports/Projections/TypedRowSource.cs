/*
 * Turns a list of objects into JSON rows: one array of cells per item, taken in column order from
 * the item's public readable properties. The constructor builds one accessor per column, or
 * fetches a cached array of them. WriteRows streams rows through the accessors' writers, and
 * Materialize collects their getters' boxed values. Both stop after maxRows items. Accessor arrays
 * are shared across instances, keyed on the item type's full name plus the column list.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// The concrete row source for a typed collection.
/// </summary>
/// <remarks>
/// <para>
/// Streams one row at a time straight into the caller's
/// <see cref="Utf8JsonWriter"/>, with no intermediate
/// <c>IReadOnlyList&lt;IReadOnlyList&lt;object?&gt;&gt;</c> tree.
/// </para>
/// <para>
/// Primitives (string / bool / int / long / uint / ulong / float / double /
/// decimal) are written through the writer's own value methods; every other
/// CLR type is serialized with its runtime type through the caller's
/// <c>JsonSerializerOptions</c>.
/// </para>
/// <para>
/// Column getters are compiled LINQ expressions bound to each property on
/// first use and cached per (item type + column list).
/// Columns the type does not expose by getter write null.
/// </para>
/// </remarks>
public sealed class TypedRowSource : IRowSource
{
    /// <summary>
    /// Shared by every instance. Under contention, GetOrAdd may run BuildAccessors more than once
    /// for a key, but only one result is stored and returned.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ColumnAccessor[]> AccessorsByKey = new(StringComparer.Ordinal);

    private static readonly MethodInfo NullValueMethod =
        typeof(Utf8JsonWriter).GetMethod(nameof(Utf8JsonWriter.WriteNullValue), Type.EmptyTypes)!;

    private static readonly MethodInfo ObjectGetType =
        typeof(object).GetMethod(nameof(object.GetType), Type.EmptyTypes)!;

    /// <summary>
    /// Resolves the Serialize(writer, value, inputType, options) overload, so a cell is serialized
    /// with its runtime type rather than the declared property type.
    /// </summary>
    private static readonly MethodInfo SerializeMethod =
        typeof(JsonSerializer).GetMethod(
            nameof(JsonSerializer.Serialize),
            [typeof(Utf8JsonWriter), typeof(object), typeof(Type), typeof(JsonSerializerOptions)])!;

    private static readonly MethodInfo WriteString =
        typeof(Utf8JsonWriter).GetMethod(nameof(Utf8JsonWriter.WriteStringValue), [typeof(string)])!;

    private static readonly MethodInfo WriteBool =
        typeof(Utf8JsonWriter).GetMethod(nameof(Utf8JsonWriter.WriteBooleanValue), [typeof(bool)])!;

    private readonly IReadOnlyList<object> _items;
    private readonly IReadOnlyList<string> _columns;
    private readonly ColumnAccessor[] _accessors;
    private readonly int _maxRows;

    public TypedRowSource(
        Type itemType,
        IReadOnlyList<object> items,
        IReadOnlyList<string> columns,
        int maxRows = int.MaxValue)
    {
        ItemType = itemType ?? throw new ArgumentNullException(nameof(itemType));
        _items = items ?? throw new ArgumentNullException(nameof(items));
        _columns = columns ?? throw new ArgumentNullException(nameof(columns));
        // Zero is allowed: WriteRows then emits an empty outer array, and Materialize returns no
        // rows.
        if (maxRows < 0) throw new ArgumentOutOfRangeException(nameof(maxRows));
        _maxRows = maxRows;
        // For type N.Item and columns [Id, Total], the key is "N.Item|Id||Total". Column lookup
        // ignores case but the key is ordinal, so "id" and "Id" build separate cache entries that
        // bind the same property.
        var accessorKey = itemType.FullName + "|" + string.Join("||", columns);
        _accessors = AccessorsByKey.GetOrAdd(accessorKey, _ => BuildAccessors(itemType, columns));
    }

    public Type ItemType { get; }

    public int ColumnCount => _columns.Count;

    /// <summary>
    /// Matches the number of rows both methods produce; for example, 10 items with maxRows 3 give
    /// 3.
    /// </summary>
    public int RowCount => Math.Min(_items.Count, _maxRows);

    /// <summary>
    /// Each inner array holds one value per column, with null where the type has no matching
    /// property.
    /// </summary>
    public void WriteRows(Utf8JsonWriter writer, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        var emitted = 0;
        foreach (var item in _items)
        {
            if (emitted >= _maxRows) break;
            writer.WriteStartArray();
            for (var c = 0; c < _accessors.Length; c++)
                _accessors[c].Write(writer, item, options);
            writer.WriteEndArray();
            emitted++;
        }

        writer.WriteEndArray();
    }

    public IReadOnlyList<IReadOnlyList<object?>> Materialize()
    {
        // Reads by index instead of enumerating. Getters return boxed values, so primitives come
        // back as boxed structs and unmatched columns as null.
        var take = Math.Min(_items.Count, _maxRows);
        var rows = new List<IReadOnlyList<object?>>(take);
        for (var i = 0; i < take; i++)
        {
            var item = _items[i];
            var cells = new object?[_accessors.Length];
            for (var c = 0; c < _accessors.Length; c++)
                cells[c] = _accessors[c].Get(item);
            rows.Add(cells);
        }

        return rows;
    }

    /// <summary>
    /// Builds the array in column order, so accessor c always serves column c.
    /// </summary>
    private static ColumnAccessor[] BuildAccessors(Type itemType, IReadOnlyList<string> columns)
    {
        var properties = PropertyMap(itemType);
        var accessors = new ColumnAccessor[columns.Count];
        for (var c = 0; c < columns.Count; c++)
        {
            if (properties.TryGetValue(columns[c], out var property))
            {
                accessors[c] = new ColumnAccessor(CompileWriter(itemType, property), CompileGetter(itemType, property));
                continue;
            }

            // No getter for this column: write and read null.
            accessors[c] = new ColumnAccessor(static (w, _, _) => w.WriteNullValue(), static _ => null);
        }

        return accessors;
    }

    private static Dictionary<string, PropertyInfo> PropertyMap(Type itemType)
    {
        // Because case is ignored, column "total" binds property Total. If two properties differ
        // only in case, whichever is enumerated last wins.
        var map = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in itemType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Skips write-only properties and indexers, since neither can be read without
            // arguments.
            if (property.GetMethod is null || property.GetIndexParameters().Length != 0) continue;
            map[property.Name] = property;
        }

        return map;
    }

    private static Func<object, object?> CompileGetter(Type itemType, PropertyInfo property)
    {
        var instance = Expression.Parameter(typeof(object), "instance");
        // The cast to itemType throws InvalidCastException when an item is not of that type.
        Expression typed = Expression.Convert(instance, itemType);
        Expression body = Expression.Convert(Expression.Property(typed, property), typeof(object));
        return Expression.Lambda<Func<object, object?>>(body, instance).Compile();
    }

    private static Action<Utf8JsonWriter, object, JsonSerializerOptions> CompileWriter(
        Type itemType,
        PropertyInfo property)
    {
        var writer = Expression.Parameter(typeof(Utf8JsonWriter), "writer");
        var instance = Expression.Parameter(typeof(object), "instance");
        var options = Expression.Parameter(typeof(JsonSerializerOptions), "options");
        MemberExpression typed = Expression.Property(Expression.Convert(instance, itemType), property);

        var propertyType = property.PropertyType;
        // Unwraps Nullable<T>, so int? picks the same WriteNumberValue(int) overload as int.
        var core = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        var primitive = PrimitiveWriteMethod(core);

        Expression body;
        if (primitive is null)
        {
            // Covers every type the primitive list omits, such as short, byte, enums, DateTime and
            // Guid.
            body = FallbackWrite(writer, typed, options);
        }
        else if (Nullable.GetUnderlyingType(propertyType) is not null)
        {
            var hasValue = Expression.Property(typed, nameof(Nullable<int>.HasValue));
            var value = Expression.Property(typed, nameof(Nullable<int>.Value));
            // A nullable without a value writes JSON null; otherwise its Value goes to the
            // primitive overload.
            body = Expression.IfThenElse(hasValue, Expression.Call(writer, primitive, value), Expression.Call(writer, NullValueMethod));
        }
        else
        {
            // Also handles string: a null string passed to WriteStringValue(string) is written as
            // JSON null.
            body = Expression.Call(writer, primitive, typed);
        }

        return Expression.Lambda<Action<Utf8JsonWriter, object, JsonSerializerOptions>>(body, writer, instance, options).Compile();
    }

    // Null writes null; anything else serializes via the caller's options
    // with its runtime type.
    private static Expression FallbackWrite(
        ParameterExpression writer,
        MemberExpression access,
        ParameterExpression options)
    {
        // Boxing into a local means the property getter runs once per cell, and the null test and
        // GetType both see that same value.
        Expression boxed = Expression.Convert(access, typeof(object));
        var cell = Expression.Variable(typeof(object), "cell");
        var assign = Expression.Assign(cell, boxed);
        var isNull = Expression.Equal(cell, Expression.Constant(null, typeof(object)));
        var runtimeType = Expression.Call(cell, ObjectGetType);
        Expression serialize = Expression.Call(SerializeMethod, writer, cell, runtimeType, options);
        var block = Expression.Block(
            [cell],
            assign,
            Expression.IfThenElse(isNull, Expression.Call(writer, NullValueMethod), serialize));
        return block;
    }

    private static MethodInfo? PrimitiveWriteMethod(Type coreType)
    {
        if (coreType == typeof(string)) return WriteString;
        if (coreType == typeof(bool)) return WriteBool;
        if (coreType == typeof(int) || coreType == typeof(long) || coreType == typeof(uint)
            || coreType == typeof(ulong) || coreType == typeof(float) || coreType == typeof(double)
            || coreType == typeof(decimal))
            return NumberWriteMethod(coreType);

        return null;
    }

    private static MethodInfo NumberWriteMethod(Type numericType)
    {
        // Throws only if no exact overload exists; each of the seven numeric types passed in has
        // one.
        return typeof(Utf8JsonWriter).GetMethod(nameof(Utf8JsonWriter.WriteNumberValue), [numericType])
            ?? throw new InvalidOperationException($"No WriteNumberValue overload for {numericType}.");
    }

    /// <summary>
    /// Write and Get come from the same property, so streamed and materialized rows read the same
    /// values.
    /// </summary>
    private sealed record ColumnAccessor(
        Action<Utf8JsonWriter, object, JsonSerializerOptions> Write,
        Func<object, object?> Get);
}
