// Stand-in for types of the MigSharp migration engine (no registry serves it) that the vendored
// interfaces in 043_DalrotixCore/src/Data/Migsharp name but no file holds. Members: those the
// project and the stand-in Migrator (Migrator.cs beside this file) use.
using System.Data;
using Dalrotix.Core.Data.Migsharp.Core;

namespace Dalrotix.Core.Data.Migsharp
{
	/// <summary>A table created by a migration.</summary>
	public interface ICreatedTable : ICreatedTableBase
	{
	}

	/// <summary>A table that exists in the database.</summary>
	public interface IExistingTable : IExistingTableBase
	{
		IExistingColumnCollection Columns { get; }
	}

	/// <summary>Translates migration commands into the SQL of one platform.</summary>
	public interface IProvider
	{
	}

	/// <summary>A migration found by the importer, with the metadata it was exported with.</summary>
	public sealed record ImportedMigration(IMigration Implementation, IMigrationMetadata Metadata, bool UseModuleNameAsDefaultSchema);

	/// <summary>An aggregate migration (one that stands for all migrations of a module up to its timestamp).</summary>
	public sealed record ImportedAggregateMigration(IMigration Implementation, IAggregateMigrationMetadata Metadata);

	/// <summary>Raised around the execution of a migration step.</summary>
	public sealed class MigrationEventArgs(IMigrationStepMetadata metadata) : EventArgs
	{
		public IMigrationStepMetadata Metadata { get; } = metadata;
	}

	/// <summary>What a migration did, as recorded for validation.</summary>
	public interface IMigrationReport
	{
		string MigrationName { get; }
	}

	public sealed record ProviderInfo(IProvider Provider, IProviderMetadata Metadata);

	public sealed record ConnectionInfo(string ConnectionString, string ProviderInvariantName, bool SupportsTransactions);
}

namespace Dalrotix.Core.Data.Migsharp.Process
{
	/// <summary>A data type a migration uses, as recorded for validation.</summary>
	public sealed record UsedDataType(DbType Type, int Size, int? Scale);
}
