/*
 * Plain data holder for a frame's URL, with an optional reason and id.
 */
namespace Dalrotix.Core.Chrome;

public class ChromeFrame
{
	public string Url { get; set; } = string.Empty;

	public string? Reason { get; set; }

	public string? Id { get; set; }
}
