/*
 * Holds the front-end audit's figures: total sizes for images, CSS, JavaScript and fonts, and
 * counts of identical CSS and JavaScript files. Each is nullable, so a figure that was never set
 * stays null.
 */
using Dalrotix.Core.Hints;

namespace Dalrotix.Core.Frontend
{
    public class FrontendResourceAuditResults
    {
        public decimal? TotalImageSize { get; set; }

        public decimal? TotalCssSize { get; set; }

        public int? IdenticalCssResources { get; set; }

        public decimal? TotalJsSize { get; set; }

        public int? IdenticalJsResources { get; set; }

        public decimal? TotalFontSize { get; set; }
    }
}
