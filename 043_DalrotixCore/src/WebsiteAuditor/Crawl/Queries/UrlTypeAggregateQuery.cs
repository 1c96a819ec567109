/*
 * Counts UrlResource rows per UrlType, optionally narrowed to one template number, one segment or
 * both, and returns six fixed entries in a set order with readable names. A zero constructor
 * argument means no filter, and the parameterless constructor counts every row. Types missing from
 * the results get a count of 0, and UrlType values outside the six are dropped.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

public class UrlTypeAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
	private readonly int _templateNumber = 0;
	private readonly int _segmentId = 0;

	public UrlTypeAggregateQuery(int templateNumber, int segmentId)
	{
		_templateNumber = templateNumber;
		_segmentId = segmentId;
	}

	public UrlTypeAggregateQuery()
	{
	}

	public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		var sql = $"SELECT UrlType as Name, COUNT(0) as Count FROM {nameof(UrlResource)} ";
		var whereClauses = new List<string>();

		if (_templateNumber != 0)
		{
			whereClauses.Add($" {nameof(UrlResource.TemplateNumber)} = @{nameof(UrlResource.TemplateNumber)} ");
		}

		var segmentsId = string.Empty;
		if (_segmentId != 0)
		{
			// The commas in the pattern make segment 7 match ",7," but not ",17,".
			segmentsId = $"%,{_segmentId},%";
			whereClauses.Add($" {nameof(UrlResource.Segments)} LIKE @SegmentId ");
		}

		// Filters are joined with AND, and WHERE is added only when at least one filter is set.
		if (whereClauses.Count > 0)
		{
			sql += " WHERE " + $"{string.Join(" AND ", whereClauses)} ";
		}

		sql += $" GROUP BY {nameof(UrlResource.UrlType)}";

		var queryResult = connection.Query<PropertyCountItem>(
			sql,
			new { TemplateNumber = _templateNumber, SegmentId = segmentsId },
			transaction,
			true);

		var result = new List<PropertyCountItem>();

		// The SQL returns UrlType as its number in Name, so each lookup compares against the
		// enum's integer value as text.
		var internalUrls = queryResult.FirstOrDefault(s => string.Equals(s.Name, ((int)UrlType.Internal).ToString(), StringComparison.Ordinal))?.Count ?? 0;
		result.Add(new PropertyCountItem
		{
			Name = UrlType.Internal.ToString().SplitCamelCase(),
			Count = internalUrls
		});

		var internalResources = queryResult.FirstOrDefault(s => string.Equals(s.Name, ((int)UrlType.InternalResource).ToString(), StringComparison.Ordinal))?.Count ?? 0;
		result.Add(new PropertyCountItem
		{
			Name = UrlType.InternalResource.ToString().SplitCamelCase(),
			Count = internalResources
		});

		var externalUrls = queryResult.FirstOrDefault(s => string.Equals(s.Name, ((int)UrlType.External).ToString(), StringComparison.Ordinal))?.Count ?? 0;
		result.Add(new PropertyCountItem
		{
			Name = UrlType.External.ToString().SplitCamelCase(),
			Count = externalUrls
		});

		var externalResources = queryResult.FirstOrDefault(s => string.Equals(s.Name, ((int)UrlType.ExternalResource).ToString(), StringComparison.Ordinal))?.Count ?? 0;
		result.Add(new PropertyCountItem
		{
			Name = UrlType.ExternalResource.ToString().SplitCamelCase(),
			Count = externalResources
		});

		var externalAmps = queryResult.FirstOrDefault(s => string.Equals(s.Name, ((int)UrlType.ExternalAmp).ToString(), StringComparison.Ordinal))?.Count ?? 0;
		result.Add(new PropertyCountItem
		{
			Name = UrlType.ExternalAmp.ToString().SplitCamelCase(),
			Count = externalAmps
		});

		var externalHreflangs = queryResult.FirstOrDefault(s => string.Equals(s.Name, ((int)UrlType.ExternalHreflang).ToString(), StringComparison.Ordinal))?.Count ?? 0;
		result.Add(new PropertyCountItem
		{
			Name = UrlType.ExternalHreflang.ToString().SplitCamelCase(),
			Count = externalHreflangs
		});

		return result;
	}
}
