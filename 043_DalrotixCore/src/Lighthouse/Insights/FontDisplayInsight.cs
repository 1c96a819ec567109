/*
 * Decides, for each font a crawled page loads, whether it fails the font-display check. It gathers
 * @font-face declarations from the page's stylesheets and inline <style> blocks, then matches each
 * font request to one of them. A font with no font-display or with block, fallback or auto counts
 * as failed, and its download time becomes wasted milliseconds. Parsed results are cached on a
 * CrawlFonts object tied to the configuration instance, so later pages reuse the work. Stylesheets
 * are keyed by URL hash and inline blocks by a hash of their text. FontFaceScanner does the CSS
 * parsing.
 */
using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PuppeteerSharp;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// A font URL declared by an @font-face rule, the rule's font-display value, and the stylesheet
/// or document (for inline CSS) that declared it.
/// </summary>
internal readonly record struct DeclaredFont(string Url, string Display, string Source = null);

#pragma warning disable IDE0161
internal static class FontDisplayInsight
{
	// Parsed once per crawl, on the first page to declare a font; later pages only look theirs up.
	private static readonly ConditionalWeakTable<IWebsiteAuditorConfiguration, CrawlFonts> FontsByCrawl = new();

	/// <summary>
	/// Shared by all pages analysed under one configuration, so both caches are concurrent
	/// dictionaries. TryAdd keeps whichever parse lands first when two pages parse the same sheet
	/// at once.
	/// </summary>
	internal sealed class CrawlFonts
	{
		/// <summary>
		/// Stores the sheet's fonts under entry.UrlHash. When entry.Uri is null, the base is taken
		/// from SheetUrl only if that parses as absolute. Otherwise the base stays null and only
		/// absolute src URLs resolve.
		/// </summary>
		public void AddSheet(EntryItem entry, byte[] body)
		{
			var sheetUrl = SheetUrl(entry);
			var baseUri = entry.Uri ?? (Uri.TryCreate(sheetUrl, UriKind.Absolute, out var uri) ? uri : null);

			BySheet.TryAdd(entry.UrlHash, SheetFonts(body, baseUri, sheetUrl));
		}

		public readonly ConcurrentDictionary<long, DeclaredFont[]> BySheet = new();
		public readonly ConcurrentDictionary<ulong, FontFaceRule[]> ByInlineStyle = new();
	}

	internal const double MaximumWastedMs = 3000;

	/// <summary>
	/// GetValue creates one CrawlFonts per configuration instance; the entry lives only as long as
	/// that instance is referenced.
	/// </summary>
	internal static CrawlFonts Crawl(IWebsiteAuditorConfiguration configuration) =>
		FontsByCrawl.GetValue(configuration, _ => new CrawlFonts());

	internal static void Apply(CrawledPage crawledPage, UrlResource urlResource, IWebsiteAuditorConfiguration configuration)
	{
		urlResource.PassedFontDisplayUrls = 0;
		urlResource.FailedFontDisplayUrls = 0;
		urlResource.FontDisplayWastedMs = 0;

		// Pages that load no font skip stylesheet parsing entirely.
		if (crawledPage.Resources == null || !HasFont(crawledPage.Resources))
		{
			return;
		}

		var crawl = Crawl(configuration);
		var declared = DeclaredFonts(crawledPage, crawl);

		// Inside an iframe the fallback belongs to that document, not the page's own CSS.
		var mainFrameId = crawledPage.ChromeRequestEntry?.NetworkRequestRecord?.FrameId;

		foreach (var resource in crawledPage.Resources)
		{
			var entry = resource.ChromeRequestEntry;
			if (entry == null || entry.Type != ResourceType.Font)
			{
				continue;
			}

			// A font with no matching declaration is still judged if it loaded in another frame.
			// Its display is then null, which IsCandidate treats as failing, so only its timing
			// decides.
			if (!TryFindDisplay(declared, entry, out var display) && !IsFromAnIframe(entry, mainFrameId))
			{
				continue;
			}

			// Non-candidate displays such as swap pass outright, and a candidate whose timing
			// gives 0 ms also passes.
			var wasted = IsCandidate(display) ? WastedMs(entry.NetworkRequestRecord) : 0;
			if (wasted <= 0)
			{
				urlResource.PassedFontDisplayUrls = (urlResource.PassedFontDisplayUrls ?? 0) + 1;
				continue;
			}

			urlResource.FailedFontDisplayUrls = (urlResource.FailedFontDisplayUrls ?? 0) + 1;
			// The page value is the largest single waste, not the sum: fonts wasting 200 and 1500
			// ms give 1500.
			urlResource.FontDisplayWastedMs = Math.Max(urlResource.FontDisplayWastedMs.Value, wasted);

			var row = FontRow(urlResource, resource.UriHash);
			if (row != null)
			{
				row.FontDisplayWastedMs = wasted;
			}
		}
	}

