/*
 * Turns a nullable ContentType into its short display label. Null, Unknown and any value without
 * an arm all give "Unknown".
 */
namespace Dalrotix.Core.Http
{
    public class ContentTypeString
    {
        /// <summary>
        /// LayoutImage shares the "Image" label, and RichText, CSV and TSV use abbreviations, so
        /// labels do not map back one-to-one to enum values.
        /// </summary>
        internal static string ToString(ContentType? contentType) => contentType switch
        {
            ContentType.HTML => "HTML",
            ContentType.Image or ContentType.LayoutImage => "Image",
            ContentType.SVG => "SVG",
            ContentType.CSS => "CSS",
            ContentType.Video => "Video",
            ContentType.Plugin => "Plugin",
            ContentType.Javascript => "JavaScript",
            ContentType.PDF => "PDF",
            ContentType.Zip => "Zip",
            ContentType.Json => "Json",
            ContentType.XML => "XML",
            ContentType.Excel => "Excel",
            ContentType.Word => "Word",
            ContentType.Text => "Text",
            ContentType.RichText => "RTF",
            ContentType.Audio => "Audio",
            ContentType.Powerpoint => "Powerpoint",
            ContentType.Book => "Book",
            ContentType.Font => "Font",
            ContentType.Download => "Download",
            ContentType.OpenDocument => "Open Document",
            ContentType.Graphviz => "Graphviz",
            ContentType.CommaSeperatedValues => "CSV",
            ContentType.TabSeperatedValues => "TSV",
            ContentType.Calendar => "Calendar",
            ContentType.AMP => "AMP",
            ContentType.None => "None",
            _ => "Unknown"
        };


    }
}
