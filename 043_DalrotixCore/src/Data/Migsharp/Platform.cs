namespace Dalrotix.Core.Data.Migsharp;

/// <summary>
/// Defines an enumeration of supported platforms.
/// </summary>
public enum Platform
{
	/// <summary>
	/// SqlServer is zero, so a default Platform is SqlServer.
	/// </summary>
	SqlServer,
	MySql,
	Oracle,
	SQLite,
	Teradata
}
