/*
 * Lists the distinct insecure resources referenced by one parent page, chosen by its URL hash, and
 * turns each into display strings. The constructor flag decides whether the Url comes from the
 * joined UrlResource row or from the Resource row itself. In both cases rows are first read into
 * the shared Resource entity and then projected into the nested string-only record.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchInsecureResourcesByUrlIdQuery : IDatabaseQuery<List<FetchInsecureResourcesByUrlIdQuery.Resource>>
{
    private readonly long _urlHash;
    private readonly bool _resourceAnalysis;

    public FetchInsecureResourcesByUrlIdQuery(long urlHash, bool resourceAnalysis)
    {
        _urlHash = urlHash;
        _resourceAnalysis = resourceAnalysis;
    }

    public List<Resource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string query;

        // The inner join drops resources that have no UrlResource row, while the other branch
        // keeps them.
        if (_resourceAnalysis)
        {
            query = @"SELECT DISTINCT u.Url, r.Source
                        FROM Resource r
                        JOIN UrlResource u ON r.UrlHash = u.UrlHash
                        WHERE r.ParentUrlHash = @UrlHash AND r.Insecure = 1";
        }
        else
        {
            query = @"SELECT DISTINCT Url, Source
                    FROM Resource
                    WHERE ParentUrlHash = @UrlHash AND Insecure = 1";
        }
        var resources = connection.Query<Dalrotix.Core.WebsiteAuditor.Resources.Resource>(query, param: new { UrlHash = _urlHash }, transaction: transaction);
        var result = new List<Resource>();

        foreach (var resource in resources)
        {
            // A null Source shows as "Not Set"; otherwise its text is passed through
            // SplitCamelCase.
            result.Add(new Resource { Url = resource.Url, Source = resource.Source?.ToString().SplitCamelCase() ?? "Not Set" });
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
