/*
 * Estimates the bytes that minifying stylesheets and scripts would save. A hand-written scanner
 * measures the content with whitespace and ordinary comments removed, in UTF-16 code units, from
 * either UTF-8 bytes or chars. The share removed, applied to an estimated transfer size, gives the
 * wasted bytes. EstimateResource does this for a crawled stylesheet or script body. Apply totals,
 * for each page, the resources and inline style and script blocks whose savings pass both a
 * percent threshold and the 2048-byte minimum, counting stylesheets once per XxHash64 of their
 * UTF-8 content through a hash set shared by external and inline blocks.
 */
using System.Buffers;
using PuppeteerSharp;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

public static class MinifyInsight
{
	/// <summary>
	/// Savings under this many bytes are never reported, whatever their percentage.
	/// </summary>
	public const long MinimumWastedBytes = 2048;
	/// <summary>
	/// Percent thresholds are in percents, so 5 means 5%, matching the 100 * percent that Estimate
	/// stores.
	/// </summary>
	public const double MinimumCssWastedPercent = 5;
	public const double MinimumJsWastedPercent = 10;

	//special byte code stops for js & css
	private static readonly SearchValues<byte> CodeStops = SearchValues.Create(CodeStopBytes("/'\"` \n\t"));
	/// <summary>
	/// Adds braces, used while inside a template substitution so that each brace reaches the
	/// dispatch and the substitution stack stays balanced.
	/// </summary>
	private static readonly SearchValues<byte> CodeStopsInTemplate = SearchValues.Create(CodeStopBytes("/'\"` \n\t{}"));

	/// <summary>
	/// The char scanner needs no non-ASCII stops, since each char is already one UTF-16 code unit.
	/// </summary>
	private static readonly SearchValues<char> CharCodeStops = SearchValues.Create("/'\"` \n\t");
	private static readonly SearchValues<char> CharCodeStopsInTemplate = SearchValues.Create("/'\"` \n\t{}");

	/// <summary>
	/// Stops for the fast skip inside quoted strings: the backslash that starts an escape, and the
	/// closing quote.
	/// </summary>
	private static readonly SearchValues<byte> DoubleQuotedStops = SearchValues.Create("\\\""u8);
	private static readonly SearchValues<byte> SingleQuotedStops = SearchValues.Create("\\'"u8);

	/// <summary>
	/// Scripts also drop // comments and treat a slash after a punctuator as a regex literal;
	/// stylesheets use neither rule.
	/// </summary>
	public static long ComputeJsTokenLength(ReadOnlySpan<byte> utf8) => ComputeTokenLength(utf8, true, true);

	public static long ComputeCssTokenLength(ReadOnlySpan<byte> utf8) => ComputeTokenLength(utf8, false, false);

	public static long ComputeJsTokenLength(ReadOnlySpan<char> text) => ComputeTokenLength(text, true, true);

	public static long ComputeCssTokenLength(ReadOnlySpan<char> text) => ComputeTokenLength(text, false, false);

	/// <summary>
	/// Counts the UTF-16 code units a UTF-8 span decodes to, byte by byte through Units; for
	/// example é (C3 A9) gives 1 + 0 = 1, and the four-byte F0 9F 98 80 gives 2.
	/// </summary>
	public static long Utf16Length(ReadOnlySpan<byte> utf8)
	{
		long total = 0;
		foreach (byte b in utf8)
			total += Units(b);
		
		return total;
	}

	/// <summary>
	/// Appends every byte from 128 to 255 to the ASCII stops, so the bulk skip stops at each
	/// non-ASCII byte; the skip counts bytes one each, which only holds for ASCII, and the dispatch
	/// then weighs the non-ASCII byte with Units.
	/// </summary>
	private static byte[] CodeStopBytes(string ascii)
	{
		List<byte> codes = new(ascii.Length + 128);
		
		foreach (char c in ascii)
			codes.Add((byte)c);
		
		for (int i = 128; i <= 255; i += 1)
			codes.Add((byte)i);
		
		return [..codes];
	}

	/// <summary>
	/// ASCII bytes are one unit and continuation bytes 128 to 191 add nothing. Lead bytes of two-
	/// and three-byte sequences are one unit, and four-byte leads from 240 up are two, a surrogate
	/// pair.
	/// </summary>
	private static int Units(byte b)
	{
		if (b < 128)
			return 1;

		if (b < 192)
			return 0;

		return b >= 240 ? 2 : 1;
	}

