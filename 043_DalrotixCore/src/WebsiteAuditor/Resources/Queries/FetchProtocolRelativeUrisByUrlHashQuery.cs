/*
 * Lists the distinct protocol-relative resources referenced by one parent page as display strings,
 * ordered by Url descending. The constructor flag decides whether the Url comes from the joined
 * UrlResource row or from the Resource row. Rows are read into the shared Resource entity and then
 * projected into the nested record, with readable placeholders for missing values.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchProtocolRelativeUrisByUrlHashQuery : IDatabaseQuery<List<FetchProtocolRelativeUrisByUrlHashQuery.Resource>>
{
    private readonly long _urlHash;
    private readonly bool _resourceAnalysis;

    public FetchProtocolRelativeUrisByUrlHashQuery(long urlHash, bool resourceAnalysis)
    {
        _urlHash = urlHash;
        _resourceAnalysis = resourceAnalysis;
    }

    public List<Resource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string query;

        if (_resourceAnalysis)
        {
            // The inner join leaves out resources with no UrlResource row; the else branch has no
            // join and keeps them.
            query = @"SELECT DISTINCT u.Url, r.Source, r.IsProtocolRelative, r.AltText
                        FROM Resource r
                        JOIN UrlResource u ON r.UrlHash = u.UrlHash
                        WHERE r.ParentUrlHash = @UrlHash AND r.IsProtocolRelative = 1
                        ORDER BY u.Url DESC";
        }
        else
        {
            query = @"SELECT DISTINCT Url, Source, IsProtocolRelative, AltText
                    FROM Resource
                    WHERE ParentUrlHash = @UrlHash AND IsProtocolRelative = 1
                    ORDER BY Url DESC";
        }

        var resources = connection.Query<Dalrotix.Core.WebsiteAuditor.Resources.Resource>(query, param: new { UrlHash = _urlHash }, transaction: transaction);
        var result = new List<Resource>();

        foreach (var resource in resources)
        {
            result.Add(new Resource
            {
                Url = resource.Url,
                Source = resource.Source?.ToString().SplitCamelCase() ?? "Not Set",
                IsProtocolRelative = resource.IsProtocolRelative == true ? "Yes" : "No",
                AltText = resource.AltText.IsNullOrWhiteSpace() ? "Not Set" : resource.AltText,
            });
        }

        return result;
    }

    public sealed record Resource
    {
        public string Url { get; set; }
        public string Source { get; set; }
        public string Insecure { get; set; }
        public string IsProtocolRelative { get; set; }
        public string InHead { get; set; }
        public string AltText { get; set; }
    }
}
