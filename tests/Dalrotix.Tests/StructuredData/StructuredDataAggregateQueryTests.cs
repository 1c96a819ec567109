using Dalrotix.Analysers.StructuredData;
using Dalrotix.Analysers.StructuredData.SchemaOrg;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Data;
using Dalrotix.Core.StructuredData.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.StructuredData;

/// <summary>
/// The structured-data overview (report grid, CSV and Sheets exports) read from an audit database:
/// tables built from the row classes as the migrations do, rows as a crawl stores them.
/// </summary>
public sealed class StructuredDataAggregateQueryTests : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public StructuredDataAggregateQueryTests()
    {
        // The schema.org vocabulary the property hints come from, loaded as at start.
        SchemaJsonReader.BuildSchema(Serilog.Core.Logger.None);
        _connection.Open();
        _connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        _connection.Execute(SqliteSqlBuilder.CreateTable<StructuredDataObject>());
        _connection.Execute(SqliteSqlBuilder.CreateTable<StructuredDataProperty>());

        // Three crawled HTML pages; a Product (a search feature) on pages 1 and 2, an Article on page 1.
        foreach (var hash in new[] { 1L, 2L, 3L })
        {
            _connection.Execute("INSERT INTO UrlResource (UrlHash, UrlType, CrawlStatus, ContentType) VALUES (@hash, 0, 1, 1)", new { hash });
        }

        Insert(new StructuredDataObject { UrlHash = 1, SchemaType = "Product", Format = VocabularyFormat.JsonLD, GoogleSearchFeature = "Product", IsGoogleFeature = true, GoogleValidationErrors = 1, SchemaValidationErrors = 2 });
        Insert(new StructuredDataObject { UrlHash = 2, SchemaType = "Product", Format = VocabularyFormat.JsonLD, GoogleSearchFeature = "Product", IsGoogleFeature = true, GoogleValidationWarnings = 1 });
        Insert(new StructuredDataObject { UrlHash = 1, SchemaType = "Article", Format = VocabularyFormat.Microdata });

        // "headline" is no Product property; a broken JSON script on the featured Product.
        Insert(new StructuredDataProperty { UrlHash = 1, SchemaType = "Product", Format = VocabularyFormat.JsonLD, Name = "headline", Error = ErrorType.InvalidDomainInclude });
        Insert(new StructuredDataProperty { UrlHash = 1, SchemaType = "Product", Format = VocabularyFormat.JsonLD, Name = "offers", Error = ErrorType.JsonBroken });
    }

    public void Dispose() => _connection.Dispose();

    private void Insert(StructuredDataObject o) => _connection.Execute(
        "INSERT INTO StructuredDataObject (UrlHash, SchemaType, Format, GoogleSearchFeature, IsGoogleFeature, GoogleValidationErrors, GoogleValidationWarnings, SchemaValidationErrors) VALUES (@UrlHash, @SchemaType, @Format, @GoogleSearchFeature, @IsGoogleFeature, @GoogleValidationErrors, @GoogleValidationWarnings, @SchemaValidationErrors)", o);

    private void Insert(StructuredDataProperty p) => _connection.Execute(
        "INSERT INTO StructuredDataProperty (UrlHash, SchemaType, Format, Name, Error) VALUES (@UrlHash, @SchemaType, @Format, @Name, @ErrorCode)", p);

    [Fact]
    public void SchemaTypes_CountPages_SortErrorsIntoSchemaAndGoogle_WithPropertyHints()
    {
        var types = new FetchSchemaTypesAggregateQuery().Execute(_connection, null!);

        // Most schema errors first.
        Assert.Equal(["Product", "Article"], types.Select(t => t.SchemaType));
        var product = types[0];
        Assert.Equal(2, product.Urls);
        Assert.Equal(1, product.UrlsWithout);

        var domain = Assert.Single(product.SchemaErrors, e => e.ErrorCode == (int)ErrorType.InvalidDomainInclude);
        var field = Assert.Single(domain.AggregateErrors);
        Assert.Equal("headline", field.Name);
        Assert.True(field.ValidProperty);
        Assert.Contains("CreativeWork", field.DomainIncludes);

        // A broken script on a search-feature type also counts as a Google error.
        Assert.Contains(product.SchemaErrors, e => e.ErrorCode == (int)ErrorType.JsonBroken);
        Assert.Equal((int)ErrorType.JsonBroken, Assert.Single(product.GoogleErrors).ErrorCode);
        Assert.Empty(types[1].SchemaErrors);
    }

    [Fact]
    public void GoogleTypes_OnlySearchFeatures_WithTheirErrorsAndWarnings()
    {
        var feature = Assert.Single(new FetchGoogleTypesAggregateQuery().Execute(_connection, null!));

        Assert.Equal("Product", feature.GoogleSearchFeature);
        Assert.Equal(VocabularyFormat.JsonLD, feature.Format);
        Assert.Equal(2, feature.Count);
        Assert.Equal(1, feature.UrlsWithout);
        Assert.Equal(1, feature.GoogleValidationErrors);
        Assert.Equal(1, feature.GoogleValidationWarnings);
    }
}