	private static long ComputeTokenLength(ReadOnlySpan<byte> content, bool singlelineComments, bool regex)
	{
		long total = 0;
		
		//multi-line comment
		bool isMultiLineComment = false;
		
		//single line comment
		bool isSingleline = false;
		
		//is important comment
		bool isImportantComment = false;
		
		//string kind ' or " or `
		bool isString = false;
		byte stringKind = (byte)0;
		
		//regex
		bool isRegEx = false;
		
		// True between [ and ] inside a regex, where a slash does not end the literal.
		bool charClass = false; //regex char class
		
		//template literal
		//open braces inside ${ }, true for the one that opened the substitution
		Stack<bool>? templateLiteral = null;

		for (int i = 0; i < content.Length; ++i)
		{
			SearchValues<byte> stops = CodeStops;
			
			// In code, bytes before the next stop are counted in bulk, while tab, newline and
			// space stops are skipped uncounted, run after run. Carriage returns are not stops, so
			// they are counted. For "a  b/" this adds 1 for a, skips two spaces, adds 1 for b and
			// stops at the slash.
			if (!(isSingleline || isMultiLineComment || isString || isRegEx))
			{
				if (templateLiteral is { Count: > 0 })
					stops = CodeStopsInTemplate;

				int off = content[i..].IndexOfAny(stops);
				while (off >= 0 && content[i + off] is (byte)'\t' or (byte)'\n' or (byte)' ')
				{
					total += off;
					i += off + 1;

					off = i < content.Length
						      ? content[i..].IndexOfAny(stops)
						      : -1;
				}

				// No stop is left, so the rest is plain ASCII code and is counted one byte each.
				if (off < 0)
				{
					total += content.Length - i;
					break;
				}

				total += off;
				i += off;
			}
			else if (isString && stringKind != '`')
			{
				// Inside a quoted string, jumps to the next quote or backslash, counting the
				// skipped bytes as their UTF-16 length because strings may hold non-ASCII text.
				int off = content[i..]
				          .IndexOfAny(stringKind == '"' ? DoubleQuotedStops : SingleQuotedStops);
				
				if (off < 0)
				{
					total += Utf16Length(content[i..]);
					i = content.Length;
					break;
				}

				total += Utf16Length(content[i..(i + off)]);
				i += off;
			}
			else if (isMultiLineComment && !isImportantComment)
			{
				int off = content[i..].IndexOf("*/"u8);
				if (off < 0)
				{
					i = content.Length;
					break;
				}

				i += off;
			}
			else if (isSingleline)
			{
				// A line comment is skipped to its newline; content that ends inside one is not
				// treated as unterminated.
				int off = content[i..].IndexOf((byte)'\n');
				if (off < 0)
				{
					i = content.Length;
					break;
				}

				i += off;
			}

			byte c = content[i];
			byte c1 = i + 1 < content.Length ? content[i + 1] : (byte)0;

			if (isSingleline)
			{
				if (c == '\n')
					isSingleline = false;
			}
			else if (isMultiLineComment)
			{
				if (isImportantComment)
					total += Units(c);

				if (c == '*' && c1 == '/')
				{
					if (isImportantComment)
						++total;

					isMultiLineComment = false;
					++i;
				}
			}
			else if (isString)
			{
				total += Units(c);
				// A ${ in a template literal leaves string mode and pushes true, marking the brace
				// whose } resumes the template; the { is counted and skipped.
				if (stringKind == '`' && c == '$' && c1 == '{')
				{
					templateLiteral ??= [];
					templateLiteral.Push(true);
					isString = false;
					++total;
					++i;
				}
				else if (c == '\\')
					i = SkipEscaped(content, i, ref total);
				else if (c == stringKind)
					isString = false;
			}
			else if (isRegEx)
			{
				// Regex bodies are counted in full; an escape is consumed whole, and a slash
				// inside a [ ] class does not close the literal, so /[/]/ stays one regex.
				total += Units(c);
				if (c == '\\')
				{
					i = SkipEscaped(content, i, ref total);
				}
				else if (c == '[')
					charClass = true;
				else if (c == ']' && charClass)
					charClass = false;
				else if (c == '/' && !charClass)
					isRegEx = false;
			}
			else if (c == '/' && c1 == '*')
			{
				isMultiLineComment = true;
				isImportantComment = i + 2 < content.Length && content[i + 2] == '!';

				if (isImportantComment)
					total += 2;

				++i;
			}
			else if (c == '/' && c1 == '/' && singlelineComments)
			{
				// Only scripts have // comments; in stylesheets the pair falls through to the
				// later branches and is counted.
				isSingleline = true;
				isMultiLineComment = false;
				isImportantComment = false;
				++i;
			}
			else if (c == '/' && regex && HasPunctuatorBefore(content, i))
			{
				// The opening slash of a regex is counted here; its body and closing slash are
				// counted in regex mode.
				isRegEx = true;
				++total;
			}
			else if (c == '{' && templateLiteral is { Count: > 0 })
			{
				// A plain { inside a substitution pushes false, so its } pops without resuming the
				// template.
				templateLiteral.Push(false);
				++total;
			}
			else if (c == '}' && templateLiteral is { Count: > 0 })
			{
				// Popping true means this } closes a ${ substitution, and the template string
				// resumes.
				if (templateLiteral.Pop())
				{
					isString = true;
					stringKind = (byte)'`';
				}

				++total;
			}
			else if (c is (byte)'\'' or (byte)'"' or (byte)'`')
			{
				isString = true;
				stringKind = c;
				++total;
			}
			else if (c is not ((byte)'\t' or (byte)'\n' or (byte)' '))
			{
				total += Units(c);
			}
		}

		if (isMultiLineComment || isString)
			return Utf16Length(content);
		
		return total;
	}

