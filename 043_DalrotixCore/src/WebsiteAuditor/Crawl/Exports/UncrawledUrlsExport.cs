/*
 * Builds a CSV of URLs the crawl did not fetch, drawn from three sources in order: disallowed
 * URLs, pages still scheduled to crawl, and sitemap URLs. Export, ExportToString and
 * ExportToStream all pass through WriteData, which reports progress and calls AddUrlData. Each
 * source is read in id windows of PageSize width, so a whole table is never fetched in one query.
 * Export returns an existing file at the generated path as it is, without rewriting it.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Uncrawled;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.IO;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Exports;

public class UncrawledUrlsExport : CsvExportBase
{
	private readonly WebsiteAuditCrawl _websiteAuditCrawl;
	private readonly IProcessDatabaseSession _databaseSession;

	public UncrawledUrlsExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
	{
		_websiteAuditCrawl = websiteAuditCrawl;
		_databaseSession = databaseSession;
	}

	public override string Export()
	{
		var fileName = GenerateReportExportFilePath(WebsiteAuditCrawl, "uncrawled");
		if (!File.Exists(fileName))
		{
			try
			{
				// A failed write deletes the partial file, so a later Export does not return it as
				// finished, and then rethrows.
				WriteFile(fileName, WriteData);
			}
			catch
			{
				File.Delete(fileName);
				throw;
			}
		}

		return fileName;
	}

	public override string ExportToString()
	{
		return WriteToString(WriteData);
	}

	public override StreamReader ExportToStream()
	{
		return WriteToStream(WriteData);
	}

	public void WriteData(TextWriter writer)
	{
		try
		{
			IncrementStep();
			SendMessage("Building Uncrawled URLs Export", 1,100);
			AddUrlData(writer);
			SendMessage("Uncrawled URLs Export Complete", 100, 100);
		}
		catch
		{
			throw;
		}
	}

	private void AddUrlData(TextWriter writer)
	{
		var urlCounts = _databaseSession.Query(new UncrawledUrlsCountQuery(_websiteAuditCrawl));
		// When there are no uncrawled URLs, the output stays empty, without even the header row.
		if (urlCounts.Total == 0)
		{
			return;
		}

		// The header columns match the URL, Source and Reason fields written for each row below.
		WriteString(writer, "URL", true);
		WriteString(writer, "Source", true);
		WriteString(writer, "Reason", true);
		
		StartNewRow(writer);

		SendMessage("Saving Uncrawled Disallowed URLs", 10, 100);
		WriteDisallowedUrlResources(writer);

		SendMessage("Saving Uncrawled Scheduled URLs", 50, 100);
		WriteScheduledUrls(writer);

		SendMessage("Saving Uncrawled Sitemap URLs", 70, 100);
		WriteSitemapUrls(writer);
	}

	private void WriteDisallowedUrlResources(TextWriter writer)
	{
		var maxId = _databaseSession.Query(new DisallowedUrlsMaxIdQuery());
		// A zero max or min id is treated as an empty table, and the section is skipped.
		if (maxId == 0)
		{
			return;
		}

		var lowerBounds = _databaseSession.Query(new DisallowedUrlsMinIdQuery());
		if (lowerBounds == 0)
		{
			return;
		}

		var minId = lowerBounds;
		var maxIndex = minId + PageSize;

		// Walks windows that start at minId and are PageSize wide. An empty window ends the loop
		// only once its upper edge reaches maxId, so gaps in the ids are stepped over. For
		// example, with min 1, PageSize 1000 and max 2500, it reads windows ending at 1001, 2001
		// and 3001, then stops on the empty one ending at 4001.
		while (true)
		{
			var nextIndex = maxIndex;
			var disallowedUrls = _databaseSession
				.Query(new FetchDisallowedUrlsQuery(minId, maxIndex));

			minId = maxIndex;
			maxIndex = minId + PageSize;

			if (!disallowedUrls.HasItems())
			{
				if (nextIndex >= maxId)
				{
					break;
				}

				continue;
			}

			foreach (var disallowedUrl in disallowedUrls)
			{
				WriteString(writer, disallowedUrl.Url, false);
				WriteString(writer, disallowedUrl.Source, true);
				WriteString(writer, disallowedUrl.Reason, true);
				StartNewRow(writer);
			}
		}
	}

    private void WriteScheduledUrls(TextWriter writer)
    {
	    var maxId = _databaseSession.Query(new PageToCrawlMaxIdQuery());
	    if (maxId == 0)
	    {
		    return;
	    }

	    var lowerBounds = _databaseSession.Query(new PageToCrawlMinIdQuery());
	    if (lowerBounds == 0)
	    {
		    return;
	    }

	    var minId = lowerBounds;
	    var maxIndex = minId + PageSize;

	    while (true)
	    {
		    var nextIndex = maxIndex;
		    var results = _databaseSession
			    .Query(new FetchPageToCrawlUrlsQuery(minId, maxIndex, _websiteAuditCrawl.StoppedReason));

		    minId = maxIndex;
		    maxIndex = minId + PageSize;

		    if (!results.HasItems())
		    {
			    if (nextIndex >= maxId)
			    {
				    break;
			    }

			    continue;
		    }

		    foreach (var urls in results)
		    {
			    WriteString(writer, urls.Url, false);
			    WriteString(writer, urls.Source, true);
			    WriteString(writer, urls.Reason, true);
			    StartNewRow(writer);
		    }
	    }
    }

    private void WriteSitemapUrls(TextWriter writer)
    {
	    var maxId = _databaseSession.Query(new SitemapUrlsMaxIdQuery());
	    if (maxId == 0)
	    {
		    return;
	    }

	    var lowerBounds = _databaseSession.Query(new SitemapUrlsMinIdQuery());
	    if (lowerBounds == 0)
	    {
		    return;
	    }

	    var minId = lowerBounds;
	    var maxIndex = minId + PageSize;

	    while (true)
	    {
		    var nextIndex = maxIndex;
		    var results = _databaseSession
			    .Query(new FetchSitemapUrlsQuery(minId, maxIndex, _websiteAuditCrawl.StoppedReason));

		    minId = maxIndex;
		    maxIndex = minId + PageSize;

		    if (!results.HasItems())
		    {
			    if (nextIndex >= maxId)
			    {
				    break;
			    }

			    continue;
		    }

		    foreach (var urls in results)
		    {
			    WriteString(writer, urls.Url, false);
			    WriteString(writer, urls.Source, true);
			    WriteString(writer, urls.Reason, true);
			    StartNewRow(writer);
		    }
	    }
    }
}
