/*
 * Image list returned by the images script, typed like the frontend result's images.
 */
namespace Dalrotix.Core.Chrome
{
    internal sealed record ImagesScriptResult
    {
        public ChromeImage[] Images
        {
            get;
            set;
        }
    }
}
