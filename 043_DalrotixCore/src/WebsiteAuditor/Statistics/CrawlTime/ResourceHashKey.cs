namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

/// <summary>
/// Composite key for tracking exact duplicate resources.
/// This key combines multiple attributes to identify truly duplicate resources with similar URLs.
/// Only resources with identical values for all four fields are considered duplicates.
/// </summary>
/// <param name="ResponseBodyHash">Hash of the response body content</param>
/// <param name="FileByteSize">Size of the file in bytes</param>
/// <param name="NormalisedUrlHash">Hash of the normalised URL (without scheme, query, fragment)</param>
/// <param name="ContentType">Content type of the resource</param>
public readonly record struct ResourceHashKey(
    long ResponseBodyHash,
    decimal FileByteSize,
    long NormalisedUrlHash,
    Dalrotix.Core.Http.ContentType ContentType
);
