/*
 * Loads every ContentExtractionData row whose UrlHash is in the given collection, in one Dapper
 * query. Dapper expands the IN @UrlHashes list parameter into one parameter per hash.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.ContentExtraction.Queries;

public sealed class FetchContentExtractionDataForUrlHashes : IDatabaseQuery<List<ContentExtractionData>>
{
	private readonly IEnumerable<long> _urlHashes;

	public FetchContentExtractionDataForUrlHashes(IEnumerable<long> urlHashes)
	{
		_urlHashes = urlHashes;
	}

	public List<ContentExtractionData> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection
		       .Query<ContentExtractionData>(
			       sql: "SELECT * FROM ContentExtractionData WHERE UrlHash IN @UrlHashes",
			       param: new { UrlHashes = _urlHashes },
			       transaction: transaction
		       )
		       .AsList();
	}
}