	/// <summary>
	/// Called with i on a backslash the caller has already counted. It adds the escaped character's
	/// units, counting a stray continuation byte as one, then steps over that character's
	/// continuation bytes and returns the index of its last byte for the loop increment to pass.
	/// For \é (5C C3 A9) it adds 1 and returns the index of A9. A backslash at the very end adds
	/// one and returns past the end.
	/// </summary>
	private static int SkipEscaped(ReadOnlySpan<byte> content, int i, ref long total)
	{
		if (i + 1 >= content.Length)
		{
			++total;
			return i + 1;
		}

		int units = Units(content[i + 1]);
		total += units == 0 ? 1 : units;
		++i;
		
		while (i + 1 < content.Length && content[i + 1] is >= 128 and < 192)
			++i;
		
		return i;
	}

	/// <summary>
	/// Decides whether a slash starts a regex by looking back past whitespace. The first window of
	/// up to six bytes that does not end in whitespace decides through EndsWithPunctuator; six is
	/// the length of return. A slash with only whitespace or nothing before it starts a regex. For
	/// x = /a/ the space is skipped and = makes it a regex; for a / b the a makes it a division.
	/// </summary>
	private static bool HasPunctuatorBefore(ReadOnlySpan<byte> content, int start)
	{
		for (int i = start; i > 0; --i)
		{
			ReadOnlySpan<byte> span = content[Math.Max(0, i - 6)..i];
			if (!EndsWithWhitespace(span))
				return EndsWithPunctuator(span);
		}

		return true;
	}

	private static bool EndsWithWhitespace(ReadOnlySpan<byte> s) => s.Length > 0 && s[^1] is (byte)'\t' or (byte)'\n' or (byte)' ';

	private static bool EndsWithPunctuator(ReadOnlySpan<byte> s)
	{
		// After these keywords a slash begins an expression, and so a regex.
		if (s.EndsWith("return"u8) || s.EndsWith("case"u8) || s.EndsWith("else"u8) || s.EndsWith("..."u8))
			return true;

		return s[^1] is (byte)'(' or (byte)'[' or (byte)'{' or (byte)'}' or (byte)',' or (byte)';' or (byte)':'
			       or (byte)'<' or (byte)'>' or (byte)'=' or (byte)'!' or (byte)'+' or (byte)'-' or (byte)'*' or (byte)'%'
			       or (byte)'&' or (byte)'^' or (byte)'|' or (byte)'~' or (byte)'?' or (byte)'/';
	}

