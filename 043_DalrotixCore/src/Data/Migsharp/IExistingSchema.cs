using Dalrotix.Core.Data.Migsharp.Process;

namespace Dalrotix.Core.Data.Migsharp;

/// <summary>
/// Schema-scoped counterpart of the Tables and CreateTable members on IDatabase.
/// </summary>
public interface IExistingSchema
{
	/// <summary>
	/// Provides access to existing tables for the schema.
	/// </summary>
	IExistingTableCollection Tables { get; }

	/// <summary>
	/// Creates a new table for the schema.
	/// </summary>
	ICreatedTable CreateTable(string tableName, string primaryKeyConstraintName);

	/// <summary>
	/// Drops an existing schema.
	/// </summary>
	void Drop();
}

public interface IExistingSchemaCollection
{
	/// <summary>
	/// Indexed by schema name.
	/// </summary>
	IExistingSchema this[string name] { get; }
}
