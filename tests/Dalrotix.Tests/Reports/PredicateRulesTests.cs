/*
 * Exercises predicate filtering in two forms. One is in-memory matching of a UrlResource against
 * predicates with PredicateMatcher and PredicateMatcherOptimized. The other is SQL built by
 * PredicateBuilder.Build and BuildRules and run by the link, content search, spelling, structured
 * data and report query classes against in-memory SQLite databases. Most tables come from entity
 * types through SqliteSqlBuilder.CreateTable, and each test then inserts a few rows and checks the
 * returned count. The tests cover parameterised SQL, null and empty checks, unique parameter names
 * when some predicates take no parameter, range parsing, enum comparison, and the Predicate JSON
 * shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dalrotix.Common.Data;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.SpellCheck;
using Dalrotix.Core.SpellCheck.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;
using Xunit;

namespace Dalrotix.Tests.Reports;

public class PredicateRulesTests
{
    /// <summary>
    /// Value is an object, so callers can pass a string, a number or null. The type given sets the
    /// predicate's DataType.
    /// </summary>
    private static Predicate Pred(string field, PredicateOperator op, object value, FieldDataType type) =>
        new() { Field = field, PredicateOperator = op, Value = value, DataType = type };

    [Theory]
    [InlineData(3, PredicateOperator.In, true)]
    [InlineData(2, PredicateOperator.NotIn, true)]
    public void HintListPredicateMatchesIntegerPageValues(int depth, PredicateOperator op, bool triggered)
    {
        var url = new UrlResource { Depth = depth };

        // The value "1, 3" is a comma-separated list. Depth 3 is in the list, so In triggers.
        // Depth 2 is not, so NotIn triggers.
        Assert.Equal(triggered, PredicateMatcherOptimized.IsTriggered(url, [Pred("Depth", op, "1, 3", FieldDataType.Integer)]));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData(0, true)]
    [InlineData(5, false)]
    public void HintLessThanOrEmptyOrZeroAlsoMatchesMissingValues(int? depth, bool triggered)
    {
        var url = new UrlResource { Depth = depth };

        // A missing depth and a depth of 0 both trigger. Depth 5 does not, because 5 is not less
        // than 5.
        Assert.Equal(triggered, PredicateMatcherOptimized.IsTriggered(url, [Pred("Depth", PredicateOperator.LessThanOrEmptyOrZero, 5, FieldDataType.Integer)]));
    }

    [Fact]
    public void ReportFilterSqlUsesParametersAndEmptyChecks()
    {
        // Maps column names to CLR types for PredicateBuilder, including a nullable integer for
        // Depth.
        var types = new Dictionary<string, Type> { ["Title"] = typeof(string), ["Depth"] = typeof(int?) };

        var result = PredicateBuilder.Build(
        [
            Pred("Title", PredicateOperator.Empty, null, FieldDataType.Text),
            Pred("Depth", PredicateOperator.LessThanOrEmptyOrZero, "5", FieldDataType.Integer),
        ], types);

        // The Empty check on Title has to cover both NULL and an empty string.
        Assert.Contains("IS NULL OR", result.Sql);
        Assert.Contains("= ''", result.Sql);
        // The less-than comparison uses a named parameter and adds the NULL and zero alternatives
        // on the same column.
        Assert.Matches(@"< @p\w+ OR \S+ IS NULL OR \S+ = 0", result.Sql);
        // The number 5 never appears in the SQL text itself, only among the parameter values.
        Assert.DoesNotContain("5", result.Sql);
        // The parameter may hold 5 as a long, an int or a string, so any of the three passes.
        Assert.Contains(result.Parameters.Values, v => Equals(v, 5L) || Equals(v, 5) || Equals(v, "5"));
    }

    [Fact]
    public void PredicateKeepsItsOrConditionThroughJson()
    {
        var json = JsonSerializer.Serialize(new Predicate { Field = "Depth", PredicateOperator = PredicateOperator.Equal, Value = 2, DataType = FieldDataType.Integer, ConditionOperator = PredicateConditionOperator.Or });

        // The Or condition must survive a round trip through JSON.
        Assert.Equal(PredicateConditionOperator.Or, JsonSerializer.Deserialize<Predicate>(json)!.ConditionOperator);
    }

    // Two links from page 1: one without anchor text or nofollow flag, one with both.
    private static SqliteConnection LinkDatabase()
    {
        // An in-memory database lasts only as long as its connection, so the helper returns the
        // open connection and the caller disposes it.
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<Link>());
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResourceLink>());
        // Worked rows: the link to /b has NULL anchor text and a NULL nofollow flag, and the link
        // to /c has anchor "c" and nofollow 1.
        connection.Execute("INSERT INTO Link (Href, HrefHash, ParentUrlHash, HtmlNodeUrlTextHash, AnchorText, IsNofollow) VALUES ('https://a.test/b', 2, 1, 10, NULL, NULL), ('https://a.test/c', 3, 1, 11, 'c', 1)");
        // Each UrlResourceLink row repeats the HrefHash, ParentUrlHash and HtmlNodeUrlTextHash of
        // one Link row.
        connection.Execute("INSERT INTO UrlResourceLink (HrefHash, ParentUrlHash, HtmlNodeUrlTextHash) VALUES (2, 1, 10), (3, 1, 11)");
        return connection;
    }

    private static LinkQuerySettings LinkSettings(bool distinct) =>
        new(new WebsiteAuditCrawl(), false, distinct) { Columns = [new ExplorerColumn { PropertyName = "l.Href" }] };

    [Fact]
    public void LinkQueryAppliesAFilterThatNeedsNoParameters()
    {
        using var connection = LinkDatabase();
        var settings = LinkSettings(false);
        // A Boolean Equal with a null value produces SQL with no parameter. The query must still
        // run, and exactly one of the two links matches.
        settings.AddPredicate(Pred("l.IsNofollow", PredicateOperator.Equal, null!, FieldDataType.Boolean));

        var result = new LinkQuery(settings).Execute(connection, null!);

        Assert.Null(result.Error);
        Assert.Equal(1, result.Total);
    }

    [Fact]
    public void CompressedLinkQueryTreatsAnUnsetBooleanRuleAsNo()
    {
        using var connection = LinkDatabase();
        var settings = LinkSettings(true);
        // A Boolean rule with no value set. Per the test name, it is read as "No", and one of the
        // two links passes.
        settings.AddRule(new QueryFilter.Rule { Condition = "AND", Rules = [new QueryFilter.Rule { Field = "l.IsNofollow", Type = "boolean", Operator = "Equals" }] });

        var result = new CompressedLinkQuery(settings).Execute(connection, null!);

        Assert.Null(result.Error);
        Assert.Equal(1, result.Total);
    }

    [Fact]
    public void OptimisePredicatesKeepsPredicatesThatShareANameFragment()
    {
        var settings = LinkSettings(false);
        // "l.Href" is a prefix of "l.HrefUrlRank". Both predicates must still be there, in their
        // original order, after OptimisePredicates runs.
        settings.AddPredicates([Pred("l.Href", PredicateOperator.Contain, "a", FieldDataType.Text), Pred("l.HrefUrlRank", PredicateOperator.GreaterThan, "1", FieldDataType.Real)]);

        settings.OptimisePredicates();

        Assert.Equal(["l.Href", "l.HrefUrlRank"], settings.Predicates.Select(p => p.Field));
    }

    [Fact]
    public void SnippetFiltersListTheStandardColumnsWhenNothingIsSelected()
    {
        // With no columns or fields selected, the filter list must still offer entries from
        // outside the "Selected" group.
        var filters = JavaScriptSnippetQueryBuilderFilters.Build(new WebsiteAuditCrawl(), [], []);

        Assert.Contains(filters, f => f.Optgroup != "Selected");
    }

    [Fact]
    public void ContentSearchTotalCountsTheFilteredPages()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        connection.Execute(SqliteSqlBuilder.CreateTable<ContentSearchData>());
        connection.Execute("INSERT INTO UrlResource (Url, UrlHash) VALUES ('https://a.test/a', 1), ('https://a.test/b', 2)");
        // Both pages carry the same key with a count of 3, so only the Url filter separates them.
        connection.Execute("INSERT INTO ContentSearchData (KeyHash, UrlHash, Count) VALUES (7, 1, 3), (7, 2, 3)");
        var crawl = new WebsiteAuditCrawl();
        var settings = new ContentSearchQuerySettings(crawl, []) { Sort = [new Sort { Field = "u.Url" }] };
        settings.AddPredicate(Pred("u.Url", PredicateOperator.Contain, "/b", FieldDataType.Text));

        var result = new ContentSearchQuery(crawl, new List<ContentSearchItem>(), settings).Execute(connection, null!);

        Assert.Equal(1, result.Total);
    }

    [Fact]
    public void SpellingErrorsNotSetFilterStillFilters()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute("""
            CREATE TABLE SpellingError (Id INTEGER PRIMARY KEY, Word TEXT, Count INTEGER, Urls INTEGER, LanguageCode TEXT,
                ExampleUrl TEXT, Suggestions TEXT, Ignored INTEGER, HtmlNodeUrlTextHash INTEGER);
            INSERT INTO SpellingError (Word, Count) VALUES ('teh', 3), ('qwzx', NULL);
            """);
        // Passing a null crawl is enough here, because the query runs against the given
        // connection.
        var settings = new SpellingErrorsQuerySettings(null!) { Distinct = false };
        // "Not Set" compiles to an IS NULL test that takes no parameter.
        settings.Predicates.Add(Pred("s.Count", PredicateOperator.Equal, PredicateBuilder.NotSetValue.ToString(), FieldDataType.Integer));

        // Only 'qwzx' has a NULL Count, so it is the single row counted.
        var result = new SpellingErrorsQuery(settings).Execute(connection, null!);

        Assert.Null(result.Error);
        Assert.Equal(1, result.Total);
    }

    [Fact]
    public void SegmentCrawlStatusFilterListsCrawlStatuses()
    {
        // Picks the u.CrawlStatus filter. Its Values map each display label to the enum's numeric
        // value written as a string.
        var filter = SegmentQueryBuilderFilters.Build(StructuredDataExplorerType.Object).Single(f => f.Field == "u.CrawlStatus");

        Assert.Equal(((int)Dalrotix.Core.Crawler.CrawlStatus.NotCrawled).ToString(), ((Dictionary<string, string>)filter.Values)["Not Crawled"]);
    }

    [Fact]
    public void EqualToAnEmptyTextValueRunsAsANullCheck()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        // Row 1 has a NULL title and row 2 has 'a'.
        connection.Execute("CREATE TABLE UrlResource (Id INTEGER, Title TEXT); INSERT INTO UrlResource VALUES (1, NULL), (2, 'a');");

        var result = PredicateBuilder.Build([Pred("Title", PredicateOperator.Equal, "", FieldDataType.Text)], new Dictionary<string, Type> { ["Title"] = typeof(string) });

        // Equality with an empty string must match the NULL row, so the count is 1.
        Assert.Equal(1, connection.ExecuteScalar<int>($"SELECT COUNT(0) FROM UrlResource u WHERE {result.Sql}", new DynamicParameters(result.Parameters)));
    }

    [Fact]
    public void ReportWithOnlyATemplateNumberReturnsItsPages()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        // Only page /a has TemplateNumber 2, so exactly one item must come back.
        connection.Execute("INSERT INTO UrlResource (Url, UrlHash, TemplateNumber) VALUES ('https://a.test/a', 1, 2), ('https://a.test/b', 2, 3)");
        var settings = new ReportQuerySettings<UrlResource>(1, new Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings()) { TemplateNumber = 2 };

        TestServices.InitStaticProvider();

        var result = new ReportQuery<UrlResource>(settings, 0, 0).Execute(connection);

        Assert.Null(result.Error);
        Assert.Single(result.Items);
    }

    [Fact]
    public void ReportWithALostAndFoundDatabaseThatCannotBeAttachedReturnsAnError()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        connection.Execute("INSERT INTO UrlResource (Url, UrlHash) VALUES ('https://a.test/a', 1), ('https://a.test/b', 2)");
        var settings = new ReportQuerySettings<UrlResource>(1, new Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings())
        {
            LostAndFoundDbPath = "/no-such-folder/lost-and-found.db", LostAndFoundHintIndex = 1, LostAndFoundHintState = 0,
        };

        TestServices.InitStaticProvider();

        var result = new ReportQuery<UrlResource>(settings, 0, 0).Execute(connection);

        Assert.NotNull(result.Error);
        Assert.Empty(result.Items);
    }

    [Fact]
    public void RuleAfterAPredicateWithoutAParameterTakesFreeNames()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        // Rows as (Id, Title, Depth): (1, NULL, 2), (2, NULL, 5) and (3, 'a', 2). The empty title
        // and Depth < 6 leave ids 1 and 2, and Between 1 and 3 then leaves only id 1.
        connection.Execute("CREATE TABLE UrlResource (Id INTEGER, Title TEXT, Depth INTEGER); INSERT INTO UrlResource VALUES (1, NULL, 2), (2, NULL, 5), (3, 'a', 2);");
        var types = new Dictionary<string, Type> { ["Title"] = typeof(string), ["Depth"] = typeof(int) };
        // The empty Title check takes no parameter, so the Depth predicate's p2 is the only entry.
        var result = PredicateBuilder.Build([Pred("Title", PredicateOperator.Equal, "", FieldDataType.Text), Pred("Depth", PredicateOperator.LessThan, "6", FieldDataType.Integer)], types);
        // The rules are appended after this AND, so the built SQL has to end with it.
        result.Sql += " AND ";

        // BuildRules continues from the earlier result. Its range parameters must take names not
        // already in Parameters, or they would overwrite the Depth value.
        result = PredicateBuilder.BuildRules(new QueryFilter.Rule { Condition = "AND", Rules = [new QueryFilter.Rule { Field = "Depth", Type = "integer", Operator = "Between", Value = new[] { "1", "3" } }] }, result);

        Assert.Equal(1, connection.ExecuteScalar<int>($"SELECT COUNT(0) FROM UrlResource u WHERE {result.Sql}", new DynamicParameters(result.Parameters)));
    }

    [Fact]
    public void PredicateWithoutAnOperatorFailsToRead()
    {
        // A predicate whose JSON has no operator must be rejected when it is read.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Predicate>("""{"field":"Depth","dataType":"Integer","value":2}"""));
    }

    [Fact]
    public void BetweenWritesItsRangeOrFailsInsteadOfLeavingADanglingAnd()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        // Rows as (Id, Depth, Title): (1, 1, 'a'), (2, 5, 'a') and (3, 5, 'b').
        connection.Execute("CREATE TABLE UrlResource (Id INTEGER, Depth INTEGER, Title TEXT); INSERT INTO UrlResource VALUES (1, 1, 'a'), (2, 5, 'a'), (3, 5, 'b');");
        var types = new Dictionary<string, Type> { ["Title"] = typeof(string) };

        // Depth is not in the type map, so "2-6" is inferred as text.
        var result = PredicateBuilder.Build([Pred("Depth", PredicateOperator.Between, "2-6", FieldDataType.None), Pred("Title", PredicateOperator.Equal, "a", FieldDataType.Text)], types);

        // Compared as text, '5' falls between '2' and '6' and '1' does not, and Title 'a' then
        // removes row 3, leaving a count of 1.
        Assert.Equal(1, connection.ExecuteScalar<int>($"SELECT COUNT(0) FROM UrlResource u WHERE {result.Sql}", new DynamicParameters(result.Parameters)));
        // "5" holds no range, so Build must throw a FormatException rather than emit a
        // half-written Between followed by AND.
        Assert.Throws<FormatException>(() => PredicateBuilder.Build([Pred("Depth", PredicateOperator.Between, "5", FieldDataType.Integer), Pred("Title", PredicateOperator.Equal, "a", FieldDataType.Text)], types));
    }

    [Fact]
    public void EnumPropertyComparesByItsValueAgainstANumber()
    {
        var url = new UrlResource { UrlType = UrlType.InternalResource, Compression = Dalrotix.Core.Http.Compression.Gzipped };

        // The assertions require InternalResource to compare equal to 3 and greater than 2.
        Assert.True(PredicateMatcher.IsTriggered(url, [Pred("UrlType", PredicateOperator.Equal, "3", FieldDataType.Integer)]));
        Assert.True(PredicateMatcher.IsTriggered(url, [Pred("UrlType", PredicateOperator.GreaterThan, "2", FieldDataType.Integer)]));
        // Gzipped is neither zero nor less than 1, so the rule does not trigger.
        Assert.False(PredicateMatcher.IsTriggered(url, [Pred("Compression", PredicateOperator.LessThanOrEmptyOrZero, "1", FieldDataType.Integer)]));
    }

    // Page 1 has structured data, page 2 has none.
    private static SqliteConnection StructuredDataDatabase()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        connection.Execute(SqliteSqlBuilder.CreateTable<Dalrotix.Analysers.StructuredData.StructuredDataObject>());
        connection.Execute(SqliteSqlBuilder.CreateTable<Dalrotix.Analysers.StructuredData.StructuredDataProperty>());
        // Value is added by a migration, as in an audit database.
        connection.Execute("ALTER TABLE StructuredDataProperty ADD COLUMN 'Value' TEXT");
        // Both pages share the same type, crawl status and content type. Only the structured data
        // rows tell them apart.
        connection.Execute("INSERT INTO UrlResource (Url, UrlHash, UrlType, CrawlStatus, ContentType) VALUES ('https://a.test/a', 1, 0, 1, 1), ('https://a.test/b', 2, 0, 1, 1)");
        connection.Execute("INSERT INTO StructuredDataObject (UrlHash, EntityId, SchemaType) VALUES (1, 'e1', 'Product')");
        // Page 1 gets two properties of its Product object. Page 2 gets none.
        connection.Execute("INSERT INTO StructuredDataProperty (UrlHash, SchemaType, Name) VALUES (1, 'Product', 'name'), (1, 'Product', 'offers')");
        return connection;
    }

    /// <summary>
    /// Each case runs with no structured data filter, for object and property views, with and
    /// without distinct.
    /// </summary>
    [Theory]
    [InlineData(StructuredDataExplorerType.Object, true, true, 1)]
    [InlineData(StructuredDataExplorerType.Object, true, false, 1)]
    [InlineData(StructuredDataExplorerType.Property, false, true, 1)]
    public void StructuredDataQueryRunsWithoutStructuredDataFilters(StructuredDataExplorerType type, bool notIn, bool distinct, int rows)
    {
        using var connection = StructuredDataDatabase();
        // The NotIn flag is passed both to the constructor and as a property.
        var settings = new StructuredDataQuerySettings(new WebsiteAuditCrawl(), type, notIn) { NotIn = notIn, Distinct = distinct, Sort = [new Sort { Field = "u.Url" }] };

        var result = new StructuredDataQuery(settings).Execute(connection, null!);

        Assert.Null(result.Error);
        Assert.Equal(rows, result.Total);
        // The number of items returned must match the reported total.
        Assert.Equal(rows, result.Items!.Count());
    }

    [Fact]
    public void StructuredDataNotInRunsWithEmptyChecksOnBothTables()
    {
        using var connection = StructuredDataDatabase();
        var settings = new StructuredDataQuerySettings(new WebsiteAuditCrawl(), StructuredDataExplorerType.Object, true) { NotIn = true, Sort = [new Sort { Field = "u.Url" }] };
        // With NotIn on the Object view, the Empty checks on u.Title and sdo.EntityId must still
        // run, and both pages are counted.
        settings.AddPredicates([Pred("u.Title", PredicateOperator.Empty, null!, FieldDataType.Text), Pred("sdo.EntityId", PredicateOperator.Empty, null!, FieldDataType.Text)]);

        var result = new StructuredDataQuery(settings).Execute(connection, null!);

        Assert.Null(result.Error);
        Assert.Equal(2, result.Total);
    }

    [Fact]
    public void ImageReportWithParentFiltersOnAResourceColumn()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        connection.Execute(SqliteSqlBuilder.CreateTable<Dalrotix.Core.WebsiteAuditor.Resources.Resource>());
        connection.Execute("INSERT INTO UrlResource (Url, UrlHash) VALUES ('https://a.test/a.png', 1), ('https://a.test/b.png', 2), ('https://a.test/', 3)");
        // Both images have page 3 as their parent.
        connection.Execute("INSERT INTO Resource (UrlHash, ParentUrlHash, AltText) VALUES (1, 3, 'a'), (2, 3, 'b')");
        // This join brings the Resource table in as r, so predicates can filter on its columns.
        var settings = new ReportQuerySettings<UrlResource>(1, new Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings()) { Join = TableJoin.ResourceByUrlWithParent };
        // Only image b has alt text "b" and parent 3, so the total is 1.
        settings.Predicates.AddRange([Pred("r.AltText", PredicateOperator.Equal, "b", FieldDataType.Text), Pred("r.ParentUrlHash", PredicateOperator.Equal, "3", FieldDataType.Integer)]);

        TestServices.InitStaticProvider();

        var result = new ReportQuery<UrlResource>(settings, 0, 0).Execute(connection);

        Assert.Null(result.Error);
        Assert.Equal(1, result.Total);
    }
}
