/*
 * Serves content-search report data for one website audit crawl as HTML fragments and JSON through
 * four POST routes that the constructor registers. Each handler binds a
 * ContentSearchExplorerRequest. It then calls GetWebsiteAuditCrawlAndCreateDatabaseSession before
 * it uses ProcessDatabaseSession. Query and QueryCount both go through GetQueryResults, which
 * builds settings with GetReportQuerySettings and runs a paged ContentSearchQuery. Query then
 * renders a sortable header and, through BuildTableRows, the body rows. ColumnOptions lists every
 * selectable column. Content-search count columns share the property name form "csd" + JoinAlias()
 * + ".Count", so columns, sorts and header matching all line up on that string.
 */
using Nancy;
using Nancy.Json;
using Nancy.ModelBinding;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.Data;
using Dalrotix.Core.ContentSearch.Commands;
using Dalrotix.Core.ContentSearch.Queries;
using Dalrotix.Core.ContentSearch.Requests;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Linq;
using System.Text;
using System.Web;

namespace Dalrotix.Core.ContentSearch.Modules
{
	/// <summary>
	/// Nancy module whose handlers all go through the crawl-specific process database session that
	/// the base class opens.
	/// </summary>
	internal class ContentSearchReportModule : BaseModule
	{
		private readonly Application _application;
		private readonly ILicenseClient _licenseClient;

		public ContentSearchReportModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
			: base(mainDatabaseSession, logger, "ContentSearchReport")
		{
			// JsonSettings is Nancy's static serializer setting, so lifting the length limit lets
			// large HTML table strings be returned as JSON, and it also applies to every other
			// module in the process.
			JsonSettings.MaxJsonLength = int.MaxValue;
			_application = application;
			Post["Query"] = Query;
			Post["QueryCount"] = QueryCount;
			Post["CreateQueryBuilderFilters"] = CreateQueryBuilderFilters;
			Post["ColumnOptions"] = ColumnOptions;
		}

