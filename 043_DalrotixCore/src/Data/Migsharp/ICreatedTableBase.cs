/*
 * Fluent contract for defining a new table: each column method returns a column-scoped builder
 * that still exposes the table methods, so column definitions chain.
 */
using System.Data;

namespace Dalrotix.Core.Data.Migsharp;

public interface ICreatedTableBase
{
	string TableName { get; }
	ICreatedTableWithAddedColumn WithPrimaryKeyColumn(string columnName, DbType type);
	ICreatedTableWithAddedColumn WithNotNullableColumn(string columnName, DbType type);
	ICreatedTableWithAddedColumn WithNullableColumn(string columnName, DbType type);
	ICreatedTableWithAddedColumn WithRowVersionColumn(string columnName);
}

/// <summary>
/// Modifiers on this interface configure the column named by ColumnName.
/// </summary>
public interface ICreatedTableWithAddedColumn : ICreatedTableBase
{
	string ColumnName { get; }
	ICreatedTableWithAddedColumn OfSize(int size, int? scale);
	ICreatedTableWithAddedColumn Unique(string constraintName);
	ICreatedTableWithAddedColumn AsIdentity();
	/// <summary>
	/// Defaults are limited to value types or a string.
	/// </summary>
	ICreatedTableWithAddedColumn HavingDefault<T>(T value) where T : struct;
	ICreatedTableWithAddedColumn HavingDefault(string value);
}
