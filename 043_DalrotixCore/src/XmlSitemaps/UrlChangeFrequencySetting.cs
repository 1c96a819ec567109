/*
 * Lists how a URL's change frequency is chosen: header, depth or default.
 */
namespace Dalrotix.Core.XmlSitemaps
{
    public enum UrlChangeFrequencySetting
    {
        UseLastModifiedHeader,
        UseDepth,
        UseDefault
    }
}
