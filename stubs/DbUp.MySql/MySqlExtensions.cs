// Stand-in for the dbup-mysql package (namespace DbUp.MySql), which no registry serves: the calls
// that 023_DalrotixJobSchedulerCommon's DatabaseMigrator makes (DeployChanges.To.MySqlDatabase,
// MySqlTableJournal, EnsureDatabase.For.MySqlDatabase), built on dbup-core and MySql.Data.
using DbUp.Builder;
using DbUp.Engine;
using DbUp.Engine.Output;
using DbUp.Engine.Transactions;
using DbUp.Support;
using MySql.Data.MySqlClient;

namespace DbUp.MySql;

public static class MySqlExtensions
{
	public static UpgradeEngineBuilder MySqlDatabase(this SupportedDatabases supported, string connectionString)
	{
		var schema = new MySqlConnectionStringBuilder(connectionString).Database;
		var builder = new UpgradeEngineBuilder();
		builder.Configure(c => c.ConnectionManager = new MySqlConnectionManager(connectionString));
		builder.Configure(c => c.ScriptExecutor = new MySqlScriptExecutor(() => c.ConnectionManager, () => c.Log, schema,
			() => c.VariablesEnabled, c.ScriptPreprocessors, () => c.Journal));
		builder.Configure(c => c.Journal = new MySqlTableJournal(() => c.ConnectionManager, () => c.Log, schema, "schemaversions"));
		return builder;
	}

	/// <summary>Creates the connection string's database unless it exists.</summary>
	public static void MySqlDatabase(this SupportedDatabasesForEnsureDatabase supported, string connectionString)
	{
		var builder = new MySqlConnectionStringBuilder(connectionString);
		var database = builder.Database;
		builder.Database = string.Empty;

		using var connection = new MySqlConnection(builder.ConnectionString);
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = $"CREATE DATABASE IF NOT EXISTS `{database.Replace("`", "``")}`";
		command.ExecuteNonQuery();
	}
}

/// <summary>
/// Each script goes to the server as one command, and DELIMITER lines are not handled; the real
/// dbup-mysql connection manager splits a script into separate commands and follows DELIMITER
/// changes.
/// </summary>
public sealed class MySqlConnectionManager(string connectionString)
	: DatabaseConnectionManager(new DelegateConnectionFactory(_ => new MySqlConnection(connectionString)))
{
	// MySql.Data runs all statements of a script in one command.
	public override IEnumerable<string> SplitScriptIntoCommands(string scriptContents) => [scriptContents];
}

public sealed class MySqlObjectParser() : SqlObjectParser("`", "`");

public sealed class MySqlScriptExecutor(Func<IConnectionManager> connectionManager, Func<IUpgradeLog> log, string schema,
	Func<bool> variablesEnabled, IEnumerable<IScriptPreprocessor> scriptPreprocessors, Func<IJournal> journal)
	: ScriptExecutor(connectionManager, new MySqlObjectParser(), log, schema, variablesEnabled, scriptPreprocessors, journal)
{
	protected override string GetVerifySchemaSql(string schema) => $"CREATE SCHEMA IF NOT EXISTS {QuoteSqlObjectName(schema)}";

	protected override void ExecuteCommandsWithinExceptionHandler(int index, SqlScript script, Action executeCommand)
	{
		try
		{
			executeCommand();
		}
		catch (MySqlException exception)
		{
			Log().LogError(exception, "MySql exception in script {0}, command {1}: {2}", script.Name, index, exception.Message);
			throw;
		}
	}
}

public sealed class MySqlTableJournal(Func<IConnectionManager> connectionManager, Func<IUpgradeLog> logger, string schema, string table)
	: TableJournal(connectionManager, logger, new MySqlObjectParser(), schema, table)
{
	protected override string GetInsertJournalEntrySql(string scriptName, string applied) =>
		$"INSERT INTO {FqSchemaTableName} (ScriptName, Applied) VALUES ({scriptName}, {applied})";

	protected override string GetJournalEntriesSql() => $"SELECT ScriptName FROM {FqSchemaTableName} ORDER BY ScriptName";

	protected override string CreateSchemaTableSql(string quotedPrimaryKeyName) =>
		$"CREATE TABLE {FqSchemaTableName} (SchemaVersionId INT NOT NULL AUTO_INCREMENT, ScriptName VARCHAR(255) NOT NULL, Applied TIMESTAMP NOT NULL, CONSTRAINT {quotedPrimaryKeyName} PRIMARY KEY (SchemaVersionId))";
}
