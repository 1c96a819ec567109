using System.Text.Json.Serialization;

namespace Dalrotix.Core.Http
{
    [JsonConverter(typeof(Json.Convertors.JsonStringEnumMemberConverter<ContentType>))]
    public enum ContentType
    {
        /// <remarks>
        /// This should be initialization default - if setting should set to something else.
        /// to distinguish cases where ResponseContentType has been set.
        /// </remarks>
        None,
        /// <summary>
        /// Stays None when the response type was never set; Unknown is the explicit value for types
        /// that were checked but not recognized.
        /// </summary>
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
        LayoutImage,
        /// <summary>
        /// Pinned at 999 so it keeps its stored value when types are added above it.
        /// </summary>
        Unknown = 999
    }
}
