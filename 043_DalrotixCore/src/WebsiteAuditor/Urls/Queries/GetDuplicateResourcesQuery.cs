/*
 * Lists the other resources that share a normalised URL hash and are flagged as duplicate script
 * or stylesheet resources, formatted as display strings. The content type passed in picks which
 * SQL runs. Dapper maps the rows into UrlResource, and each row is then converted into a Resource
 * whose fields are all strings.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class GetDuplicateResourcesQuery : IDatabaseQuery<IEnumerable<GetDuplicateResourcesQuery.Resource>>
{
	/// <summary>
	/// This is a display shape: every field is text, and missing values are replaced with fixed
	/// placeholders rather than left null.
	/// </summary>
	public sealed record Resource
	{
		public string UrlHash { get; set; }
		public string Url { get; set; }
		public string UrlSource { get; set; }
		public string HttpStatus { get; set; }
		public string IncomingResourceReferences { get; set; }
	}

	private readonly long _normalisedUrlHash;
	private readonly ContentType _contentType;

	public GetDuplicateResourcesQuery(long normalisedUrlHash, ContentType contentType)
	{
		_normalisedUrlHash = normalisedUrlHash;
		_contentType = contentType;
	}

	public IEnumerable<Resource> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Javascript selects the DuplicateJsResource variant. Every other content type falls to
		// the DuplicateCssResource variant. Both return rows sorted by Url descending.
		var sql = _contentType == ContentType.Javascript
			? "SELECT UrlHash, Url, UrlSource, HttpStatus, IncomingResourceReferences FROM UrlResource WHERE UrlType IN (3,4) AND ContentType = 6 AND NormalisedUrlHash = @NormalisedUrlHash AND DuplicateJsResource > 0 ORDER BY Url DESC"
			: "SELECT UrlHash, Url, UrlSource, HttpStatus, IncomingResourceReferences FROM UrlResource WHERE UrlType IN (3,4) AND ContentType = 3 AND NormalisedUrlHash = @NormalisedUrlHash AND DuplicateCssResource > 0 ORDER BY Url DESC";

		var results = connection.Query<UrlResource>(
			sql,
			new
			{
				NormalisedUrlHash = _normalisedUrlHash,
				ContentType = _contentType
			},
			transaction)
			.ToList();

		var resources = new List<Resource>();

		foreach (var result in results)
		{
			// A null UrlSource becomes "Not Set", a null HttpStatus becomes "None", and null
			// reference counts become "0". UrlHash is formatted with invariant culture so the
			// digits do not depend on the machine's locale.
			resources.Add(new Resource
			{
				UrlHash = result.UrlHash.ToString(CultureInfo.InvariantCulture),
				Url = result.Url,
				UrlSource = result.UrlSource?.ToString().SplitCamelCase() ?? "Not Set",
				HttpStatus = result.HttpStatus?.ToString() ?? "None",
				IncomingResourceReferences = result.IncomingResourceReferences?.ToString() ?? "0",
			});
		}

		return resources;
	}
}
