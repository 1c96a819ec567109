/*
 * Settings for a database context. ConnectionString starts empty rather than null.
 */
namespace Dalrotix.Data;


public sealed class DatabaseContextOptions
{
	public string ConnectionString { get; set; } = string.Empty;
}
