/*
 * Exports the links found on one crawled URL as CSV, to a file named after the URL's host and path
 * or to a string or stream. All three routes run WriteData. It loads the URL record on first use
 * and runs a one-row query, then writes either a header with paged rows or a single message cell.
 * Export skips the work when the file already exists, and deletes the file if writing fails.
 */
using System.IO;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.Url
{
	public class UrlOutgoingLinksExport : CsvExportBase
	{
		/// <summary>
		/// Number of links fetched by each page query.
		/// </summary>
		private const int PageSize = 50000;
			
		private readonly long _urlId;
		private UrlResource _urlResource;

		public UrlOutgoingLinksExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession, long urlId)
			: base(websiteAuditCrawl, databaseSession)
		{
			_urlId = urlId;
		}

		public override string Export()
		{
			// WriteData loads _urlResource itself when ExportToString or ExportToStream runs
			// without this.
			_urlResource = DatabaseSession.Query(new GetUrlResourceQuery(_urlId));
			var path = UriHelper.TryCreate(_urlResource.Url);
			// The name combines host and path, so pages on different hosts with equal paths
			// map to different file names.
			var filename = $"{path.Host}{path.AbsolutePath}".Trim('/').Replace("/", "_").Replace(" ", "_").Replace(".", "_").Trim('_');

			var filePath = GenerateFilePath(WebsiteAuditCrawl, $"{filename}_outgoing_links.csv");

			if (!File.Exists(filePath))
			{
				try
				{
					WriteFile(filePath, WriteData);
				}
				catch
				{
					// Deleting the file before rethrowing means later calls do not find a partial
					// file through the File.Exists check and return it.
					File.Delete(filePath);
					throw;
				}
			}

			return filePath;
		}

		public override string ExportToString()
		{
			return WriteToString(WriteData);
		}

		public override StreamReader ExportToStream()
		{
			return WriteToStream(WriteData);
		}

		private void WriteData(TextWriter writer)
		{
			try
			{
				// Loaded only when Export has not already set it, so string and stream exports
				// also work on a fresh instance.
				_urlResource ??= DatabaseSession.Query(new GetUrlResourceQuery(_urlId));
				SendMessage("Building Outgoing Links Export");

				// This one-row query on page 1 only chooses between the header and the message;
				// the loop then reloads full pages.
				var links = DatabaseSession.Query(new FetchOutgoingLinksQuery(WebsiteAuditCrawl, _urlResource.UrlHash, null, 1, 1));

				if (links.HasItems())
				{
					WriteString(writer, "URL");
					WriteString(writer, "URL Rank");
					WriteString(writer, "Text");
					WriteString(writer, "Rel Nofollow");
					WriteString(writer, "Robots Nofollow");
					WriteString(writer, "Image");
					WriteString(writer, "JavaScript");
					WriteString(writer, "Content Area");
					StartNewRow(writer);

					// limit query to 20 attempts
					for (int i = 1; i <= 20; i++)
					{
						// Pages 1 to 20 are read, each up to 50,000 links, so at most 1,000,000
						// rows; the first empty page ends the loop.
						links = DatabaseSession.Query(new FetchOutgoingLinksQuery(WebsiteAuditCrawl, _urlResource.UrlHash, null, i, PageSize));

						if (!links.HasItems())
						{
							break;
						}

						for (var j = 0; j < links.Count; j++)
						{
							var outgoingLink = links[j];

							WriteString(writer, outgoingLink.Href, false);
							WriteString(writer, outgoingLink.OutgoingUrlRank);
							WriteString(writer, outgoingLink.AnchorText);
							WriteString(writer, outgoingLink.IsRelNofollow.ToYesOrNoString());
							WriteString(writer, outgoingLink.IsRobotsNofollow.ToYesOrNoString());
							WriteString(writer, outgoingLink.IsImage.ToYesOrNoString());
							WriteString(writer, outgoingLink.IsJavaScript.ToString());
							WriteString(writer, (outgoingLink.Location == LinkLocation.Content).ToYesOrNoString());
							StartNewRow(writer);
						}
					}
				}
				else
				{
					WriteString(writer, "No outgoing link data was not saved for this URL.");
				}

				SendMessage("Finished Building Outgoing Links Export");
			}
			catch
			{
				throw;
			}
		}
	}
}
