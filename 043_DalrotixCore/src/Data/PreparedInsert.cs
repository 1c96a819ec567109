using System.Buffers;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using Dalrotix.Common.Data;

namespace Dalrotix.Core.Data;

/// <summary>
/// Inserts rows through the session's prepared statement for a plan:
/// each row rebinds by index, steps through raw.sqlite3_step and is
/// reset afterwards. Returns the number of rows written.
/// </summary>
public static class PreparedInsert
{
    public static int InsertAll<T>(PreparedInsertSession session, IList<T> rows)
    {
        return InsertAll(session, rows, PreparedInsertPlan<T>.Default);
    }

    public static int InsertAll<T>(PreparedInsertSession session, IList<T> rows, PreparedInsertPlan<T> plan)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(plan);

        // An empty list returns before any statement is prepared, so no native statement is
        // created for it.
        if (rows.Count == 0)
        {
            return 0;
        }

        var statement = session.GetOrPrepare(plan);
        var binders = plan.Binders;
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            for (var column = 0; column < binders.Length; column++)
            {
                // SQLite parameters are 1-based, so binder 0 fills ?1. Binders and placeholders
                // share the plan's column order, and every column is rebound on every row, so no
                // value carries over from the previous row.
                binders[column].Bind(statement, column + 1, row);
            }

            var rc = raw.sqlite3_step(statement);
            // The statement is reset straight after the step, on success or failure, so it can be
            // rebound for the next row or reused by a later call on this session.
            raw.sqlite3_reset(statement);
            if (rc != raw.SQLITE_DONE)
            {
                throw new InvalidOperationException(
                    $"INSERT INTO {plan.TableName} failed at row {rowIndex} (rc={rc}): {raw.sqlite3_errmsg(session.Database).utf8_to_string()}");
            }
        }

        // Rows written before a failing row stay written. The exception reports the index of the
        // first row that failed.
        return rows.Count;
    }
}

/// <summary>
/// Holds one native prepared statement per insert plan on the
/// connection's sqlite3*. Statements are finalized once when the
/// session is disposed.
/// </summary>
public sealed class PreparedInsertSession : IDisposable
{
    // Reference-equality keyed: each plan instance owns exactly one
    // session statement.
    private readonly Dictionary<object, sqlite3_stmt> _statements
        = new(ReferenceEqualityComparer.Instance);

    public PreparedInsertSession(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Handle is null until the connection is opened, so a session cannot be created on a
        // closed connection.
        Database = connection.Handle ?? throw new InvalidOperationException("The SQLite connection is not open.");
    }

    internal sqlite3 Database { get; }

    internal sqlite3_stmt GetOrPrepare<T>(PreparedInsertPlan<T> plan)
    {
        // The lookup is by plan instance, not by SQL text. Two plans with identical SQL each
        // prepare their own statement.
        if (_statements.TryGetValue(plan, out var statement))
        {
            return statement;
        }

        var rc = raw.sqlite3_prepare_v2(Database, plan.Sql, out statement);
        if (rc != raw.SQLITE_OK)
        {
            // A failed prepare may still return a handle, so it is disposed before throwing and is
            // never cached.
            statement?.Dispose();
            throw new InvalidOperationException(
                $"Preparing '{plan.Sql}' failed (rc={rc}): {raw.sqlite3_errmsg(Database).utf8_to_string()}");
        }

        _statements.Add(plan, statement);
        return statement;
    }

    public void Dispose()
    {
        foreach (var statement in _statements.Values)
        {
            // Each cached statement is finalized once. The dictionary is then cleared, so a second
            // Dispose finalizes nothing.
            raw.sqlite3_finalize(statement);
        }

        _statements.Clear();
    }
}