	//UTF16 version, same logic as the code above
	private static long ComputeTokenLength(ReadOnlySpan<char> content, bool singlelineComments, bool regex)
	{
		// Each char counts as one unit here, so an escape adds one for the escaped char and string
		// skips add their plain length.
		long total = 0;
		
		bool isMultiLineComment = false;
		bool isSingleline = false;
		bool isImportantComment = false;
		bool isString = false;
		char stringKind = '\0';
		bool isRegEx = false;
		bool charClass = false;
		
		Stack<bool>? templateLiteral = null;

		for (int i = 0; i < content.Length; ++i)
		{
			SearchValues<char> stops = CharCodeStops;
			
			if (!(isSingleline || isMultiLineComment || isString || isRegEx))
			{
				if (templateLiteral is { Count: > 0 })
					stops = CharCodeStopsInTemplate;

				int off = content[i..].IndexOfAny(stops);
				while (off >= 0 && content[i + off] is '\t' or '\n' or ' ')
				{
					total += off;
					i += off + 1;

					off = i < content.Length
						      ? content[i..].IndexOfAny(stops)
						      : -1;
				}

				if (off < 0)
				{
					total += content.Length - i;
					break;
				}

				total += off;
				i += off;
			}
			else if (isString && stringKind != '`')
			{
				// IndexOfAny with the quote and the backslash replaces the SearchValues stops of
				// the byte scanner.
				int off = content[i..].IndexOfAny(stringKind, '\\');
				if (off < 0)
				{
					total += content.Length - i;
					i = content.Length;
					break;
				}

				total += off;
				i += off;
			}
			else if (isMultiLineComment && !isImportantComment)
			{
				int off = content[i..].IndexOf("*/", StringComparison.Ordinal);
				if (off < 0)
				{
					i = content.Length;
					break;
				}

				i += off;
			}
			else if (isSingleline)
			{
				int off = content[i..].IndexOf('\n');
				if (off < 0)
				{
					i = content.Length;
					break;
				}

				i += off;
			}

			char c = content[i];
			char c1 = i + 1 < content.Length ? content[i + 1] : '\0';

			if (isSingleline)
			{
				if (c == '\n')
					isSingleline = false;
			}
			else if (isMultiLineComment)
			{
				// Important comment chars count one each, with no UTF-8 weighting.
				if (isImportantComment)
					++total;

				if (c == '*' && c1 == '/')
				{
					if (isImportantComment)
						++total;

					isMultiLineComment = false;
					++i;
				}
			}
			else if (isString)
			{
				++total;
				if (stringKind == '`' && c == '$' && c1 == '{')
				{
					templateLiteral ??= [];
					templateLiteral.Push(true);
					isString = false;
					++total;
					++i;
				}
				else if (c == '\\')
				{
					// A backslash counts itself and the escaped char, and the increment skips the
					// escaped one.
					++total;
					++i;
				}
				else if (c == stringKind)
					isString = false;
			}
			else if (isRegEx)
			{
				++total;
				if (c == '\\')
				{
					++total;
					++i;
				}
				else if (c == '[')
					charClass = true;
				else if (c == ']' && charClass)
					charClass = false;
				else if (c == '/' && !charClass)
					isRegEx = false;
			}
			else if (c == '/' && c1 == '*')
			{
				isMultiLineComment = true;
				isImportantComment = i + 2 < content.Length && content[i + 2] == '!';

				if (isImportantComment)
					total += 2;

				++i;
			}
			else if (c == '/' && c1 == '/' && singlelineComments)
			{
				isSingleline = true;
				isMultiLineComment = false;
				isImportantComment = false;
				++i;
			}
			else if (c == '/' && regex && HasPunctuatorBefore(content, i))
			{
				isRegEx = true;
				++total;
			}
			else if (c == '{' && templateLiteral is { Count: > 0 })
			{
				templateLiteral.Push(false);
				++total;
			}
			else if (c == '}' && templateLiteral is { Count: > 0 })
			{
				if (templateLiteral.Pop())
				{
					isString = true;
					stringKind = '`';
				}

				++total;
			}
			else if (c is '\'' or '"' or '`')
			{
				isString = true;
				stringKind = c;
				++total;
			}
			else if (c is not ('\t' or '\n' or ' '))
			{
				++total;
			}
		}

		if (isMultiLineComment || isString)
			return content.Length;
		
		return total;
	}

	/// <summary>
	/// Same look-back as the byte scanner, over chars.
	/// </summary>
	private static bool HasPunctuatorBefore(ReadOnlySpan<char> content, int start)
	{
		for (int i = start; i > 0; --i)
		{
			ReadOnlySpan<char> span = content[Math.Max(0, i - 6)..i];
			if (!EndsWithWhitespace(span))
				return EndsWithPunctuator(span);
		}

		return true;
	}

	private static bool EndsWithWhitespace(ReadOnlySpan<char> s)
		=> s.Length > 0 && s[^1] is '\t' or '\n' or ' ';

	private static bool EndsWithPunctuator(ReadOnlySpan<char> s)
	{
		if (s.EndsWith("return", StringComparison.Ordinal)
		    || s.EndsWith("case", StringComparison.Ordinal)
		    || s.EndsWith("else", StringComparison.Ordinal)
		    || s.EndsWith("...", StringComparison.Ordinal))
			return true;

		return s[^1] is '(' or '[' or '{' or '}' or ',' or ';' or ':'
			       or '<' or '>' or '=' or '!' or '+' or '-' or '*' or '%'
			       or '&' or '^' or '|' or '~' or '?' or '/';
	}

