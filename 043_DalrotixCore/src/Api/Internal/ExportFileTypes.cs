namespace Dalrotix.Core.Api.Internal;

/// <summary>
/// Centralizes the set of file extensions that may be downloaded, along with
/// the MIME types used when writing the response body.
/// </summary>
public static class ExportFileTypes
{
    /// <summary>
    /// Extensions (with a leading dot, matched case-insensitively) accepted
    /// for exported file downloads.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedDownloadExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".csv",
            ".xlsx",
            ".xls",
            ".pdf",
            ".zip",
            ".sbp",
        };

    /// <summary>
    /// Returns the response <c>Content-Type</c> for a dot-prefixed extension.
    /// Falls back to <c>application/octet-stream</c> for anything outside the
    /// curated set.
    /// </summary>
    public static string MimeFor(string extension) => (extension ?? string.Empty).ToLowerInvariant() switch
    {
        ".csv"  => "text/csv",
        ".pdf"  => "application/pdf",
        ".zip"  => "application/zip",
        ".xls"  => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".sbp"  => "application/octet-stream",
        _       => "application/octet-stream",
    };
}
