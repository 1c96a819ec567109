/*
 * Holds four integer edge values: top, bottom, left and right.
 */
namespace Dalrotix.Core.Chrome
{
    internal class ChromeImagePostion
    {
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
    }
}
