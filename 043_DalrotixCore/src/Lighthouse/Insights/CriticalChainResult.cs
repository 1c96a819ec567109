namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// The outcome of the critical-chain walk.
/// </summary>
public sealed class CriticalChainResult
{
	/// <summary>
	/// Counts the document, so 1 means nothing critical hung off it.
	/// </summary>
	public int LongestChainDepth { get; set; }

	/// <summary>
	/// Null when no chain could be timed.
	/// </summary>
	public double? LongestChainMs { get; set; }

	public int CriticalRequests { get; set; }

	/// <summary>
	/// True when the depth is 2 or more.
	/// </summary>
	public bool Fail { get; set; }
}
