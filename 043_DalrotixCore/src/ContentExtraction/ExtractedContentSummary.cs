/*
 * One summary row per extraction key; the aggregate query fills KeyHash, Total, TotalSum, Urls and
 * Columns from stored extraction rows.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.ContentExtraction
{
	public class ExtractedContentSummary
	{
        /// <summary>
        /// KeyHash is serialized through a custom JSON converter.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
		public long KeyHash { get; set; }
		public long Total { get; set; }
		public long TotalSum { get; set; }
		public int Urls { get; set; }
		public int Columns { get; set; }
		public string ColumnHeader { get; set; }
		public ContentExtractionFormat Format { get; set; }
		public ContentExtractionOperation Operation { get; set; }
	}
}
