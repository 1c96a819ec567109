/*
 * Contracts for changing an existing column: rename it, drop it, or alter its nullability with a
 * DbType, then chain size and default changes on the altered column; columns are looked up by
 * name.
 */
using System.Data;
using Dalrotix.Core.Data.Migsharp.Process;

namespace Dalrotix.Core.Data.Migsharp;

public interface IAlteredColumn
{
	IAlteredColumn OfSize(int size, int? scale);
	IAlteredColumn HavingDefault<T>(T value) where T : struct;
	IAlteredColumn HavingDefault(string value);
}

public interface IExistingColumn
{
	string ColumnName { get; }
	string TableName { get; }
	void Rename(string newName);
	void Drop();
	IAlteredColumn AlterToNullable(DbType dbType);
	IAlteredColumn AlterToNotNullable(DbType dbType);
}

public interface IExistingColumnCollection
{
	IExistingColumn this[string name] { get; }
}
