/*
 * Converts PuppeteerSharp coverage results into this library's own ChromeCoverageEntry records,
 * copying each URL and each start/end range so callers do not handle PuppeteerSharp types.
 */
using PuppeteerSharp.PageCoverage;

namespace Dalrotix.Core.Chrome;

public static class ChromeCoverageEntryMapper
{
	public static List<ChromeCoverageEntry> Map( CoverageEntry[] entries )
	{
		List<ChromeCoverageEntry> coverages = new( entries.Length );

		foreach ( CoverageEntry entry in entries )
		{
			coverages.Add( Map( entry ) );
		}

		return coverages;
	}

	/// <summary>
	/// Each JavaScript entry goes through the single-entry overload, so only its URL and ranges are
	/// kept.
	/// </summary>
	public static List<ChromeCoverageEntry> Map( JSCoverageEntry[] entries )
	{
		List<ChromeCoverageEntry> coverages = new( entries.Length );

		foreach ( JSCoverageEntry entry in entries )
		{
			coverages.Add( Map( entry ) );
		}

		return coverages;
	}

	public static ChromeCoverageEntry Map( CoverageEntry entry )
	{
		// ToArray below materializes the ranges, so the record holds a fixed array rather than a
		// lazy query over entry.Ranges.
		IEnumerable<ChromeCoverageEntryRange> ranges = entry.Ranges.Select( r => new ChromeCoverageEntryRange() { Start = r.Start, End = r.End } );

		return new()
		{
			Url = entry.Url,
			Ranges = ranges.ToArray()
		};
	}
}

public sealed record ChromeCoverageEntry
{
	public string Url { get; set; }

	public IEnumerable<ChromeCoverageEntryRange> Ranges { get; set; }
}
