/*
 * Serves the internal link explorer: it runs a paged link query for one audit crawl and returns
 * either a total count, the query-builder filter definitions, or a ready-made HTML table as JSON.
 * Query and QueryCount both go through GetQueryResults, which uses GetReportQuerySettings to turn
 * the request into LinkQuerySettings and runs a compressed or plain link query in a scoped
 * database session. Query then renders the header row from the result headers and hands the rows
 * to BuildTableRows. Sorting is switched off, in both the settings and the header markup, once the
 * crawl's combined internal and external link count reaches MaxLinksAllowForSorting.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;

namespace Dalrotix.Core.Api.Internal;

public class LinkExplorerController : BaseController
{
	/// <summary>
	/// Sorting is allowed only while internal plus external links stay strictly below this, so
	/// 2,400,000 + 100,000 = 2,500,000 already disables it.
	/// </summary>
	private const int MaxLinksAllowForSorting = 2_500_000;

	public LinkExplorerController()
	{
		// Tags every event from this controller's logger with the controller type as source
		// context.
		this.Logger = this.Logger.ForContext(this.GetType());
	}

	[HttpPost]
	public IActionResult QueryCount([FromBody] LinkExplorerRequest explorerRequest)
	{
		int total = 0;

		try
		{
			// Forces a one-row first page because only the total is read; this changes the
			// caller's request object.
			explorerRequest.PageIndex = 1;
			explorerRequest.PageSize = 1;

			// Ignore exceptions for this request.
			WebsiteAuditCrawl websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);

			LinkQueryResults results = GetQueryResults(explorerRequest, websiteAuditCrawl);

			// An error in the results leaves total at 0, and any exception is swallowed by the
			// empty catch, so the client always gets a number.
			if (results.Error.IsNullOrEmpty())
			{
				total = results.Total;
			}
		}
		catch
		{
		}

		return this.Json(new { total });
	}

	[HttpPost]
	public IActionResult Query([FromBody] LinkExplorerRequest explorerRequest)
	{
		// Called outside the try, so a failure to load the crawl propagates instead of returning
		// the empty table from the catch below.
		WebsiteAuditCrawl websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);

		try
		{
			bool doCompressedLinkAnalysis = websiteAuditCrawl.Settings.DoCompressedLinkAnalysis;

			var linkResults = GetQueryResults(explorerRequest, websiteAuditCrawl);

			// Query errors come back as a one-cell table holding the HTML-encoded message, with
			// zero total and no sortable columns.
			if (linkResults.Error.IsNotNullOrEmpty())
			{
				return this.Json(new
				{
					hasError = linkResults.Error,
					table = $"<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> {HttpUtility.HtmlEncode(linkResults.Error)}</td></tr></table>",
					total = 0,
					sortableColumns = Array.Empty<string>()
				});
			}

			// Column metadata used to map each result header's display name to a property name,
			// type and CSS class; the extra Row Number entry lets a "Row Number" header resolve to
			// l.RowNumber.
			var availableColumns = DataBuilder.Columns<Link>("l", ReportUrlScope.All);
			availableColumns.Add(new Column
			{
				DisplayName = "Row Number",
				PropertyName = "l.RowNumber",
				Type = typeof(int)
			});

			var table = new StringBuilder();
			table.Append("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");

			int columnCount = 0;
			// The Row header is always first and is not counted in columnCount, which later sets
			// the colspan of the empty-result row.
			table.Append("<th class=\"collapsing\">Row</th>");

			// Filtering on l.HrefHash means every row shares one target, so the Target URL column
			// is dropped from both header and cells.
			bool doTargetUrlAnalysis = explorerRequest.Predicates.Any(p => string.Equals(p.Field, "l.HrefHash", StringComparison.Ordinal));
			// Used to mark the final header with the last-column class; when Headers is empty the
			// loop never reads it.
			var lastHeader = linkResults.Headers.LastOrDefault();

			bool allowSorting = websiteAuditCrawl.HintStatistics.InternalLinks +
								websiteAuditCrawl.HintStatistics.ExternalLinks <
								MaxLinksAllowForSorting;

			foreach (var header in linkResults.Headers)
			{
				Column column;

				if (doTargetUrlAnalysis && header.Equals("Target URL", StringComparison.Ordinal))
				{
					// Ignore the target URL, as this is identical to Linking URL
				}
				else
				{
					// Case-insensitive match by upper-casing both sides, so "target url" matches a
					// column displayed as "Target URL".
					column = availableColumns.FirstOrDefault(c =>
						c.DisplayName.ToUpper().Equals(header.ToUpper(), StringComparison.Ordinal));

					// Referring URL and Linking URL are treated as aliases of each other when the
					// exact display name has no column.
					if (column == null)
					{
						if (header.ToUpper().Equals("REFERRING URL", StringComparison.Ordinal))
						{
							column = availableColumns.FirstOrDefault(c =>
								c.DisplayName.ToUpper().Equals("LINKING URL", StringComparison.Ordinal));
						}
						else if (header.ToUpper().Equals("LINKING URL", StringComparison.Ordinal))
						{
							column = availableColumns.FirstOrDefault(c =>
								c.DisplayName.ToUpper().Equals("REFERRING URL", StringComparison.Ordinal));
						}

						if (column == null)
						{
							// Headers with no matching column are written as plain text with no
							// sort controls and do not add to columnCount.
							table.Append($"<th>{header}</th>");
							continue;
						}
					}

					// Turns the property name into a CSS class, e.g. "l.Href" becomes "l_Href".
					string columnClass = column.PropertyName.Replace(".", "_");
					bool isLastColumn = lastHeader.Equals(column.DisplayName, StringComparison.Ordinal);

					// Branch order matters: Href and ReferringUrl get the fixed wide layout first,
					// so they never receive the last-column class even when they are last.
					if (column.PropertyName.Equals("l.Href", StringComparison.Ordinal) ||
						column.PropertyName.Equals("l.ReferringUrl", StringComparison.Ordinal))
					{
						table.Append($"<th class=\"url url-column {columnClass}\" width=\"500\" style=\"min-width:750px\">");
					}
					else if (isLastColumn && column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
					{
						table.Append($"<th class=\"url url-column {columnClass} last-column\">");
					}
					else if (isLastColumn)
					{
						table.Append($"<th class=\"{columnClass} last-column\">");
					}
					else if (column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
					{
						table.Append($"<th class=\"url url-column {columnClass}\">");
					}
					else
					{
						table.Append($"<th class=\"{columnClass}\"");

						if (column.DisplayName.Contains("URL Rank"))
						{
							// Adds a popup for URL Rank headers whose HTML carries a learn-more
							// link that calls openUrlRankLearnMoreUrl on the client.
							table.Append(" data-html=\"" + column.DisplayName + " - <a href='#' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\" data-variation=\"small\"");
						}

						table.Append('>');
					}

					columnCount++;

					// Defaults for an unsorted column: a grey icon, and clicking the header asks
					// for descending order.
					var sortedHtml = "<i class=\"grey sort icon\"></i>";
					var sortedOperator = "Desc";
					SortOperator? sortOperator = null;
					string ascSortClass = string.Empty;
					string descSortClass = string.Empty;

					if (allowSorting && explorerRequest.Sort.HasItems())
					{
						Sort sort = explorerRequest.Sort.FirstOrDefault(s =>
							string.Equals(s.Field, column.PropertyName, StringComparison.Ordinal));

						if (sort != null)
						{
							sortOperator = sort.Operator;

							// The header link requests the opposite of the current direction: a
							// column sorted Asc offers Desc, one sorted Desc offers Asc; the
							// matching menu item is marked selected.
							if (sortOperator == SortOperator.Asc)
							{
								ascSortClass = "selected";
								sortedHtml = "<i class=\"black sort ascending icon\"></i>";
								sortedOperator = "Desc";
							}
							else
							{
								descSortClass = "selected";
								sortedHtml = "<i class=\"black sort descending icon\"></i>";
								sortedOperator = "Asc";
							}
						}
					}

					// URL Rank headers are shortened to "UR"; in compressed link analysis without
					// a target filter the referring column is relabelled, as "Example Linking URL"
					// when results are distinct.
					string renderHeader = header;
					if (column.DisplayName.Contains("URL Rank"))
					{
						renderHeader = "UR";
					}
					else if (column.PropertyName.EndsWith("ReferringUrl", StringComparison.Ordinal) && doCompressedLinkAnalysis && !doTargetUrlAnalysis)
					{
						if (explorerRequest.Distinct)
						{
							renderHeader = "Example Linking URL";
						}
						else
						{
							renderHeader = "Linking URL";
						}
					}

					// With sorting on, the header becomes a sort link plus a dropdown whose icons
					// depend on the column type: alphabet for strings, content for booleans,
					// numeric otherwise.
					if (allowSorting)
					{
						table.Append($"<a class=\"sort\" data-direction=\"{sortedOperator}\" data-field=\"{column.PropertyName}\" title=\"{column.DisplayName}\">{renderHeader} {sortedHtml}</a>");
						table.Append("<div class=\"ui dropdown right icon item sort\">");
						table.Append("<i class=\"ellipsis vertical icon\"></i>");
						table.Append("<div class=\"menu\">");

						if (column.Type == typeof(string))
						{
							table.Append($"<a class=\"item sort {ascSortClass}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
							table.Append($"<a class=\"item sort {descSortClass}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
						}
						else if (column.Type == typeof(bool))
						{
							table.Append($"<a class=\"item sort {ascSortClass}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
							table.Append($"<a class=\"item sort {descSortClass}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
						}
						else
						{
							table.Append($"<a class=\"item sort {ascSortClass}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
							table.Append($"<a class=\"item sort {descSortClass}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
						}

						// Clear Sort sends an empty direction and is offered only on the column
						// currently sorted.
						if (sortOperator.HasValue)
						{
							table.Append($"<a class=\"item sort\" data-direction=\"\" data-field=\"{column.PropertyName}\"><i class=\"remove icon\"></i> Clear Sort</a>");
						}

						table.Append("</div>");
					}
					else
					{
						// Without sorting, the header is plain text with the full display name as
						// its tooltip.
						table.Append($"<a title=\"{column.DisplayName}\">{renderHeader}</a>");
					}

					table.Append("</th>");
				}
			}

			table.Append("</tr></thead><tbody>");

			if (linkResults.Items.HasItems())
			{
				BuildTableRows(linkResults, table, explorerRequest, websiteAuditCrawl);
			}
			else
			{
				table.Append("<tr>");
				// columnCount spans the matched columns only, so the Row column and unmatched
				// headers are outside the colspan.
				table.Append(CultureInfo.InvariantCulture, $"<td colspan=\"{columnCount}\">");
				table.Append("<div>No links found");

				// Uncrawled URLs are given as the reason no links were found.
				if (websiteAuditCrawl.HintStatistics.UncrawledUrls > 0)
				{
					table.Append(", this is because the audit was stopped early and some of the linked URLs were not crawled");
				}

				table.Append(".<div>");
				table.Append("</td>");
				table.Append("</tr>");
			}

			table.Append("</tbody></table>");

			// sortableColumns lists property names from the settings attached by GetQueryResults,
			// not from the rendered headers.
			return this.Json(new
			{
				table = table.ToString(),
				total = linkResults.Total,
				sortableColumns = linkResults.Settings.Columns.Select(c => c.PropertyName)
			});
		}
		catch (Exception x)
		{
			// Any rendering failure is logged with the crawl id and answered with an empty table
			// and zero total.
			this.Logger.Error(x, "Error whilst building link explorer table for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", explorerRequest.WebsiteAuditCrawlId);
			return this.Json(new { table = string.Empty, total = 0, sortableColumns = Array.Empty<string>() });
		}
	}

	/// <summary>
	/// HTML-encodes crawled text and also turns curly braces into numeric entities so they are not
	/// read as template interpolation markers on the client; a null value stays null.
	/// </summary>
	private static string EncodeCell(string value)
	{
		return HttpUtility.HtmlEncode(value)?
			.Replace("{", "&#123;")
			.Replace("}", "&#125;");
	}

	/// <summary>
	/// Writes one tr per result row, with link identifiers in data attributes, then one td per
	/// dictionary key in the key order the query returned.
	/// </summary>
	private static void BuildTableRows(LinkQueryResults results, StringBuilder table, LinkExplorerRequest explorerRequest , WebsiteAuditCrawl websiteAuditCrawl)
	{
		// When the request filters on l.IsInternal, that filter's value fixes the internal flag
		// for every row; a null filter value gives "false".
		var internalPredicate =
			explorerRequest.Predicates.FirstOrDefault(p =>
				string.Equals(p.Field, "l.IsInternal", StringComparison.OrdinalIgnoreCase));
		string isInternal = null;
		if (internalPredicate != null)
		{
			isInternal = internalPredicate.Value != null &&
						 Convert.ToBoolean(internalPredicate.Value)
							 ? "true"
							 : "false";
		}

		// Same test as in Query, so the cells skipped here line up with the header skipped there.
		bool doTargetUrlAnalysis =
			explorerRequest.Predicates.Any(p => string.Equals(p.Field, "l.HrefHash", StringComparison.Ordinal));

		Uri siteUri = UriHelper.TryCreate(websiteAuditCrawl.Url);
		string siteUrl = siteUri.Scheme + "://" + siteUri.Host;

		// An exception in any row is swallowed and processing moves on to the next row.
		foreach (var row in results.Items)
		{
			try
			{
				// Rows arrive as dynamic objects; anything not exposing a string-keyed dictionary
				// is skipped.
				if (row is not IDictionary<string, object> dictionary
				) // this returns a collection of C#  dynamic objects, cast it to a dictionary for easy access
				{
					continue;
				}

				// RowNumber is required: if the key is absent the indexer throws and the row is
				// dropped by the catch.
				var rowNumber = dictionary["RowNumber"].ToString();

				string rawHref = string.Empty;
				string href = string.Empty;
				// The raw Href is kept for the prefix check and hashing, while the encoded copy
				// goes into attributes and cells.
				if (dictionary.TryGetValue("Href", out var hrefObject))
				{
					rawHref = hrefObject.ToString();
					href = EncodeCell(rawHref);
				}

				int linkingUrls = 0;
				if (dictionary.TryGetValue("LinkingUrls", out var linkingUrlObject))
				{
					linkingUrls = Convert.ToInt32(linkingUrlObject,
						CultureInfo.InvariantCulture);
				}

				var uri = UriHelper.TryCreate(rawHref);

				if (internalPredicate == null)
				{
					isInternal = rawHref.StartsWith(siteUrl, StringComparison.Ordinal)
						? "true"
						: "false";
				}

				string referringUri = string.Empty;
				if (dictionary.ContainsKey("ReferringUrl"))
				{
					referringUri = EncodeCell(dictionary["ReferringUrl"].ToString());
				}

				string parentUrl = string.Empty;
				if (dictionary.TryGetValue("ParentUrl", out var parentUrlObject))
				{
					parentUrl = EncodeCell(parentUrlObject?.ToString());
				}

				// HrefHash must be present as a key; a null value falls back to hashing the parsed
				// Href.
				object hrefHash = dictionary["HrefHash"];
				if (hrefHash == null)
				{
					hrefHash = UriHelper.UriHash(uri, false);
				}

				// Missing ids fall back to 0 so the data-id attributes always have a value.
				if (!dictionary.TryGetValue("ParentUrlId", out var parentUrlId))
				{
					parentUrlId = 0;
				}

				if (!dictionary.TryGetValue("UrlId", out var urlId))
				{
					urlId = 0;
				}

				// A null ParentUrlHash falls back to the hash of the Href, the same value as the
				// HrefHash fallback.
				object parentUrlHash = dictionary["ParentUrlHash"];
				if (parentUrlHash == null)
				{
					parentUrlHash = UriHelper.UriHash(uri, false);
				}

				// These row attributes carry the target URL, ids, linking-URL count and hashes for
				// client-side handlers.
				table.Append(CultureInfo.InvariantCulture,
					$"<tr ng-non-bindable data-url='{href}' data-id=\"{urlId}\" data-linking-urls=\"{linkingUrls}\" data-href-hash=\"{hrefHash}\" data-parent-url-hash=\"{parentUrlHash}\">");

				foreach (var key in dictionary.Keys)
				{
					// A failing cell, such as a null value reaching ToString, is swallowed and
					// only that cell is left out of the row.
					try
					{
						string columnName = key.ToString();

						// Internal ids and hashes are not rendered as cells; several of them are
						// already on the row's data attributes.
						if (columnName.Equals("UrlId", StringComparison.Ordinal) ||
							columnName.Equals("Id", StringComparison.Ordinal) ||
							columnName.Equals("ParentUrlId", StringComparison.Ordinal) ||
							columnName.Equals("UrlId", StringComparison.Ordinal) ||
							columnName.Equals("HrefHash", StringComparison.Ordinal) ||
							columnName.Equals("UrlHash", StringComparison.Ordinal) ||
							columnName.Equals("HtmlNodeUrlTextHash", StringComparison.Ordinal) ||
							columnName.Equals("ParentUrl", StringComparison.Ordinal) ||
							columnName.Equals("ParentUrlHash", StringComparison.Ordinal))
						{
							continue;
						}

						if (doTargetUrlAnalysis && columnName.Equals("Href", StringComparison.Ordinal))
						{
							//skip Href
							continue;
						}

						object value = dictionary[key];

						if (columnName.Equals("RowNumber", StringComparison.Ordinal))
						{
							table.Append($"<td class=\"collapsing\">{rowNumber}</td>");
							continue;
						}

						string rawValue = value.ToString();
						string valuestring = EncodeCell(rawValue);

						// urls
						if (columnName.Equals("Href", StringComparison.Ordinal))
						{
							string urlString = columnName.Equals("Href", StringComparison.Ordinal) ? href : referringUri;

							table.Append($"<td ng-non-bindable class=\"url url-column\" width=\"500\" data-id=\"");
							if (columnName.Equals("ReferringUrl", StringComparison.Ordinal))
							{
								table.Append(parentUrlId);
							}
							else
							{
								table.Append(urlId);
							}
							table.Append("\"><div class=\"contain\">");
							table.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");
							table.Append($"<span class=\"row-url\" title=\"{urlString}\">");
							if (urlString.Length < 100)
							{
								table.Append(urlString);
							}
							else
							{
								table.Append($"{urlString[..100]}...");
							}
							table.Append("</span>");
							table.Append("</div>");

							table.Append("</td>");
							continue;
						}

						// Referring URL cells show ParentUrl when the value is empty or "None";
						// values over 85 characters are cut to their first 80 plus "...". Distinct
						// results add an "All Links to Target" button carrying the hash and
						// linking-URL count.
						if (columnName.Equals("ReferringUrl", StringComparison.Ordinal) && !doTargetUrlAnalysis)
						{
							var text = valuestring;

							if (valuestring.IsNullOrEmpty() ||
								valuestring.Equals("None", StringComparison.Ordinal))
							{
								text = parentUrl;
							}

							if (valuestring.Length > 85)
							{
								text = text.Substring(0, 80) + "...";
							}

							table.Append($"<td ng-non-bindable class=\"url url-column\" style=\"min-width:750px\"><span class=\"clear\"><span class=\"left floated contain\" title=\"{valuestring}\"><span class=\"truncated-url\">{text}</span></span> ");
							if (explorerRequest.Distinct)
							{
								table.Append(CultureInfo.InvariantCulture, $"<a class=\"right floated incoming-link-card\" data-linking-urls=\"{linkingUrls}\" data-href-hash=\"{hrefHash}\"><span class=\"ui basic horizontal label\">All Links to Target</span></a>");
							}

							table.Append("</span></td>");
							continue;
						}

						//anchor text
						if (columnName.Equals("AnchorText", StringComparison.Ordinal))
						{
							table.Append("<td>");
							table.Append($"<a class=\"black\" href='#/reports/anchor-text-explorer?filter=-1&internal={isInternal}&anchorText={HttpUtility.UrlEncode(rawValue)}'>");
							if (rawValue.Length > 85)
							{
								var trimTo85 = rawValue.Substring(0, 85);
								var anchorTextWithPopup =
									$"<span class=\"ui flowing\" data-content=\"{EncodeCell(rawValue)}\"><i class=\"unhide icon\"></i>{EncodeCell(trimTo85)}...</span>";
								table.Append($"{anchorTextWithPopup}");
							}
							else
							{
								table.Append($"{EncodeCell(rawValue)}");
							}

							table.Append("</a></td>");
							continue;
						}

						if (!valuestring.IsNullOrWhiteSpace() && !valuestring.Equals("Not Set", StringComparison.Ordinal))
						{
							// link
							if (valuestring.StartsWith("https://", StringComparison.Ordinal) ||
								valuestring.StartsWith("http://", StringComparison.Ordinal))
							{
								table.Append($"<td class=\"url-column\"><div class=\"contain\"><span title=\"{HttpUtility.UrlEncode(rawValue)}\" class=\"truncated-url\" data-url='{valuestring}'>");

								if (rawValue.Length < 100)
								{
									table.Append(valuestring);
								}
								else
								{
									table.Append($"{EncodeCell(rawValue[..100])}...");
								}

								table.Append("</span></div></td>");
								continue;
							}
						}

						if (columnName.Contains("UrlRank"))
						{
							table.Append($"<td class=\"\">{valuestring}</td>");
							continue;
						}

						// The flag columns IsSponsored, IsNofollow, IsUgc and IsImage show "No"
						// instead of "Not Set"; other columns keep "Not Set".
						if (valuestring.Equals("Not Set", StringComparison.Ordinal))
						{
							if (columnName == "IsSponsored" || columnName == "IsNofollow" || columnName == "IsUgc" ||
								columnName == "IsImage")
							{
								table.Append($"<td class=\"\">No</td>");
							}
							else
							{
								table.Append($"<td class=\"\">Not Set</td>");
							}
						}
						else
						{
							table.Append($"<td class=\"\">{valuestring}</td>");
						}
					}
					catch (Exception)
					{
					}
				}

				table.Append("</tr>");
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// Sets up the crawl's database session before building the filter definitions; any failure
	/// returns JSON false instead of filters.
	/// </summary>
	[HttpPost]
	public IActionResult CreateQueryBuilderFilters([FromBody] LinkExplorerRequest explorerRequest)
	{
		try
		{
			GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);

			var filters = LinkQueryBuilderFilters.Build();

			return this.Json(filters);
		}
		catch
		{
		}

		return this.Json(false);
	}

	/// <summary>
	/// Builds the settings, picks the compressed or plain link query from the crawl settings, and
	/// runs it in a scoped session lease released when the method returns.
	/// </summary>
	internal LinkQueryResults GetQueryResults(LinkExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
	{
		var reportQuerySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

		IDatabaseQuery<LinkQueryResults> query;

		if (websiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
		{
			query = new CompressedLinkQuery(reportQuerySettings, explorerRequest.PageNumber,
				explorerRequest.PageSize);
		}
		else
		{
			query = new LinkQuery(reportQuerySettings, explorerRequest.PageNumber, explorerRequest.PageSize);
		}

		using var sessionLease = Dalrotix.Core.Data.ProcessDatabaseSessionCache.AcquireScoped(websiteAuditCrawl, this.Logger);
		var results = sessionLease.Session.Query<LinkQueryResults>(query);
		if (results != null)
		{
			// Attaching the settings lets Query read the resolved columns for sortableColumns.
			results.Settings = reportQuerySettings;
		}
		return results;
	}

	/// <summary>
	/// Order of steps: the optional rule, then the predicates, predicate optimisation, sorts, and
	/// finally the requested columns.
	/// </summary>
	public static LinkQuerySettings GetReportQuerySettings(LinkExplorerRequest explorerRequest,
		WebsiteAuditCrawl websiteAuditCrawl)
	{
		bool doTargetUrlAnalysis =
			explorerRequest.Predicates.Any(p => string.Equals(p.Field, "l.HrefHash", StringComparison.Ordinal));

		var reportQuerySettings =
			new LinkQuerySettings(websiteAuditCrawl, doTargetUrlAnalysis, explorerRequest.Distinct);

		long totalLinks = websiteAuditCrawl.HintStatistics.InternalLinks +
						  websiteAuditCrawl.HintStatistics.ExternalLinks;

		// Computed the same way as allowSorting in Query, so the query and the rendered headers
		// agree on whether sorting is on.
		reportQuerySettings.AllowSorting = totalLinks < MaxLinksAllowForSorting;

		if (explorerRequest.Rule != null)
		{
			reportQuerySettings.AddRule(explorerRequest.Rule);
		}

		reportQuerySettings.AddPredicates(explorerRequest.Predicates);

		reportQuerySettings.OptimisePredicates();

		// With no sort requested, Href ascending is written back into the request; Query builds
		// its headers after this, so the Href header then shows as sorted ascending.
		if (!explorerRequest.Sort.HasItems())
		{
			explorerRequest.Sort = new List<Sort>
					{
						new()
						{
							Field = "l.Href",
							Operator = SortOperator.Asc
						}
					};
		}

		reportQuerySettings.AddSorts(explorerRequest.Sort);

		reportQuerySettings.AddColumnsByName(explorerRequest.Columns);

		// Passes the request's TotalLinks through to the query settings unchanged.
		reportQuerySettings.TotalLinks = explorerRequest.TotalLinks;

		return reportQuerySettings;
	}
}
