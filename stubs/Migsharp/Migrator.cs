// Stand-in for the MigSharp migration engine (no registry serves it): Migrator, MigrationOptions and
// DbPlatform as Dalrotix.Core.Data.DatabaseMigrator calls them, SQLite only. As MigSharp did, it
// imports the [MigrationExport] migrations of one module from an assembly, takes each one's
// timestamp from the digits that end its class name, runs those not yet recorded in the MigSharp
// versioning table in timestamp order, each in its own transaction, and records them there.
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Dalrotix.Core.Data.Migsharp.Core;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.Data.Migsharp;

public sealed class DbPlatform(Platform platform, int majorVersion)
{
	public static readonly DbPlatform SQLite3 = new(Platform.SQLite, 3);

	public Platform Platform { get; } = platform;

	public int MajorVersion { get; } = majorVersion;
}

public sealed class MigrationOptions
{
	public List<DbPlatform> SupportedPlatforms { get; } = [DbPlatform.SQLite3];
}

public sealed partial class Migrator : IMigrationImporter
{
	private const string VersioningTable = "MigSharp";

	private readonly string _connectionString;
	private readonly string _moduleName;
	private Assembly? _assembly;

	public Migrator(string connectionString, DbPlatform platform, string moduleName)
	{
		// Only SQLite is accepted here, unlike MigSharp, which can also migrate other databases
		// such as SQL Server and Oracle. Any other platform throws before the connection string
		// and module name are kept.
		if (platform.Platform != Platform.SQLite)
		{
			throw new NotSupportedException($"Only SQLite databases can be migrated, not {platform.Platform}.");
		}

		_connectionString = connectionString;
		_moduleName = moduleName;
	}

	public void MigrateAll(Assembly assembly)
	{
		_assembly = assembly;
		ImportAll(out var migrations, out _);

		using var connection = new SqliteConnection(_connectionString);
		connection.Open();

		using (var create = connection.CreateCommand())
		{
			create.CommandText = $"CREATE TABLE IF NOT EXISTS {VersioningTable} (Timestamp INTEGER NOT NULL, Module TEXT NOT NULL, Tag TEXT NULL, PRIMARY KEY (Timestamp, Module))";
			create.ExecuteNonQuery();
		}

		var executed = new HashSet<long>();
		using (var select = connection.CreateCommand())
		{
			select.CommandText = $"SELECT Timestamp FROM {VersioningTable} WHERE Module = @Module";
			select.Parameters.AddWithValue("@Module", _moduleName);
			using var reader = select.ExecuteReader();
			while (reader.Read())
			{
				executed.Add(reader.GetInt64(0));
			}
		}

		var pending = migrations.Where(m => !executed.Contains(m.Metadata.Timestamp)).OrderBy(m => RunOrder(m.Metadata.Timestamp)).ToList();
		var step = new MigrationStepMetadata(_moduleName, pending.Select(m => m.Metadata).ToList());

		foreach (var migration in pending)
		{
			using var transaction = connection.BeginTransaction();
			var database = new Database(new RuntimeContext(connection, transaction, step));
			migration.Implementation.Up(database);
			database.FlushAddedColumns();

			using (var record = connection.CreateCommand())
			{
				record.Transaction = transaction;
				record.CommandText = $"INSERT INTO {VersioningTable} (Timestamp, Module, Tag) VALUES (@Timestamp, @Module, @Tag)";
				record.Parameters.AddWithValue("@Timestamp", migration.Metadata.Timestamp);
				record.Parameters.AddWithValue("@Module", _moduleName);
				record.Parameters.AddWithValue("@Tag", string.IsNullOrEmpty(migration.Metadata.Tag) ? DBNull.Value : migration.Metadata.Tag);
				record.ExecuteNonQuery();
			}

			transaction.Commit();
		}
	}

	public void ImportAll(out IReadOnlyCollection<ImportedMigration> migrations, out IReadOnlyCollection<ImportedAggregateMigration> aggregateMigrations)
	{
		var assembly = _assembly ?? throw new InvalidOperationException("No assembly to import migrations from.");
		var found = new List<ImportedMigration>();

		foreach (var type in assembly.GetTypes())
		{
			var export = type.GetCustomAttribute<MigrationExportAttribute>();
			if (export is null || type.IsAbstract || !typeof(IMigration).IsAssignableFrom(type) ||
			    !string.Equals(export.ModuleName, _moduleName, StringComparison.Ordinal))
			{
				continue;
			}

			var digits = TrailingDigits().Match(type.Name);
			if (!digits.Success)
			{
				throw new InvalidOperationException($"Migration {type.FullName} has no timestamp at the end of its name.");
			}

			var metadata = new MigrationMetadata(export.Tag, _moduleName, long.Parse(digits.Value, CultureInfo.InvariantCulture));
			found.Add(new ImportedMigration((IMigration)Activator.CreateInstance(type, nonPublic: true)!, metadata, export.UseModuleNameAsDefaultSchema));
		}

		var duplicate = found.GroupBy(m => m.Metadata.Timestamp).FirstOrDefault(g => g.Count() > 1);
		if (duplicate is not null)
		{
			throw new InvalidOperationException($"Module {_moduleName} has several migrations with timestamp {duplicate.Key}.");
		}

		migrations = found;
		aggregateMigrations = [];
	}

