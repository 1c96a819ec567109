/*
 * Broad content categories that a fetched resource can fall into.
 */
namespace Dalrotix.Core.Content
{
    public enum ContentType
    {
        None,
        HTML,
        Image,
        CSS,
        Video,
        Plugin,
        Javascript,
        PDF,
        Zip,
        Json,
        XML,
        Excel,
        Word,
        Text,
        RichText,
        Audio,
        Powerpoint,
        Book,
        Font,
        Download,
        OpenDocument,
        Graphviz,
        CommaSeperatedValues,
        TabSeperatedValues,
        Calendar,
        SVG,
        AMP,
        /// <summary>
        /// None to AMP take the values 0 to 26 in order. Unknown is fixed at 999, so members added
        /// after AMP leave its value unchanged.
        /// </summary>
        Unknown = 999
    }
}
