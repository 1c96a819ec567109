using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Resources;

/// <summary>
/// Exposes Dalrotix product knowledge to a client as <b>MCP resources</b> — on-demand reference
/// documents a client loads only when it judges the context needed, rather than carrying the text
/// in every conversation. Each method is a fixed, parameterless resource read from this type's own
/// embedded assembly, so there is <b>no</b> user-supplied value anywhere in the resolution path: no
/// path traversal, no key resolution, and no tenant data reachable.
/// </summary>
/// <remarks>
/// <para>
/// Discoverability is via <see cref="McpServerResourceTypeAttribute"/> marking the type and
/// <see cref="McpServerResourceAttribute"/> marking each of its static members — it does
/// <i>not</i> make invocation automatic. The reference is resolved only when a client issues
/// <c>resources/read</c> for a URI below; nothing is auto-attached to every request.
/// </para>
/// <para>
/// URIs follow the <c>scheme://category/id</c> shape: name values are snake_case, and titles are
/// sentence-case.
/// </para>
/// </remarks>
[McpServerResourceType]
public sealed class DalrotixReferenceResources
{
    /// <summary>MIME type of the shipped Markdown reference documents.</summary>
    private const string MarkdownMimeType = "text/markdown";

    /// <summary>Embedded-resource namespace root for the shipped reference documents.</summary>
    private const string ResourceNamespace = "Dalrotix.MCP.Resources.Reference.";

    /// <summary>
    /// The Dalrotix severity &rarr; business-risk glossary, including the master table, RAG
    /// thresholds, and the scope-vs-severity triage rule.
    /// </summary>
    [McpServerResource(
        UriTemplate = "dalrotix://reference/severity-and-business-risk",
        Name = "severity_to_business_risk_glossary",
        Title = "Severity & business-risk glossary",
        MimeType = "text/markdown")]
    [Description("The master severity/priority/warning-type glossary plus the RAG thresholds and "
        + "the scope-vs-severity triage rule. Read before narrating any hint to an executive, "
        + "marketing, or sales audience, or before colouring any scorecard.")]
    public static string SeverityAndBusinessRisk() => Read("severity-and-business-risk.md");

    /// <summary>
    /// How to read Lost &amp; Found delta fields and the project history series.
    /// </summary>
    [McpServerResource(
        UriTemplate = "dalrotix://reference/lost-and-found",
        Name = "lost_and_found_reading_guide",
        Title = "Lost & Found reading guide",
        MimeType = "text/markdown")]
    [Description("How to read Lost & Found delta fields and the project history series without "
        + "inverting a sign or fabricating a comparison. The safety rail behind every delta, "
        + "regression, and progress narrative.")]
    public static string LostAndFound() => Read("lost-and-found.md");

    /// <summary>
    /// The load-bearing tool-to-tool chaining map and the report-slug / id conversion rules.
    /// </summary>
    [McpServerResource(
        UriTemplate = "dalrotix://reference/tool-chaining-and-ids",
        Name = "tool_chaining_and_id_cheatsheet",
        Title = "Tool-chaining & id cheat-sheet",
        MimeType = "text/markdown")]
    [Description("The load-bearing chaining map: which tool feeds which, the snake_case<->PascalCase "
        + "id conversion, the report-slug discovery rule, the URL-detail tool split, and the casing "
        + "rules.")]
    public static string ToolChainingAndIds() => Read("tool-chaining-and-ids.md");

    /// <summary>
    /// The house-style output contract every report-shaped prompt renders to.
    /// </summary>
    [McpServerResource(
        UriTemplate = "dalrotix://reference/output-format-spec",
        Name = "report_output_format_spec",
        Title = "Report output-format spec",
        MimeType = "text/markdown")]
    [Description("The house-style output contract every report-shaped prompt renders to, "
        + "parameterised by audience. Pins each deliverable to a fixed skimmable shape with an "
        + "anti-overload budget and a render-don't-drop discipline.")]
    public static string OutputFormatSpec() => Read("output-format-spec.md");

