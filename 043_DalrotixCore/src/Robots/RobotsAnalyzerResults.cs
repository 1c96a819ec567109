/*
 * Gathers indexing, canonical, AMP and snippet-directive findings as plain settable properties,
 * and no logic derives one property from another. Nullable flags and counts stay null until some
 * code assigns them, so null is distinct from false or zero. The only behavior is in the
 * constructor, which starts CanonicalUrls as an empty list, and in Clear, which empties that list
 * and leaves every other property as it was.
 */
using Dalrotix.Core.Content;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using System.Collections.Generic;
using System.Data.Common;

namespace Dalrotix.Core.Robots
{
    public class RobotsAnalyzerResults
    {
        public IndexableStatus IndexableStatus { get; set; }

        #region INDEXING DIRECTIVES

        /// <summary>
        /// These combined flags and the per-source Meta and Http flags below are separate
        /// properties, and nothing in this class keeps them consistent, so whoever fills the object
        /// must set each one.
        /// </summary>
        public bool? RobotsMetaInBody { get; set; }
        public bool? Nofollow { get; set; }
        public bool? Noindex { get; set; }

        public bool? MetaNoindex { get; set; }
        public bool? MetaNofollow { get; set; }

        /// <summary>
        /// These are two independent strings, one per source, and this class never compares them,
        /// so any check for a difference has to happen elsewhere.
        /// </summary>
        public string MetaRobotsRendered { get; set; }
        public string MetaRobotsResponse { get; set; }

        public RenderedStatus MetaRenderStatus { get; set; }
        public RenderedStatus NofollowRenderStatus { get; set; }
        public RenderedStatus NoindexRenderStatus { get; set; }

        public bool? HttpNoindex { get; set; }
        public bool? HttpNofollow { get; set; }

        /// <summary>
        /// "Noindex found more than once"
        /// </summary>
        public bool? NoindexFoundMoreThanOnce { get; set; }

        /// <summary>
        /// "Noindex found in meta robots and in X-Robots-Tag HTTP header"
        /// </summary>
        public bool? NoindexFoundInMetaAndHttpheader { get; set; }

        /// <summary>
        /// "Noindex found in meta robots and in X-Robots-Tag HTTP header and values differ"
        /// </summary>
        public bool? NoindexFoundInMetaAndHttpheaderDiffers { get; set; }

        /// <summary>
        /// "Nofollow found more than once"
        /// </summary>
        public bool? NofollowFoundMoreThanOnce { get; set; }

        /// <summary>
        /// "Nofollow found in meta robots and in X-Robots-Tag HTTP header"
        /// </summary>
        public bool? NofollowFoundInMetaAndHttpheader { get; set; }

        /// <summary>
        /// "Nofollow found in meta robots and in X-Robots-Tag HTTP header and values differ"
        /// </summary>
        public bool? NofollowFoundInMetaAndHttpHeaderDiffers { get; set; }

        /// <summary>
        /// The flag and the directive text are set separately, and nothing here requires the
        /// directive to be non-null when the flag is true.
        /// </summary>
        public bool? DisallowedByTxtFile { get; set; }
        public string DisallowedByTxtFileDirective { get; set; }

        #endregion

        #region CANONICAL

        public string CanonicalUrl { get; set; }
        public string HttpNextCanonicalUrl { get; set; }
        public string HttpPrevCanonicalUrl { get; set; }

        public string ResponseCanonicalUrl { get; set; }

        public RenderedStatus CanonicalRenderStatus { get; set; }

        public bool? CanonicalFound { get; set; }
        /// <summary>
        /// CanonicalCount is its own value and is not computed from the link and header counts
        /// below.
        /// </summary>
        public int? CanonicalCount { get; set; }
        public int? CanonicalLinkCount { get; set; }
        public int? CanonicalHttpHeaderCount { get; set; }
        public bool? CanonicalPointsToAnotherUrl { get; set; }
        public bool? CanonicalPointsToExternalUrl { get; set; }
        public bool? CanonicalIsRelativeUrl { get; set; }
        public bool? CanonicalPointsToHomepage { get; set; }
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
        public int? AlternativeAnnotationCount { get; set; }
        public bool? CanonicalFoundWithInvalidAttributes { get; set; }
        public bool? CanonicalFoundWithSuperfluousAttributes { get; set; }

        public RenderedStatus HreflangRenderStatus { get; set; }
        /// <summary>
        /// The constructor starts this as an empty list, but the public setter can replace it or
        /// set it to null.
        /// </summary>
        public List<CanonicalUrl> CanonicalUrls { get; set; }

        #endregion

        #region AMP

        public string AmpUrl { get; set; }
        public bool? IsAmp { get; set; }
        public bool? HasAmpUrl { get; set; }
        public bool? AmpUrlPointsToSelf { get; set; }
        public bool? AmpMissingCanonical { get; set; }

        #endregion

        #region SNIPPET DIRECTIVES

        // this is only supported within Meta so we don't need it render checking
        public bool? PassesPageRank { get; set; }

        public bool? NoCache { get; set; }
        public bool? NoArchive { get; set; }
        public bool? NoSitelinksSearchBox { get; set; }
        public bool? NoSnippet { get; set; }
        public bool? IndexIfEmbedded { get; set; }

        /// <summary>
        /// Max snippet and max video preview are numeric, while the image preview value is kept as
        /// text.
        /// </summary>
        public int? MaxSnippet { get; set; }
        public string MaxImagePreview { get; set; }
        public int? MaxVideoPreview { get; set; }

        public bool? NoTranslate { get; set; }
        public bool? NoImageIndex { get; set; }

        /// <summary>
        /// This is stored as text, and no date parsing or validation happens in this class.
        /// </summary>
        public string UnavailableAfter { get; set; }

        public bool? ContainsDataNosnippet { get; set; }

        #endregion

        /// <summary>
        /// Only CanonicalUrls needs setting up, since every other property is a nullable value, a
        /// string or a RenderedStatus left at its default.
        /// </summary>
        public RobotsAnalyzerResults()
        {
            this.CanonicalUrls = new List<CanonicalUrl>();
        }

        /// <summary>
        /// This resets only the canonical URL list, so a reused instance keeps every other
        /// property's previous value unless it is reassigned.
        /// </summary>
        public void Clear()
        {
            // The null-conditional call covers a list replaced with null through the setter, and
            // it does not recreate the list.
            this.CanonicalUrls?.Clear();
        }
    }
}