/// <summary>
/// Per-type insert plan: the SQL text plus one compiled binder per
/// column, in the same order, binding positional ?-parameters.
///
/// The per-column filters skip the Id property, properties that
/// SqliteSqlBuilder ignores, indexers and unreadable properties.
/// </summary>
public sealed class PreparedInsertPlan<T>
{
    /// <summary>
    /// Plan over T's plain value columns. Pass
    /// <paramref name="includeObjectsAsText"/> to store object-typed
    /// properties as TEXT.
    /// </summary>
    public static PreparedInsertPlan<T> Create(
        string tableName,
        bool includeObjectsAsText,
        Func<PropertyInfo, bool>? columnFilter)
    {
        ArgumentException.ThrowIfNullOrEmpty(tableName);

        var columns = new List<string>();
        var binders = new List<RowBinder<T>>();
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Id is always excluded, as are ignored, indexed and unreadable properties. The
            // caller's filter only narrows what remains.
            if (string.Equals(property.Name, "Id", StringComparison.Ordinal)
                || SqliteSqlBuilder.IgnoreProperty(property)
                || property.GetIndexParameters().Length > 0
                || !property.CanRead)
            {
                continue;
            }

            if (columnFilter != null && !columnFilter(property))
            {
                continue;
            }

            // A null binder means the property type is unsupported, and the column is silently
            // left out of the SQL.
            var binder = RowBinder<T>.For(property, includeObjectsAsText);
            if (binder == null)
            {
                continue;
            }

            columns.Add(property.Name);
            binders.Add(binder);
        }

        if (columns.Count == 0)
        {
            // Without this check, a type with nothing to insert would produce "INSERT INTO t()
            // VALUES ()".
            throw new InvalidOperationException(typeof(T).Name + " has no insertable columns.");
        }

        // This is only a capacity estimate. For example, 3 columns reserve 64 + 3*24 = 136 chars.
        var sql = new System.Text.StringBuilder(64 + columns.Count * 24);
        sql.Append("INSERT INTO ").Append(tableName).Append('(');
        for (var i = 0; i < columns.Count; i++)
        {
            if (i > 0)
            {
                sql.Append(',');
            }

            sql.Append(columns[i]);
        }

        sql.Append(") VALUES (");
        for (var i = 0; i < columns.Count; i++)
        {
            // Three columns give "?,?,?", one positional placeholder per binder.
            sql.Append(i > 0 ? ",?" : "?");
        }

        sql.Append(')');
        // The columns and binders arrays are index-aligned. Binder i fills parameter i+1 for
        // column i.
        return new PreparedInsertPlan<T>(tableName, sql.ToString(), [.. columns], [.. binders]);
    }

    private PreparedInsertPlan(string tableName, string sql, string[] columns, RowBinder<T>[] binders)
    {
        TableName = tableName;
        Sql = sql;
        Columns = columns;
        Binders = binders;
    }

    /// <summary>
    /// Plain value columns only, into the table named after T.
    /// </summary>
    public static PreparedInsertPlan<T> Default => s_default ??= Create(typeof(T).Name, false, null);

    /// <summary>
    /// Like Default but with object-typed columns stored as TEXT.
    /// </summary>
    public static PreparedInsertPlan<T> ObjectsAsText => s_objectsAsText ??= Create(typeof(T).Name, true, null);

    public string TableName { get; }

    /// <summary>INSERT INTO table(c1,c2,...) VALUES (?,?,...).</summary>
    public string Sql { get; }

    public IReadOnlyList<string> Columns { get; }

    /// <summary>
    /// The compiled binders, in column order, used to rebind each row.
    /// </summary>
    internal RowBinder<T>[] Binders { get; }

    private static PreparedInsertPlan<T>? s_default;
    private static PreparedInsertPlan<T>? s_objectsAsText;
}

/// <summary>
/// Binds a row's ?n parameters to one column's value directly on the
/// prepared sqlite3_stmt — the type dispatch and expression-tree
/// getter compilation happen once at construction; Bind is just the
/// native calls plus the value read.
/// </summary>
internal abstract class RowBinder<T>
{
    public abstract void Bind(sqlite3_stmt statement, int index, T row);

    /// <summary>
    /// A compiled property reader; when <paramref name="convert"/> is
    /// set, the value is converted to TResult via Expression.Convert.
    /// </summary>
    private static Func<T, TResult> CompileGetter<TResult>(PropertyInfo property, bool convert)
    {
        var row = Expression.Parameter(typeof(T), "row");
        Expression value = Expression.Property(row, property);
        if (convert)
        {
            value = Expression.Convert(value, typeof(TResult));
        }

        return Expression.Lambda<Func<T, TResult>>(value, row).Compile();
    }

