/*
 * Loads the resources referenced by one parent page, identified by its URL hash, and turns each
 * row into display strings. The SQL joins Resource rows whose ParentUrlHash matches to their
 * UrlResource details, removes duplicate rows and sorts by file size, largest first. Execute then
 * maps each row into the nested Resource record, substituting "Not Set" for missing values.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchResourcesForUrlQuery : IDatabaseQuery<List<FetchResourcesForUrlQuery.Resource>>
{
    private readonly long _urlHash;

    public FetchResourcesForUrlQuery(long urlHash)
    {
        _urlHash = urlHash;
    }

    public List<Resource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = @"SELECT DISTINCT u.Id, u.Url, u.Protocol, u.ContentType, u.HttpContentType, u.HttpStatusDescription, u.FileByteSize, u.TimeToFirstByte, u.LastModified, u.IsMinified, u.IsScaledImage, u.IncomingResourceReferences
                        FROM Resource r
                        LEFT JOIN UrlResource u ON r.UrlHash = u.UrlHash
                        WHERE r.ParentUrlHash = @UrlHash
                        ORDER BY u.FileByteSize DESC";

        // Rows are read into the shared UrlResource type, so only the selected columns are filled;
        // the caller's transaction is passed through.
        var result = connection.Query<Urls.UrlResource>(sql, new { UrlHash = _urlHash }, transaction);

        // Select and ToList keep the SQL order. For example, FileByteSize 120 becomes "120kB" and
        // a null IsMinified becomes "Not Set". TimeToFirstByte uses the invariant culture, so 0.5
        // reads "0.5" in any locale, while LastModified is formatted with the current culture.
        return result.Select(x => new Resource()
        {
            Url = x.Url,
            HttpStatusDescription = x.HttpStatusDescription,
            HttpContentType = x.HttpContentType,
            FileByteSize = x.FileByteSize != null ? $"{x.FileByteSize}kB" : "Not Set",
            TimeToFirstByte = x.TimeToFirstByte?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "Not Set",
            LastModified = x.LastModified?.ToString() ?? "Not Set",
            ContentType = x.ContentType.ToString().SplitCamelCase(),
            Protocol = x.Protocol,
            IncomingResourceReferences = x.IncomingResourceReferences ?? 0,
            IsMinified = x.IsMinified is null ? "Not Set" : x.IsMinified.Value ? "Yes" : "No",
            IsScaledImage = x.IsScaledImage is null ? "Not Set" : x.IsScaledImage.Value ? "Yes" : "No"
        }).ToList();
    }

    /// <summary>
    /// Every field except IncomingResourceReferences is a preformatted string, so the record needs
    /// no further formatting for display.
    /// </summary>
    public sealed record Resource
    {
        public string Url { get; set; }
        public string HttpStatusDescription { get; set; }
        public string ContentType { get; set; }
        public string HttpContentType { get; set; }
        public string FileByteSize { get; set; }
        public string TimeToFirstByte { get; set; }
        public string LastModified { get; set; }
        public string IsMinified { get; set; }
        public string IsScaledImage { get; set; }
        public int IncomingResourceReferences { get; set; }
        public string Protocol { get; set; }
    }
}
