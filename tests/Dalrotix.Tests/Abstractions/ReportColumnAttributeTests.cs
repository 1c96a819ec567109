/*
 * Reads ReportColumnAttribute off the properties of a private Row class by reflection. It checks
 * the scope queries and DefaultExportValue that each attribute form yields: positional arguments,
 * named arguments with one scope or a scopes array, and property setters. The tests only read
 * attribute data, so they share no state and can run in any order.
 */
using System.Reflection;
using Dalrotix.WebsiteAuditor.Reporting;
using Xunit;

namespace Dalrotix.Tests.Abstractions;

// The report builder lists a property as a column of a URL scope through AllScopes/Is*Scope and
// exports DefaultExportValue for a missing value; each attribute form the callers write must feed
// those the same way.
public class ReportColumnAttributeTests
{
    private sealed class Row
    {
        /// <summary>
        /// The fourth positional argument comes back as DefaultExportValue; no scope is given, so
        /// AllScopes holds.
        /// </summary>
        [ReportColumn("Title", "On Page", "Titles", "--")]
        public string? Title { get; set; }

        /// <summary>
        /// One scope is given by named argument, so the column belongs to external URLs only, and
        /// nullText becomes the missing value.
        /// </summary>
        [ReportColumn("Verdict", "URL Inspection", scope: ReportUrlScope.External, nullText: "--")]
        public string? Verdict { get; set; }

        /// <summary>
        /// The missing value is given as empty, and the test expects the boxed int 0 back, not a
        /// string.
        /// </summary>
        [ReportColumn("Errors", "Object", empty: 0)]
        public int? Errors { get; set; }

        /// <summary>
        /// Two scopes come in a collection expression; defaultValue false must come back as a boxed
        /// false.
        /// </summary>
        [ReportColumn("Schema", "Structured Data", defaultValue: false, scopes: [ReportUrlScope.Internal, ReportUrlScope.Resource])]
        public bool? Schema { get; set; }

        /// <summary>
        /// In the property-setter form, Group takes the enum and Scope an array; MainGroupName is
        /// expected to be the enum's name as text.
        /// </summary>
        [ReportColumn(Display = "Alt Text", Group = ReportColumnGroup.Resources, Scope = new[] { ReportUrlScope.Internal })]
        public string? AltText { get; set; }
    }

    /// <summary>
    /// The null-forgiving operators make a missing property or attribute fail with an exception
    /// here, before any assert.
    /// </summary>
    private static ReportColumnAttribute Column(string property) =>
        typeof(Row).GetProperty(property)!.GetCustomAttribute<ReportColumnAttribute>()!;

    [Fact]
    public void Columns_without_scopes_belong_to_every_scope()
    {
        Assert.True(Column(nameof(Row.Title)).AllScopes());
        Assert.Equal("--", Column(nameof(Row.Title)).DefaultExportValue);
        Assert.True(Column(nameof(Row.Errors)).AllScopes());
        Assert.Equal(0, Column(nameof(Row.Errors)).DefaultExportValue);
    }

    [Fact]
    public void Named_and_property_forms_keep_their_scopes_and_missing_value()
    {
        var verdict = Column(nameof(Row.Verdict));
        Assert.False(verdict.AllScopes());
        Assert.True(verdict.IsExternalScope());
        Assert.False(verdict.IsInternalScope());
        Assert.Equal("--", verdict.DefaultExportValue);

        var schema = Column(nameof(Row.Schema));
        Assert.True(schema.IsInternalScope() && schema.IsResourceScope() && !schema.IsExternalScope());
        Assert.Equal(false, schema.DefaultExportValue);

        var altText = Column(nameof(Row.AltText));
        Assert.Equal(("Alt Text", "Resources"), (altText.DisplayName, altText.MainGroupName));
        Assert.True(altText.IsInternalScope());
        Assert.False(altText.AllScopes());
    }
}
