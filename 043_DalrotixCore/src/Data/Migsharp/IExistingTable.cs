/*
 * Fluent contract for adding columns to an existing table; adding a column returns a builder for
 * size and defaults, which hands back the table-level interface.
 */
using System.Data;

namespace Dalrotix.Core.Data.Migsharp;

public interface IExistingTableBase
{
	string TableName { get; }
	IExistingTableWithAddedColumn AddNotNullableColumn(string name, DbType type);
	IExistingTableWithAddedColumn AddNullableColumn(string name, DbType type);
}

public interface IExistingTableWithAddedColumn : IExistingTableBase
{
	IExistingTableWithAddedColumn OfSize(int size, int? scale);
	/// <summary>
	/// Setting a default ends the column chain by returning IExistingTableBase, while OfSize keeps
	/// the chain open.
	/// </summary>
	IExistingTableBase HavingDefault<T>(T value) where T : struct;
	IExistingTableBase HavingDefault(string value);
	IExistingTableBase HavingTemporaryDefault<T>(T value) where T : struct;
	IExistingTableBase HavingTemporaryDefault(string value);
}

public interface IExistingTableCollection
{
	IExistingTable this[string name] { get; }
}
