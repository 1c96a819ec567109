/*
 * Gathers what one crawl report query over rows of type T needs: the crawl id, filter predicates,
 * output columns, sort order and flags from the crawl settings. The constructor seeds columns and
 * a UrlType predicate from the query type, and the Add methods merge caller input. Predicates are
 * keyed by field with the last value winning, while columns and sorts ignore repeats. Init must
 * run after these calls, because it fills a default sort and extra columns from what is present at
 * that moment, and it does so just once per instance.
 */
using Dalrotix.Common.Extensions;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports
{
    public class ReportQuerySettings<T>
    {
        /// <summary>
        /// Set at the end of Init so that later Init calls return early; nothing here clears it, so
        /// changes made after Init get no new defaults.
        /// </summary>
        bool _initialized;

        private readonly long _websiteAuditCrawlId;

        public long WebsiteAuditCrawlId
        {
            get { return this._websiteAuditCrawlId; }
        }

        public Rule Rule { get; set; }

        public List<Predicate> Predicates { get; set; }

        public List<ExplorerColumn> Columns { get; set; }

        public List<Sort> Sort { get; set; }

        public ReportQueryType ReportQueryType { get; set; }

        public TableJoin? Join { get; set; }

        public bool Distinct { get; set; }

        public bool CompressLinks { get; set; }
        
        public bool HasCmsTemplates { get; set; }

        public bool HasHtmlTemplates { get; set; }

        public int TemplateNumber { get; set; }
        
        public bool LoadAllColumns { get; set; }

        public bool ShowExampleLinks { get; set; }
        public bool ShowIncomingLinks { get; set; }
        public bool ShowResourceReferences { get; set; }

        /// <summary>
        /// True only when a predicate has Field "UrlType" and a value whose text equals "External"
        /// exactly under ordinal comparison, so a list value such as "External,ExternalAmp" does
        /// not match; with no predicates it is false.
        /// </summary>
        public bool IsExternal
        {
            get
            {
                if (!Predicates.HasItems())
                {
                    return false;
                }

                return Predicates.Any(p => string.Equals(p.Field, "UrlType", StringComparison.Ordinal)
                                        && string.Equals(p.Value.ToString(), "External", StringComparison.Ordinal));
            }
        }

        public bool ExplorerUpdatedColumns { get; set; }

        public string LostAndFoundDbPath { get; set; }

        public int? LostAndFoundHintState { get; set; }
        public int? LostAndFoundUrlState { get; set; }
        public int? LostAndFoundHintIndex { get; set; }

        public string HintId { get; set; }

        /// <summary>
        /// Copies the compression and HTML template flags from the crawl settings, counts any CMS
        /// platform as having CMS templates and turns Distinct on; columns always start with Id and
        /// Url.
        /// </summary>
        public ReportQuerySettings(long websiteAuditCrawlId, WebsiteAuditCrawlSettings settings, ReportQueryType reportQueryType = ReportQueryType.All, bool addDefaultColumns = false)
        {
            this._websiteAuditCrawlId = websiteAuditCrawlId;

            this.CompressLinks = settings.DoCompressedLinkAnalysis;
            this.ReportQueryType = reportQueryType;
            this.Distinct = true;

            this.HasHtmlTemplates = settings.DoHtmlTemplateAnalysis;
            this.HasCmsTemplates = settings.CmsPlatforms.HasItems();

            this.Predicates = new List<Predicate>();
            this.Columns = new List<ExplorerColumn>
            {
                new() { DisplayName = "ID", PropertyName = "Id" },
                new() { DisplayName = "URL", PropertyName = "Url" }
            };

            // For example, Internal gets Protocol, the internal linking count and both Indexable
            // columns but no Host or Is Subdomain; Resources adds Host, Is Subdomain, Mime-Type,
            // the Indexable columns, File Size and resource references; All and External get Host
            // and Is Subdomain but none of the type-specific extras.
            if (addDefaultColumns)
            {
                this.Columns.Add(new() { DisplayName = "Protocol", PropertyName = "Protocol" });

                if (this.ReportQueryType != ReportQueryType.Internal)
                {
                    this.Columns.Add(new() { DisplayName = "Host", PropertyName = "Host" });
                    this.Columns.Add(new() { DisplayName = "Is Subdomain", PropertyName = "IsSubDomain" });
                }

                this.Columns.Add(new() { DisplayName = "HTTP Status", PropertyName = "HttpStatus" });
                this.Columns.Add(new() { DisplayName = "HTTP Error Message", PropertyName = "HttpException" });
                this.Columns.Add(new() { DisplayName = "Content Type", PropertyName = "ContentType" });

                if (this.ReportQueryType == ReportQueryType.Resources)
                {
                    this.Columns.Add(new() { DisplayName = "Mime-Type", PropertyName = "HttpContentType" });
                }

                this.Columns.Add(new() { DisplayName = "Crawl Status", PropertyName = "CrawlStatus" });
                this.Columns.Add(new() { DisplayName = "Crawl Depth", PropertyName = "Depth" });
                this.Columns.Add(new() { DisplayName = "Crawl Source", PropertyName = "CrawlSource" });
                this.Columns.Add(new() { DisplayName = "URL Source", PropertyName = "UrlSource" });
                this.Columns.Add(new() { DisplayName = "First Parent URL", PropertyName = "ParentUrl" });

                if (this.ReportQueryType == ReportQueryType.Internal)
                {
                    this.Columns.Add(new() { DisplayName = "No. Internal Linking URLs", PropertyName = "InternalInlinkUrlCount" });
                }

                if (this.ReportQueryType is ReportQueryType.Internal or ReportQueryType.Resources)
                {
                    this.Columns.Add(new() { DisplayName = "Indexable", PropertyName = "Indexable" });
                    this.Columns.Add(new() { DisplayName = "Indexable Status", PropertyName = "IndexableStatus" });
                }

                if (this.ReportQueryType == ReportQueryType.Resources)
                {
                    this.Columns.Add(new() { DisplayName = "File Size", PropertyName = "FileByteSize" });
                    this.Columns.Add(new() { DisplayName = "URLs Referencing Resource", PropertyName = "IncomingResourceReferences" });
                }
            }

            // Each value names URL types in one string: In takes a comma-separated list while
            // Internal uses Equal with a single name. All has no case, so it adds no predicate and
            // leaves URL type unfiltered here.
            switch (this.ReportQueryType)
            {
                case ReportQueryType.Resources:
                    this.Predicates.Add(new()
                    {
                        Field = "UrlType",
                        DataType = FieldDataType.Integer,
                        Value = "InternalResource,ExternalResource",
                        PredicateOperator = PredicateOperator.In
                    });
                    break;
                case ReportQueryType.External:
                    this.Predicates.Add(new()
                    {
                        Field = "UrlType",
                        DataType = FieldDataType.Integer,
                        Value = "External,ExternalAmp,ExternalHreflang",
                        PredicateOperator = PredicateOperator.In
                    });
                    break;
                case ReportQueryType.Internal:
                    this.Predicates.Add(new()
                    {
                        Field = "UrlType",
                        DataType = FieldDataType.Integer,
                        Value = "Internal",
                        PredicateOperator = PredicateOperator.Equal
                    });
                    break;
            }

            // Left empty so that Init can supply the default sort unless callers add their own
            // first.
            this.Sort = new();
        }

        public void AddRule(Rule rule)
        {
            // A null rule is ignored and any existing Rule is kept; otherwise the new rule
            // replaces it.
            if (rule == null)
            {
                return;
            }

            this.Rule = rule;
        }

        /// <summary>
        /// Predicates are keyed by Field with ordinal comparison: a match takes the new operator
        /// and value but keeps its own object and DataType, and only unmatched fields are appended.
        /// For example, adding UrlType Equal "InternalResource" to Resources settings turns the
        /// seeded In predicate into that filter instead of adding a second one.
        /// </summary>
        public void AddPredicate(Predicate predicateToAdd)
        {
            if (predicateToAdd == null)
            {
                return;
            }

            foreach (var predicate in this.Predicates)
            {
                if (!string.Equals(predicate.Field, predicateToAdd.Field, StringComparison.Ordinal))
                {
                    continue;
                }

                predicate.PredicateOperator = predicateToAdd.PredicateOperator;
                predicate.Value = predicateToAdd.Value;

                return;
            }

            this.Predicates.Add(predicateToAdd);
        }

        /// <summary>
        /// Runs each predicate in order through AddPredicate, so when two share a field the later
        /// one's operator and value win.
        /// </summary>
        public void AddPredicates(IEnumerable<Predicate> predicatesToAdd)
        {
            if (!predicatesToAdd.HasItems())
            {
                return;
            }

            foreach (var predicateToAdd in predicatesToAdd)
            {
                this.AddPredicate(predicateToAdd);
            }
        }

        /// <summary>
        /// Replaces the list rather than clearing it, then adds bare columns by property name that
        /// carry no display names.
        /// </summary>
        public void ResetColumns()
        {
            this.Columns = new();
            this.AddColumnsByName(new List<string> { "Id", "URL" });
        }

        /// <summary>
        /// Skips a null column, one with an empty property name, and one whose property name is
        /// already listed under ordinal comparison; the first column added for a name keeps its
        /// display name.
        /// </summary>
        public void AddColumn(ExplorerColumn columnToAdd)
        {
            if (columnToAdd == null || columnToAdd.PropertyName.IsNullOrEmpty())
            {
                return;
            }

            if (this.Columns.Any(c => string.Equals(c.PropertyName, columnToAdd.PropertyName, StringComparison.Ordinal)))
            {
                return;
            }

            this.Columns.Add(columnToAdd);
        }

        public void AddColumns(IEnumerable<ExplorerColumn> columnsToAdd)
        {
            if (!columnsToAdd.HasItems())
            {
                return;
            }

            foreach (var columnToAdd in columnsToAdd)
            {
                this.AddColumn(columnToAdd);
            }
        }

        /// <summary>
        /// Builds columns holding only a property name and passes them through AddColumns, so names
        /// already present are skipped.
        /// </summary>
        public void AddColumnsByName(IEnumerable<string> columnNamesToAdd)
        {
            if (!columnNamesToAdd.HasItems())
            {
                return;
            }

            var explorerColumns = columnNamesToAdd.Select(c => new ExplorerColumn { PropertyName = c });
            this.AddColumns(explorerColumns);
        }

        /// <summary>
        /// Sorts are keyed by Field like predicates, but here the first sort for a field wins and
        /// later ones are ignored rather than merged.
        /// </summary>
        public void AddSort(Sort sortToAdd)
        {
            if (sortToAdd == null)
            {
                return;
            }

            if (this.Sort.Any(s => string.Equals(s.Field, sortToAdd.Field, StringComparison.Ordinal)))
            {
                return;
            }

            this.Sort.Add(sortToAdd);
        }

        public void AddSorts(IEnumerable<Sort> sortsToAdd)
        {
            if (!sortsToAdd.HasItems())
            {
                return;
            }

            foreach (var sortToAdd in sortsToAdd)
            {
                this.AddSort(sortToAdd);
            }
        }

        public void Init()
        {
            // Prevent it running multiple times
            if (this._initialized)
            {
                return;
            }

            // With no sort given, results order by UrlType descending, then rowid ascending; when
            // IsExternal holds, the UrlType key is left out and only rowid ascending remains.
            if (!this.Sort.HasItems())
            {
                var idSort = new Sort { Field = "rowid", Operator = SortOperator.Asc };
                this.Sort = new() { idSort };

                if (!this.IsExternal)
                {
                    var urlTypeSort = new Sort { Field = "UrlType", Operator = SortOperator.Desc };
                    this.Sort.Insert(0, urlTypeSort);
                }
            }

            // An empty column list is treated as a request for all columns, the same as
            // LoadAllColumns; the query type picks the scope passed to DataBuilder.
            if (this.LoadAllColumns || this.Columns.Count == 0)
            {
                // The All query type maps to the All scope.
                var reportType = ReportUrlScope.All;

                switch (this.ReportQueryType)
                {
                    case ReportQueryType.Internal:
                        reportType = ReportUrlScope.Internal;
                        break;
                    case ReportQueryType.External:
                        reportType = ReportUrlScope.External;
                        break;
                    case ReportQueryType.Resources:
                        reportType = ReportUrlScope.Resource;
                        break;
                }

                // Columns are requested for T under "u" and merged by property name, so any
                // columns already listed keep their place and display names.
                var columns = DataBuilder.Columns<T>("u", reportType);

                this.AddColumnsByName(columns.Select(c => c.PropertyName));
            }
            else if (this.Columns.Count > 0)
            {
                // Reached whenever columns exist and LoadAllColumns is off; adds the names
                // HintColumns returns for the current predicates, skipping those already listed.
                var hintColumns = DataBuilder.HintColumns<T>(this.Predicates);
                this.AddColumnsByName(hintColumns);
            }

            // Set only after both steps, so an exception in either leaves the flag false and Init
            // can run again.
            this._initialized = true;
        }
    }
}
