using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Core.Content;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed partial class UrlResource
{
	#region Indexability
	/// <summary>
	/// Indexable
	/// </summary>
	[ReportColumn("Indexable", "Indexability", "Robots Directives", true, new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	public bool? Indexable => IndexableStatus is Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Indexable or Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Nofollow;

	/// <summary>
	/// Indexable
	/// </summary>
	public bool? IndexableStatusIsIndexable => IndexableStatus is Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Indexable or Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Nofollow ? true :
		IndexableStatus is Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.NotFound or Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Disallowed or Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Noindex or Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.CanonicalizedNoindex or Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.NoindexNofollow ? false : null;
	/// <summary>
	/// Indexable Status
	/// </summary>
	[ReportColumn("Indexable Status", "Indexability", "Robots Directives", Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Indexable, new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	public IndexableStatus? IndexableStatus { get; set; }

	/// <summary>
	/// Noindex
	/// </summary>
	[ReportColumn("Noindex", "Indexability", "Robots Directives", DirectiveLocation.None, new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	public DirectiveLocation? Noindex { get; set; }

	/// <summary>
	/// Noindex Render Status
	/// </summary>
	[ReportColumn("Noindex Render Status", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public RenderedStatus? NoindexRenderStatus { get; set; }

	/// <summary>
	/// Robots.txt Disallow (Noindex)
	/// </summary>
	[ReportColumn("Robots.txt Disallowed Directive", "Indexability", "Robots Directives", "None", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	public string DisallowedByTxtFileDirective { get; set; }

	#region Nofollow

	/// <summary>
	/// Nofollow
	/// </summary>
	[ReportColumn("Nofollow", "Indexability", "Robots Directives", DirectiveLocation.None, new[] { ReportUrlScope.Internal })]
	public DirectiveLocation? Nofollow { get; set; }

	/// <summary>
	/// Nofollow Render Status
	/// </summary>
	[ReportColumn("Nofollow Render Status", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public RenderedStatus? NofollowRenderStatus { get; set; }

	#endregion

	#region Meta Robots

	/// <summary>
	/// Meta Robots in Body
	/// </summary>
	[ReportColumn("Meta Robots in Body", "Indexability", "Robots Directives", false, new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	public bool? RobotsMetaInBody { get; set; }

	/// <summary>
	/// Meta Robots (Rendered)
	/// </summary>
	[ReportColumn("Meta Robots (Rendered)", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	public string MetaRobotsRendered { get; set; }


	/// <summary>
	/// Meta Robots (Response)
	/// </summary>
	[ReportColumn("Meta Robots (Response)", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	public string MetaRobotsResponse { get; set; }

	/// <summary>
	/// Meta Robots Render Status
	/// </summary>
	[ReportColumn("Meta Robots Render Status", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public RenderedStatus? MetaRobotsRenderStatus { get; set; }

	#endregion

	#region Extracted <meta> robots

	/// <summary>
	/// nocache
	/// </summary>
	[ReportColumn("nocache", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? NoCache { get; set; }

	/// <summary>
	/// noarchive
	/// </summary>
	[ReportColumn("noarchive", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? NoArchive { get; set; }

	/// <summary>
	/// nositelinkssearchbox
	/// </summary>
	[ReportColumn("nositelinkssearchbox", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? NoSitelinksSearchBox { get; set; }

	/// <summary>
	/// nosnippet
	/// </summary>
	[ReportColumn("nosnippet", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? NoSnippet { get; set; }

	/// <summary>
	/// indexifembedded
	/// </summary>
	[ReportColumn("indexifembedded", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? IndexIfEmbedded { get; set; }
	/// <summary>
	/// max-snippet
	/// </summary>
	[ReportColumn("max-snippet", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public int? MaxSnippet { get; set; }

	/// <summary>
	/// max-image-preview
	/// </summary>
	[ReportColumn("max-image-preview", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public string MaxImagePreview { get; set; }

	/// <summary>
	/// max-video-preview
	/// </summary>
	[ReportColumn("max-video-preview", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public int? MaxVideoPreview { get; set; }

	/// <summary>
	/// notranslate
	/// </summary>
	[ReportColumn("notranslate", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? NoTranslate { get; set; }

	/// <summary>
	/// noimageindex
	/// </summary>
	[ReportColumn("noimageindex", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? NoImageIndex { get; set; }

	/// <summary>
	/// unavailable_after
	/// </summary>
	[ReportColumn("unavailable_after", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public string UnavailableAfter { get; set; }

	/// <summary>
	/// data-nosnippet
	/// </summary>
	[ReportColumn("Contains data-nosnippet", "Indexability", "Robots Directives", "--", new[] { ReportUrlScope.Internal, ReportUrlScope.Resource })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? ContainsDataNosnippet { get; set; }


	/// <summary>
	/// Whether more than one noindex directive was found.
	/// </summary>
	public bool? NoindexFoundMoreThanOnce { get; set; }

	/// <summary>
	/// Whether both noindex HTTP header and Meta tag were found.  Hiding from UI, not useful for Dalrotix to use this as has conflicting directives.
	/// </summary>
	public bool? NoindexFoundInMetaAndHttpHeader { get; set; }

	/// <summary>
	/// Whether the noindex HTTP header and Meta tag differ.  Hiding from UI.
	/// </summary>
	public bool? NoindexFoundInMetaAndHttpHeaderDiffers { get; set; }

	/// <summary>
	/// Whether more than one nofollow directive was found.
	/// </summary>
	public bool? NofollowFoundMoreThanOnce { get; set; }

	/// <summary>
	/// Whether both nofollow HTTP header and Meta tag were found.  Hiding from UI, not useful for Dalrotix to use this as has conflicting directives.
	/// </summary>
	public bool? NofollowFoundInMetaAndHttpHeader { get; set; }

	/// <summary>
	/// Whether the nofollow HTTP header and Meta tag differ.  Hiding from UI.
	/// </summary>
	public bool? NofollowFoundInMetaAndHttpHeaderDiffers { get; set; }

	#endregion

	#endregion

	#region Canonicals

	/// <summary>
	/// Canonical Status
	/// </summary>
	[ReportColumn("Canonical Status", "Indexability", "Canonical", Dalrotix.Core.WebsiteAuditor.Indexability.CanonicalStatus.Missing, new[] { ReportUrlScope.Internal })]
	public CanonicalStatus? CanonicalStatus { get; set; }

	/// <summary>
	/// Canonical Url
	/// </summary>
	[ReportColumn("Canonical URL", "Indexability", "Canonical", "--", new[] { ReportUrlScope.Internal })]
	public string CanonicalUrl { get; set; }

	/// <summary>
	/// Canonical URL (Response)
	/// </summary>
	[ReportColumn("Canonical URL (Response)", "Indexability", "Canonical", "--", new[] { ReportUrlScope.Internal })]
	public string ResponseCanonicalUrl { get; set; }

	/// <summary>
	/// Shown as a column only at Internal scope, not Resource, unlike Noindex and the meta robots columns.
	/// The AuditTypeScope limits it to the Indexability audit type, the same as the noindex,
	/// nofollow and meta robots render status columns. A null value falls back to the "--" default
	/// given here. That default is text, so the column shows the same placeholder as the other
	/// render status columns rather than an enum member.
	/// </summary>
	[ReportColumn("Canonical URL Render Status", "Indexability", "Canonical", "--", new[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public RenderedStatus? CanonicalRenderStatus { get; set; }

	/// <summary>
	/// Uses the same IndexableStatus enum and the same Indexable default as the page's own
	/// IndexableStatus column, but this value is stored separately. Indexable and
	/// IndexableStatusIsIndexable are computed only from the page's IndexableStatus, never from
	/// this one, so changing this value never changes them. A canonical equivalent of those bools
	/// would need its own mapping. The existing mapping counts Nofollow as indexable. In
	/// IndexableStatusIsIndexable, any status outside the two listed groups maps to null rather
	/// than false.
	/// </summary>
	[ReportColumn("Canonical URL Indexable Status", "Indexability", "Canonical", Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Indexable, new[] { ReportUrlScope.Internal })]
	public IndexableStatus? CanonicalIndexableStatus { get; set; }

	/// <summary>
	/// The canonical url has superfluous attributes
	/// </summary>
	[ReportColumn("Canonical Has Superfluous Attributes", "Indexability", "Canonical", "--", new[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new[] { AuditTypeScope.SEO })]
	public bool? CanonicalHasSuperfluousAttributes { get; set; }

	/// <summary>
	/// A hash of the canonical url, used to help find urls that have duplicate canonicals.
	/// </summary>
	[JsonConverter(typeof(NullableLongToStringConverter))]
	public long? CanonicalUrlHash { get; set; }

	/// <summary>
	/// No. Canonical Links
	/// </summary>
	[ReportColumn("No. Canonical Links", "Indexability", "Canonical", 0, new[] { ReportUrlScope.Internal })]
	public int? CanonicalLinkCount { get; set; }

	/// <summary>
	/// No. Canonical HTTP Headers
	/// </summary>
	[ReportColumn("No. Canonical HTTP Headers", "Indexability", "Canonical", 0, new[] { ReportUrlScope.Internal })]
	public int? CanonicalHttpHeaderCount { get; set; }

	/// <summary>
	/// Total Canonicals
	/// </summary>
	[ReportColumn("Total Canonicals", "Indexability", "Canonical", 0, new[] { ReportUrlScope.Internal })]
	public int? CanonicalCount { get; set; }

	/// <summary>
	/// No. Incoming Canonicals
	/// </summary>
	[ReportColumn("No. Incoming Canonicals", "Indexability", "Canonical", 0, new[] { ReportUrlScope.Internal })]
	public int? IncomingCanonicalCount { get; set; }

	/// <summary>
	/// No. Alternate URLs
	/// </summary>
	[ReportColumn("No. Alternate URLs", "Indexability", "Canonical", 0, new[] { ReportUrlScope.Internal })]
	public int? AlternateAnnotationCount { get; set; }

	/// <summary>
	/// Whether the canonical was only found in the rendered DOM.
	/// </summary>
	public bool? CanonicalOnlyFoundInRenderedDom { get; set; }

	/// <summary>
	/// Report value.  Used to help differentiate between a Canonical URL mismatch that is problematic (canonical is set pre-rendering), vs 
	/// one that isn't (just added by the JS).
	/// </summary>
	public bool? ResponseAndRenderedCanonicalDiffer { get; set; }

	/// <summary>
	/// Report value.  Whether the canonical URL is relative.
	/// </summary>
	public bool? CanonicalIsRelativeUrl { get; set; }

	/// <summary>
	/// Report value.  Used to check whether the canonical URL points to the homepage.
	/// </summary>
	public bool? CanonicalPointsToHomepage { get; set; }

	/// <summary>
	/// Used with the Canonicals data report.
	/// </summary>
	public bool? CanonicalOutsideOfHead { get; set; }

	/// <summary>
	/// Whether more than one canonical was found.
	/// </summary>
	public bool? CanonicalFoundMoreThanOnce { get; set; }

	/// <summary>
	/// Whether more than one canonical was found and they differ.
	/// </summary>
	public bool? CanonicalFoundMoreThanOnceAndDiffers { get; set; }

	/// <summary>
	/// Whether both a canonical link and a canonical HTTP header were found.
	/// </summary>
	public bool? CanonicalLinkAndHttpHeaderFound { get; set; }

	/// <summary>
	/// Whether the canonical link and canonical HTTP header differ.
	/// </summary>
	public bool? CanonicalLinkAndHttpHeaderFoundDiffers { get; set; }

	/// <summary>
	/// Whether the canonicals form a loop.
	/// </summary>
	public bool? CanonicalLoop { get; set; }

	/// <summary>
	/// Has no ReportColumn attribute, so it never appears as a report column. Like the other
	/// members without one, it still travels with the record when System.Text.Json serializes it.
	/// There is no initializer, so the list is null until something assigns it. Callers must treat
	/// null separately from an empty list, and System.Text.Json writes the two differently (null
	/// versus []). It is declared as a concrete List, while CanonicalUrls beside it is an IList.
	/// The hreflang flags such as ContainsDuplicateOutgoingHreflangAnnotations and
	/// SelfReferenceHreflangIncluded are separate nullable properties. Nothing in this class
	/// recomputes them when this list changes, so whoever edits the list must also update those
	/// flags.
	/// </summary>
	public List<HreflangAnnotation> HreflangsAnnotations { get; set; }

	/// <summary>
	/// Has no initializer and no ReportColumn, so it is null until assigned and is not a report
	/// column. When System.Text.Json deserializes this IList it creates a List, so code that casts
	/// it back gets a List after a round trip. CanonicalLinkCount, CanonicalHttpHeaderCount and
	/// CanonicalCount are stored as separate nullable ints and are not derived from this collection
	/// here. Nothing keeps them equal to its contents. For example, adding a third entry leaves
	/// CanonicalCount at 2 unless it is updated as well. The same applies to
	/// CanonicalFoundMoreThanOnce, CanonicalFoundMoreThanOnceAndDiffers, and the link-versus-header
	/// flags. All of them are set independently of this list.
	/// </summary>
	public IList<CanonicalUrl> CanonicalUrls { get; set; }

	#endregion

	#region Hreflang

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? HasDisallowedOutgoingHreflang { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? HasCanonicalOutgoingHreflang { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? HasNoindexedOutgoingHreflang { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? HasIncomingOrOutgoingHreflang { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? HreflangAndHtmlLanguageMismatch { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? ContainsUnsupportedHreflangTags { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? ContainsRelativeHreflangUrls { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? ContainsDuplicateIncomingHreflangAnnotations { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? ContainsDuplicateOutgoingHreflangAnnotations { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? ContainsDuplicateOutgoingHreflangUrls { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? IsDefaultHreflang { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? HreflangFoundInPage { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? HreflangFoundInHttpHeader { get; set; }
	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? HreflangFoundInSitemap { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? MultipleIncomingHreflangAnnotationTypes { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? SelfReferenceHreflangIncluded { get; set; }

	/// <summary>
	/// Hreflang bool
	/// </summary>
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? CanonicalFoundInHreflangAnnotations { get; set; }

	/// <summary>
	/// Hreflang
	/// </summary>
	[ReportColumn("Hreflang", "International", "Hreflang", "--", new[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public string Hreflang { get; set; }
	/// <summary>
	/// Is Hreflang Valid?
	/// </summary>
	[ReportColumn("Valid Hreflang", "International", "Hreflang", null, new[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new[] { AuditTypeScope.International })]
	public bool? ValidHreflang { get; set; }

	#endregion
}
