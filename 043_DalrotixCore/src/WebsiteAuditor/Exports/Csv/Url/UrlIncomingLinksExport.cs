/*
 * Exports the links that point at one crawled URL as CSV, either to a file named after that URL or
 * to a string or stream. The URL record is loaded from the id given to the constructor and kept in
 * _urlResource; Export sets it before it builds the file name. Each route first runs a one-row
 * query, which decides between a header plus paged rows or a single message cell. Export writes
 * through WriteDataBuffered, which raises Started and Finished and deletes a partly written file
 * on failure. ExportToString and ExportToStream use WriteData instead.
 */
using System;
using System.IO;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.Url
{
	public class UrlIncomingLinksExport : CsvExportBase
	{
		/// <summary>
		/// Number of links fetched by each page query after the one-row check.
		/// </summary>
		private const int PageSize = 50000;

		/// <summary>
		/// Holds the site URL, which decides whether the file name needs the host.
		/// </summary>
		private readonly WebsiteAuditCrawl _websiteAuditCrawl;
		private readonly long _urlId;
		private UrlResource _urlResource;

		public UrlIncomingLinksExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession, long urlId)
			: base(websiteAuditCrawl, databaseSession)
		{
			_websiteAuditCrawl = websiteAuditCrawl;
			_urlId = urlId;
		}

		public override string Export()
		{
			// WriteData loads _urlResource itself when ExportToString or ExportToStream runs
			// without this.
			_urlResource = DatabaseSession.Query(new GetUrlResourceQuery(_urlId));
			var path = UriHelper.TryCreate(_urlResource.Url);

			var websiteUri = UriHelper.TryCreate(_websiteAuditCrawl.Url);

			// A URL on the site's own host is named by its path alone, any other by host and path.
			// Slashes, spaces and dots then become underscores, and slashes and underscores at the
			// ends are trimmed. For the site's host with path /blog/post.html this gives
			// blog_post_html_incoming_links.csv; host cdn.example.org gives
			// cdn_example_org__blog_post_html_incoming_links.csv.
			var filename = (string.Equals(path.Host, websiteUri.Host, StringComparison.Ordinal)
				? $"{path.AbsolutePath}"
				: $"{path.Host}_{path.AbsolutePath}")
				.Trim('/').Replace("/", "_").Replace(" ", "_").Replace(".", "_").Trim('_');

			var filePath = GenerateFilePath(WebsiteAuditCrawl, $"{filename}_incoming_links.csv");

			// An existing file is returned as it stands, so each file path is built only once. The
			// catch in WriteDataBuffered removes partial files, so this check does not keep one.
			if (!File.Exists(filePath))
			{
				WriteDataBuffered(filePath);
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
				// work on a fresh instance.
				_urlResource ??= DatabaseSession.Query(new GetUrlResourceQuery(_urlId));
				SendMessage("Building Incoming Links Export");

				// The one-row query on page 1 only decides whether the header is written; the
				// first full page then replaces its result.
				var links = DatabaseSession.Query(new FetchIncomingLinksQuery(WebsiteAuditCrawl, _urlResource.UrlHash, 1, 1));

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
					for (var i = 1; i < 20; i++)
					{
						// Pages 1 to 19 are read, each up to 50,000 links, so at most 950,000
						// rows; the first empty page ends the loop early.
						links = DatabaseSession.Query(new FetchIncomingLinksQuery(WebsiteAuditCrawl, _urlResource.UrlHash, i, PageSize));

						if (!links.HasItems())
						{
							break;
						}

						for (var j = 0; j < links.Count; j++)
						{
							var incomingLink = links[j];

							WriteString(writer, incomingLink.Href, false);
							WriteInt(writer, incomingLink.UrlRank);
							WriteString(writer, incomingLink.AnchorText);
							WriteString(writer, incomingLink.IsRelNofollow.ToYesOrNoString());
							WriteString(writer, incomingLink.IsRobotsNofollow.ToYesOrNoString());
							WriteString(writer, incomingLink.IsImage.ToYesOrNoString());
							WriteString(writer, incomingLink.IsJavaScript.ToString());
							WriteString(writer, (incomingLink.Location == LinkLocation.Content).ToYesOrNoString());
							StartNewRow(writer);
						}

					}
				}
				else
				{
					WriteString(writer, "No incoming link data was not saved for this URL.");
				}

				SendMessage("Finished Building Incoming Links Export");
			}
			catch
			{
				throw;
			}
		}

		private void WriteDataBuffered(string filePath)
		{
			try
			{
				// Started and Finished are raised only on this file route, never by WriteData.
				Started?.Invoke();
				SendMessage("Building Incoming Links Export");

				// Depends on Export having set _urlResource first; unlike WriteData, this method
				// does not load it.
				var links = DatabaseSession.Query(new FetchIncomingLinksQuery(WebsiteAuditCrawl, _urlResource.UrlHash, 1, 1));

				if (links.HasItems())
				{
					// The header and each page go to separate WriteFile calls on the same path,
					// and each closure writes only its own rows.
					WriteFile(filePath, writer =>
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
					});

					// limit query to 20 attempts
					for (var i = 1; i < 20; i++)
					{
						links = DatabaseSession.Query(new FetchIncomingLinksQuery(WebsiteAuditCrawl, _urlResource.UrlHash, i, PageSize));

						if (!links.HasItems())
						{
							break;
						}

						WriteFile(filePath, writer =>
						{
							for (var j = 0; j < links.Count; j++)
							{
								var incomingLink = links[j];

								WriteString(writer, incomingLink.Href, false);
								WriteInt(writer, incomingLink.UrlRank);
								WriteString(writer, incomingLink.AnchorText);
								WriteString(writer, incomingLink.IsRelNofollow.ToYesOrNoString());
								WriteString(writer, incomingLink.IsRobotsNofollow.ToYesOrNoString());
								WriteString(writer, incomingLink.IsImage.ToYesOrNoString());
								WriteString(writer, incomingLink.IsJavaScript.ToString());
								WriteString(writer, (incomingLink.Location == LinkLocation.Content).ToYesOrNoString());
								StartNewRow(writer);
							}
						});
					}
				}
				else
				{
					WriteFile(filePath, writer =>
					{
						WriteString(writer, "No incoming link data was not saved for this URL.");
					});
				}

				SendMessage("Finished Building Incoming Links Export");
				Finished?.Invoke();
			}
			catch
			{
				// Removing the partial file makes the next Export rebuild it, instead of returning
				// it because File.Exists finds it.
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}

				throw;
			}
		}
	}
}
