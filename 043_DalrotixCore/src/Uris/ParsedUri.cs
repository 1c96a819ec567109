/*
 * Holds one URL found while parsing a page, pairing its UriEntry with where it came from, its
 * nofollow and language hints, anchor text and source element; Uri and UriHash are read through
 * the entry. The type is poolable: the pool flags are excluded from JSON, and Reset wipes the
 * per-link data before the object is reused.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.HtmlParser.Abstractions.Dom;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Uris
{
    public sealed class ParsedUri : IPoolable<ParsedUri>
    {
        [JsonIgnore]
        public bool IsFirstLease { get; set; }

        [JsonIgnore]
        public bool IsCheckedOut { get; set; }

        /// <summary>
        /// Null when no UriEntry is attached; UriHash then falls back to 0.
        /// </summary>
        public Uri Uri => this.UriEntry?.Uri;

        public UriSource Source { get; set; }

        public bool IsNofollow { get; set; }

        public string ExpectedLanguage { get; set; }

        public bool IsProtocolRelative { get; set; }
        
        public string Text { get; set; }
        
        [MigrationIgnore]
        public bool DontCrawl { get; set; }
        
        public UriEntry UriEntry { get; set; }
        
        public IElement HtmlElement { get; set; }
        
        // shortcut to the UriEntry property
        public long UriHash => this.UriEntry?.UriHash ?? 0L;
        
        public override string ToString() => $"{Uri}{IsNofollow}{IsProtocolRelative}{Text}";

        public void Reset()
        {
            // Root is the value a fresh lease starts from. IsFirstLease and IsCheckedOut are not
            // touched here.
            this.Source = UriSource.Root;
            this.IsNofollow = false;
            this.ExpectedLanguage = null;
            this.IsProtocolRelative = false;
            this.Text = null;
            this.DontCrawl = false;
            this.UriEntry = null;
            this.HtmlElement = null;
        }
    }
}
