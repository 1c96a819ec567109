namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

/// <summary>
/// Composite key for tracking duplicate content, combining the hash of content, the target language and
/// the type of content.
/// </summary>
/// <param name="Hash">The hash of the content.</param>
/// <param name="HrefLang">The (sanitised) target language.</param>
/// <param name="Type">The type of content.</param>
public readonly record struct ContentHashKey(
    long Hash,
    string HrefLang,
    ContentHashType Type
);
