using System;

namespace Dalrotix.Core.Crawler
{
    /// <summary>
    /// A link found on a page. UriHash and ParentUriHash are set by code outside this class, so
    /// nothing here keeps them in step with Uri.
    /// </summary>
    class Anchor
    {
        public string Uri { get; set; }
        public long UriHash { get; set; }
        public long ParentUriHash { get; set; }
        
        /// <summary>
        /// Relative url on the HTML page i.e. href="relative-url"
        /// </summary>
        public string Href { get; set; }

        /// <summary>
        /// The anchor text of the link
        /// </summary>
        public string AnchorText { get; set; }

        ///<summary>
        ///Indicates the link is nofollow
        ///</summary>
        public bool IsNofollow { get; set; }

        ///<summary>
        ///Indicates if the link is internal
        ///</summary>
        public bool IsInternal { get; set; }
    }
}