	/// <summary>
	/// The older migrations are named by DateTime ticks (635869422141616726 is December 2015), the
	/// newer ones by date (202410118144444133 starts with 2024-10-11), and the newer ones alter the
	/// tables the older ones create; so both kinds run in the order of the time they stand for.
	/// </summary>
	private static (long, long) RunOrder(long timestamp)
	{
		var digits = timestamp.ToString(CultureInfo.InvariantCulture);
		return digits.Length > 8 &&
		       DateTime.TryParseExact(digits[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) &&
		       day.Year is >= 2000 and <= 2100
			? (day.Ticks, long.Parse(digits[8..], CultureInfo.InvariantCulture))
			: (timestamp, 0);
	}

	[GeneratedRegex(@"\d+$")]
	private static partial Regex TrailingDigits();

	private sealed record MigrationMetadata(string Tag, string ModuleName, long Timestamp) : IMigrationMetadata;

	private sealed record MigrationStepMetadata(string ModuleName, IEnumerable<IMigrationMetadata> Migrations) : IMigrationStepMetadata
	{
		public MigrationDirection Direction => MigrationDirection.Up;

		public bool UseModuleNameAsDefaultSchema => false;
	}

	private sealed class SqliteProviderMetadata : IProviderMetadata
	{
		public static readonly SqliteProviderMetadata Instance = new();

		public Platform Platform => Platform.SQLite;
		public int MajorVersion => 3;
		public Driver Driver => Driver.AdoNet;
		public string InvariantName => "Microsoft.Data.Sqlite";
		public bool SupportsTransactions => true;
		public string ParameterExpression => "@p{0}";
		public int MaximumDbObjectNameLength => int.MaxValue;
		public string? EnableAnsiQuotesCommand => null;
		public bool PrefixUnicodeLiterals => false;
	}

	private sealed class CommandExecutor : IDbCommandExecutor
	{
		public void ExecuteNonQuery(IDbCommand command) => command.ExecuteNonQuery();
	}

	private sealed class RuntimeContext(SqliteConnection connection, SqliteTransaction transaction, IMigrationStepMetadata step) : IRuntimeContext
	{
		public IProviderMetadata ProviderMetadata => SqliteProviderMetadata.Instance;
		public IMigrationStepMetadata StepMetadata => step;
		public IDbConnection Connection => connection;
		public IDbTransaction? Transaction => transaction;
		public IDbCommandExecutor CommandExecutor { get; } = new CommandExecutor();

		public IDbCommand CreateCommand()
		{
			var command = connection.CreateCommand();
			command.Transaction = transaction;
			return command;
		}
	}

	/// <summary>
	/// Runs each step at once, in the migration's transaction. Added columns wait until the next
	/// step (or the end of the migration), so that OfSize and HavingDefault can still shape them.
	/// </summary>
	private sealed class Database(RuntimeContext context) : IDatabase, IExistingTableCollection
	{
		private readonly List<AddedColumn> _addedColumns = [];

		public IMigrationContext Context => context;

		public IExistingSchemaCollection Schemata => throw new NotSupportedException("SQLite has no schemas.");

		public IExistingTableCollection Tables => this;

		public void CreateSchema(string schemaName) => throw new NotSupportedException("SQLite has no schemas.");

		public ICreatedTable CreateTable(string tableName, string primaryKeyConstraintName) =>
			throw new NotSupportedException("Create tables with Execute and CREATE TABLE.");

		public void Execute(string query)
		{
			FlushAddedColumns();
			using var command = context.CreateCommand();
			command.CommandText = query;
			try
			{
				command.ExecuteNonQuery();
			}
			// A table created from today's model (CreateTableMigrationsBase) already holds the
			// columns that later migrations add, so on a new database such an ADD COLUMN is done.
			catch (SqliteException ex) when (ex.Message.Contains("duplicate column name", StringComparison.Ordinal)
				&& query.Contains("ADD COLUMN", StringComparison.OrdinalIgnoreCase))
			{
			}
		}

		public void Execute(Action<IRuntimeContext> action)
		{
			FlushAddedColumns();
			action(context);
		}

		IExistingTable IExistingTableCollection.this[string name]
		{
			get
			{
				FlushAddedColumns();
				return Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @Name", name) > 0
					? new ExistingTable(this, name)
					: null!;
			}
		}

		internal void FlushAddedColumns()
		{
			var columns = _addedColumns.ToList();
			_addedColumns.Clear();
			foreach (var column in columns)
			{
				Execute(column.ToSql());
			}
		}

		internal void Add(AddedColumn column) => _addedColumns.Add(column);

		internal long Scalar(string sql, string name)
		{
			using var command = context.CreateCommand();
			command.CommandText = sql;
			var parameter = command.CreateParameter();
			parameter.ParameterName = "@Name";
			parameter.Value = name;
			command.Parameters.Add(parameter);
			return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
		}
	}

	private sealed class ExistingTable(Database database, string tableName) : IExistingTable, IExistingColumnCollection
	{
		public string TableName => tableName;

		public IExistingColumnCollection Columns => this;

		public IExistingTableWithAddedColumn AddNotNullableColumn(string name, DbType type) => Add(name, type, false);

		public IExistingTableWithAddedColumn AddNullableColumn(string name, DbType type) => Add(name, type, true);

		IExistingColumn IExistingColumnCollection.this[string name] =>
			database.Scalar($"SELECT COUNT(*) FROM pragma_table_info('{tableName.Replace("'", "''")}') WHERE name = @Name", name) > 0
				? new ExistingColumn(database, tableName, name)
				: null!;

		private AddedColumn Add(string name, DbType type, bool nullable)
		{
			var column = new AddedColumn(this, name, type, nullable);
			database.Add(column);
			return column;
		}
	}

	private sealed class AddedColumn(ExistingTable table, string name, DbType type, bool nullable) : IExistingTableWithAddedColumn
	{
		private string? _default;

		public string TableName => table.TableName;

		public IExistingTableWithAddedColumn AddNotNullableColumn(string columnName, DbType columnType) => table.AddNotNullableColumn(columnName, columnType);

		public IExistingTableWithAddedColumn AddNullableColumn(string columnName, DbType columnType) => table.AddNullableColumn(columnName, columnType);

		// SQLite keeps values of any length, so a size changes nothing in the column it adds.
		public IExistingTableWithAddedColumn OfSize(int size, int? scale) => this;

		public IExistingTableBase HavingDefault<T>(T value) where T : struct
		{
			_default = value switch
			{
				bool flag => flag ? "1" : "0",
				DateTime or DateTimeOffset or Guid or TimeSpan => Quote(Convert.ToString(value, CultureInfo.InvariantCulture)!),
				IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
				_ => Quote(value.ToString()!)
			};
			return this;
		}

		public IExistingTableBase HavingDefault(string value)
		{
			_default = Quote(value);
			return this;
		}

		// SQLite cannot drop a column default afterwards, so a temporary default stays.
		public IExistingTableBase HavingTemporaryDefault<T>(T value) where T : struct => HavingDefault(value);

		public IExistingTableBase HavingTemporaryDefault(string value) => HavingDefault(value);

		public string ToSql() =>
			$"ALTER TABLE \"{TableName}\" ADD COLUMN \"{name}\" {SqliteType(type)}{(nullable ? " NULL" : " NOT NULL")}{(_default is null ? "" : " DEFAULT " + _default)}";

		private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

		private static string SqliteType(DbType dbType) => dbType switch
		{
			DbType.Boolean or DbType.Byte or DbType.SByte or DbType.Int16 or DbType.Int32 or DbType.Int64
				or DbType.UInt16 or DbType.UInt32 or DbType.UInt64 => "INTEGER",
			DbType.Single or DbType.Double or DbType.Decimal or DbType.Currency or DbType.VarNumeric => "REAL",
			DbType.Date or DbType.DateTime or DbType.DateTime2 or DbType.DateTimeOffset or DbType.Time => "DATETIME",
			DbType.Binary or DbType.Object => "BLOB",
			_ => "TEXT"
		};
	}

	private sealed class ExistingColumn(Database database, string tableName, string columnName) : IExistingColumn
	{
		public string ColumnName => columnName;

		public string TableName => tableName;

		public void Rename(string newName) => database.Execute($"ALTER TABLE \"{tableName}\" RENAME COLUMN \"{columnName}\" TO \"{newName}\"");

		public void Drop() => database.Execute($"ALTER TABLE \"{tableName}\" DROP COLUMN \"{columnName}\"");

		public IAlteredColumn AlterToNullable(DbType dbType) => throw new NotSupportedException("SQLite cannot change a column's type or nullability.");

		public IAlteredColumn AlterToNotNullable(DbType dbType) => throw new NotSupportedException("SQLite cannot change a column's type or nullability.");
	}
}
