/*
 * Exposes a settable database path string on whatever type holds it.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabasePath
{
	public string DatabasePath { get; set; }
}
