/*
 * URL request extended with a content type and a normalised URL hash that is written through
 * LongToStringConverter.
 */
using Dalrotix.Core.Http;
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class DuplicateResourceRequest : UrlRequest
	{
		[JsonConverter(typeof(LongToStringConverter))]
		public long NormalisedUrlHash { get; set; }

		public ContentType ContentType { get; set; }
	}
}
