/*
 * Holds the measurements a frontend script reports once deserialized: images, viewport fit,
 * smallest font size, tap-target check, and DOM depth, width and node totals.
 */
namespace Dalrotix.Core.Chrome
{
    internal sealed record FrontendScriptResult
    {
        public ChromeImage[] Images
        {
            get;
            set;
        }

        public bool ContentSizesToViewport
        {
            get;
            set;
        }

        public int SmallestFontSize
        {
            get;
            set;
        }

        public bool TapTargetsTooSmall
        {
            get;
            set;
        }

        public int MaxNodeDepth
        {
            get;
            set;
        }

        public int MaxNodeWidth
        {
            get;
            set;
        }

        public int TotalNodes
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a result that lacks this count stays null rather than being read as zero
        /// unsized images.
        /// </summary>
        public int? UnsizedImageCount
        {
            get;
            set;
        }
    }
}
