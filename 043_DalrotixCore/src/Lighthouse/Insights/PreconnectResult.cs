namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// The preconnects a page declares and how many of them carried no request.
/// </summary>
public sealed class PreconnectResult
{
	public int PreconnectedOrigins { get; set; }

	/// <summary>
	/// Includes declarations whose URL could not be read as an HTTP(S) origin.
	/// </summary>
	public int UnusedPreconnects { get; set; }
}
