/*
 * Reads incoming HTTP request data as plain strings. The body stream is read as text, and query
 * values are matched without regard to case. For headers only the first value is returned. Misses
 * come back as null for query and header lookups but as an empty string for cookies, so callers
 * must test each case differently.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.AspNetCore.Http;

namespace Dalrotix.Core.Api.Extensions
{
	public static class HttpRequestMessageExtensions
	{
		/// <summary>
		/// Detects the encoding from a byte order mark, and -1 selects the reader's default buffer
		/// size. With leaveOpen false, disposing the reader also disposes the caller's stream.
		/// </summary>
		public static async Task<string> ReadAsStringAsync(this Stream requestBody, bool leaveOpen = false)
		{
			using StreamReader reader = new StreamReader(requestBody, null, detectEncodingFromByteOrderMarks: true, -1, leaveOpen);
			return await reader.ReadToEndAsync().ConfigureAwait(false);
		}

		public static Dictionary<string, string> GetQueryStrings(this HttpRequest request)
		{
			// A key with several values is joined by StringValues.ToString, so ?a=1&a=2 maps "a"
			// to "1,2".
			return request.Query.ToDictionary(kv => kv.Key, kv => kv.Value.ToString(), System.StringComparer.OrdinalIgnoreCase);
		}

		public static string GetQueryString(this HttpRequest request, string key)
		{
			var queryKey = request.Query
				.ToDictionary(k => k.Key, v => v.Value)
				.FirstOrDefault(kv => string.Compare(kv.Key, key, System.StringComparison.OrdinalIgnoreCase) == 0);

			// An absent key yields a default pair with an empty Value, so a missing key and an
			// empty value both return null.
			if (string.IsNullOrEmpty(queryKey.Value))
			{
				return null;
			}

			return queryKey.Value;
		}

		public static string GetHeader(this System.Net.Http.HttpRequestMessage request, string key)
		{
			System.Collections.Generic.IEnumerable<string> keyValues = null;
			if (!request.Headers.TryGetValues(key, out keyValues))
			{
				return null;
			}

			return keyValues.First();
		}

		public static string GetCookie(this HttpRequest request, string cookieName)
		{
			// A missing cookie gives string.Empty rather than null.
			if (!request.Cookies.TryGetValue(cookieName, out var value))
			{
				return string.Empty;
			}

			return value;
		}
	}
}
