/*
 * Holds one aggregated spelling error row; the ReportColumn attributes define its report columns,
 * while Id and Ignored carry none. Init in the query settings sorts on Count by default.
 */
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.SpellCheck
{
    public class SpellingError
    {

        public long Id { get; set; }

        [ReportColumn("Word", "Link")]
        public string Word { get; set; }

        [ReportColumn("Total", "Spelling Errors", null, 0)]
        public int Count { get; set; }

        [ReportColumn("URLs", "Link", null, 0)]
        public int Urls { get; set; }

        [ReportColumn("Language Code", "Link")]
        public string LanguageCode { get; set; }

        [ReportColumn("Example URL", "Link")]
        public string ExampleUrl { get; set; }

        [ReportColumn("Suggestions", "Link", null, "None")]
        public string Suggestions { get; set; }

        public bool Ignored { get; set; }
    }
}
