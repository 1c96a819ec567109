namespace Dalrotix.Core.Data.Migsharp;

/// <summary>
/// This is the object passed to IMigration.Up and IReversibleMigration.Down for every schema
/// change.
/// </summary>
public interface IDatabase
{
	/// <summary>
	/// This interface provides access to design-time information such as the selected provider and whether or not internal tables are being ignored.
	/// </summary>
	IMigrationContext Context
	{
		get;
	}

	/// <summary>
	/// Provides access to existing schemata.
	/// </summary>
	IExistingSchemaCollection Schemata
	{
		// Indexed by schema name through IExistingSchemaCollection.
		get;
	}

	/// <summary>
	/// Creates a new database schema of the specified name.
	/// </summary>
	void CreateSchema(string schemaName);


	/// <summary>
	/// Provides access to existing tables.
	/// </summary>
	IExistingTableCollection Tables { get; }

	/// <summary>
	/// Creates a new table based on the specified parameters.
	/// </summary>
	ICreatedTable CreateTable(string tableName, string primaryKeyConstraintName);

	/// <summary>
	/// Executes the specified query.
	/// </summary>
	void Execute(string query);

	/// <summary>
	/// Executes the specified action passing in the runtime context.
	/// </summary>
	void Execute(Action<IRuntimeContext> action);
}
