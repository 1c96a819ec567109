/*
 * Holds six page-load metric values as doubles, with no behaviour, units or defaults of its own.
 */
namespace Dalrotix.Core.WebsiteAuditor.Performance
{
    public class WebVitalsResults
    {
        public double Fcp { get; set; }
        public double Si { get; set; }
        public double Lcp { get; set; }
        public double Tti { get; set; }
        public double Tbt { get; set; }
        public double Cls { get; set; }
    }
}
