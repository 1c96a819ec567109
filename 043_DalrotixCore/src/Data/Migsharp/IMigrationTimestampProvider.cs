namespace Dalrotix.Core.Data.Migsharp;
/// <summary>
/// Provides timestamps for migrations.
/// </summary>
public interface IMigrationTimestampProvider
{
	/// <summary>
	/// Gets the timestamp for a particular migration.
	/// </summary>
	/// <param name="migration">The migration type.</param>
	/// <returns>The timestamp.</returns>
	long GetTimestamp(Type migration);
}

/// <summary>
/// Carries only a module name, the same key as ModuleName on migration metadata.
/// </summary>
public interface IMigrationTimestampProviderExportMetadata
{
	string ModuleName { get; }
}
