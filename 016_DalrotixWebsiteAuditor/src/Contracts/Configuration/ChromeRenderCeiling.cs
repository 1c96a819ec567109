namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    /// <summary>
    /// Fixed ceiling, in seconds, for Chrome renders.
    /// </summary>
    public static class ChromeRenderCeiling
    {
        /// <summary>
        /// Upper bound, in seconds, for a single Chrome render.
        /// </summary>
        public const int Seconds = 10;

        /// <summary>
        /// Added on top of Seconds when web vitals are collected, giving 12 seconds in total.
        /// </summary>
        public const int WebVitalsExtraSeconds = 2;
    }
}