    /// <summary>
    /// enum/int/long and floating-point binders share one numeric projection.
    /// Enum conversion uses its underlying type first.
    /// </summary>
    private static Func<T, TNumber?> CompileNumericGetter<TNumber>(
        PropertyInfo property,
        Type valueType,
        bool isNullable) where TNumber : struct
    {
        static Expression ToNumber(Expression value, Type valueType)
        {
            if (valueType.IsEnum)
            {
                // An enum is converted to its underlying type before widening. For example, a
                // byte-backed value 3 becomes (byte)3 and then 3L.
                return Expression.Convert(
                    Expression.Convert(value, Enum.GetUnderlyingType(valueType)),
                    typeof(TNumber));
            }

            return Expression.Convert(value, typeof(TNumber));
        }

        var row = Expression.Parameter(typeof(T), "row");
        var value = Expression.Property(row, property);
        var nullableType = typeof(Nullable<TNumber>);
        Expression projection;
        if (isNullable)
        {
            var hasValue = Expression.Property(value, nameof(Nullable<int>.HasValue));
            var nullableValue = Expression.Property(value, nameof(Nullable<int>.Value));
            // A nullable without a value projects to null, which the binder stores as NULL.
            projection = Expression.Condition(
                hasValue,
                Expression.Convert(ToNumber(nullableValue, valueType), nullableType),
                Expression.Constant(null, nullableType));
        }
        else
        {
            // Non-nullable values are lifted to TNumber? so that every numeric binder shares one
            // getter shape.
            projection = Expression.Convert(ToNumber(value, valueType), nullableType);
        }

        return Expression.Lambda<Func<T, TNumber?>>(projection, row).Compile();
    }

    private static Func<T, long?> CompileBoolGetter(PropertyInfo property, bool isNullable)
    {
        var row = Expression.Parameter(typeof(T), "row");
        var value = Expression.Property(row, property);
        const long truth = 1L;
        const long falsehood = 0L;
        var trueExpression = Expression.Constant(truth, typeof(long?));
        var falseExpression = Expression.Constant(falsehood, typeof(long?));
        Expression projection;
        if (isNullable)
        {
            projection = Expression.Condition(
                Expression.Property(value, nameof(Nullable<bool>.HasValue)),
                Expression.Condition(
                    Expression.Property(value, nameof(Nullable<bool>.Value)),
                    trueExpression,
                    falseExpression),
                Expression.Constant(null, typeof(long?)));
        }
        else
        {
            projection = Expression.Condition(value, trueExpression, falseExpression);
        }

        return Expression.Lambda<Func<T, long?>>(projection, row).Compile();
    }

    public static RowBinder<T>? For(PropertyInfo property, bool includeObjectsAsText)
    {
        var declaredType = property.PropertyType;
        var underlying = Nullable.GetUnderlyingType(declaredType);
        var type = underlying ?? declaredType;
        var isNullable = underlying != null;

        if (type == typeof(string))
        {
            return new TextBinder(CompileGetter<string>(property, false));
        }

        if (type == typeof(DateTime))
        {
            // convert is true only for a plain DateTime property, which lifts the value to
            // DateTime?. A DateTime? property is read as is.
            return new DateTimeBinder(CompileGetter<DateTime?>(property, !isNullable));
        }

        if (type == typeof(bool))
        {
            // Booleans are stored as 0/1; Nullable<bool> without a value
            // is stored as NULL.
            return new IntegerBinder(CompileBoolGetter(property, isNullable));
        }

        if (type == typeof(int) 
            || type == typeof(long) 
            || type.IsEnum)
        {
            // Enum, int and long all bind as 64-bit integers.
            return new IntegerBinder(CompileNumericGetter<long>(property, type, isNullable));
        }

        if (type == typeof(double) 
            || type == typeof(float) 
            || type == typeof(decimal))
        {
            // Decimal values go through double, so digits beyond double precision are not kept.
            return new RealBinder(CompileNumericGetter<double>(property, type, isNullable));
        }

        // Object-typed values are stored as their ToString text when the
        // object-as-TEXT profile is requested.
        if (includeObjectsAsText && type == typeof(object))
        {
            return new ObjectTextBinder(CompileGetter<object>(property, false));
        }

        return null;
    }

    // Scratch for one column value's UTF-8 encoding, reused across every row
    // bound on this thread so a fresh byte[] is not allocated per cell.
    // ThreadStatic because binders are shared across threads.
    [ThreadStatic]
    private static byte[]? s_utf8Scratch;

    // Larger values rent from the shared ArrayPool instead of growing the
    // thread's scratch buffer for the rest of the process.
    private const int MaxRetainedScratchBytes = 64 * 1024;