	/// <summary>
	/// Returns false when the main frame is unknown or the request carries no frame id, so such
	/// fonts are never treated as framed.
	/// </summary>
	internal static bool IsFromAnIframe(EntryItem entry, string mainFrameId)
	{
		if (mainFrameId == null)
		{
			return false;
		}

		var frameId = entry.NetworkRequestRecord?.FrameId;
		return frameId is { Length: > 0 } && !string.Equals(frameId, mainFrameId, StringComparison.Ordinal);
	}

	/// <summary>
	/// Linear scan that returns the first row whose hash matches, or null.
	/// </summary>
	private static Resource FontRow(UrlResource urlResource, long urlHash)
	{
		if (urlResource.Resources == null)
		{
			return null;
		}

		foreach (var resource in urlResource.Resources)
		{
			if (resource != null && resource.UrlHash == urlHash)
			{
				return resource;
			}
		}

		return null;
	}

	/// <summary>
	/// Comparison ignores case, so "Block" counts too.
	/// </summary>
	internal static bool IsCandidate(string display) =>
		display == null
		|| display.Equals("block", StringComparison.OrdinalIgnoreCase)
		|| display.Equals("fallback", StringComparison.OrdinalIgnoreCase)
		|| display.Equals("auto", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Requires a finish timestamp and some send time; without either the font wastes nothing.
	/// </summary>
	internal static double WastedMs(NetworkRequestRecord request)
	{
		if (request?.LoadingFinishedTimestamp is not { } finished)
		{
			return 0;
		}

		double sent;

		if (request.RequestTime is { } requestTime)
		{
			// RequestTime is in seconds while SendStart is in milliseconds, hence the division by
			// 1000.
			sent = requestTime + (request.SendStart ?? 0) / 1000;
		}
		else if (request.RequestWillBeSentTimestamp is { } requestWillBeSent)
		{
			sent = requestWillBeSent;
		}
		else
		{
			return 0;
		}

		// Rounds to whole microseconds, converts to ms, then floors to a multiple of 5. Example:
		// 0.1234567 s becomes 123457 µs, then 123.457 ms, then 120 ms. A 4.2 s download is capped
		// at 3000.
		var ms = Math.Floor(Math.Round((finished - sent) * 1_000_000) / 1000 / 5) * 5;
		return ms > 0 ? Math.Min(ms, MaximumWastedMs) : 0;
	}

	private static bool HasFont(List<CrawledPage> resources)
	{
		foreach (var resource in resources)
		{
			if (resource.ChromeRequestEntry?.Type == ResourceType.Font)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Stylesheet fonts are added in resource order and inline ones last. Since TryFindDisplay
	/// prefers the latest match, inline declarations win among equals.
	/// </summary>
	private static List<DeclaredFont> DeclaredFonts(CrawledPage crawledPage, CrawlFonts crawl)
	{
		var declared = new List<DeclaredFont>();

		foreach (var resource in crawledPage.Resources)
		{
			var entry = resource.ChromeRequestEntry;
			if (entry?.Type != ResourceType.StyleSheet)
			{
				continue;
			}

			if (!crawl.BySheet.TryGetValue(resource.UriHash, out var fonts))
			{
				// Sheets with no body are skipped without caching, so a later page that has the
				// body can still parse it.
				var body = resource.Data?.Bytes;
				if (body is not { Length: > 0 })
				{
					continue;
				}

				fonts = SheetFonts(body, entry.Uri ?? resource.Uri, SheetUrl(entry));
				crawl.BySheet.TryAdd(resource.UriHash, fonts);
			}

			declared.AddRange(fonts);
		}

		if (crawledPage.Data?.HtmlDocument?.Html is { Length: > 0 } html)
		{
			// Inline src URLs resolve against the page URI.
			AddInlineStyles(declared, html.Span, crawledPage.Uri, DocumentUrl(crawledPage), crawl.ByInlineStyle);
		}

		return declared;
	}

	// Prefers the request record's URL, then the entry's URI, then the original request URL.
	private static string SheetUrl(EntryItem entry) =>
		entry.NetworkRequestRecord?.Url
		?? entry.Uri?.AbsoluteUri
		?? (string.IsNullOrEmpty(entry.OriginalRequestUrl) ? null : entry.OriginalRequestUrl);

	/// <summary>
	/// Becomes the Source of inline fonts, so it can equal the initiator URL of fonts requested by
	/// the document itself.
	/// </summary>
	private static string DocumentUrl(CrawledPage crawledPage)
	{
		var entry = crawledPage.ChromeRequestEntry;

		return entry == null ? crawledPage.Uri?.AbsoluteUri : SheetUrl(entry);
	}

	private static DeclaredFont[] SheetFonts(byte[] body, Uri sheetUri, string sheetUrl)
	{
		if (!ContainsFontFace(body))
		{
			return [];
		}

		var fonts = new List<DeclaredFont>();

		foreach (var rule in FontFaceScanner.Scan(System.Text.Encoding.UTF8.GetString(body)))
		{
			foreach (var source in rule.Sources)
			{
				if (Resolve(source, sheetUri) is { } url)
				{
					fonts.Add(new DeclaredFont(url, rule.Display, sheetUrl));
				}
			}
		}

		return fonts.ToArray();
	}

	/// <summary>
	/// A UTF-8 literal span, so no array is allocated on each access.
	/// </summary>
	private static ReadOnlySpan<byte> FontFaceBytes => "@font-face"u8;

	// Byte-wise so the body can be checked without a string copy; '@' and "@font-face" are ASCII,
	// so they never match inside a UTF-8 multi-byte sequence.
	internal static bool ContainsFontFace(ReadOnlySpan<byte> css)
	{
		// Checks each '@' against the next ten bytes; for "@media" the search resumes one byte
		// past that '@'.
		var start = 0;

		while (start < css.Length)
		{
			var i = css[start..].IndexOf((byte)'@');
			if (i < 0)
			{
				return false;
			}

			i += start;

			if (i + FontFaceBytes.Length <= css.Length &&
				System.Text.Ascii.EqualsIgnoreCase(css.Slice(i, FontFaceBytes.Length), FontFaceBytes))
			{
				return true;
			}

			start = i + 1;
		}

		return false;
	}

	/// <summary>
	/// Reads the <c>&lt;style&gt;</c> blocks with plain index scans, which stay linear on large,
	/// minified html.
	/// </summary>
	internal static void AddInlineStyles(
		List<DeclaredFont> declared,
		ReadOnlySpan<char> html,
		Uri pageUri,
		string documentUrl,
		ConcurrentDictionary<ulong, FontFaceRule[]> rulesByText)
	{
		// A page-wide check that avoids walking the style tags when no @font-face appears
		// anywhere.
		if (html.IndexOf("@font-face".AsSpan(), StringComparison.OrdinalIgnoreCase) < 0)
		{
			return;
		}

		var start = 0;

		while (start < html.Length)
		{
			var tag = html[start..].IndexOf("<style".AsSpan(), StringComparison.OrdinalIgnoreCase);
			if (tag < 0)
			{
				break;
			}

			// 6 is the length of "<style".
			var attributes = start + tag + 6;

			// Rejects longer tag names such as "<styles"; the search resumes right after the
			// match.
			if (attributes < html.Length && !IsTagNameEnd(html[attributes]))
			{
				start = attributes;
				continue;
			}

			var angle = html[attributes..].IndexOf('>');
			if (angle < 0)
			{
				break;
			}

			var textStart = attributes + angle + 1;
			var close = html[textStart..].IndexOf("</style".AsSpan(), StringComparison.OrdinalIgnoreCase);
			// An unclosed style block takes the rest of the document.
			var textEnd = close < 0 ? html.Length : textStart + close;
			var text = html[textStart..textEnd];

			if (text.IndexOf("@font-face".AsSpan(), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				// A minified stylesheet repeats on every page.
				var key = XxHash3.HashToUInt64(MemoryMarshal.AsBytes(text), 0);
				if (!rulesByText.TryGetValue(key, out var rules))
				{
					rules = FontFaceScanner.Scan(text.ToString()).ToArray();
					rulesByText.TryAdd(key, rules);
				}

				foreach (var rule in rules)
				{
					foreach (var source in rule.Sources)
					{
						if (Resolve(source, pageUri) is { } url)
						{
							declared.Add(new DeclaredFont(url, rule.Display, documentUrl));
						}
					}
				}
			}

			start = textEnd;
		}
	}

	private static bool IsTagNameEnd(char c) => c switch
	{
		'>' or '/' or ' ' or '\t' or '\n' or '\r' or '\f' => true,
		_ => false
	};

	/// <summary>
	/// Only http and https results are kept, so data: and other schemes yield null. A rooted path
	/// like /fonts/a.woff can parse as an absolute file URI on some platforms. The scheme check
	/// sends it on to relative resolution instead.
	/// </summary>
	private static string Resolve(string source, Uri baseUri)
	{
		if (Uri.TryCreate(source, UriKind.Absolute, out var absolute)
			&& absolute.Scheme is "http" or "https")
		{
			return absolute.AbsoluteUri;
		}

		if (baseUri != null && Uri.TryCreate(baseUri, source, out var relative)
			&& relative.Scheme is "http" or "https")
		{
			return relative.AbsoluteUri;
		}

		return null;
	}

	/// <summary>
	/// Finds the font-display declared for the entry's URL, before or after redirects. The latest
	/// declaration from the stylesheet or document that initiated the request wins; otherwise the
	/// latest declaration of that URL is used.
	/// </summary>
	internal static bool TryFindDisplay(List<DeclaredFont> declared, EntryItem entry, out string display)
	{
		var uri = entry.Uri?.AbsoluteUri;
		var original = entry.OriginalRequestUrl;
		var requestUrl = entry.NetworkRequestRecord?.Url;
		var initiator = entry.NetworkRequestRecord?.InitiatorUrl;

		var firstMatch = -1;

		// Walks backwards so the first hit is the latest declaration. Example: [A from s1 swap, A
		// from s2 block] with initiator s1 skips index 1 and returns swap. With no initiator it
		// returns block.
		for (var i = declared.Count - 1; i >= 0; i--)
		{
			// Addresses, not hashes.
			var url = declared[i].Url;
			if (!string.Equals(url, uri, StringComparison.Ordinal)
				&& !string.Equals(url, original, StringComparison.Ordinal)
				&& !string.Equals(url, requestUrl, StringComparison.Ordinal))
			{
				continue;
			}

			if (firstMatch < 0)
			{
				firstMatch = i;
			}

			if (!string.IsNullOrEmpty(initiator)
				&& !string.Equals(declared[i].Source, initiator, StringComparison.Ordinal))
			{
				continue;
			}

			display = declared[i].Display;
			return true;
		}

		// Returns true even when the matched rule has no font-display, leaving display null, which
		// IsCandidate then fails.
		display = firstMatch < 0 ? null : declared[firstMatch].Display;

		return firstMatch >= 0;
	}
}

/// <summary>The src URLs and the font-display value of one @font-face rule.</summary>
internal readonly record struct FontFaceRule(IReadOnlyList<string> Sources, string Display);

/// <summary>
/// Finds the @font-face rules of a stylesheet in a single forward pass that skips comments and
/// strings and balances nested blocks such as <c>@media { }</c>.
/// </summary>
internal static class FontFaceScanner
{
	private const string FontFace = "@font-face";

	internal static List<FontFaceRule> Scan(string css)
	{
		var rules = new List<FontFaceRule>();
		var i = 0;

		while (i < css.Length)
		{
			var c = css[i];

			if (c == '/' && i + 1 < css.Length && css[i + 1] == '*')
			{
				i = SkipComment(css, i);
			}
			else if (c == '"' || c == '\'')
			{
				i = SkipString(css, i);
			}
			else if (c == '\\')
			{
				// Skips a backslash and the character it escapes, so an escaped quote or '@' is
				// ignored.
				i += 2;
			}
			else if (c == '@' && IsKeywordAt(css, i, FontFace))
			{
				var open = FindBlockStart(css, i + FontFace.Length);
				if (open < 0)
				{
					return rules;
				}

				var close = FindBlockEnd(css, open);

				// Reads between the braces, exclusive; an unclosed block reads to the end.
				rules.Add(ReadDeclarations(css, open + 1, close));

				i = close + 1;
			}
			else
			{
				i++;
			}
		}

		return rules;
	}

	private static bool IsKeywordAt(string css, int index, string keyword)
	{
		if (string.Compare(css, index, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) != 0)
		{
			return false;
		}

		var end = index + keyword.Length;
		return end >= css.Length || !IsNameChar(css[end]);
	}

	private static bool IsNameChar(char c) =>
		char.IsLetterOrDigit(c) || c is '-' or '_' || c > 127;

	// A ; or } before any { means the rule has no block.
	private static int FindBlockStart(string css, int i)
	{
		while (i < css.Length)
		{
			var c = css[i];
			if (c == '{')
			{
				return i;
			}

			if (c is ';' or '}')
			{
				return -1;
			}

			i = Advance(css, i);
		}

		return -1;
	}

	/// <summary>
	/// Depth counts from the opening brace: for "{a{b}c}" it goes 1, 2, 1, 0 and returns the last
	/// brace. Unbalanced input returns css.Length.
	/// </summary>
	private static int FindBlockEnd(string css, int open)
	{
		var depth = 0;

		for (var i = open; i < css.Length; i = Advance(css, i))
		{
			var c = css[i];

			if (c == '{')
			{
				depth++;
			}
			else if (c == '}' && --depth == 0)
			{
				return i;
			}
		}

		return css.Length;
	}

	/// <summary>
	/// One step that jumps over whole comments, strings and escapes, so braces, colons and
	/// semicolons inside them are never seen.
	/// </summary>
	private static int Advance(string css, int i)
	{
		var c = css[i];

		if (c == '/' && i + 1 < css.Length && css[i + 1] == '*')
		{
			return SkipComment(css, i);
		}

		if (c == '"' || c == '\'')
		{
			return SkipString(css, i);
		}

		return c == '\\' ? i + 2 : i + 1;
	}

	/// <summary>
	/// An unterminated comment runs to the end of the text.
	/// </summary>
	private static int SkipComment(string css, int i)
	{
		var end = css.IndexOf("*/", i + 2, StringComparison.Ordinal);

		return end < 0 ? css.Length : end + 2;
	}

	/// <summary>
	/// Ends after the matching quote or at a newline, as an unclosed CSS string does; returns the
	/// index past it.
	/// </summary>
	private static int SkipString(string css, int i)
	{
		var quote = css[i++];

		while (i < css.Length)
		{
			var c = css[i];

			if (c == '\\')
			{
				i += 2;
			}
			else if (c == quote || c == '\n')
			{
				return i + 1;
			}
			else
			{
				i++;
			}
		}

		return css.Length;
	}

	/// <summary>
	/// Splits at top-level semicolons, then at the first colon. Repeated src declarations append to
	/// the sources, and the last non-empty font-display wins.
	/// </summary>
	private static FontFaceRule ReadDeclarations(string css, int start, int end)
	{
		var sources = new List<string>(2);
		string display = null;
		var i = start;

		while (i < end)
		{
			var semicolon = DeclarationEnd(css, i, end);
			var colon = Colon(css, i, semicolon);

			if (colon > 0)
			{
				var name = StripComments(css, i, colon).Trim();

				if (name.Equals("src", StringComparison.OrdinalIgnoreCase))
				{
					ReadUrls(css, colon + 1, semicolon, sources);
				}
				else if (name.Equals("font-display", StringComparison.OrdinalIgnoreCase))
				{
					var value = StripComments(css, colon + 1, semicolon);

					var important = value.IndexOf('!', StringComparison.Ordinal);
					if (important >= 0)
					{
						// "swap !important" becomes "swap".
						value = value[..important];
					}

					value = value.Trim();

					if (value.Length > 0)
					{
						display = value;
					}
				}
			}

			i = semicolon + 1;
		}

		return new FontFaceRule(sources, display);
	}

	/// <summary>
	/// Brackets are tracked so a semicolon inside url(...) does not end the declaration.
	/// </summary>
	private static int DeclarationEnd(string css, int i, int end)
	{
		var depth = 0;

		while (i < end)
		{
			var c = css[i];

			if (c is '(' or '[' or '{')
			{
				depth++;
			}
			else if (c is ')' or ']' or '}')
			{
				depth--;
			}
			else if (c == ';' && depth <= 0)
			{
				return i;
			}

			i = Advance(css, i);
		}

		return end;
	}

	private static int Colon(string css, int i, int end)
	{
		while (i < end)
		{
			if (css[i] == ':')
			{
				return i;
			}

			i = Advance(css, i);
		}

		return -1;
	}

	/// <summary>
	/// Each comment becomes a space, keeping the tokens on either side apart.
	/// </summary>
	private static string StripComments(string css, int start, int end)
	{
		if (css.IndexOf("/*", start, end - start, StringComparison.Ordinal) < 0)
		{
			return css[start..end];
		}

		var sb = new System.Text.StringBuilder(end - start);

		for (var i = start; i < end;)
		{
			if (css[i] == '/' && i + 1 < end && css[i + 1] == '*')
			{
				i = Math.Min(SkipComment(css, i), end);
				sb.Append(' ');
			}
			else
			{
				sb.Append(css[i]);
				i++;
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Only url(...) values are collected; local() and format() are stepped over, and empty values
	/// are dropped.
	/// </summary>
	private static void ReadUrls(string css, int i, int end, List<string> sources)
	{
		while (i < end)
		{
			if ((css[i] is 'U' or 'u') && i + 4 <= end &&
				string.Compare(css, i, "url(", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
			{
				var (value, next) = ReadUrl(css, i + 4, end);
				if (!string.IsNullOrEmpty(value))
				{
					sources.Add(value);
				}

				i = next;
			}
			else
			{
				i = Advance(css, i);
			}
		}
	}

	/// <summary>
	/// For url( "a b.woff" ) the value is "a b.woff", and the returned index is just past the
	/// closing parenthesis.
	/// </summary>
	private static (string Value, int Next) ReadUrl(string css, int i, int end)
	{
		while (i < end && char.IsWhiteSpace(css[i]))
		{
			i++;
		}

		if (i < end && css[i] is '"' or '\'')
		{
			var close = SkipString(css, i);
			// Math.Max keeps the end no smaller than the start when the quoted string is empty.
			var value = Unescape(css, i + 1, Math.Max(i + 1, close - 1));

			var paren = css.IndexOf(')', Math.Min(close, end), end - Math.Min(close, end));
			return (value, paren < 0 ? end : paren + 1);
		}

		var start = i;

		while (i < end && css[i] != ')')
		{
			i += css[i] == '\\' ? 2 : 1;
		}

		return (Unescape(css, start, Math.Min(i, end)).Trim(), Math.Min(i + 1, end));
	}

	/// <summary>
	/// Drops each backslash and keeps the character after it as written.
	/// </summary>
	private static string Unescape(string css, int start, int end)
	{
		if (css.IndexOf('\\', start, end - start) < 0)
		{
			return css[start..end];
		}

		var sb = new System.Text.StringBuilder(end - start);

		for (var i = start; i < end; i++)
		{
			if (css[i] == '\\' && i + 1 < end)
			{
				i++;
			}

			sb.Append(css[i]);
		}

		return sb.ToString();
	}
}
#pragma warning restore IDE0161