	/// <summary>
	/// Estimates the transfer size of stylesheet content: the transferred bytes of a standalone request, the content length scaled by the request's transfer ratio otherwise, a fifth of the content length without a request
	/// </summary>
	///<param name="request">Null when no network request is known</param>
	/// <param name="contentLength">Length of the content in UTF-16 code units</param>
	public static long EstimateCssTransferSize(NetworkSize? request, long contentLength)
	{
		if (request is null)
			return JsRound(contentLength * 0.2);
		
		if (request.Value.IsStandalone)
			return (long)request.Value.TransferSize;
		// For inline CSS of 10000 units in a document that transferred 30000 of its 100000 bytes,
		// the ratio 0.3 gives 3000.
		return JsRound(contentLength * Ratio(request.Value.TransferSize, request.Value.ResourceSize));
	}

	/// <summary>
	/// Estimates the transfer size of script content: the transferred bytes when the request was compressed, the resource size otherwise, scaled to the content length unless the request is standalone
	/// </summary>
	/// <param name="request">Null when no network request is known</param>
	/// <param name="contentLength">Length of the content in UTF-16 code units</param>
	public static long EstimateJsTransferSize(NetworkSize? request, long contentLength)
	{
		if (request is null)
			return JsRound(contentLength * 0.33);

		// Scripts use the transferred bytes only when the content was encoded, and the resource
		// size otherwise; an unencoded document therefore gives a ratio of 1, and the estimate
		// equals the content length.
		double transfer = request.Value.IsContentEncoded ? request.Value.TransferSize : request.Value.ResourceSize;
		if (request.Value.IsStandalone)
			return (long)transfer;
		
		return JsRound(contentLength * Ratio(transfer, request.Value.ResourceSize));
	}

	/// <summary>
	/// Falls back to 1 when the resource size is zero, negative, NaN or infinite, which avoids a
	/// division by zero.
	/// </summary>
	private static double Ratio(double transfer, double resourceSize)
		=> double.IsFinite(resourceSize) && resourceSize > 0 ? transfer / resourceSize : 1;

	public static MinifyEstimate EstimateCss(ReadOnlySpan<byte> utf8, NetworkSize? request)
	{
		// The content length is measured in UTF-16 units so that it matches the token length.
		long contentLength = Utf16Length(utf8);
		return Estimate(contentLength, ComputeCssTokenLength(utf8), EstimateCssTransferSize(request, contentLength));
	}

	public static MinifyEstimate EstimateJs(ReadOnlySpan<byte> utf8, NetworkSize? request)
	{
		long contentLength = Utf16Length(utf8);
		return Estimate(contentLength, ComputeJsTokenLength(utf8), EstimateJsTransferSize(request, contentLength));
	}

	/// <summary>
	/// The saved share is one minus the token length over the length, applied to the transfer
	/// estimate. For 10000 units with 7000 kept and 3000 bytes transferred, percent is 0.3, the
	/// wasted bytes are 900 and WastedPercent is 30. EstimateResource and CountInline skip empty
	/// content before calling this.
	/// </summary>
	private static MinifyEstimate Estimate(long length, long tokenLength, long totalBytes)
	{
		double percent = 1 - tokenLength / (double)length;
		return new MinifyEstimate(totalBytes, JsRound(totalBytes * percent), 100 * percent);
	}

	/// <summary>
	/// Stylesheets pass at 5 percent and scripts at 10, and both need at least MinimumWastedBytes.
	/// </summary>
	public static bool IsReportedCss(MinifyEstimate estimate) => IsReported(estimate, 5);

	public static bool IsReportedJs(MinifyEstimate estimate) => IsReported(estimate, MinimumJsWastedPercent);

	private static bool IsReported(MinifyEstimate estimate, double minimumPercent)
		=> estimate.WastedPercent >= minimumPercent && estimate.WastedBytes >= MinimumWastedBytes;

	/// <summary>
	/// Rounds halves up, so 2.5 gives 3 and -2.5 gives -2, unlike the default Math.Round, which
	/// gives 2 for 2.5.
	/// </summary>
	private static long JsRound(double value) => (long)Math.Floor(value + 0.5);

