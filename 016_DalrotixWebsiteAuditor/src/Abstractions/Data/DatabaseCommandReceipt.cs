using System;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

/// <summary>
/// Result of attempting to commit a linked command to a database file.
/// </summary>
public readonly record struct DatabaseCommandReceipt(bool Committed, Exception? Error)
{
	/// <summary>
	/// Shared instance, since a successful receipt carries no error.
	/// </summary>
	public static DatabaseCommandReceipt Success { get; } = new(true, null);

	/// <summary>
	/// A failed receipt always carries the exception that caused it.
	/// </summary>
	public static DatabaseCommandReceipt Failed(Exception error) => new(false, error);
}