    protected static void BindText(sqlite3_stmt statement, int index, string text)
    {
        // GetMaxByteCount is a worst case, (length+1)*3. Strings of 21,845 chars or more exceed 64
        // KiB and take the rented path.
        var maxBytes = System.Text.Encoding.UTF8.GetMaxByteCount(text.Length);
        if (maxBytes > MaxRetainedScratchBytes)
        {
            // The rented array may be longer than requested. Only the first byteCount bytes are
            // bound.
            var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(maxBytes);
            try
            {
                var byteCount = System.Text.Encoding.UTF8.GetBytes(text.AsSpan(), rented);
                raw.sqlite3_bind_text(statement, index, rented.AsSpan(0, byteCount));
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(rented);
            }

            return;
        }

        var scratch = s_utf8Scratch;
        if (scratch is null || scratch.Length < maxBytes)
        {
            // The scratch buffer is at least 1024 bytes, so a thread's first short strings do not
            // trigger repeated small reallocations.
            scratch = new byte[Math.Max(maxBytes, 1024)];
            s_utf8Scratch = scratch;
        }

        var byteCountSmall = System.Text.Encoding.UTF8.GetBytes(text.AsSpan(), scratch);
        raw.sqlite3_bind_text(statement, index, scratch.AsSpan(0, byteCountSmall));
    }

    private sealed class TextBinder(Func<T, string?> getter) : RowBinder<T>
    {
        public override void Bind(sqlite3_stmt statement, int index, T row)
        {
            var text = getter(row);
            // An empty string is stored as NULL, so "" and null cannot be told apart when read
            // back.
            if (string.IsNullOrEmpty(text))
            {
                // Null and empty text are both stored as NULL.
                raw.sqlite3_bind_null(statement, index);
                return;
            }

            BindText(statement, index, text);
        }
    }

    private sealed class ObjectTextBinder(Func<T, object?> getter) : RowBinder<T>
    {
        public override void Bind(sqlite3_stmt statement, int index, T row)
        {
            // A ToString result that is null or empty is stored as NULL, the same as a null
            // object.
            var text = getter(row)?.ToString();
            if (string.IsNullOrEmpty(text))
            {
                raw.sqlite3_bind_null(statement, index);
                return;
            }

            BindText(statement, index, text);
        }
    }

    private sealed class IntegerBinder(Func<T, long?> getter) : RowBinder<T>
    {
        public override void Bind(sqlite3_stmt statement, int index, T row)
        {
            var value = getter(row);
            if (value.HasValue)
            {
                raw.sqlite3_bind_int64(statement, index, value.Value);
                return;
            }

            raw.sqlite3_bind_null(statement, index);
        }
    }

    private sealed class RealBinder(Func<T, double?> getter) : RowBinder<T>
    {
        public override void Bind(sqlite3_stmt statement, int index, T row)
        {
            var value = getter(row);
            // NaN is stored as NULL. Infinities are bound as they are.
            if (value.HasValue && !double.IsNaN(value.Value))
            {
                raw.sqlite3_bind_double(statement, index, value.Value);
                return;
            }

            raw.sqlite3_bind_null(statement, index);
        }
    }

    /// <summary>
    /// Stores DateTime values as "yyyy-MM-dd HH:mm:ss" text
    /// (always 19 chars).
    /// </summary>
    private sealed class DateTimeBinder(Func<T, DateTime?> getter) : RowBinder<T>
    {
        private const int DateTimeTextLength = 19;

        public override void Bind(sqlite3_stmt statement, int index, T row)
        {
            var value = getter(row);
            if (!value.HasValue)
            {
                raw.sqlite3_bind_null(statement, index);
                return;
            }

            // The 19 bytes hold the fixed format for years 0001 to 9999. If TryFormat does not
            // fit, the value is stored as NULL instead of being truncated.
            Span<byte> buffer = stackalloc byte[DateTimeTextLength];
            if (!value.Value.TryFormat(
                    buffer,
                    out var written,
                    "yyyy-MM-dd HH:mm:ss".AsSpan(),
                    CultureInfo.InvariantCulture))
            {
                raw.sqlite3_bind_null(statement, index);
                return;
            }

            raw.sqlite3_bind_text(statement, index, buffer[..written]);
        }
    }
}
