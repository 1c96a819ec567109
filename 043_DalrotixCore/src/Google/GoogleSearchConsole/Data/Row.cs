/*
 * One result row from a Search Console query: its dimension keys plus clicks, impressions,
 * click-through rate and average position. The derived properties take the URL from the first key
 * and the keyword from the second, and hash the URL. All three are computed on every read, not
 * stored.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Common.Uris;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Data
{
    public class Row
    {
        [JsonPropertyName("keys")]
        public List<string> Keys { get; set; }

        [JsonPropertyName("clicks")]
        public long Clicks { get; set; }

        [JsonPropertyName("impressions")]
        public long Impressions { get; set; }

        [JsonPropertyName("ctr")]
        public decimal Ctr { get; set; }

        [JsonPropertyName("position")]
        public decimal Position { get; set; }

        /// <summary>
        /// Null when Keys is null or empty.
        /// </summary>
        public string Url
        {
            get
            {
                if (this.Keys == null || this.Keys.Count == 0)
                {
                    return null;
                }

                return this.Keys[0];
            }
        }

        /// <summary>
        /// Null unless there are at least two keys. For example, keys holding only a URL give null.
        /// </summary>
        public string Keyword
        {
            get
            {
                if (this.Keys == null || this.Keys.Count < 2)
                {
                    return null;
                }

                return this.Keys[1];
            }
        }

        /// <summary>
        /// Recomputed from Url on each read, and null when Url is null. Being getter-only, it is
        /// written to JSON but never read back from it.
        /// </summary>
        [JsonConverter(typeof(NullableLongToStringConverter))]
        public long? UrlHash
        {
            get
            {
                var url = Url;
                return url == null ? null : UriHelper.UriHash(url);
            }
        }
    }
}
