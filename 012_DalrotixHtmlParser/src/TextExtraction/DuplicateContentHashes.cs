namespace Dalrotix.HtmlParser.TextExtraction;

/// <summary>
/// Hashes that find pages with the same (or nearly the same) content. A null hash means the part
/// was empty or not checked.
/// </summary>
public sealed class DuplicateContentHashes
{
    public long? BodyHash { get; set; }
    public long? ContentHash { get; set; }
    public long? TitleHash { get; set; }
    public long? MetaDescriptionHash { get; set; }
    public long? Header1Hash { get; set; }
    public long? HtmlHash { get; set; }

    /// <summary>
    /// MinHash signature as comma-separated unsigned integers, for near-duplicate detection.
    /// </summary>
    public string MinHash { get; set; }
}
