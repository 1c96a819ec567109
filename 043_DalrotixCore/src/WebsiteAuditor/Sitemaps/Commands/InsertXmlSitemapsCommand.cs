/*
 * Flattens a tree of extracted sitemaps, in which index sitemaps hold child sitemaps, and inserts
 * every node as its own XmlSitemap row. Execute first calls ExtractSitemaps. It stamps each node
 * with the crawl id and its child count, and below the top level with its parent's URL hash.
 * Execute then inserts the flat list in batches of 500 within the caller's transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;

/// <summary>
/// Inserts <see cref="ExtractedXmlSitemap"/> into Database table.
/// </summary>
public sealed class InsertXmlSitemapsCommand : DatabaseCommandBase
{
	readonly long _websiteAuditCrawlId;
	readonly List<ExtractedXmlSitemap> _xmlSitemaps;

	public InsertXmlSitemapsCommand(long websiteAuditCrawlId, List<ExtractedXmlSitemap> xmlSitemaps)
	{
		_websiteAuditCrawlId = websiteAuditCrawlId;
		_xmlSitemaps = xmlSitemaps;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// A parent hash of 0 marks the top level, so top-level sitemaps keep the
		// ParentSitemapUrlHash they already carry.
		var extractedSitemaps = ExtractSitemaps(_xmlSitemaps, 0);

		if (extractedSitemaps.Count == 0)
		{
			return;
		}

		var sql = SqliteSqlBuilder.InsertWithRowId<XmlSitemap>();

		for (var i = 0; i < extractedSitemaps.Count; i += 500)
		{
			// For 1,200 sitemaps the batches hold 500, 500 and 200 items, and Dapper runs the
			// insert once for each item of a list.
			var bulk = extractedSitemaps.Skip(i).Take(500).ToList();

			if (bulk.Count == 1)
			{
				connection.Execute(sql, bulk[0], transaction);
			}
			else
			{
				connection.Execute(sql, bulk, transaction);
			}
		}
	}

	List<ExtractedXmlSitemap> ExtractSitemaps(List<ExtractedXmlSitemap> xmlSitemaps, long parentUrlHash)
	{
		var list = new List<ExtractedXmlSitemap>();

		foreach (var xmlSitemap in xmlSitemaps)
		{
			xmlSitemap.WebsiteAuditCrawlId = _websiteAuditCrawlId;
			xmlSitemap.SitemapsCount = xmlSitemap.Sitemaps.Count;

			if (parentUrlHash != 0)
			{
				xmlSitemap.ParentSitemapUrlHash = parentUrlHash;
			}

			if (xmlSitemap.Sitemaps.HasItems())
			{
				// Children are added before their parent, so in the flat list each parent comes
				// after all of its descendants.
				list.AddRange(ExtractSitemaps(xmlSitemap.Sitemaps, xmlSitemap.SitemapUrlHash));
			}

			list.Add(xmlSitemap);
		}

		return list;
	}
}
