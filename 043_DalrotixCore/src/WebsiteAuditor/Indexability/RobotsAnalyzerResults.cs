/*
 * Holds the indexability, canonical, hreflang and AMP findings gathered for one URL. Nearly every
 * flag and count is nullable, so a value that was never set stays distinct from false or zero.
 * Unset RenderedStatus fields keep their enum default. The constructor creates the three
 * collections, so a new instance exposes empty lists rather than nulls. IsIndexable is the only
 * computed member, and it reads only IndexableStatus.
 */
using System.Collections.Generic;
using Dalrotix.Core.Content;
using Dalrotix.Core.WebsiteAuditor.International;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal class RobotsAnalyzerResults
    {
        /// <summary>
        /// The lists start empty, but their setters are public, so a caller can still replace them
        /// with null.
        /// </summary>
        public RobotsAnalyzerResults()
        {
            HreflangsAnnotations = new List<HreflangAnnotation>();
            AlternativeAnnotations = new List<AlternativeAnnotation>();
            CanonicalUrls = new List<CanonicalUrl>();
        }

        #region Indexability items

        /// <summary>
        /// The single input to IsIndexable; none of the boolean flags below affect that property.
        /// </summary>
        public IndexableStatus IndexableStatus { get; set; }

        public bool? TxtFileFound { get; set; }

        public bool? RobotsMetaInBody { get; set; }

        public bool? Nofollow { get; set; }

        public bool? Noindex { get; set; }

        public bool? MetaNoindex { get; set; }

        public bool? MetaNofollow { get; set; }

        /// <summary>
        /// The rendered-DOM and raw-response meta robots values are kept side by side, with
        /// MetaRenderStatus holding the RenderedStatus for them.
        /// </summary>
        public string MetaRobotsRendered { get; set; }

        public string MetaRobotsResponse { get; set; }

        public RenderedStatus MetaRenderStatus { get; set; }

        public bool? HttpNoindex { get; set; }

        public bool? HttpNofollow { get; set; }

        /// <summary>
        /// These combination flags describe noindex and nofollow appearing repeatedly or in both
        /// meta and HTTP header; nothing here derives them from the flags above.
        /// </summary>
        public bool? NoindexFoundMoreThanOnce { get; set; }

        public bool? NoindexFoundInMetaAndHttpheader { get; set; }

        public bool? NoindexFoundInMetaAndHttpheaderDiffers { get; set; }

        public bool? NofollowFoundMoreThanOnce { get; set; }

        public bool? NofollowFoundInMetaAndHttpheader { get; set; }

        public bool? NofollowFoundInMetaAndHttpHeaderDiffers { get; set; }

        public bool? DisallowedByTxtFile { get; set; }

        /// <summary>
        /// Holds the robots.txt directive text alongside the boolean DisallowedByTxtFile result.
        /// </summary>
        public string DisallowedByTxtFileDirective { get; set; }

        #endregion

        #region Raw Canonical Items

        /// <summary>
        /// Raw canonical values are kept per source: link element versus HTTP header, each with
        /// next and prev counterparts.
        /// </summary>
        public string LinkCanonicalUrl { get; set; }

        public string HttpCanonicalUrl { get; set; }

        public string LinkNextCanonicalUrl { get; set; }

        public string HttpNextCanonicalUrl { get; set; }

        public string LinkPrevCanonicalUrl { get; set; }

        public string HttpPrevCanonicalUrl { get; set; }

        /// <summary>
        /// CanonicalUrl and ResponseCanonicalUrl pair with CanonicalRenderStatus, mirroring the
        /// meta robots rendered/response pairing.
        /// </summary>
        public string CanonicalUrl { get; set; }

        public string ResponseCanonicalUrl { get; set; }

        public RenderedStatus CanonicalRenderStatus { get; set; }
        #endregion

        #region Canonical Items

        public bool? CanonicalFound { get; set; }

        /// <summary>
        /// Total, link and header canonical counts are independent properties; no code here keeps
        /// CanonicalCount equal to the sum of the other two.
        /// </summary>
        public int? CanonicalCount { get; set; }

        public int? CanonicalLinkCount { get; set; }

        public int? CanonicalHttpHeaderCount { get; set; }

        public bool? CanonicalPointsToAnotherUrl { get; set; }

        public bool? CanonicalPointsToExternalUrl { get; set; }

        public bool? CanonicalIsRelativeUrl { get; set; }

        /// <summary>
        /// Non-nullable, unlike its neighbours, so it reads false rather than null when never set.
        /// </summary>
        public bool CanonicalPointsToHomepage { get; set; }

        public bool? CanonicalIsMalformedOrEmpty { get; set; }

        public bool? CanonicalPointsToHttp { get; set; }

        public bool? CanonicalPointsToHttps { get; set; }

        public bool? CanonicalOutsideOfHead { get; set; }

        public bool? CanonicalOnlyFoundInRenderedDom { get; set; }

        public bool? ResponseAndRenderedCanonicalDiffer { get; set; }

        public bool? CanonicalFoundMoreThanOnce { get; set; }

        public bool? CanonicalFoundMoreThanOnceAndDiffers { get; set; }

        public bool? CanonicalLinkAndHttpHeaderFound { get; set; }

        public bool? CanonicalLinkAndHttpHeaderFoundDiffers { get; set; }
        
        public int? NextCanonicalCount { get; set; }

        public int? PrevCanonicalCount { get; set; }

        public bool? PassesPageRank { get; set; }

        #endregion

        #region International Items

        /// <summary>
        /// Stored separately from AlternativeAnnotations; nothing in this class keeps the count and
        /// the list in step.
        /// </summary>
        public int? AlternativeAnnotationCount { get; set; }

        public List<HreflangAnnotation> HreflangsAnnotations { get; set; }

        public RenderedStatus HreflangRenderStatus { get; set; }

        public List<AlternativeAnnotation> AlternativeAnnotations { get; set; }

        public List<CanonicalUrl> CanonicalUrls { get; set; }

        public bool? CanonicalFoundInHreflangAnnotations { get; set; }

        /// <summary>
        /// Valid and invalid outgoing counts sit beside the total, but this class does not enforce
        /// that they add up to it.
        /// </summary>
        public int? OutgoingHreflangCount { get; set; }

        public int? ValidOutgoingHreflangCount { get; set; }

        public int? InvalidOutgoingHreflangCount { get; set; }

        public bool? IsDefaultHreflang { get; set; }

        public bool? SelfReferenceHreflangIncluded { get; set; }

        public bool? ContainsRelativeHreflangUrls { get; set; }

        public bool? ContainsDuplicateOutgoingHreflangAnnotations { get; set; }

        public bool? ContainsUnsupportedHreflangTags { get; set; }

        /// <summary>
        /// The raw hreflang value is stored together with its parsed language, language code,
        /// region and country code parts.
        /// </summary>
        public string Hreflang { get; set; }

        public bool? ValidHreflang { get; set; }

        public string HreflangLanguage { get; set; }

        public string HreflangLanguageCode { get; set; }

        public string HreflangRegion { get; set; }

        public string HreflangCountryCode { get; set; }

        #endregion

        #region AMP Items

        /// <summary>
        /// AMP findings: the AMP URL itself plus flags about where it was found and what it points
        /// to.
        /// </summary>
        public string AmpUrl { get; set; }

        public bool? IsAmp { get; set; }

        public bool? HasAmpUrl { get; set; }

        public bool? AmpUrlOnlyFoundInRenderedDom { get; set; }

        public bool? AmpUrlPointsToSelf { get; set; }

        public bool? AmpMissingCanonical { get; set; }
        #endregion

        /// <summary>
        /// True only when IndexableStatus is Indexable or Nofollow, and the AMP branch applies that
        /// same test. Any other status gives false.
        /// </summary>
        public bool IsIndexable
        {
            get
            {
                if (IsAmp == true)
                {
                    return this.IndexableStatus == IndexableStatus.Indexable
                           || this.IndexableStatus == IndexableStatus.Nofollow;
                }

                return this.IndexableStatus == IndexableStatus.Indexable
                       || this.IndexableStatus == IndexableStatus.Nofollow;
            }
        } 
    }
}
