/*
 * Builds the column, filter and sort settings for a link query over one website audit crawl. The
 * constructor picks a default column set from the crawl's link analysis mode and query kind, and
 * sets an index hint flag from the crawl's version. Callers then add filters, columns and sorts
 * through the Add methods, which drop nulls and handle duplicates in their own ways, and may
 * reorder filters with OptimisePredicates. Init runs once at the end to supply a default sort and
 * extra columns derived from the filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Extensions;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports;

/// <summary>
/// Mutable settings holder; Init should be called after all predicates are added, because later
/// calls to Init do nothing and so add no further hint columns.
/// </summary>
public sealed class LinkQuerySettings
{
    /// <summary>
    /// Set by the first Init call so later calls return at once.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// QueryBuilder Rule (if being used)
    /// </summary>
    public Rule? Rule { get; set; }

    /// <summary>
    /// Old Dalrotix Predicates
    /// </summary>
    public List<Predicate> Predicates { get; set; }

    /// <summary>
    /// Columns to be selected
    /// </summary>
    public List<ExplorerColumn> Columns { get; set; }

    /// <summary>
    /// Sorting
    /// </summary>
    public List<Sort> Sort { get; set; }

    /// <summary>
    /// Whether the query is distinct or not
    /// </summary>
    public bool Distinct { get; set; }

    /// <summary>
    /// The total number of links (in the vast majority of cases, the total number of records in the query)
    /// </summary>
    public int TotalLinks { get; set; }

    /// <summary>
    /// Use index hints to speed up the query (if available)
    /// </summary>
    public bool UseIndexedBy { get; set; }

    /// <summary>
    /// Explorer cannot sort by all columns, so this is a flag to indicate if sorting is allowed
    /// </summary>
    public bool AllowSorting { get; set; }

    /// <summary>
    /// Initialize a new instance of the <see cref="LinkQuerySettings"/> class.
    /// </summary>
    public LinkQuerySettings(WebsiteAuditCrawl websiteAuditCrawl, bool isReferringUrlQuery, bool distinct)
    {
        // The build part is fixed at 0, so only major and minor take part: a 7.0 crawl gives
        // 7.0.0, which compares below 7.0.25, while a 7.1 crawl gives 7.1.0 and turns the hint on.
        var crawlVersion = new Version(websiteAuditCrawl.VersionMajor, websiteAuditCrawl.VersionMinor, 0);
        // CompareTo returns -1, 0 or 1, so "> -1" means the crawl version is equal to or above
        // 7.0.25.
        if (crawlVersion.CompareTo(new Version(7, 0, 25)) > -1)
        {
            this.UseIndexedBy = true;
        }

        this.Distinct = distinct;

        this.Predicates = new List<Predicate>();

        // These four id and hash columns are always present; the branches below append the display
        // columns after them.
        this.Columns =
        [
            new ExplorerColumn { DisplayName = "UrlId",       PropertyName = "l.UrlId" },
            new ExplorerColumn { DisplayName = "ParentUrlId", PropertyName = "l.ParentUrlId" },
            new ExplorerColumn { DisplayName = "ParentUrlHash", PropertyName = "l.ParentUrlHash" },
            new ExplorerColumn { DisplayName = "HrefHash",    PropertyName = "l.HrefHash" }
        ];

        // Compressed link analysis selects from the aliases l, l2 and l3; referring URL queries
        // read the target from l3 and the linking URL from l2, renamed to ReferringUrl.
        if (websiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
        {
            if (isReferringUrlQuery)
            {
                this.Columns.Add(new ExplorerColumn { DisplayName = "Target URL", PropertyName = "l3.Href" });
                this.Columns.Add(new ExplorerColumn { DisplayName = "Anchor Text", PropertyName = "l.AnchorText" });
                this.Columns.Add(new ExplorerColumn { DisplayName = "Linking URL", PropertyName = "l2.Href as ReferringUrl" });
                this.Columns.Add(new ExplorerColumn { DisplayName = "Location", PropertyName = "l.Location" });
            }
            else
            {
                // The distinct layout adds a "Linking URLs" column, while the non-distinct one
                // labels l.ReferringUrl as an example linking URL.
                if (distinct)
                {
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Target URL", PropertyName = "l.Href" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Anchor Text", PropertyName = "l.AnchorText" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Linking URL", PropertyName = "l.ReferringUrl" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Linking URLs", PropertyName = "l.LinkingUrls" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Location", PropertyName = "l.Location" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Crawl Status", PropertyName = "l.CrawlStatus" });
                }
                else
                {
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Target URL", PropertyName = "l.Href" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Anchor Text", PropertyName = "l.AnchorText" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Example Linking URL", PropertyName = "l.ReferringUrl" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Location", PropertyName = "l.Location" });
                    this.Columns.Add(new ExplorerColumn { DisplayName = "Crawl Status", PropertyName = "l.CrawlStatus" });
                }
            }
        }
        else
        {
            this.Columns.Add(new ExplorerColumn { DisplayName = "Linking URL", PropertyName = "l.ReferringUrl" });
            this.Columns.Add(new ExplorerColumn { DisplayName = "Target URL", PropertyName = "l.Href" });
            this.Columns.Add(new ExplorerColumn { DisplayName = "Target UR", PropertyName = "l.HrefUrlRank" });
            this.Columns.Add(new ExplorerColumn { DisplayName = "Anchor Text", PropertyName = "l.AnchorText" });
            this.Columns.Add(new ExplorerColumn { DisplayName = "Location", PropertyName = "l.Location" });
        }

        // The constructor calls Columns.Add directly, so AddColumn's check for a repeated
        // PropertyName is not applied to these columns.
        this.Columns.Add(new ExplorerColumn { DisplayName = "Crawl Status", PropertyName = "l.CrawlStatus" });
        this.Columns.Add(new ExplorerColumn { DisplayName = "Nofollow", PropertyName = "l.IsNofollow" });
        this.Columns.Add(new ExplorerColumn { DisplayName = "Image", PropertyName = "l.IsImage" });
        this.Columns.Add(new ExplorerColumn { DisplayName = "JavaScript", PropertyName = "l.IsJavaScript" });
        this.Columns.Add(new ExplorerColumn { DisplayName = "Internal", PropertyName = "l.IsInternal" });
        this.Columns.Add(new ExplorerColumn { DisplayName = "Malformed", PropertyName = "l.IsMalformed" });
        this.Columns.Add(new ExplorerColumn { DisplayName = "Sponsored", PropertyName = "l.IsSponsored" });
        this.Columns.Add(new ExplorerColumn { DisplayName = "UGC", PropertyName = "l.IsUgc" });
        this.Columns.Add(new ExplorerColumn { DisplayName = "CSS Path", PropertyName = "l.CssPath" });

        this.Sort = new List<Sort>();
    }

    /// <summary>
    /// A null rule is ignored, so an earlier rule is kept; a non-null rule replaces any earlier
    /// one.
    /// </summary>
    public void AddRule(Rule rule)
    {
        if (rule == null)
        {
            return;
        }

        this.Rule = rule;
    }

    public void AddPredicate(Predicate predicateToAdd)
    {
        if (predicateToAdd == null)
        {
            return;
        }

        // The Field match is ordinal and case sensitive; on a match the stored predicate takes the
        // new operator and value, so the latest value wins and the list keeps its original
        // position and length.
        foreach (var predicate in this.Predicates)
        {
            if (string.Equals(predicate.Field, predicateToAdd.Field, StringComparison.Ordinal))
            {
                predicate.PredicateOperator = predicateToAdd.PredicateOperator;
                predicate.Value = predicateToAdd.Value;

                return;
            }
        }

        this.Predicates.Add(predicateToAdd);
    }

    public void AddPredicates(IEnumerable<Predicate> predicatesToAdd)
    {
        // Returns early when HasItems reports no items; otherwise each predicate goes through
        // AddPredicate in order.
        if (!predicatesToAdd.HasItems())
        {
            return;
        }

        foreach (var predicate in predicatesToAdd)
        {
            this.AddPredicate(predicate);
        }
    }

    /// <summary>
    /// Moves predicates whose Field contains certain fragments to the front in a fixed order: Href,
    /// CrawlStatus, IsInternal, Location, IsMalformed, IsJavaScript. The match is a
    /// case-insensitive substring test, and only the first match for each fragment moves. For
    /// example, [IsNofollow, Location, Href] becomes [Href, Location, IsNofollow].
    /// </summary>
    public void OptimisePredicates()
    {
        var optimisedPredicates = new List<Predicate>();
        if (this.Predicates.Any(p => p.Field.IndexOf("Href", StringComparison.OrdinalIgnoreCase) > -1))
        {
            optimisedPredicates.Add(this.Predicates.First(p => p.Field.IndexOf("Href", StringComparison.OrdinalIgnoreCase) > -1));
        }

        if (this.Predicates.Any(p => p.Field.IndexOf("CrawlStatus", StringComparison.OrdinalIgnoreCase) > -1))
        {
            optimisedPredicates.Add(this.Predicates.First(p => p.Field.IndexOf("CrawlStatus", StringComparison.OrdinalIgnoreCase) > -1));
        }

        if (this.Predicates.Any(p => p.Field.IndexOf("IsInternal", StringComparison.OrdinalIgnoreCase) > -1))
        {
            optimisedPredicates.Add(this.Predicates.First(p => p.Field.IndexOf("IsInternal", StringComparison.OrdinalIgnoreCase) > -1));
        }

        if (this.Predicates.Any(p => p.Field.IndexOf("Location", StringComparison.OrdinalIgnoreCase) > -1))
        {
            optimisedPredicates.Add(this.Predicates.First(p => p.Field.IndexOf("Location", StringComparison.OrdinalIgnoreCase) > -1));
        }

        if (this.Predicates.Any(p => p.Field.IndexOf("IsMalformed", StringComparison.OrdinalIgnoreCase) > -1))
        {
            optimisedPredicates.Add(this.Predicates.First(p => p.Field.IndexOf("IsMalformed", StringComparison.OrdinalIgnoreCase) > -1));
        }

        if (this.Predicates.Any(p => p.Field.IndexOf("IsJavaScript", StringComparison.OrdinalIgnoreCase) > -1))
        {
            optimisedPredicates.Add(this.Predicates.First(p => p.Field.IndexOf("IsJavaScript", StringComparison.OrdinalIgnoreCase) > -1));
        }

        // The second pass skips only the predicates already moved to the front. If two predicates
        // share a name fragment, for example "Href" and "HrefUrlRank", the first one is moved to
        // the front and the rest follow in their original order.
        var movedToFront = optimisedPredicates.ToArray();
        foreach (var predicate in this.Predicates)
        {
            if (Array.Exists(movedToFront, moved => ReferenceEquals(moved, predicate)))
            {
                continue;
            }

            optimisedPredicates.Add(predicate);
        }

        // Replaces the list with a new instance, so any reference a caller held to the old
        // Predicates list no longer reflects these settings.
        this.Predicates = optimisedPredicates;
    }

    public void ResetColumns()
    {
        // Drops every column, including the constructor's defaults, and keeps only the two named
        // ones, which get a PropertyName but no DisplayName.
        this.Columns = new List<ExplorerColumn>();
        this.AddColumnsByName(new List<string>
        {
            "rowId",
            "Linking URL"
        });
    }

    public void AddColumn(ExplorerColumn columnToAdd)
    {
        // Columns without a PropertyName are skipped, since PropertyName is the key used to detect
        // repeats.
        if (columnToAdd == null || columnToAdd.PropertyName.IsNullOrEmpty())
        {
            return;
        }

        // Ordinal, case-sensitive match on PropertyName; the first column with a given
        // PropertyName is kept and later ones are dropped.
        if (this.Columns.Exists(c => string.Equals(c.PropertyName, columnToAdd.PropertyName, StringComparison.Ordinal)))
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

        foreach (var column in columnsToAdd)
        {
            this.AddColumn(column);
        }
    }

    public void AddColumnsByName(IEnumerable<string> columnNamesToAdd)
    {
        if (!columnNamesToAdd.HasItems())
        {
            return;
        }

        // Each name becomes a column whose PropertyName is the name and whose DisplayName is left
        // unset; AddColumn then filters out empty or repeated names.
        var toAdd = columnNamesToAdd.Select(c => new ExplorerColumn { PropertyName = c });

        this.AddColumns(toAdd);
    }

    public void AddSort(Sort sortToAdd)
    {
        if (sortToAdd == null)
        {
            return;
        }

        // Unlike AddPredicate, a repeated Field keeps the existing sort and ignores the new one,
        // so the first sort added for a field wins.
        if (this.Sort.Exists(s => string.Equals(s.Field, sortToAdd.Field, StringComparison.Ordinal)))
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

        foreach (var sort in sortsToAdd)
        {
            this.AddSort(sort);
        }
    }

    public void Init()
    {
        if (this._initialized)
        {
            return;
        }

        // A default ascending sort on ReferringUrl is used only when no sort was added; otherwise
        // the caller's sorts are left as they are.
        if (!this.Sort.HasItems())
        {
            var defaultSort = new Sort { Field = "ReferringUrl", Operator = SortOperator.Asc };
            this.Sort = new List<Sort> { defaultSort };
        }

        // The column names returned by DataBuilder.HintColumns for the current predicates are
        // added as columns, so the predicates must already be in place; names already present are
        // not added again.
        var hintFields = DataBuilder.HintColumns<Link>(this.Predicates);
        this.AddColumnsByName(hintFields);

        this._initialized = true;
    }
}