	/// <summary>
	/// Estimates the minification savings of a stylesheet or script resource, null if there is nothing to estimate
	/// </summary>
	public static ResourceEstimate? EstimateResource(EntryItem? entry)
	{
		// Only stylesheet and script entries are estimated; a null entry also returns null.
		if (entry is not { Type: ResourceType.StyleSheet or ResourceType.Script })
			return null;

		ReadOnlySpan<byte> span = entry.GetBodySpan();
		if (span.IsEmpty)
			return null;

		// These are the entry's own request sizes, or null when it has neither a request record
		// nor encoded bytes, in which case fixed fractions of the length are used.
		NetworkSize? network = Standalone(entry);

		if (entry.Type == ResourceType.StyleSheet)
		{
			MinifyEstimate estimate = EstimateCss(span, network);
			// Unreported savings are stored as zero; the hash of the UTF-8 body lets Apply and the
			// inline count treat identical stylesheets as one.
			return new ResourceEstimate(true, IsReportedCss(estimate) ? estimate.WastedBytes : 0, System.IO.Hashing.XxHash64.HashToUInt64(span));
		}

		MinifyEstimate js = EstimateJs(span, network);
		// Scripts carry no hash, since they are counted per resource.
		return new ResourceEstimate(false, IsReportedJs(js) ? js.WastedBytes : 0, 0);
	}

	/// <summary>
	/// Set the unminified counts from the stored estimates
	/// </summary>
	internal static void Apply(CrawledPage crawledPage, UrlResource urlResource, MinifyEstimates estimates)
	{
		int css = 0, js = 0;
		HashSet<ulong>? cssContents = null;

		// Null resources, and those with no estimate or no reported savings, are skipped and keep
		// their UnminifiedWastedBytes as it was.
		foreach (Resource resource in urlResource.Resources ?? [])
		{
			if (resource is null)
				continue;

			if (estimates.GetOrEstimate(resource.UrlHash, resource.ChromeRequestEntry) is not { } estimate)
				continue;
			
			if (estimate.WastedBytes <= 0)
				continue;

			resource.UnminifiedWastedBytes = estimate.WastedBytes;
			
			if (!estimate.IsCss)
			{
				++js;
				continue;
			}

			// A stylesheet counts only when its content hash is new, so the same file under two
			// URLs counts once.
			if ((cssContents ??= []).Add(estimate.ContentHash))
				++css;
		}

		// Inline blocks come from the rendered HTML and are sized against the page's own document
		// request; the shared hash set keeps an inline block identical to an already counted
		// stylesheet from counting twice.
		if (crawledPage.Data?.HtmlDocument is { HasRenderedHtml: true } document)
		{
			(int inlineCss, int inlineJs) = CountInline(document.RenderedHtml.Span, Inlined(crawledPage), cssContents ??= []);
			css += inlineCss;
			js += inlineJs;
		}

		urlResource.UnMinifiedCss = css;
		urlResource.UnMinifiedJs = js;
	}

	/// <summary>
	/// Counts the inline script / style blocks that would be reported, given what the document request arrived as
	/// </summary>
	internal static (int Css, int Js) CountInline(ReadOnlySpan<char> html, NetworkSize? document, HashSet<ulong> cssContents)
	{
		int css = 0, js = 0, at = 0;

		while (NextRawTextElement(html, ref at, out bool isStyle, out ReadOnlySpan<char> attributes, out ReadOnlySpan<char> content))
		{
			// Empty blocks are skipped, which also keeps a zero length out of Estimate.
			if (content.IsEmpty)
				continue;

			if (isStyle)
			{
				if (Reported(content, document, true, cssContents))
					++css;
				continue;
			}

			//external script (has src), or a non javascript script
			if (HasAttribute(attributes, "src"))
				continue;
			// A missing or empty type counts as JavaScript, and types outside the known list are
			// skipped.
			if (!IsJavaScriptType(AttributeValue(attributes, "type")))
				continue;

			if (Reported(content, document, false, cssContents))
				++js;
		}

		return (css, js);
	}

