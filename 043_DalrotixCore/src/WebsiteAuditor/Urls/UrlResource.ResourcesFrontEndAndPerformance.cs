/*
 * Holds a URL's resource list and raw content, plus front-end timing, site-speed and
 * performance-budget figures. All of them are nullable auto-properties with no logic of their own.
 * Most figures carry a ReportColumn attribute with a label, one or two group names, a zero and the
 * Internal URL scope. Each figure also has an AuditTypeScope attribute listing the audit types it
 * belongs to. The DOM counts and timings are marked Obsolete, while the budget block of per-kind
 * file counts, sizes and transfer sizes is not. Nothing in this part computes or checks a value,
 * and every property starts out null until set.
 */
using System;
using System.Collections.Generic;

using Dalrotix.Monitoring;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    public sealed partial class UrlResource
    {
        /// <summary>
        /// No initializer, so this stays null until assigned; callers that enumerate it must handle
        /// null as well as an empty list.
        /// </summary>
        public IList<Resource> Resources { get; set; }
        /// <summary>
        /// Plain string with a public setter and no attributes. It has no report column and no
        /// audit scope here, and it is null until assigned.
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// This is the first of the Obsolete counts. A bare Obsolete with no message or error flag
        /// only warns at each use, so existing readers and writers keep working. Null stays
        /// distinct from a counted zero.
        /// </summary>
        [ReportColumn("No. Style Sheets (HTTP/2)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Performance, AuditTypeScope.SiteSpeed)]
        [Obsolete]
        public int? CssHttp2FileCount { get; set; }

        [ReportColumn("No. Print Style Sheets", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Performance, AuditTypeScope.SiteSpeed)]
        [Obsolete]
        public int? PrintCssFileCount { get; set; }

        /// <summary>
        /// Scoped to both the Performance and SiteSpeed audits, like the two style sheet counts
        /// above it. The DOM counts that follow use PerformanceBudget instead of SiteSpeed.
        /// </summary>
        [ReportColumn("No. Render Blocking Files", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Performance, AuditTypeScope.SiteSpeed)]
        [Obsolete]
        public int? RenderBlockingFileCount { get; set; }

        /// <summary>
        /// The four DOM counts from here down share the "Resources" group and the Performance plus
        /// PerformanceBudget scope. They differ only in label and property name.
        /// </summary>
        [ReportColumn("No. Videos (DOM)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Performance, AuditTypeScope.PerformanceBudget)] 
        [Obsolete]
        public int? VideoCount { get; set; }

        [ReportColumn("No. Iframes (DOM)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Performance, AuditTypeScope.PerformanceBudget)]
        [Obsolete]
        public int? IframeCount { get; set; }

        [ReportColumn("No. Audio (DOM)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Performance, AuditTypeScope.PerformanceBudget)]
        [Obsolete]
        public int? AudioFileCount { get; set; }

        [ReportColumn("No. Pictures (DOM)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Performance, AuditTypeScope.PerformanceBudget)]
        [Obsolete]
        public int? PictureCount { get; set; }

        [ReportColumn("No. Plugins (DOM)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Performance, AuditTypeScope.PerformanceBudget)]
        [Obsolete]
        public int? PluginCount { get; set; }

        /// <summary>
        /// This is the only timing stored as double rather than decimal. Code that combines it with
        /// the decimal timings below needs an explicit conversion.
        /// </summary>
        [ReportColumn("Download Time (ms)", "Front-end", "Page Speed", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.SiteSpeed)]
        [Obsolete]
        public double? DownloadTime { get; set; }

        /// <summary>
        /// The column label states milliseconds, but nothing here converts units. Whoever assigns
        /// this and the other Front-end timings must already supply milliseconds.
        /// </summary>
        [ReportColumn("DOM Content Loaded Time (ms)", "Front-end", "Page Speed", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.FrontendChrome)]
        [Obsolete]
        public decimal? DomLoaded { get; set; }

        [ReportColumn("Download to DOM Ready Time (ms)", "Front-end", "Page Speed", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.FrontendChrome)]
        [Obsolete]
        public decimal? DownloadedAfterDomReady { get; set; }

        [ReportColumn("DOM Ready Time (ms)", "Front-end", "Page Speed", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.FrontendChrome)]
        [Obsolete]
        public decimal? DomReady { get; set; }

        /// <summary>
        /// The label says "First Meaningful Paint" while the property name differs in spelling.
        /// Search by both when tracing where the value is set.
        /// </summary>
        [ReportColumn("First Meaningful Paint Time (ms)", "Front-end", "Page Speed", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.FrontendChrome)]
        [Obsolete]
        public decimal? FirstMeaningPaint { get; set; }

        /// <summary>
        /// Unlike the neighbouring timings, this has no ReportColumn attribute, only an audit scope
        /// and Obsolete. The same holds for the two Speed properties further down.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.SiteSpeed)]
        [Obsolete]
        public Speed? FirstMeaningfulPaintSpeed { get; set; }

        /// <summary>
        /// The column label reads "Time to Interactive (ms)" even though the property is named
        /// WhiteScreen. The label, not the name, states what the figure is reported as.
        /// </summary>
        [ReportColumn("Time to Interactive (ms)", "Front-end", "Page Speed", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.FrontendChrome)]
        [Obsolete]
        public decimal? WhiteScreen { get; set; }

        [ReportColumn("Page Load Time (ms)", "Front-end", "Page Speed", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.FrontendChrome)]
        [Obsolete]
        public decimal? PageLoaded { get; set; }

        [AuditTypeScope(AuditTypeScope.SiteSpeed)]
        [Obsolete]
        public Speed? TimeToFirstByteSpeed
        {
            // Auto accessors written out over several lines. There is no backing field, validation
            // or side effect.
            get;
            set;
        }

        [AuditTypeScope(AuditTypeScope.SiteSpeed)]
        [Obsolete]
        public Speed? DownloadSpeed { get; set; }

        /// <summary>
        /// This is one of three SiteSpeed flags, along with the two below, that have no report
        /// column and are not Obsolete. Null means the flag was never set and is distinct from
        /// false.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.SiteSpeed)]
        public bool? LegibleFontSizes { get; set; }

        [AuditTypeScope(AuditTypeScope.SiteSpeed)]
        public bool? IsScaledImage { get; set; }

        [AuditTypeScope(AuditTypeScope.SiteSpeed)]
        public bool? IsOffScreen { get; set; }

        /// <summary>
        /// From here to the end, each resource kind comes as a triple: a file count (int?), a size
        /// and a transfer size (decimal?). All are grouped under "Performance" and scoped to
        /// PerformanceBudget only.
        /// </summary>
        [ReportColumn("Total Resources (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? TotalResources { get; set; }
        /// <summary>
        /// The label states KiB. The value is stored as given, so a setter passing bytes would be
        /// reported unchanged under a KiB heading.
        /// </summary>
        [ReportColumn("Total Resources Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? TotalResourcesSize { get; set; }
        /// <summary>
        /// Transfer size sits beside plain size as a separate figure. No code here ties the two
        /// together or requires one to be at most the other.
        /// </summary>
        [ReportColumn("Total Resources Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? TotalResourcesTransferSize { get; set; }
        [ReportColumn("Documents (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? Documents { get; set; }
        [ReportColumn("Documents Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? DocumentsSize { get; set; }
        [ReportColumn("Documents Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? DocumentsTransferSize { get; set; }
        [ReportColumn("Scripts (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? Scripts { get; set; }
        [ReportColumn("Scripts Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? ScriptsSize { get; set; }
        [ReportColumn("Scripts Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? ScriptsTransferSize { get; set; }
        /// <summary>
        /// The label spells "StyleSheets" as one word, matching the property name, unlike the
        /// "Style Sheets" wording in the Obsolete count near the top.
        /// </summary>
        [ReportColumn("StyleSheets (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? StyleSheets { get; set; }
        [ReportColumn("StyleSheets Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? StyleSheetsSize { get; set; }
        [ReportColumn("StyleSheets Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? StyleSheetsTransferSize { get; set; }
        [ReportColumn("Images (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? Images { get; set; }
        [ReportColumn("Images Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? ImagesSize { get; set; }
        [ReportColumn("Images Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? ImagesTransferSize { get; set; }
        [ReportColumn("Media (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? Media { get; set; }
        [ReportColumn("Media Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? MediaSize { get; set; }
        [ReportColumn("Media Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? MediaTransferSize { get; set; }
        /// <summary>
        /// Font, unlike the plural names of the other kinds, is singular, while its label still
        /// says "Fonts (Files)". The size and transfer size that follow keep the singular.
        /// </summary>
        [ReportColumn("Fonts (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? Font { get; set; }
        [ReportColumn("Font Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? FontSize { get; set; }
        [ReportColumn("Font Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? FontTransferSize { get; set; }
        /// <summary>
        /// This triple holds resources placed in no other kind. The code does not enforce that the
        /// per-kind counts add up to TotalResources.
        /// </summary>
        [ReportColumn("Other (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? Other { get; set; }
        [ReportColumn("Other Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? OtherSize { get; set; }
        [ReportColumn("Other Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? OtherTransferSize { get; set; }
        /// <summary>
        /// The Third Party triple follows the same count, size and transfer-size pattern. Nothing
        /// here relates it to the per-kind totals above.
        /// </summary>
        [ReportColumn("Third Party (Files)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? ThirdParty { get; set; }
        [ReportColumn("Third Party Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? ThirdPartySize { get; set; }
        [ReportColumn("Third Party Transfer Size (KiB)", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public decimal? ThirdPartyTransferSize { get; set; }
        /// <summary>
        /// The label counts images that are not efficiently encoded, while the property name reads
        /// the other way round. The stored int? follows the label's meaning, and null stays
        /// distinct from zero.
        /// </summary>
        [ReportColumn("Images not Efficiently Encoded", "Performance", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.PerformanceBudget)]
        public int? EfficientlyEncodeImages { get; set; }
    }
}
