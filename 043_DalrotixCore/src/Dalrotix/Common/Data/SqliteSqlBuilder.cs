using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Dalrotix.Common.Data;

/// <summary>
/// Builds SQLite statements from the shape of a class: the table is named after the class and has
/// one column per public readable property of a plain value type (string, number, bool, enum,
/// DateTime, byte[] and their nullable forms) that carries no [MigrationIgnore]. "Id" is the
/// row key. Statements bind Dapper parameters named after the properties (@Name), except
/// BulkInsert, which writes the values into the text. Built statements are cached per type until
/// Clear.
/// </summary>
public class SqliteSqlBuilder
{
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    protected SqliteSqlBuilder()
    {
    }

    /// <summary>
    /// True for a property that no statement stores: one marked [MigrationIgnore].
    /// </summary>
    public static bool IgnoreProperty(PropertyInfo property)
    {
        return property.IsDefined(typeof(MigrationIgnoreAttribute), inherit: true);
    }

    public static void Clear() => Cache.Clear();

    /// <summary>CREATE TABLE IF NOT EXISTS with an auto-increment integer Id key.</summary>
    public static string CreateTable<T>() => Cached<T>("CreateTable", () => BuildCreateTable(typeof(T), autoIncrement: true));

    /// <summary>CREATE TABLE IF NOT EXISTS with an integer Id key that reuses free row ids.</summary>
    public static string CreateTableWithNoAutoIncrement<T>() => Cached<T>("CreateTableNoAuto", () => BuildCreateTable(typeof(T), autoIncrement: false));

    /// <summary>INSERT of every column but Id.</summary>
    public static string Insert<T>() => Cached<T>("Insert", () => BuildInsert(typeof(T), includeId: false));

    /// <summary>INSERT of every column including Id, to keep a given row id.</summary>
    public static string InsertWithId<T>() => Cached<T>("InsertWithId", () => BuildInsert(typeof(T), includeId: true));

    /// <summary>INSERT of every column but Id, returning the new row id as a scalar.</summary>
    public static string InsertWithRowId<T>() => Cached<T>("InsertWithRowId", () => BuildInsert(typeof(T), includeId: false) + "; SELECT last_insert_rowid();");

    /// <summary>UPDATE of every column but Id and the excluded ones, for the row WHERE Id = @Id.</summary>
    public static string Update<T>(List<string>? excludeColumns = null) =>
        Cached<T>("Update:" + ExcludeKey(excludeColumns), () => BuildUpdate(typeof(T), excludeColumns, setId: false));

    /// <summary>As Update, but the SET list also writes Id back.</summary>
    public static string UpdateWithId<T>(List<string>? excludeColumns = null) =>
        Cached<T>("UpdateWithId:" + ExcludeKey(excludeColumns), () => BuildUpdate(typeof(T), excludeColumns, setId: true));

    /// <summary>
    /// One INSERT (INSERT OR IGNORE when <paramref name="orIgnore"/>) of all rows, the values
    /// written as SQL literals (text quoted, bools as 1/0, DateTime as "yyyy-MM-dd HH:mm:ss").
    /// Id is left for SQLite to assign. Empty when there are no rows.
    /// </summary>
    public static string BulkInsert<T>(IEnumerable<T> items, bool orIgnore = true)
    {
        var columns = Columns(typeof(T)).Where(p => !IsId(p)).ToArray();
        var sql = new StringBuilder();
        foreach (var item in items)
        {
            if (item is null)
            {
                continue;
            }

            sql.Append(sql.Length == 0 ? Header() : ",\n").Append('(');
            for (var i = 0; i < columns.Length; i++)
            {
                if (i > 0)
                {
                    sql.Append(',');
                }

                AppendLiteral(sql, columns[i].GetValue(item));
            }
            sql.Append(')');
        }

        return sql.Length == 0 ? string.Empty : sql.Append(';').ToString();

        string Header() => $"INSERT {(orIgnore ? "OR IGNORE " : string.Empty)}INTO '{typeof(T).Name}' ({string.Join(",", columns.Select(c => c.Name))}) VALUES\n";
    }

    private static string Cached<T>(string kind, Func<string> build) => Cache.GetOrAdd(typeof(T).FullName + "|" + kind, _ => build());

    private static string ExcludeKey(List<string>? excludeColumns) => excludeColumns is null ? string.Empty : string.Join(",", excludeColumns);

    private static bool IsId(PropertyInfo property) => string.Equals(property.Name, "Id", StringComparison.Ordinal);

    private static IEnumerable<PropertyInfo> Columns(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && !IgnoreProperty(p) && ColumnType(p.PropertyType) != null);
    }

    /// <summary>The SQLite column type of a plain value type, or null for any other type.</summary>
    private static string? ColumnType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string) || type == typeof(DateTime))
        {
            return "TEXT";
        }

        if (type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
        {
            return "INTEGER";
        }

        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
        {
            return "REAL";
        }

        return type == typeof(byte[]) ? "BLOB" : null;
    }

    private static string BuildCreateTable(Type type, bool autoIncrement)
    {
        var sql = new StringBuilder();
        sql.Append("CREATE TABLE IF NOT EXISTS '").Append(type.Name).Append("' (");
        var first = true;
        foreach (var property in Columns(type))
        {
            if (!first)
            {
                sql.Append(", ");
            }

            first = false;
            sql.Append('\'').Append(property.Name).Append("'\t");
            sql.Append(IsId(property) ? (autoIncrement ? "INTEGER PRIMARY KEY AUTOINCREMENT" : "INTEGER PRIMARY KEY") : ColumnType(property.PropertyType));
        }

        return sql.Append(");").ToString();
    }

    private static string BuildInsert(Type type, bool includeId)
    {
        var columns = Columns(type).Where(p => includeId || !IsId(p)).Select(p => p.Name).ToArray();
        return $"INSERT INTO '{type.Name}' ({string.Join(",", columns)}) VALUES ({string.Join(",", columns.Select(c => "@" + c))})";
    }

    private static string BuildUpdate(Type type, List<string>? excludeColumns, bool setId)
    {
        var assignments = Columns(type)
            .Where(p => (setId || !IsId(p)) && (excludeColumns == null || !excludeColumns.Contains(p.Name)))
            .Select(p => $"{p.Name} = @{p.Name}");
        return $"UPDATE '{type.Name}' SET {string.Join(",", assignments)} WHERE Id = @Id";
    }

    private static void AppendLiteral(StringBuilder sql, object? value)
    {
        switch (value)
        {
            case null:
                sql.Append("NULL");
                break;
            case string text:
                sql.Append('\'').Append(text.Replace("'", "''")).Append('\'');
                break;
            case bool flag:
                sql.Append(flag ? '1' : '0');
                break;
            case DateTime date:
                sql.Append('\'').Append(date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\'');
                break;
            case byte[] bytes:
                sql.Append("X'").Append(Convert.ToHexString(bytes)).Append('\'');
                break;
            case Enum e:
                sql.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                break;
            case double d:
                sql.Append(d.ToString("R", CultureInfo.InvariantCulture));
                break;
            case float f:
                sql.Append(f.ToString("R", CultureInfo.InvariantCulture));
                break;
            default:
                sql.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }
}
