/*
 * Returns every Spelling row recorded for a URL hash. Unlike the single-row lookups, it yields an
 * empty sequence rather than null when none exist, and applies no ordering.
 */
using Dapper;
using Dalrotix.Core.SpellCheck;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class GetUrlSpellingResultQuery : IDatabaseQuery<IEnumerable<Spelling>>
{
	private readonly long _urlHash;

	public GetUrlSpellingResultQuery(long urlHash)
	{
		_urlHash = urlHash;
	}

	public IEnumerable<Spelling> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.Query<Spelling>(
			"SELECT * FROM Spelling WHERE UrlHash = @UrlHash",
			new { UrlHash = _urlHash },
			transaction
		);
	}
}
