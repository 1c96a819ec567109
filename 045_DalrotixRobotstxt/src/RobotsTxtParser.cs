using System.Buffers;
using System.Runtime.CompilerServices;

namespace Dalrotix.Robotstxt;

internal static class RobotsTxtParser
{
	/// <summary>
	/// Buffers up to this size are stackalloc'ed. Larger ones are rented from the shared pool.
	/// </summary>
	internal const int StackBufferSize = 512;

	private const string HexDigits = "0123456789ABCDEF";

	private static readonly SearchValues<byte> EscapeCandidates = CreateEscapeCandidates();

	internal static ReadOnlySpan<byte> StripAsciiWhitespace(ReadOnlySpan<byte> s)
	{
		var start = 0;
		while (start < s.Length && IsAsciiWhitespace(s[start]))
		{
			start++;
		}

		var end = s.Length;
		while (end > start && IsAsciiWhitespace(s[end - 1]))
		{
			end--;
		}

		return s[start..end];
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static bool IsAsciiWhitespace(byte c)
	{
		return c is (byte)'\t' or (byte)'\r' or (byte)'\n' or (byte)'\v' or (byte)'\f' or (byte)' ';
	}

	internal static ReadOnlySpan<byte> GetPathParamsQuery(ReadOnlySpan<byte> url)
	{
		var path = GetPathParamsQuery(url, out var needsLeadingSlash);
		if (!needsLeadingSlash)
		{
			return path;
		}

		// Allocates only when a '/' must be prepended.
		var result = new byte[path.Length + 1];
		result[0] = (byte)'/';
		path.CopyTo(result.AsSpan(1));
		return result;
	}

	//
	// Given a url, returns the path (before the start of '?' or ';'), plus
	// the query (starting with '?' and before '#'), plus the params
	//
	// This is done to normalized the urls we are checking robots.txt entries
	// against with GetPathParamsQuery in https://github.com/google/googleurl
	internal static ReadOnlySpan<byte> GetPathParamsQuery(ReadOnlySpan<byte> url,
		out bool needsLeadingSlash)
	{
		needsLeadingSlash = false;

		// Initial two slashes are ignored.
		var searchStart = url.StartsWith("//"u8) ? 2 : 0;
		var earlyPath = url[searchStart..].IndexOfAny((byte)'/', (byte)'?', (byte)';');

		if (earlyPath < 0)
		{
			// Everything up to the first ?, ; or / is the registry name;
			// if not present entirely, the path is empty
			return "/"u8;
		}

		earlyPath += searchStart;
		var queryPos = earlyPath;

		// A ':' directly before "//" marks a scheme, so the authority is skipped before looking
		// for the path.
		if (earlyPath > searchStart && url[earlyPath - 1] == ':' &&
		    url[earlyPath] == '/' &&
		    earlyPath + 1 < url.Length && url[earlyPath + 1] == '/')
		{
			// Note: we're dealing with http:// or other protocols with ://
			var pathAfterSlashes = earlyPath + 2;

			queryPos =
				url[pathAfterSlashes..].IndexOfAny((byte)'/', (byte)'?', (byte)';');

			if (queryPos < 0)
			{
				// We're dealing with scheme://foo and using the
				// Everything up to the first ?, ; or / is the registry name;
				return "/"u8;
			}

			queryPos += pathAfterSlashes;
		}

		var fragment = url[searchStart..].IndexOf((byte)'#');
		fragment = fragment < 0 ? -1 : fragment + searchStart;

		if (fragment >= 0 && fragment < queryPos)
		{
			// We have found something such as aaa://i.c.ya#/foo.bar/gg?cvcv">here</a>
			return "/"u8;
		}

		var l = fragment < 0 ? url.Length : fragment;

		needsLeadingSlash = url[queryPos] != '/';
		var pathQueryLength = queryPos;
		return url[pathQueryLength..l];
	}

	internal static ReadOnlySpan<byte> GetPathFromBuffer(Span<byte> buffer, int urlLength)
	{
		var urlSpan = buffer.Slice(1, urlLength);
		var path = GetPathParamsQuery(urlSpan, out var needsLeadingSlash);
		if (!needsLeadingSlash)
		{
			return path;
		}

		// The path begins queryPosition bytes into urlSpan, which sits at buffer offset 1. So
		// buffer[queryPosition] is the byte just before the path and is overwritten with '/'. The
		// reserved byte 0 covers queryPosition 0.
		urlSpan.Overlaps(path, out var queryPosition);

		var result = buffer.Slice(queryPosition, path.Length + 1);
		result[0] = (byte)'/';
		return result;
	}

	private static SearchValues<byte> CreateEscapeCandidates()
	{
		// 129 values: '%' plus every byte with the high bit set.
		Span<byte> candidates = stackalloc byte[129];
		candidates[0] = (byte)'%';
		for (var i = 0; i < 128; i++)
		{
			candidates[i + 1] = (byte)(0x80 + i);
		}

		return SearchValues.Create(candidates);
	}

	// Escapes non-ASCII and mixed-case percent sequences in rule patterns,
	// returning the source span unchanged when nothing needs escaping.
	// Mixed-case percent triplets such as "%e6" are otherwise missed when the
	// target URL uses the canonical uppercase form.
	internal static ReadOnlySpan<byte> MaybeEscapePattern(ReadOnlySpan<byte> src)
	{
		var escapedLength = GetEscapedLength(src);
		if (escapedLength == 0)
		{
			return src;
		}

		var dest = new byte[escapedLength];
		EscapePattern(src, dest);
		return dest;
	}

	internal static int GetEscapedLength(ReadOnlySpan<byte> src)
	{
		// Patterns without a percent or non-ASCII byte need no escaping, which
		// is the common case and is vectorized. The scan itself is needed to
		// learn how many non-ASCII bytes there are, because each one expands.
		if (!src.ContainsAny(EscapeCandidates))
		{
			return 0;
		}

		var escapeCount = 0;
		var hasLowerPercent = false;
		for (var i = 0; i < src.Length; i++)
		{
			if (src[i] == '%' && i + 2 < src.Length && IsHexDigit(src[i + 1]) &&
			    IsHexDigit(src[i + 2]))
			{
				if (IsAsciiLower(src[i + 1]) || IsAsciiLower(src[i + 2]))
				{
					hasLowerPercent = true;
				}

				// Skips the two hex digits so they are not examined again.
				i += 2;
			}
			else if ((src[i] & 0x80) != 0)
			{
				escapeCount++;
			}
		}

		if (escapeCount == 0 && !hasLowerPercent)
		{
			return 0;
		}

		// Each non-ASCII byte grows from 1 byte to 3. For example, one ASCII byte plus two
		// non-ASCII bytes gives 1 + 2*3 = 7. When only lowercase triplets need fixing, the length
		// is unchanged.
		return checked(escapeCount * 2 + src.Length);
	}

	internal static void EscapePattern(ReadOnlySpan<byte> src, Span<byte> dst)
	{
		var dstLength = 0;
		for (var i = 0; i < src.Length; i++)
		{
			if (src[i] == '%' && i + 2 < src.Length && IsHexDigit(src[i + 1]) &&
			    IsHexDigit(src[i + 2]))
			{
				// The digits are uppercased so that "%e6" becomes "%E6", matching the canonical
				// form of the URL.
				dst[dstLength++] = src[i++];
				dst[dstLength++] = AsciiToUpper(src[i++]);
				dst[dstLength++] = AsciiToUpper(src[i]);
			}
			else if ((src[i] & 0x80) != 0)
			{
				dst[dstLength++] = (byte)'%';
				// Uppercase hex, matching the canonical percent form.
				dst[dstLength++] = (byte)HexDigits[(src[i] >> 4) & 0xF];
				dst[dstLength++] = (byte)HexDigits[src[i] & 0xF];
			}
			else
			{
				dst[dstLength++] = src[i];
			}
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool IsHexDigit(byte c)
	{
		return c is >= (byte)'0' and <= (byte)'9' or >= (byte)'A' and <= (byte)'F' or >= (byte)'a'
			and <= (byte)'f';
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool IsAsciiLower(byte c)
	{
		return c is >= (byte)'a' and <= (byte)'z';
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static byte AsciiToUpper(byte c)
	{
		return (byte)(c is >= (byte)'a' and <= (byte)'z' ? c - 0x20 : c);
	}
}