	/// <summary>
	/// Finds the next style or script element from at, moving at to the end of its content; false once none remain
	/// </summary>
	private static bool NextRawTextElement(ReadOnlySpan<char> html, ref int at, out bool isStyle, out ReadOnlySpan<char> attributes, out ReadOnlySpan<char> content)
	{
		isStyle = false;
		attributes = default;
		content = default;

		while (at < html.Length)
		{
			// Only a < followed by !, S or s can start a comment, style or script, so any other
			// tag is passed one character later.
			int lt = html[at..].IndexOf('<');
			if (lt < 0)
			{
				at = html.Length;
				break;
			}

			lt += at;

			//a comment or another element
			if (lt + 1 >= html.Length || html[lt + 1] is not ('!' or 'S' or 's'))
			{
				at = lt + 1;
				continue;
			}

			//blocks of a comment are not scanned
			ReadOnlySpan<char> rest = html[(lt + 1)..];
			// The scan resumes three characters past the -->, and an unclosed comment ends the
			// scan.
			if (rest.StartsWith("!--", StringComparison.Ordinal))
			{
				int end = rest.IndexOf("-->", StringComparison.Ordinal);
				at = end < 0 ? html.Length : lt + 1 + end + 3;
				continue;
			}

			int tag;
			if (StartsWithTagName(rest, "style"))
			{
				isStyle = true;
				tag = "style".Length;
			}
			else if (StartsWithTagName(rest, "script"))
			{
				isStyle = false;
				tag = "script".Length;
			}
			else
			{
				at = lt + 1;
				continue;
			}

			// The first > ends the start tag, and the attributes are the text between the tag name
			// and it; without a >, the scan ends with false.
			int gt = rest.IndexOf('>');
			if (gt < 0)
			{
				at = html.Length;
				break;
			}

			attributes = rest[tag..gt];
			int bodyStart = lt + 1 + gt + 1;

			// An element with no end tag takes the rest of the document as its content.
			int close = IndexOfEndTag(html[bodyStart..], isStyle ? "</style" : "</script");
			if (close < 0)
			{
				content = html[bodyStart..];
				at = html.Length;
				return true;
			}

			content = html[bodyStart..(bodyStart + close)];
			// at stops at the end tag, whose < is then passed over because / follows it.
			at = bodyStart + close;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Whether rest opens the tag name, followed by a tag boundary
	/// </summary>
	private static bool StartsWithTagName(ReadOnlySpan<char> rest, string name)
		=> rest.Length > name.Length
		   && rest.StartsWith(name, StringComparison.OrdinalIgnoreCase)
		   && rest[name.Length] is '\t' or '\n' or '\f' or '\r' or ' ' or '/' or '>';

	/// <summary>
	/// The index of the closing tag that ends the element, -1 if there is none
	/// </summary>
	private static int IndexOfEndTag(ReadOnlySpan<char> body, string endTag)
	{
		// Skips matches such as </scripts whose name runs on, resuming after each, until a
		// boundary character or the end of the body follows.
		int at = 0;

		while (true)
		{
			int next = body[at..].IndexOf(endTag, StringComparison.OrdinalIgnoreCase);
			if (next < 0)
				return -1;

			int from = at + next;
			int end = from + endTag.Length;
			if (end >= body.Length || body[end] is '\t' or '\n' or '\f' or '\r' or ' ' or '/' or '>')
				return from;

			at = end;
		}
	}

	private static bool HasAttribute(ReadOnlySpan<char> attributes, string name)
		=> AttributeIndex(attributes, name) >= 0;

	/// <summary>
	/// Returns null when the attribute is absent, and an empty string when it has no = or no value,
	/// so a bare type counts as JavaScript. Quoted values run to the matching quote or the end, and
	/// unquoted ones run to whitespace or &gt;. For type = 'module' the result is module.
	/// </summary>
	private static string? AttributeValue(ReadOnlySpan<char> attributes, string name)
	{
		int at = AttributeIndex(attributes, name);
		if (at < 0)
			return null;

		ReadOnlySpan<char> rest = attributes[(at + name.Length)..].TrimStart();
		if (rest.IsEmpty || rest[0] != '=')
			return "";

		rest = rest[1..].TrimStart();
		if (rest.IsEmpty)
			return "";

		if (rest[0] is '"' or '\'')
		{
			int close = rest[1..].IndexOf(rest[0]);
			return (close < 0 ? rest[1..] : rest[1..(1 + close)]).ToString();
		}

		int end = rest.IndexOfAny(" \t\n\r\f>");
		return (end < 0 ? rest : rest[..end]).ToString();
	}

	/// <summary>
	/// The index of the attribute name as a whole word, -1 if it is not there
	/// </summary>
	private static int AttributeIndex(ReadOnlySpan<char> attributes, string name)
	{
		// Matches are case-insensitive and must stand as a word: in data-src=x the src follows a
		// dash and is passed over, while a quote or slash before it counts as a boundary.
		int at = 0;

		while (true)
		{
			int next = attributes[at..].IndexOf(name, StringComparison.OrdinalIgnoreCase);
			if (next < 0)
				return -1;

			int from = at + next;
			int end = from + name.Length;

			//the name is the whole word on either side, letters do not count
			bool wordStart = from == 0 || attributes[from - 1] is '\t' or '\n' or '\f' or '\r' or ' ' or '"' or '\'' or '/';
			bool wordEnd = end >= attributes.Length || attributes[end] is '\t' or '\n' or '\f' or '\r' or ' ' or '/' or '=' or '>';

			if (wordStart && wordEnd)
				return from;

			at = end;
		}
	}

	/// <summary>
	/// Whether the inline block would be reported
	/// </summary>
	private static bool Reported(ReadOnlySpan<char> text, NetworkSize? document, bool isCss, HashSet<ulong> cssContents)
	{
		// Wasted bytes never exceed this estimate, so one below the minimum cannot be reported and
		// the token scan is skipped.
		long wire = isCss
			            ? EstimateCssTransferSize(document, text.Length)
			            : EstimateJsTransferSize(document, text.Length);
		if (wire < MinimumWastedBytes)
			return false;

		if (!isCss)
			return IsReportedJs(Estimate(text.Length, ComputeJsTokenLength(text), wire));
		
		// The hash is added only after the block passes, and a false Add means the same content
		// was already counted.
		return IsReportedCss(Estimate(text.Length, ComputeCssTokenLength(text), wire)) && cssContents.Add(ContentHash(text));
	}

	/// <summary>
	/// Same content hash as <see cref="ResourceEstimate"/>, computed over the UTF8 encoding of the block
	/// </summary>
	private static ulong ContentHash(ReadOnlySpan<char> text)
	{
		// The rented array can be longer than requested, so only the bytes GetBytes wrote are
		// hashed; the array goes back to the pool even if hashing throws.
		byte[] bytes = System.Buffers.ArrayPool<byte>.Shared.Rent(System.Text.Encoding.UTF8.GetMaxByteCount(text.Length));
		try
		{
			return System.IO.Hashing.XxHash64.HashToUInt64(bytes.AsSpan(0, System.Text.Encoding.UTF8.GetBytes(text, bytes)));
		}
		finally
		{
			System.Buffers.ArrayPool<byte>.Shared.Return(bytes);
		}
	}

	private static bool IsJavaScriptType(string? type)
	{
		// A missing or blank type attribute means JavaScript.
		if (string.IsNullOrWhiteSpace(type))
			return true;

		string value = type.Trim();
		return value.Equals("module", StringComparison.OrdinalIgnoreCase)
		       || value.Equals("text/javascript", StringComparison.OrdinalIgnoreCase)
		       || value.Equals("application/javascript", StringComparison.OrdinalIgnoreCase)
		       || value.Equals("application/ecmascript", StringComparison.OrdinalIgnoreCase)
		       || value.Equals("text/ecmascript", StringComparison.OrdinalIgnoreCase)
		       || value.Equals("text/x-javascript", StringComparison.OrdinalIgnoreCase)
		       || value.Equals("application/x-javascript", StringComparison.OrdinalIgnoreCase);
	}

	private static NetworkSize? Standalone(EntryItem entry)
	{
		if (entry.NetworkRequestRecord is null && entry.EncodedDataLength <= 0)
			return null;

		// For a standalone request, the encoded bytes on the wire are set against the decoded body
		// length.
		return new NetworkSize(true, entry.EncodedDataLength, entry.BodyLength, DocumentLatencyInsight.IsRequestCompressed(entry.NetworkRequestRecord?.ResponseHeaders));
	}

	private static NetworkSize? Inlined(CrawledPage crawledPage)
	{
		EntryItem? entry = crawledPage.ChromeRequestEntry;
		if (entry is null)
			return null;

		// The page's document request is not standalone: its transfer size over the page's file
		// size is the ratio applied to inline blocks.
		return new NetworkSize(false, entry.TransferSize, crawledPage.FileByteSize, DocumentLatencyInsight.IsRequestCompressed(entry.NetworkRequestRecord?.ResponseHeaders));
	}

	/// <summary>
	/// WastedPercent is scaled by 100, matching the percent thresholds.
	/// </summary>
	public readonly record struct MinifyEstimate(long TotalBytes, long WastedBytes, double WastedPercent);

	public readonly record struct NetworkSize(bool IsStandalone, double TransferSize, double ResourceSize, bool IsContentEncoded);

	/// <summary>
	/// ContentHash is zero for scripts.
	/// </summary>
	public readonly record struct ResourceEstimate(bool IsCss, long WastedBytes, ulong ContentHash);
}
