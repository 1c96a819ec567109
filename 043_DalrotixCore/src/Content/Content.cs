/*
 * Turns content-type values into text and back. ContentTypeString maps an optional ContentType to
 * a short display label, and ContentTypeHelper builds a private list, once in its static
 * constructor, that holds only ContentType.HTML.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Content
{
    internal class ContentTypeString
    {
        /// <summary>
        /// A null argument and any value without a case below both return "Unknown". Most labels
        /// match the enum member's name, but a few differ, such as RichText giving "RTF",
        /// OpenDocument giving "Open Document" and the two separated-values types giving "CSV" and
        /// "TSV".
        /// </summary>
        internal static string ToString(ContentType? contentType)
        {
            if (contentType.HasValue)
            {
                switch (contentType.Value)
                {
                    case ContentType.HTML: return "HTML";
                    case ContentType.Image: return "Image";
                    case ContentType.SVG: return "SVG";
                    case ContentType.CSS: return "CSS";
                    case ContentType.Video: return "Video";
                    case ContentType.Plugin: return "Plugin";
                    case ContentType.Javascript: return "JavaScript";
                    case ContentType.PDF: return "PDF";
                    case ContentType.Zip: return "Zip";
                    case ContentType.Json: return "Json";
                    case ContentType.XML: return "XML";
                    case ContentType.Excel: return "Excel";
                    case ContentType.Word: return "Word";
                    case ContentType.Text: return "Text";
                    case ContentType.RichText: return "RTF";
                    case ContentType.Audio: return "Audio";
                    case ContentType.Powerpoint: return "Powerpoint";
                    case ContentType.Book: return "Book";
                    case ContentType.Font: return "Font";
                    case ContentType.Download: return "Download";
                    case ContentType.OpenDocument: return "Open Document";
                    case ContentType.Graphviz: return "Graphviz";
                    case ContentType.CommaSeperatedValues: return "CSV";
                    case ContentType.TabSeperatedValues: return "TSV";
                    case ContentType.Calendar: return "Calendar";
                    case ContentType.AMP: return "AMP";
                    case ContentType.None: return "None";
                    // ContentType.Unknown has no case of its own, so it reaches here and still
                    // yields "Unknown" through the final return.
                    default: break;
                }
            }

            return "Unknown";
        }
    }

    internal static class ContentTypeHelper
    {
        private static readonly List<ContentType> _htmlContenTypes;

        /// <summary>
        /// The runtime runs the static constructor once, before the class is first used, so the
        /// list is filled before any member can read it.
        /// </summary>
        static ContentTypeHelper()
        {
            _htmlContenTypes = new List<ContentType>
            {
                ContentType.HTML
            };
        }
    }
}
