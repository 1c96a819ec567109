/*
 * Crawl request describing a full explorer query, covering columns, predicates, rule, sorting,
 * join, paging and export options.
 */
using System.Collections.Generic;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;
using static Dalrotix.Core.QueryBuilder.QueryFilter;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class ExplorerRequest : WebsiteAuditCrawlRequest
	{
		/// <summary>
		/// The constructor sets Distinct to true, so a deserializer that sets only the supplied
		/// properties leaves it true when the body omits it.
		/// </summary>
		public ExplorerRequest()
		{
			Distinct = true;
		}

		/// <summary>
		/// Kept separate from the PageIndex inherited from WebsiteAuditCrawlRequest.
		/// </summary>
		public int PageNumber { get; set; }

		public string Sql { get; set; }

		public string HintId { get; set; }

		public string SheetName { get; set; }

		public bool UpdatedColumns { get; set; }

		public bool KeepHintColumns { get; set; }

		public List<string> Columns { get; set; }

		public Rule Rule { get; set; }
						
		public List<Predicate> Predicates { get; set; }

		public List<Sort> Sort { get; set; }
						
		public ReportQueryType Type { get; set; }
						
		public bool AllColumns { get; set; }

		/// <summary>
		/// Join is nullable, so null means no join was given.
		/// </summary>
		public TableJoin? Join { get; set; }

		public bool Distinct { get; set; }

		public bool DisableLinks { get; set; }

		public bool DisableCount { get; set; }

		public bool UrlsOnly { get; set; }

		public int TemplateNumber { get; set; }

		public string ExportFileName { get; set; }

		public bool UseLostAndFoundFilter { get; set; }

		/// <summary>
		/// Like LostAndFoundUrlState, this is nullable, so null means no state was given.
		/// </summary>
		public int? LostAndFoundHintState { get; set; }

		public int? LostAndFoundUrlState { get; set; }
	}
}
