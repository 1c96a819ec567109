/*
 * Record holding a Chrome version string plus correct and installed flags.
 */
namespace Dalrotix.Core.Chrome;

internal sealed record ChromeBuildVersion
{
	public string? Version { get; set; }

	public bool Correct { get; set; }

	public bool Installed { get; set; }
}
