/*
 * Driver kind plus provider metadata: platform, version, invariant name, transaction support,
 * parameter syntax, name-length limit and literal quoting options.
 */
namespace Dalrotix.Core.Data.Migsharp;

public enum Driver
{
	AdoNet,
	Odbc
}

public interface IProviderMetadata
{
	Platform Platform { get; }
	int MajorVersion { get; }
	Driver Driver { get; }
	string InvariantName { get; }
	bool SupportsTransactions { get; }
	string ParameterExpression { get; }
	int MaximumDbObjectNameLength { get; }
	string? EnableAnsiQuotesCommand { get; }
	bool PrefixUnicodeLiterals { get; }
}
