using Dalrotix.Core.Data.Migsharp.Process;

namespace Dalrotix.Core.Data.Migsharp;

/// <summary>
/// An enumeration of legal migration directions.
/// </summary>
public enum MigrationDirection
{
	/// <summary>
	/// Up is zero, so a default direction is Up.
	/// </summary>
	Up, Down
}
