/*
 * Compression of an HTTP response body. None is zero and the default, and Brotli is last at 4.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Http
{
	[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumMemberConverter<Compression>))]
	public enum Compression
	{
		None,
		Gzipped,
		Deflated,
		Identity,
		Brotli
	}
}
