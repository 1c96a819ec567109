/*
 * Tests of duplicate detection. ContentHashCombiner is called directly. Each query is run against
 * a private in-memory UrlResource table that holds only the columns that query reads, filled with
 * Dapper. An in-memory database lasts only as long as its connection, so every test builds its own
 * table on a connection it keeps open until the end.
 */
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.Engine;

public class DuplicateDetectionTests
{
    // The title + meta description key groups pages by the pair, in that order; an empty part must not make
    // a page with only a title look like one with only the same description.
    [Fact]
    public void TitleAndMetaDescriptionKeyDependsOnThePairInOrder()
    {
        var key = ContentHashCombiner.CombineTitleAndMetaDescription(11, 42);

        // The same pair must always give the same key, because pages are grouped by equal keys.
        Assert.Equal(key, ContentHashCombiner.CombineTitleAndMetaDescription(11, 42));
        Assert.NotEqual(key, ContentHashCombiner.CombineTitleAndMetaDescription(42, 11));
        // A hash of 0 plays the empty part here, so a title-only page and a description-only page
        // with the same value must not share a key.
        Assert.NotEqual(ContentHashCombiner.CombineTitleAndMetaDescription(7, 0), ContentHashCombiner.CombineTitleAndMetaDescription(0, 7));
    }

    // Duplicate statistics count indexable HTML pages only, each page once per kind, and a segment filter matches
    // the whole segment id within the comma-wrapped list.
    [Fact]
    public void DuplicateStatisticsCountIndexableHtmlPagesOfTheSegment()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(@"CREATE TABLE UrlResource (Indexable INTEGER, ContentType INTEGER, TemplateNumber INTEGER, Segments TEXT,
            DuplicateContentCount INTEGER, DuplicateTitleCount INTEGER, DuplicateTitleAndMetaDescriptionCount INTEGER,
            DuplicateMetaDescriptionCount INTEGER, NearDuplicateCount INTEGER, DuplicateUrlCount INTEGER)");

        // TemplateNumber is fixed at 1, and every duplicate count other than titles and near
        // duplicates is 0. The enum is stored as its integer value.
        void Page(int indexable, ContentType type, string segments, int duplicateTitles, int nearDuplicates) =>
            connection.Execute(@"INSERT INTO UrlResource VALUES (@indexable, @type, 1, @segments, 0, @duplicateTitles, 0, 0, @nearDuplicates, 0)",
                new { indexable, type = (int)type, segments, duplicateTitles, nearDuplicates });

        Page(1, ContentType.HTML, ",4,", duplicateTitles: 3, nearDuplicates: 0);
        Page(1, ContentType.HTML, ",4,9,", duplicateTitles: 2, nearDuplicates: 1);
        Page(1, ContentType.HTML, ",14,", duplicateTitles: 2, nearDuplicates: 1);
        // A non-indexable page and a CSS page, both in segment 4, carry counts of 5. Those counts
        // would inflate every expected figure if either page were counted.
        Page(0, ContentType.HTML, ",4,", duplicateTitles: 5, nearDuplicates: 5);
        Page(1, ContentType.CSS, ",4,", duplicateTitles: 5, nearDuplicates: 5);

        var all = new FetchDuplicateStatisticsQuery().Execute(connection, null);
        // Only the first three rows are indexable HTML. Pages are counted, not summed: titles come
        // to 3 rather than 3+2+2=7, and near duplicates to 2 rather than 1+1=2 by coincidence.
        Assert.Equal(3, all.Indexable);
        Assert.Equal(3, all.DuplicateTitles);
        Assert.Equal(2, all.NearDuplicates);

        // The second argument, 4, is the segment filter. It matches ",4," and ",4,9," but not
        // ",14,", so the expected figures are 2, 2 and 1.
        var segment = new FetchDuplicateStatisticsQuery(0, 4).Execute(connection, null);
        Assert.Equal(2, segment.Indexable);
        Assert.Equal(2, segment.DuplicateTitles);
        Assert.Equal(1, segment.NearDuplicates);
    }

    // Pages that share a meta description but not a title are two title-and-description groups, not one.
    [Fact]
    public void DuplicateTitleAndMetaDescriptionGroupsSplitByTitle()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(@"CREATE TABLE UrlResource (Id INTEGER PRIMARY KEY, Url TEXT, Title TEXT, MetaDescription TEXT, MetaDescriptionHash INTEGER,
            DuplicateTitleAndMetaDescriptionCount INTEGER, ContainPaginationsHtmlElement INTEGER, ContainPaginationsCanonical INTEGER)");
        // All four pages share the description hash 42, and they split into two titles, Red and
        // Blue.
        foreach (var (url, title) in new[] { ("https://a.test/a", "Red"), ("https://a.test/b", "Red"), ("https://a.test/c", "Blue"), ("https://a.test/d", "Blue") })
        {
            connection.Execute("INSERT INTO UrlResource (Url, Title, MetaDescription, MetaDescriptionHash, DuplicateTitleAndMetaDescriptionCount, ContainPaginationsHtmlElement, ContainPaginationsCanonical) VALUES (@url, @title, 'Shop', 42, 1, 0, 0)",
                new { url, title });
        }

        var groups = new FetchDuplicateTitlesAndMetaDescriptionsQuery(1, 1, 10).Execute(connection, null!);

        // Each group is flattened into its own URL plus its duplicates, then sorted, so the check
        // does not depend on which page leads the group. The groups are compared in the order the
        // query returns them, Blue first.
        Assert.Equal([["https://a.test/c", "https://a.test/d"], ["https://a.test/a", "https://a.test/b"]],
            groups.Select(g => g.DuplicateUrls!.Select(u => u.Url).Append(g.Url).Order().ToArray()));
    }

    // The per-template count of pages with a duplicated title and meta description is read into its column.
    [Fact]
    public void HtmlTemplatesDuplicateContentCountsTitleAndMetaDescriptionDuplicates()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(@"CREATE TABLE UrlResource (UrlType INTEGER, CrawlStatus INTEGER, ContentType INTEGER, TemplateNumber INTEGER, HasDuplicateContent INTEGER,
            DuplicateContentCount INTEGER, DuplicateTitleCount INTEGER, DuplicateTitleAndMetaDescriptionCount INTEGER, DuplicateMetaDescriptionCount INTEGER,
            DuplicateH1Count INTEGER, DuplicateUrlCount INTEGER, NearDuplicateCount INTEGER)");
        // Three pages share template 3. Two of them have title, title-and-description and
        // description counts of 1, and the third has none.
        connection.Execute("INSERT INTO UrlResource VALUES (0, 1, 1, 3, 1, 0, 1, 1, 1, 0, 0, 0), (0, 1, 1, 3, 1, 0, 1, 1, 1, 0, 0, 0), (0, 1, 1, 3, 0, 0, 0, 0, 0, 0, 0, 0)");

        // All three rows belong to one template, so a single row comes back.
        var template = Assert.Single(new FetchHtmlTemplatesDuplicateContentQuery().Execute(connection, null));

        // Two pages have a non-zero title-and-description count, so the column reads 2.
        Assert.Equal(2, template.TitlesMetaDescriptions);
        Assert.Equal(2, template.Titles);
    }
}