    /// <summary>
    /// The engineering-language translation layer for developer hand-off.
    /// </summary>
    [McpServerResource(
        UriTemplate = "dalrotix://reference/dev-handoff",
        Name = "dev_handoff_field_guide",
        Title = "Developer hand-off field guide",
        MimeType = "text/markdown")]
    [Description("The engineering-language translation layer: the SEO-development ticket anatomy, the "
        + "impact-vs-effort bucketing rubric, the Response-vs-Render change-type glossary, the "
        + "structured-data error-vs-warning split, and the exact Core Web Vitals thresholds.")]
    public static string DevHandoff() => Read("dev-handoff.md");

    /// <summary>
    /// The editorial connective tissue mapping content hints to editorial actions.
    /// </summary>
    [McpServerResource(
        UriTemplate = "dalrotix://reference/content-editorial-actions",
        Name = "content_hint_to_editorial_action_map",
        Title = "Content hint → editorial action map",
        MimeType = "text/markdown")]
    [Description("The editorial connective tissue: maps every Dalrotix content/on-page hint to an "
        + "editorial verb, effort tier, and cadence, and records how to traverse the per-category "
        + "hint API.")]
    public static string ContentEditorialActions() => Read("content-editorial-actions.md");

    /// <summary>
    /// The accessibility-conformance and structured-data-correctness reference.
    /// </summary>
    [McpServerResource(
        UriTemplate = "dalrotix://reference/compliance-reporting",
        Name = "compliance_reporting_field_guide",
        Title = "Compliance reporting field guide",
        MimeType = "text/markdown")]
    [Description("The accessibility + structured-data correctness layer: the axe-impact-to-severity "
        + "mapping, the WCAG-tiering-is-inference caveat, the dual-validation eligibility rules, and "
        + "the data-trust gotchas that keep a legal/compliance deliverable from being confidently "
        + "wrong.")]
    public static string ComplianceReporting() => Read("compliance-reporting.md");

    /// <summary>Assembly that owns the embedded reference resources, resolved once.</summary>
    private static readonly Assembly OwningAssembly = typeof(DalrotixReferenceResources).Assembly;

    /// <summary>
    /// Reads an embedded reference document to a string. The document is fixed and
    /// assembly-relative, keyed by a constant file name, so the lookup cannot be redirected.
    /// </summary>
    /// <param name="fileName">The embedded document's file name, relative to the namespace root.</param>
    /// <returns>The document's text verbatim.</returns>
    /// <exception cref="InvalidOperationException">The embedded document is missing.</exception>
    private static string Read(string fileName)
    {
        // The lookup key is the namespace root plus the file name, for example "lost-and-found.md"
        // becomes "Dalrotix.MCP.Resources.Reference.lost-and-found.md". The root already ends with
        // a dot, so the file name must not start with one. Manifest resource names are matched
        // case-sensitively, so the file name must match the embedded name exactly.
        // GetManifestResourceStream returns null when no resource has that name, and the
        // null-coalescing throw turns that into an InvalidOperationException. This check runs only
        // when a client reads the matching URI, not at startup. A mis-embedded document therefore
        // stays invisible until someone requests that one resource, and the other resources keep
        // working. Nothing is cached. Every resources/read opens a new stream and reads the
        // document again, so repeated or concurrent reads never share a stream or reader.
        string name = ResourceNamespace + fileName;
        using Stream stream = OwningAssembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(
                $"Embedded reference resource '{name}' was not found. Confirm it is included as an "
                + "<EmbeddedResource> in Dalrotix.MCP.csproj.");
        using StreamReader reader = new(stream);
        // StreamReader decodes as UTF-8 by default and detects a byte-order mark if one is
        // present. The whole document is loaded into one string, and line endings and whitespace
        // are returned unchanged. The using declarations dispose the reader before the stream, in
        // reverse order of declaration. Disposing the reader also closes the stream, and disposing
        // the stream a second time is harmless. If ReadToEnd throws, both objects are still
        // disposed before the exception reaches the SDK.
        return reader.ReadToEnd();
    }
}
