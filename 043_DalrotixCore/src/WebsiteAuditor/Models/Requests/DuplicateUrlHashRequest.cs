/*
 * URL request with two hashes. Only Hash uses LongToStringConverter, while SecondHash keeps the
 * default long JSON handling.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class DuplicateUrlHashRequest : UrlRequest
	{
		[JsonConverter(typeof(LongToStringConverter))]
		public long Hash { get; set; }

		public long SecondHash { get; set; }
	}
}
