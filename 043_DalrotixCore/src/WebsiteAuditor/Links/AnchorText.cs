/*
 * Holds one row of anchor-text statistics: the text itself, a Words count, two yes/no flags and a
 * run of integer link counts. Each of these is exposed as a report column in the "Anchor" group.
 */
using Dalrotix.Common.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Links
{
	public sealed class AnchorText
	{
		/// <summary>
		/// RowNumber is the one property marked MigrationIgnore and the one with no ReportColumn
		/// attribute, so it stays out of the report columns that follow.
		/// </summary>
		[MigrationIgnore]
		public int RowNumber { get; set; }

		[ReportColumn("Anchor Text", "Anchor", null, "Empty")]
		public string Text { get; set; }

		[ReportColumn("Words", "Anchor", null, 0)]
		public int Words { get; set; }

		/// <summary>
		/// The boolean columns pass "No" as their last attribute argument, while the text column
		/// passes "Empty" and every count column passes 0.
		/// </summary>
		[ReportColumn("Internal", "Anchor", null, "No")]
		public bool IsInternal { get; set; }

		[ReportColumn("Non-descriptive", "Anchor", null, "No")]
		public bool NonDescriptiveText { get; set; }

		[ReportColumn("Links", "Anchor", null, 0)]
		public int Links { get; set; }

		[ReportColumn("Unique Links", "Anchor", null, 0)]
		public int UniqueLinks { get; set; }

		[ReportColumn("Linking Urls", "Anchor", null, 0)]
		public int LinkingUrls { get; set; }

		[ReportColumn("Target Urls", "Anchor", null, 0)]
		public int TargetUrls { get; set; }

		[ReportColumn("Navigation", "Anchor", null, 0)]
		public int NavigationLinks { get; set; }

		[ReportColumn("Content", "Anchor", null, 0)]
		public int ContentLinks { get; set; }

		[ReportColumn("Header", "Anchor", null, 0)]
		public int HeaderLinks { get; set; }

		[ReportColumn("Footer", "Anchor", null, 0)]
		public int FooterLinks { get; set; }

		[ReportColumn("Image", "Anchor", null, 0)]
		public int ImageLinks { get; set; }

		[ReportColumn("Nofollow", "Anchor", null, 0)]
		public int NofollowLinks { get; set; }
			
		[ReportColumn("Sponsored", "Anchor", null, 0)]
		public int SponsoredLinks { get; set; }

		[ReportColumn("UGC", "Anchor", null, 0)]
		public int UgcLinks { get; set; }
	}
}
