/*
 * Holds a connection string as a settable configuration value.
 */
namespace Dalrotix.Upgrade;

public sealed class UpgraderOptions
{
	public string ConnectionString { get; set; }
}
