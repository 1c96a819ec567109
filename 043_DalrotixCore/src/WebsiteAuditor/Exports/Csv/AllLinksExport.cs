/*
 * Writes every crawled link as one CSV row, with a 13-column header, into a string or stream
 * produced by the base class. Both export entry points hand WriteData to the base helpers, which
 * supply the writer. WriteData reports a step and a message, then reads the Link table in rowid
 * windows of 5000. Each window is joined to its target resource, written out row by row, and
 * counted into a percentage sent through Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Dapper;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
	/// <summary>
	/// Class responsible for exporting all links in csv format.
	/// </summary>
	public class AllLinksExport : CsvExportBase, ICustomHintExporter
	{
		/// <summary>
		/// Supplies only the title shown in the progress message; it does not filter which links
		/// are exported.
		/// </summary>
		private readonly Hint _hint;

		/// <summary>
		/// Initializes a new instance of the <see cref="AllLinksExport"/> class.
		/// </summary>
		public AllLinksExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
		{
			_hint = hint;
		}

		/// <summary>
		/// Not supported by this export.
		/// </summary>
		/// <returns>Always null.</returns>
		public override string Export()
		{
			return null;
		}

		/// <summary>
		/// Returns the data in string format.
		/// </summary>
		/// <returns>The csv file in string format.</returns>
		public override string ExportToString()
		{
			return WriteToString(WriteData);
		}

		/// <summary>
		/// Exports the report to a stream.
		/// </summary>
		/// <returns>A reader over the csv data.</returns>
		public override StreamReader ExportToStream()
		{
			return WriteToStream(WriteData);
		}

		/// <summary>
		/// Writes the data to a text writer.
		/// </summary>
		/// <param name="writer">The data stream writer.</param>
		public void WriteData(TextWriter writer)
		{
			try
			{
				// The title is HTML-decoded so entities in it read as plain text in the progress
				// message.
				var title = HttpUtility.HtmlDecode(_hint.Title);

				IncrementStep();
				SendMessage($"Building {title} Export");

				AddLinkData(writer);
			}
			catch
			{
				throw;
			}
		}

		private void AddLinkData(TextWriter writer)
		{
			var id = 0;

			// The highest rowid bounds the paging loop below: windows stop once one comes back
			// empty and its upper bound has reached this value.
			var maxRowId = DatabaseSession.Query<int>((connection, transaction) =>
			{
				return connection.ExecuteScalar<int>("SELECT MAX(rowid) FROM Link ORDER BY Id DESC LIMIT 1", transaction: transaction);
			});

			// A result of 0 means the writer gets a single message cell and no header row.
			if (maxRowId == 0)
			{
				WriteString(writer, "No links available", true);
				return;
			}

			// The expected total for progress comes from the crawl's internal and external link
			// statistics, not from counting the rows actually read.
			var linkCount = (double)WebsiteAuditCrawl.HintStatistics.InternalLinks + WebsiteAuditCrawl.HintStatistics.ExternalLinks;

			// The 13 header cells must stay in the same order as the 13 values written per row
			// below.
			WriteString(writer, "Linking URL", true);
			WriteString(writer, "Target URL", true);
			WriteString(writer, "Internal", true);
			WriteString(writer, "HTTP Status", true);
			WriteString(writer, "Anchor Text", true);
			WriteString(writer, "Non-Descriptive Text", true);
			WriteString(writer, "Nofollow", true);
			WriteString(writer, "Image", true);
			WriteString(writer, "JavaScript", true);
			WriteString(writer, "Location", true);
			WriteString(writer, "Has URL Rank", true);
			WriteString(writer, "Node Ref From", true);
			WriteString(writer, "Node Ref To", true);

			StartNewRow(writer);

			var interval = 5000;
			var nextId = id + interval;

			var completedLinkCount = 0;

			for (; ; )
			{
				// The bounds are copied into per-iteration locals so the query uses this window's
				// values even though id and nextId move on afterwards.
				var id1 = id;
				var value = nextId;
				var linkDtos = DatabaseSession.Query<IEnumerable<LinkWithParent>>((connection, transaction) =>
				{
					string query;
					if (WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
					{
						// With compressed link analysis, the extra join keeps only links recorded
						// in UrlResourceLink whose target differs from their parent. GROUP BY
						// rowid then collapses join duplicates, so each link appears once.
						query = $@"SELECT u.Url, u.HttpStatus, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsHttps, l.IsCorrectProtocol, l.IsNofollow, l.IsImage, l.Location, l.IsInternal, l.NonDescriptiveText, l.HasLinkEquity, l.IsJavaScript
                                FROM UrlResource u
                                INNER JOIN Link l on l.HrefHash = u.UrlHash
                                INNER JOIN UrlResourceLink ON UrlResourceLink.HrefHash = l.HrefHash AND UrlResourceLink.ParentUrlHash = l.ParentUrlHash AND UrlResourceLink.HrefHash <> UrlResourceLink.ParentUrlHash
                                WHERE l.rowid >= {id1} AND l.rowid < {value}
                                GROUP BY l.rowid
                                ORDER BY l.rowid";
					}
					else
					{
						query = $@"SELECT u.Url, u.HttpStatus, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsHttps, l.IsCorrectProtocol, l.IsNofollow, l.IsImage, l.Location, l.IsInternal, l.NonDescriptiveText, l.HasLinkEquity, l.IsJavaScript
                                FROM UrlResource u
                                INNER JOIN Link l on l.HrefHash = u.UrlHash
                                WHERE l.rowid >= {id1} AND l.rowid < {value}
                                ORDER BY l.rowid";
					}

					// Buffered loading reads the whole window, at most 5000 links, into memory.
					return connection.Query<LinkWithParent>(query, buffered: true);
				});

				id = nextId;
				nextId = id + interval;

				// An empty window below maxRowId is skipped rather than ending the export, because
				// rowids can have gaps. Example with maxRowId 12000: the windows are [0,5000),
				// [5000,10000) and [10000,15000). If the last one has rows, the empty window
				// [15000,20000) ends the loop, since 20000 >= 12000.
				if (linkDtos.HasItems() == false)
				{
					if (value >= maxRowId)
					{
						return;
					}
				}
				else
				{
					foreach (var link in linkDtos)
					{
						WriteValue(writer, link.ReferringUrl, null, false);
						WriteValue(writer, link.Url, null, false);
						WriteValue(writer, link.IsInternal);
						WriteValue(writer, link.HttpStatus);
						WriteValue(writer, link.AnchorText);
						WriteValue(writer, link.NonDescriptiveText);
						WriteValue(writer, link.IsNofollow, "No");
						WriteValue(writer, link.IsImage, "No");
						WriteValue(writer, link.IsJavaScript.ToString());
						WriteValue(writer, link.Location.ToString(), "Content");
						WriteValue(writer, link.HasLinkEquity, "No");
						// The parent and href hashes fill the Node Ref From and Node Ref To
						// columns.
						WriteValue(writer, link.ParentUrlHash);
						WriteValue(writer, link.HrefHash);
						StartNewRow(writer);

						completedLinkCount++;

						var percentComplete = 0M;

						// Progress stays 0 for the first two rows. After that it is the share of
						// the expected total, e.g. 50 rows of 1000 links gives 5.
						if (completedLinkCount > 2)
						{
							percentComplete = (Convert.ToDecimal(completedLinkCount) / Convert.ToDecimal(linkCount)) * 100;
						}

						// Don't report 100 percent until the stream is written to and saved.
						if (percentComplete < 98)
						{
							Update?.Invoke((int)Math.Round(percentComplete, 0));
						}
					}
				}
			}
		}
	}
}
