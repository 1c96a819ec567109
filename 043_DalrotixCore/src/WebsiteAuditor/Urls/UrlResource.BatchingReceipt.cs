/*
 * Immutable record carrying a batch's URL hashes, commit flag and error.
 */
using System;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

/// <summary>
/// Record equality compares UrlHashes by array reference, not by element contents.
/// </summary>
public sealed record UrlResourceBatchReceipt(long[] UrlHashes, bool Committed, Exception Error);