		/// <summary>
		/// Returns JSON with Table (HTML), TotalCount and Columns. A query error yields a one-cell
		/// error table, and any exception yields an empty table with a count of 0.
		/// </summary>
		public Response Query(dynamic o)
		{
			var explorerRequest = this.Bind<ContentSearchExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

			try
			{
				// we need to delete any content search entries which are zero
				ProcessDatabaseSession.Execute(new DeleteZeroContentSearchEntriesCommand());

				var results = GetQueryResults(explorerRequest, websiteAuditCrawl);

				// The error text is wrapped in a single-cell table so the client can drop it into
				// the grid like a normal result.
				if (results.Error.IsNotNullOrEmpty())
				{
					return Response.AsJson(new
					{
						Error = results.Error,
						Table = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " + results.Error + "</td></tr></table>",
						TotalCount = 0,
						Columns = string.Empty
					});
				}

				var columns = new List<Column>();

				// URL resource columns use the alias "u", so a result header such as "Url"
				// resolves to the property "u.Url".
				var urlColumns = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);
				columns.AddRange(urlColumns);

				var sb = new StringBuilder();

				sb.Append("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");

				var index = 0;

				int extractorNameIndex = 0;
				// Content-search summaries are visited by Total, highest first. Each one becomes a
				// column only if it matches a configured search item by KeyHash.
				var queryResults = ProcessDatabaseSession.Query(new ContentSearchDataAggregateQuery());
				var items = queryResults.OrderByDescending(c => c.Total);
				var searchItems = websiteAuditCrawl.Settings.GetContentSearchItems(false);

				foreach (var item in items)
				{
					var i = searchItems.FirstOrDefault(s => s.KeyHash == item.KeyHash);
					if (i != null)
					{
						var display = i.DisplayName();

						// Blank display names are skipped, as are names absent from the result
						// headers. The header check ignores case, so display "price" matches
						// header "Price".
						if (display.Trim().IsNullOrEmpty()) {
							continue;
						}
						var columnFound = results.Headers.FirstOrDefault(h => h.ToUpper() == display.ToUpper());
						if (columnFound == null) {
							continue;
						}

						extractorNameIndex++;

						// Same "csd…Count" form that GetReportQuerySettings uses, so the sort
						// field written into the header matches the request's sort entries.
						var column = new Column
						{
							DisplayName = display,
							PropertyName = "csd" + i.JoinAlias() + ".Count"
						};

						columns.Add(column);
					}
				}

				var lastColumnName = results.Headers.LastOrDefault();

				// The Row header has no matching column and no sort menu. It pairs with the
				// RowNumber cell that BuildTableRows writes first.
				sb.Append("<th class=\"collapsing\">Row</th>");

				// Header order comes from results.Headers. A header without a matching column
				// emits no th, and when display names repeat, the first column wins.
				foreach (var header in results.Headers)
				{
					var column = columns.FirstOrDefault(c => c.DisplayName.ToUpper() == header.ToUpper());
					if (column != null)
					{
						// Dots become underscores for use as a CSS class, e.g. "u.Url" becomes
						// "u_Url".
						var propertyName = column.PropertyName.Replace(".", "_");
						bool isLastColumn = lastColumnName == column.DisplayName;

						// Only the first matching branch applies. "u.Url" always gets the
						// fixed-width first-column markup, even when it is also the last header.
						if (column.PropertyName == "u.Url")
						{
							sb.Append("<th class=\"first-column url url-column " + propertyName + "\" width=\"500\">");
						}
						else if (isLastColumn && column.PropertyName.EndsWith("Url"))
						{
							sb.Append("<th class=\"url url-column " + propertyName + " last-column\">");
						}
						else if (isLastColumn)
						{
							sb.Append("<th class=\"" + propertyName + " last-column\">");
						}
						else if (column.PropertyName.EndsWith("Url"))
						{
							sb.Append("<th class=\"url url-column " + propertyName + "\">");
						}
						else
						{
							sb.Append("<th class=\"" + propertyName + "\"");

							if (column.DisplayName.Contains("URL Rank"))
							{
								sb.Append(" data-html=\"" + column.DisplayName + " - <a href='javascript:void(0);' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\" data-variation=\"small\"");
							}

							sb.Append(">");
						}


						// Counts rendered headers, excluding the Row column, and later serves as
						// the colspan of the "No URLs found." cell.
						index++;

						var sortIcon = "<i class=\"grey sort icon\"></i>";
						// sortOrder is the direction the header link switches to: an unsorted
						// column goes Desc, an Asc column goes Desc, and a Desc column goes Asc.
						var sortOrder = "Desc";
						(bool Exists, SortOperator Operator) currentSort = default;

						var sortSelectedAsc = string.Empty;
						var sortSelectedDesc = string.Empty;

						if (explorerRequest.Sort.HasItems())
						{
							// A sort applies only when its Field equals the column's full property
							// name exactly, and only the first such sort is used.
							var sort = explorerRequest.Sort.FirstOrDefault(s => s.Field == column.PropertyName);
							if (sort != null)
							{
								currentSort = (true, sort.Operator);

								if (sort.Operator == SortOperator.Asc)
								{
									sortSelectedAsc = "selected";
									sortIcon = "<i class=\"black sort ascending icon\"></i>";
									sortOrder = "Desc";
								}
								else
								{
									sortSelectedDesc = "selected";
									sortIcon = "<i class=\"black sort descending icon\"></i>";
									sortOrder = "Asc";
								}
							}
						}

						// The link text is the header as returned by the query, while the title
						// uses the column's DisplayName.
						var displayName = header;

						sb.Append("<a class=\"sort\" data-direction=\"" + sortOrder + "\" data-field=\"" + column.PropertyName + "\" title=\"" + column.DisplayName + "\" href=\"javascript:void(0);\">" + displayName + " " + sortIcon + "</a>");

						sb.Append("<div class=\"ui dropdown right icon item sort\">");
						sb.Append("<i class=\"ellipsis vertical icon\"></i>");
						sb.Append("<div class=\"menu\">");

						// The menu icon family follows column.Type: alphabet for string, content
						// for bool, and numeric for anything else.
						if (column.Type == typeof(string))
						{
							sb.Append("<a class=\"item sort " + sortSelectedAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
							sb.Append("<a class=\"item sort " + sortSelectedDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
						}
						else if (column.Type == typeof(bool))
						{
							sb.Append("<a class=\"item sort " + sortSelectedAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
							sb.Append("<a class=\"item sort " + sortSelectedDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
						}
						else
						{
							sb.Append("<a class=\"item sort " + sortSelectedAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
							sb.Append("<a class=\"item sort " + sortSelectedDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
						}

						// "Clear Sort" sends an empty direction and is offered only for the column
						// that is currently sorted.
						if (currentSort.Exists)
						{
							sb.Append("<a class=\"item sort\" data-direction=\"\" data-field=\"" + column.PropertyName + "\"><i class=\"remove icon\"></i> Clear Sort</a>");
						}

						sb.Append("</div>");

						sb.Append("</th>");
					}
				}

				sb.Append("</tr></thead><tbody>");

				if (results.Items.HasItems())
				{
					BuildTableRows(results, sb, explorerRequest, websiteAuditCrawl);
				}
				else
				{
					sb.Append("<tr>");
					sb.Append(string.Format("<td colspan=\"{0}\">", index));
					sb.Append("No URLs found.");
					sb.Append("</td>");
					sb.Append("</tr>");
				}

				sb.Append("</tbody></table>");

				// Settings were attached in GetQueryResults. Their column property names tell the
				// client the column order.
				var columnOrder = results.Settings.Columns.Select(c => c.PropertyName);

				return Response.AsJson(new
				{
					Table = sb.ToString(),
					TotalCount = results.Total,
					Columns = columnOrder
				});
			}
			catch
			{
				return Response.AsJson(new
				{
					Table = string.Empty,
					TotalCount = 0,
					Columns = string.Empty
				});
			}
		}

		/// <summary>
		/// Each item is expected to be a string-keyed dictionary. Other items are skipped. Cells
		/// follow the item's own key order, while the header row follows results.Headers.
		/// </summary>
		private static void BuildTableRows(ContentSearchQueryResults results, StringBuilder table, ContentSearchExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
		{
			foreach (var ee in results.Items)
			{
				// A failure before the opening tr, such as a missing "RowNumber", "Url" or "Id"
				// key, drops the row entirely.
				try
				{
					var item = ee as IDictionary<string, object>;
					if (item == null)
						continue;

					var rowNumber = item["RowNumber"].ToString();

					var rawUrl = item["Url"].ToString();
					// The URL is HTML-encoded, then braces become numeric entities, so "{" is
					// written as "&#123;".
					var url = HttpUtility.HtmlEncode(rawUrl).Replace("{", "&#123;").Replace("}", "&#125;");
					var urlEncoded = HttpUtility.UrlEncode(url);
					var uri = UriUtilities.Create(url);

					var id = Convert.ToInt32(item["Id"]);

					table.Append($"<tr data-id=\"{id}\">");

					foreach (var h in item.Keys)
					{
						try
						{
							// Id goes into the row's data-id attribute and UrlHash is not shown,
							// so neither gets a cell.
							if (h == "Id" || h == "UrlHash")
								continue;

							var o = item[h];
							var t = o?.GetType();

							// Null values render as an empty cell.
							var s = o?.ToString() ?? string.Empty;

							if (h == "RowNumber")
							{
								table.Append("<td class=\"collapsing\">" + rowNumber + "</td>");
							}
							else if (h == "Url")
							{
								//Add context menu link in URL column as HTML element
								table.Append("<td class=\"first-column url url-column\" width=\"500\">");
								table.Append("<div class=\"contain\">");

								table.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");

								table.Append("<span class=\"row-url\" title=\"" + url + "\">");
								// URLs of 100 characters or more show only their first 100 raw
								// characters, encoded the same way. The title attribute keeps the
								// full encoded URL, so a 150-character URL shows 100 but hovers
								// all 150.
								if (rawUrl.Length < 100)
								{
									table.Append(url);
								}
								else
								{
									table.Append(HttpUtility.HtmlEncode(rawUrl.Substring(0, 100)).Replace("{", "&#123;").Replace("}", "&#125;"));
								}
								table.Append("</span>");
								table.Append("</div>");
								table.Append("</td>");
							}
							else if (s == "Not Set")
							{
								// "Not Set" values are shown as 0.
								table.Append("<td>0</td>");
							}
							else
							{
								var display = HttpUtility.HtmlEncode(s);

								// Values longer than 60 characters after encoding are cut to their
								// first 60, e.g. a 75-character value shows 60.
								if (display.Length > 60)
								{
									table.Append("<td>" + display.Substring(0, 60) + "</td>");
								}
								else
								{
									table.Append("<td>" + display + "</td>");
								}
							}
						}
						catch
						{
						}//silently eat exceptions when encountering named properties in expando object that look for values that don't exist
					}
					table.Append("</tr>");
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Returns the query-builder filter definitions for the crawl as JSON, or the JSON value
		/// false if anything fails.
		/// </summary>
		private Response CreateQueryBuilderFilters(dynamic o)
		{
			try
			{
				var explorerRequest = this.Bind<ContentSearchExplorerRequest>();
				var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

				var builder = ContentSearchQueryBuilderFilters.Build(websiteAuditCrawl);

				return Response.AsJson(builder);
			}
			catch
			{
				// don't care
			}

			return Response.AsJson(false);
		}

		/// <summary>
		/// Returns {Count}. The count is 0 when the query reports an error or throws.
		/// </summary>
		public Response QueryCount(dynamic o)
		{
			var count = 0;

			try
			{
				//Need count of all elements, so reset page properties
				var explorerRequest = this.Bind<ContentSearchExplorerRequest>();
				// A one-row page is enough because results.Total carries the count across all
				// pages.
				explorerRequest.PageIndex = 1;
				explorerRequest.PageSize = 1;

				var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

				var results = GetQueryResults(explorerRequest, websiteAuditCrawl);

				if (string.IsNullOrEmpty(results.Error))
				{
					count = results.Total;
				}
			}
			catch
			{
			}

			return Response.AsJson(new { Count = count });
		}

		/// <summary>
		/// Settings are built first so the same object can be both passed to the query and attached
		/// to its results.
		/// </summary>
		internal ContentSearchQueryResults GetQueryResults(ContentSearchExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
		{
			var settings = GetReportQuerySettings(ProcessDatabaseSession, explorerRequest, websiteAuditCrawl);

			var queryResults = ProcessDatabaseSession.Query(
				new ContentSearchQuery(
					websiteAuditCrawl,
					settings,
					explorerRequest.PageNumber,
					explorerRequest.PageSize
				)
			);

			if (queryResults != null)
			{
				// this is necessary for the QueryBuilder to work
				queryResults.Settings = settings;
			}


			return queryResults;
		}

		/// <summary>
		/// Besides building settings, this may assign explorerRequest.Sort, so callers see a
		/// default sort written back into their request.
		/// </summary>
		public static ContentSearchQuerySettings GetReportQuerySettings(ProcessDatabaseSession processDatabaseSession, ContentSearchExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
		{
			// setup the base querysettings
			var querySettings = new ContentSearchQuerySettings(websiteAuditCrawl);

			if (explorerRequest.Rule != null)
			{
				querySettings.AddRule(explorerRequest.Rule);
			}

			querySettings.AddPredicates(explorerRequest.Predicates);

			var queryResults = processDatabaseSession.Query(new ContentSearchDataAggregateQuery());
			var searchItems = websiteAuditCrawl.Settings.GetContentSearchItems(false);

			// With explicit columns and no sort, the first column whose name starts with "csd"
			// becomes a descending sort. For example, columns ["Url", "csdX.Count"] sort by
			// "csdX.Count" Desc.
			if (explorerRequest.Columns.HasItems())
			{
				//If not table columns reset to default, we still want Content Search columns to show (allow Query Builder users to add their columns)
				querySettings.AddColumnsByName(explorerRequest.Columns);

				if (!explorerRequest.Sort.HasItems())
				{
					foreach (var s in explorerRequest.Columns)
					{
						if (s.StartsWith("csd"))
						{
							explorerRequest.Sort = new List<Sort>() {
								new Sort() { Field = s, Operator = SortOperator.Desc }
							};
							break;
						}
					}
				}
			}
			else if (explorerRequest.Updated == false) //Prevent repeated column change on multiple query request
			{
				var n = 0;
				const int MaxColumn = 50;

				//Get 50 topcount Content Search items
				IEnumerable<ExtractedContentSummary> entities = queryResults.OrderByDescending(c => c.Total).Take(MaxColumn);
				foreach (var item in entities)
				{
					var i = searchItems.FirstOrDefault(s => s.KeyHash == item.KeyHash);
					if (i != null)
					{
						var alias = i.JoinAlias();
						var displayName = i.DisplayName();

						//Ignore repeated, meaningless(to visitor) column
						if (displayName.Trim().IsNullOrEmpty())
							continue;

						if (n > MaxColumn - 1)
							break;

						//Always Sort by topcount Content Search column
						if (n == 0 && !explorerRequest.Sort.HasItems())
						{
							explorerRequest.Sort = new List<Sort>() {
								new Sort() { Field = "csd" + alias + ".Count", Operator = SortOperator.Desc }
							};
						}
						n++;

						querySettings.Columns.Add(new ExplorerColumn
						{
							DisplayName = displayName,
							PropertyName = "csd" + alias + ".Count" //csd = ContentSearchData
						});
					}
				}

			}

			// Sorts are added last so that defaults assigned above are included.
			querySettings.AddSorts(explorerRequest.Sort);
			return querySettings;
		}

		/// <summary>
		/// Returns HTML optgroup/option markup covering every selectable column, with
		/// content-search terms grouped as "Search Terms".
		/// </summary>
		private Response ColumnOptions(dynamic o)
		{
			var explorerRequest = this.Bind<ContentSearchExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

			var columnGroups = DataBuilder.ExplorerColumnsGroups<UrlResource>(websiteAuditCrawl.Id, ReportUrlScope.Internal, websiteAuditCrawl.Settings);

			// We now add all columns for content search...
			var cols = new ExplorerColumnGroup
			{
				Name = "Search Terms",
				Columns = new List<ExplorerColumn>()
			};

			var i = 0;
			foreach (var c in websiteAuditCrawl.Settings.GetContentSearchItems(false))
			{
				i++;
				cols.Columns.Add(new ExplorerColumn
				{
					DisplayName = c.DisplayName(),
					PropertyName = "csd" + c.JoinAlias() + ".Count"
				});
			}

			// The groups are copied into a new list before the insert. Insert at index 1 places
			// "Search Terms" second and needs at least one existing group, otherwise it throws
			// ArgumentOutOfRangeException.
			var groups = columnGroups.ToArray().ToList();
			groups.Insert(1, cols);

			StringBuilder sb = new StringBuilder();

			foreach (var item in groups)
			{
				sb.Append("<optgroup label=\"" + item.Name + "\">");
				// Options are alphabetical by display name within each group. The URL column and
				// the HTTP status column are left out of their groups.
				foreach (var sub in item.Columns.OrderBy(c => c.DisplayName))
				{
					// skip or hide some columns for the sake of making the interface usable
					if (item.Name == "URL" && sub.PropertyName == "Url")
						continue;

					if (item.Name == "HTTP Response" && sub.PropertyName == "HttpStatus")
						continue;

					sb.Append("<option value=\"" + sub.PropertyName + "\">" + sub.DisplayName + "</option>");
				}
				sb.Append("</optgroup>");
			}



			return Response.AsHtml(sb.ToString());
		}
	}
}
