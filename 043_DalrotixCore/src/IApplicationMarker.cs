namespace Dalrotix.Core;

/// <summary>
/// Marks the assembly that holds the application's controllers; its version is the version
/// recorded on machine information and on each crawl.
/// </summary>
public interface IApplicationMarker
{
}
