using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Dalrotix.HtmlParser.Abstractions.Text;

namespace Dalrotix.HtmlParser.Common
{
	/// <summary>
	/// Provides HTML sanitization capabilities to make any string into valid HTML structure according to HTML5 specification.
	/// </summary>
	public static class HtmlSanitizer
	{
		// HTML5 valid head elements
		private static readonly SearchValues<string> ValidHeadElements = SearchValues.Create([
			"title", "style", "meta", "link", "noscript", 
			"script", "template", "base"
		], StringComparison.OrdinalIgnoreCase);

		// Characters to check (whitespace + closing bracket)
		private static readonly SearchValues<char> WhitespaceAndBracket = 
			SearchValues.Create(' ', '\t', '\r', '\n', '>');

		// Limit number of <script> tags to process to guard against O(n^2) pathological cases.
		private const int MaxScriptTags = 1000;

		// Common tag closings
		private static readonly Dictionary<string, string> CachedClosingTags = new(StringComparer.OrdinalIgnoreCase)
		{
			["div"] = "</div>",
			["span"] = "</span>",
			["p"] = "</p>",
			["a"] = "</a>",
			["img"] = "</img>", // technically invalid, but used in malformed HTML
			["ul"] = "</ul>",
			["li"] = "</li>",
			["h1"] = "</h1>",
			["h2"] = "</h2>",
			["h3"] = "</h3>",
			["h4"] = "</h4>",
			["h5"] = "</h5>",
			["h6"] = "</h6>",
			["table"] = "</table>",
			["tr"] = "</tr>",
			["td"] = "</td>",
			["th"] = "</th>",
			["form"] = "</form>",
			["input"] = "</input>", // invalid but can appear
			["button"] = "</button>",
			["section"] = "</section>",
			["article"] = "</article>",
			["header"] = "</header>",
			["footer"] = "</footer>",
			["nav"] = "</nav>",
			["main"] = "</main>",
			["aside"] = "</aside>",
			["figure"] = "</figure>",
			["figcaption"] = "</figcaption>",
			["iframe"] = "</iframe>",
			["video"] = "</video>",
			["audio"] = "</audio>",
			["canvas"] = "</canvas>",
			["svg"] = "</svg>"
		};

		// Pre-computed static spans for better performance
		private static ReadOnlySpan<char> IframeTag => "<iframe".AsSpan();
		private static ReadOnlySpan<char> IframeEndTag => "</iframe>".AsSpan();
		private static ReadOnlySpan<char> CommentEnd => "-->".AsSpan();
		private static ReadOnlySpan<char> CommentStart => "<!--".AsSpan();
		private static ReadOnlySpan<char> Doctype => "<!doctype".AsSpan();
		private static ReadOnlySpan<char> HtmlOpen => "<html".AsSpan();
		private static ReadOnlySpan<char> HtmlCloseTag => "</html>".AsSpan();
		private static ReadOnlySpan<char> HeadOpen => "<head".AsSpan();
		private static ReadOnlySpan<char> HeadClose => "</head>".AsSpan();
		private static ReadOnlySpan<char> BodyOpen => "<body".AsSpan();
		private static ReadOnlySpan<char> BodyClose => "</body>".AsSpan();
		private static ReadOnlySpan<char> ScriptTag => "<script".AsSpan();
		private static ReadOnlySpan<char> ScriptEndTag => "</script>".AsSpan();
		private static ReadOnlySpan<char> StyleTag => "<style".AsSpan();
		private static ReadOnlySpan<char> StyleEndTag => "</style>".AsSpan();
		private static ReadOnlySpan<char> NoscriptTag => "<noscript".AsSpan();
		private static ReadOnlySpan<char> NoscriptEndTag => "</noscript>".AsSpan();
		private static ReadOnlySpan<char> TitleTag => "<title".AsSpan();
		private static ReadOnlySpan<char> TitleEndTag => "</title>".AsSpan();
		private static ReadOnlySpan<char> TemplateTag => "<template".AsSpan();
		private static ReadOnlySpan<char> TemplateEndTag => "</template>".AsSpan();
		private static ReadOnlySpan<char> TypeAttribute => "type".AsSpan();
		private static ReadOnlySpan<char> ApplicationLdJson => "application/ld+json".AsSpan();
		private static ReadOnlySpan<char> ApplicationJson => "application/json".AsSpan();
		private static ReadOnlySpan<char> TextTemplate => "text/template".AsSpan();
		private static ReadOnlySpan<char> TextHtml => "text/html".AsSpan();
		private static ReadOnlySpan<char> Importmap => "importmap".AsSpan();

		/// <summary>
		/// Sanitizes HTML content according to HTML5 specification.
		/// </summary>
		/// <param name="html">The HTML content to sanitize.</param>
		/// <param name="options">The sanitization options.</param>
		/// <returns>The sanitized HTML content.</returns>
		public static HtmlSanitizationResult Sanitize(string html, HtmlSanitizationOptions options = null)
		{
			options ??= new HtmlSanitizationOptions();
			
			// Early exits for common cases
			if (string.IsNullOrEmpty(html))
			{
				// A null input comes back as an empty string, so SanitizedHtml is never null on
				// this early exit.
				return new HtmlSanitizationResult { SanitizedHtml = html ?? string.Empty };
			}

			// Any exception in the phases below is caught and reported in the result, and the
			// caller gets the unmodified input back instead of partial output.
			try 
			{
				// Phase 1: Remove comments, sanitize scripts in single pass
				var preprocessed = RemoveCommentsAndSanitizeScripts(html);
				var span = preprocessed.AsSpan();
				
				var stringBuilder = StringBuilderPool.Obtain();
				var invalidHeadElementTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				
				int beforeDoctypeCount = 0;
				int inHeadCount = 0;
				int betweenHeadBodyCount = 0;
				int afterBodyCount = 0;
				
				try
				{
					stringBuilder.EnsureCapacity(preprocessed.Length);
					
					// Find key structural elements (already script-aware)
					var doctypePos = FindPosition(span, Doctype);
					var htmlOpenPos = FindPosition(span, HtmlOpen);
					var headOpenPos = FindPosition(span, HeadOpen);
					while (headOpenPos != -1 && headOpenPos + HeadOpen.Length < span.Length && !WhitespaceAndBracket.Contains(span[headOpenPos + HeadOpen.Length]))
					{
						headOpenPos = FindPositionSkippingOpaqueContent(span, HeadOpen, headOpenPos + 1);
					}
					var headClosePos = FindPosition(span, HeadClose);
					var bodyOpenPos = FindPosition(span, BodyOpen);
					var bodyClosePos = FindPosition(span, BodyClose);

					int processed = 0;
					
					// Process content before DOCTYPE - "everything before the doctype is useless, so we can trim it away."
					if (doctypePos > 0)
					{
						var (beforeContent, count) = RemoveAllElements(span.Slice(0, doctypePos));
						beforeDoctypeCount = count;
						stringBuilder.Append(beforeContent);
						processed = doctypePos;
					}

					// Output up to the head tag, or the html tag when there is no head, is copied
					// unchanged. Only content before the doctype is stripped of elements.
					int processStart = headOpenPos != -1 ? headOpenPos : (htmlOpenPos != -1 ? htmlOpenPos : processed);
					if (processStart > processed)
					{
						stringBuilder.Append(span.Slice(processed, processStart - processed));
						processed = processStart;
					}

					// structured head - normal edge case
					if (headOpenPos != -1 && headClosePos != -1 && headClosePos > headOpenPos)
					{
						// Add everything before head content
						var headContentStart = headOpenPos;
						// This is the '>' that ends the head opening tag. If none is found, head
						// processing starts at "<head" itself and the opening tag is not copied
						// ahead of it.
						var closeTagEnd = span.Slice(headOpenPos).IndexOf('>');
						if (closeTagEnd != -1)
						{
							headContentStart = headOpenPos + closeTagEnd + 1;
							stringBuilder.Append(span.Slice(processed, headContentStart - processed));
						}
						
						// Process head content
						var (headContent, headCount, invalidTypes) = ProcessHeadContent(span.Slice(headContentStart, headClosePos - headContentStart), options);
						inHeadCount = headCount;
						foreach (string elementType in invalidTypes)
						{
							invalidHeadElementTypes.Add(elementType);
						}
						stringBuilder.Append(headContent);
						
						// processed stops at "</head>", not after it. The between-section below
						// re-adds the tag explicitly, and otherwise it is copied with the
						// remaining slice.
						processed = headClosePos;
					}

					// structured content after head, elements between head - normal edge case
					if (headClosePos != -1 && bodyOpenPos != -1 && bodyOpenPos > headClosePos)
					{
						// Process content between </head> and <body>
						var betweenStart = headClosePos + HeadClose.Length;
						var (betweenContent, betweenCount) = RemoveAllElements(span.Slice(betweenStart, bodyOpenPos - betweenStart));
						betweenHeadBodyCount = betweenCount;
						// betweenStart skips past "</head>", so the tag has to be written back
						// here or it would be lost.
						stringBuilder.Append(HeadClose); // Add back head close
						stringBuilder.Append(betweenContent);
						processed = bodyOpenPos;
					}

					// structured body - normal edge case
					if (bodyOpenPos != -1 && bodyClosePos != -1 && bodyClosePos > bodyOpenPos)
					{
						// Add everything before body content
						var bodyContentStart = bodyOpenPos;
						var closeTagEnd = span.Slice(bodyOpenPos).IndexOf('>');
						if (closeTagEnd != -1)
						{
							bodyContentStart = bodyOpenPos + closeTagEnd + 1;
						}
						
						// Add the body open tag
						stringBuilder.Append(span.Slice(processed, bodyContentStart - processed));
						
						// Process body content
						var bodyContent = ProcessBodyContent(span.Slice(bodyContentStart, bodyClosePos - bodyContentStart), options);
						stringBuilder.Append(bodyContent);
						
						// processed stops at "</body>". The tag is emitted either by the
						// after-body branch or as part of the final remainder copy.
						processed = bodyClosePos;
					}

					// content after body
					if (bodyClosePos != -1 && bodyClosePos + BodyClose.Length < span.Length)
					{
						// Add body end tag
						stringBuilder.Append(BodyClose);
						var afterBodyStart = bodyClosePos + BodyClose.Length;
						
						// Check if there's html close after body
						var (afterContent, afterCount) = RemoveAllElementsExceptHtmlClose(span.Slice(afterBodyStart));
						afterBodyCount = afterCount;
						stringBuilder.Append(afterContent);
					}
					else if (processed < span.Length)
					{
						// Process remaining content
						stringBuilder.Append(span.Slice(processed));
					}

					return new HtmlSanitizationResult
					{
						SanitizedHtml = stringBuilder.ToString(),
						InvalidElementsBeforeDoctype = beforeDoctypeCount,
						InvalidElementsInHead = inHeadCount,
						InvalidElementsBetweenHeadAndBody = betweenHeadBodyCount,
						InvalidElementsAfterBody = afterBodyCount,
						InvalidHeadElementTypes = invalidHeadElementTypes
					};
				}
				finally
				{
					// ToString has already produced the result, so clearing and pooling the
					// builder here cannot affect the returned string.
					stringBuilder.Clear();
					StringBuilderPool.ReturnToPool(stringBuilder);
				}
			}
			catch (Exception ex)
			{
				// Fallback: return original on any error
				return new HtmlSanitizationResult 
				{ 
					SanitizedHtml = html, 
					Exception = ex
				};
			}
		}

		/// <summary>
		/// Remove HTML comments while also handling script content with escaped <script> tags.
		/// </summary>
		private static string RemoveCommentsAndSanitizeScripts(string html)
		{
			var htmlSpan = html.AsSpan();
			var sb = StringBuilderPool.Obtain();
			
			try
			{
				// The 100 extra characters are headroom for the script escaping, where each '<'
				// grows by three characters; for example, 40 replaced '<' add 120 characters and
				// the builder still has to grow once.
				sb.EnsureCapacity(html.Length + 100);
				
				int pos = 0;
				int scriptTagCount = 0;
				
				while (pos < htmlSpan.Length)
				{
					// Find next comment or script tag
					var nextComment = htmlSpan.Slice(pos).IndexOf(CommentStart, StringComparison.Ordinal);
					var nextScript = htmlSpan.Slice(pos).IndexOf(ScriptTag, StringComparison.OrdinalIgnoreCase);
					
					// No more comments or scripts
					if (nextComment == -1 && nextScript == -1)
					{
						sb.Append(htmlSpan.Slice(pos));
						break;
					}
					
					// Convert relative positions to absolute
					if (nextComment != -1) nextComment += pos;
					if (nextScript != -1) nextScript += pos;
					
					// Comment comes first
					if (nextComment != -1 && (nextScript == -1 || nextComment < nextScript))
					{
						// Append content before comment
						if (nextComment > pos)
						{
							sb.Append(htmlSpan.Slice(pos, nextComment - pos));
						}
						
						// Find comment end
						var commentEndPos = htmlSpan.Slice(nextComment + 4).IndexOf(CommentEnd, StringComparison.Ordinal);
						if (commentEndPos == -1)
						{
							// Unclosed comment - drop the rest
							pos = htmlSpan.Length;
							break;
						}
						
						// Skip the comment
						pos = nextComment + 4 + commentEndPos + 3;
					}
					// Script comes first
					else if (nextScript != -1)
					{
						// Check script tag limit
						if (scriptTagCount >= MaxScriptTags)
						{
							// Too many script tags - optimistically bail and append rest verbatim
							sb.Append(htmlSpan.Slice(pos));
							break;
						}
						scriptTagCount++;
						
						// Find the end of opening script tag
						var scriptTagEnd = htmlSpan.Slice(nextScript).IndexOf('>');
						if (scriptTagEnd == -1)
						{
							// Malformed - just append the rest
							sb.Append(htmlSpan.Slice(pos));
							break;
						}
						scriptTagEnd += nextScript;
						
						// Check if this is actually a JavaScript script tag
						var scriptTag = htmlSpan.Slice(nextScript, scriptTagEnd - nextScript + 1);
						// The type check is made before the body is copied, because non-JavaScript
						// bodies such as JSON or templates must keep their '<' characters as they
						// are.
						bool isJavaScript = IsJavaScriptTag(scriptTag);
						
						// Find closing script tag
						var scriptEndPos = htmlSpan.Slice(scriptTagEnd + 1).IndexOf(ScriptEndTag, StringComparison.OrdinalIgnoreCase);
						if (scriptEndPos == -1)
						{
							// No closing tag - treat rest as content
							sb.Append(htmlSpan.Slice(pos, scriptTagEnd - pos + 1));
							sb.Append(htmlSpan.Slice(scriptTagEnd + 1));
							break;
						}
						
						var fullScriptEnd = scriptTagEnd + 1 + scriptEndPos;
						
						// Append everything up to and including opening script tag
						sb.Append(htmlSpan.Slice(pos, scriptTagEnd - pos + 1));
						
						// Process script content with simple replacement
						var scriptContent = htmlSpan.Slice(scriptTagEnd + 1, fullScriptEnd - scriptTagEnd - 1);
						
						if (isJavaScript)
						{
							AppendWithSimpleReplacement(sb, scriptContent);
						}
						else
						{
							// Append non-JavaScript script content verbatim
							sb.Append(scriptContent);
						}
						
						// Append closing script tag
						sb.Append(ScriptEndTag);
						
						// Move past this script
						pos = fullScriptEnd + ScriptEndTag.Length;
						
						// Guard against making no progress
						if (pos <= nextScript)
						{
							// Append any remaining content
							sb.Append(htmlSpan.Slice(nextScript));
							break;
						}
					}
				}
				
				return sb.ToString();
			}
			finally
			{
				sb.Clear();
				StringBuilderPool.ReturnToPool(sb);
			}
		}

		/// <summary>
		/// Find first position of element, skipping those inside opaque content.
		/// </summary>
		private static int FindPosition(ReadOnlySpan<char> source, ReadOnlySpan<char> pattern)
		{
			return FindPositionSkippingOpaqueContent(source, pattern, 0);
		}

		/// <summary>
		/// Find first position of pattern, skipping occurrences that are inside opaque content.
		/// </summary>
		private static int FindPositionSkippingOpaqueContent(ReadOnlySpan<char> source, ReadOnlySpan<char> pattern, int startPos)
		{
			int searchPos = startPos;
			while (searchPos < source.Length)
			{
				// The search resumes from searchPos, so every candidate found after skipping an
				// opaque element lies beyond that element's closing tag.
				var candidatePos = source.Slice(searchPos).IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
				if (candidatePos == -1)
				{
					return -1;
				}
				
				candidatePos += searchPos;
				
				// Check if candidate is inside an opaque content element
				var opaqueInfo = FindPreviousOpaqueTagStart(source, searchPos, candidatePos);
				if (opaqueInfo == -1)
				{
					// Not inside opaque content
					return candidatePos;
				}
				
				// Skip past the opaque element and continue searching
				var afterOpaqueEnd = FindOpaqueTagEnd(source, opaqueInfo);
				// If the enclosing opaque element never closes, the candidate is accepted rather
				// than treating the rest of the document as opaque.
				if (afterOpaqueEnd == -1)
				{
					// Malformed, treat as valid
					return candidatePos;
				}
				
				searchPos = afterOpaqueEnd;
			}
			
			return -1;
		}

		/// <summary>
		/// Find the start of the most recent opaque tag before the specified position.
		/// Returns -1 if none open.
		/// </summary>
		private static int FindPreviousOpaqueTagStart(ReadOnlySpan<char> source, int searchStart, int beforePos)
		{
			// LastIndexOf on each opaque opener finds the nearest one before the candidate. The
			// one with the highest start wins, together with its own end tag.
			var searchRange = source.Slice(searchStart, beforePos - searchStart);
			int latestOpaqueStart = -1;
			ReadOnlySpan<char> matchingEndTag = ReadOnlySpan<char>.Empty;
			
			// Check each opaque tag type

			// Script tags
			int scriptStart = searchRange.LastIndexOf(ScriptTag, StringComparison.OrdinalIgnoreCase);
			if (scriptStart != -1 && scriptStart > latestOpaqueStart)
			{
				latestOpaqueStart = scriptStart;
				matchingEndTag = ScriptEndTag;
			}
			
			// Style tags
			int styleStart = searchRange.LastIndexOf(StyleTag, StringComparison.OrdinalIgnoreCase);
			if (styleStart != -1 && styleStart > latestOpaqueStart)
			{
				latestOpaqueStart = styleStart;
				matchingEndTag = StyleEndTag;
			}
			
			// Title tags
			int titleStart = searchRange.LastIndexOf(TitleTag, StringComparison.OrdinalIgnoreCase);
			if (titleStart != -1 && titleStart > latestOpaqueStart)
			{
				latestOpaqueStart = titleStart;
				matchingEndTag = TitleEndTag;
			}
			
			// Noscript tags
			int noscriptStart = searchRange.LastIndexOf(NoscriptTag, StringComparison.OrdinalIgnoreCase);
			if (noscriptStart != -1 && noscriptStart > latestOpaqueStart)
			{
				latestOpaqueStart = noscriptStart;
				matchingEndTag = NoscriptEndTag;
			}

			// Template tags
			int templateStart = searchRange.LastIndexOf(TemplateTag, StringComparison.OrdinalIgnoreCase);
			if (templateStart != -1 && templateStart > latestOpaqueStart)
			{
				latestOpaqueStart = templateStart;
				matchingEndTag = TemplateEndTag;
			}
			
			// Iframe tags
			int iframeStart = searchRange.LastIndexOf(IframeTag, StringComparison.OrdinalIgnoreCase);
			if (iframeStart != -1 && iframeStart > latestOpaqueStart)
			{
				latestOpaqueStart = iframeStart;
				matchingEndTag = IframeEndTag;
			}
			
			// No opaque tags found before this position
			if (latestOpaqueStart == -1)
			{
				return -1;
			}
			
			// Check if this opaque tag has already closed before beforePos
			latestOpaqueStart += searchStart;
			// The end tag is searched from the opener onward. A close found before beforePos means
			// the opaque element ended before the candidate, so the candidate is outside it.
			int tagEnd = source.Slice(latestOpaqueStart).IndexOf(matchingEndTag, StringComparison.OrdinalIgnoreCase);
			if (tagEnd != -1)
			{
				tagEnd += latestOpaqueStart;
				if (tagEnd < beforePos)
				{
					// Close tag is before our search position, so we're outside
					return -1;
				}
				// Close tag is at or after beforePos, so we're still inside it
			}
			
			return latestOpaqueStart;
		}

		/// <summary>
		/// Find the end position of an opaque tag starting at the given position.
		/// </summary>
		private static int FindOpaqueTagEnd(ReadOnlySpan<char> source, int opaqueStartPos)
		{
			ReadOnlySpan<char> endTag;
			
			// Determine what kind of opaque tag we have
			if (source.Slice(opaqueStartPos).StartsWith(ScriptTag, StringComparison.OrdinalIgnoreCase))
				endTag = ScriptEndTag;
			else if (source.Slice(opaqueStartPos).StartsWith(StyleTag, StringComparison.OrdinalIgnoreCase))
				endTag = StyleEndTag;
			else if (source.Slice(opaqueStartPos).StartsWith(TitleTag, StringComparison.OrdinalIgnoreCase))
				endTag = TitleEndTag;
			else if (source.Slice(opaqueStartPos).StartsWith(NoscriptTag, StringComparison.OrdinalIgnoreCase))
				endTag = NoscriptEndTag;
			else if (source.Slice(opaqueStartPos).StartsWith(TemplateTag, StringComparison.OrdinalIgnoreCase))
				endTag = TemplateEndTag;
			else if (source.Slice(opaqueStartPos).StartsWith(IframeTag, StringComparison.OrdinalIgnoreCase))
				endTag = IframeEndTag;
			else
				return -1;
			
			// Find end of opening tag
			int tagEnd = source.Slice(opaqueStartPos).IndexOf('>');
			if (tagEnd == -1)
				return -1;
			// tagEnd now points at the first character after the opening tag's '>'.
			tagEnd += opaqueStartPos + 1;
			
			// Find closing tag
			int closingTagPos = source.Slice(tagEnd).IndexOf(endTag, StringComparison.OrdinalIgnoreCase);
			if (closingTagPos == -1)
				return -1;
				
			// The returned value is the index just past the closing tag, for example 100 + 20 + 9
			// = 129 for a "</script>" found 20 characters after a body starting at 100.
			return tagEnd + closingTagPos + endTag.Length;
		}

		/// <summary>
		/// Remove all HTML elements using optimized parsing.
		/// </summary>
		private static (string Content, int Count) RemoveAllElements(ReadOnlySpan<char> content)
		{
			var sb = StringBuilderPool.Obtain();
			int count = 0;
			
			try
			{
				int pos = 0;
				
				while (pos < content.Length)
				{
					// Find next '<'
					var nextOpenTag = content.Slice(pos).IndexOf('<');
					if (nextOpenTag == -1)
					{
						sb.Append(content.Slice(pos));
						break;
					}
					
					nextOpenTag += pos;
					
					// Append text before tag
					if (nextOpenTag > pos)
					{
						sb.Append(content.Slice(pos, nextOpenTag - pos));
					}
					
					int tagEnd;
					bool isSelfClosing;

					// Check for comment
					if (IsComment(content.Slice(nextOpenTag)))
					{
						// Find comment end
						var commentEndPos = content.Slice(nextOpenTag).IndexOf(CommentEnd, StringComparison.Ordinal);
						// A terminated comment is kept and not counted as removed. An unterminated
						// one falls through and is handled as an ordinary tag.
						if (commentEndPos != -1)
						{
							// Keep comment
							sb.Append(content.Slice(nextOpenTag, commentEndPos + 3));
							pos = nextOpenTag + commentEndPos + 3;
							continue;
						}
					}
					
					// Find tag end
					tagEnd = content.Slice(nextOpenTag).IndexOf('>');
					if (tagEnd == -1)
					{
						// Malformed - stop processing
						break;
					}
					
					tagEnd += nextOpenTag;
					
					// Check if it's a closing tag or self-closing
					bool isClosingTag = nextOpenTag + 1 < content.Length && content[nextOpenTag + 1] == '/';
					// This checks the character right before '>', so "<br/>" and "<br />" both
					// count as self-closing.
					isSelfClosing = tagEnd > 0 && content[tagEnd - 1] == '/';
					
					// Skip closing tags and self-closing tags
					if (isClosingTag || isSelfClosing)
					{
						// Self-closing tags (/>) or closing tags (</...>) don't need a matching close tag
						count++;
						pos = tagEnd + 1;
						continue;
					}

					// Handle specific tags that need special processing or have closing tags
					var tagName = ExtractTagName(content.Slice(nextOpenTag, tagEnd - nextOpenTag + 1));
					if (!tagName.IsEmpty)
					{
						var closingTag = GetClosingTag(tagName);

						// General tag: skip past closing tag
						var closingPos = content.Slice(tagEnd + 1).IndexOf(closingTag.AsSpan(), StringComparison.OrdinalIgnoreCase);
						if (closingPos != -1)
						{
							// tagEnd moves to the last character of the matching closing tag, so
							// the whole element, contents included, is skipped. For example, "<p>"
							// ending at 5 with "</p>" found 7 characters further gives 5 + 1 + 7 +
							// 4 - 1 = 16.
							tagEnd = tagEnd + 1 + closingPos + closingTag.Length - 1;
						}
					}
					
					count++;
					pos = tagEnd + 1;
				}
				
				return (sb.ToString(), count);
			}
			finally
			{
				sb.Clear();
				StringBuilderPool.ReturnToPool(sb);
			}
		}

		/// <summary>
		/// Process content between head elements, handling valid and invalid elements.
		/// </summary>
		private static (string Content, int InvalidCount, List<string> InvalidTypes) ProcessHeadContent(ReadOnlySpan<char> headContent, HtmlSanitizationOptions options)
		{
			var sb = StringBuilderPool.Obtain();
			var invalidTypes = new List<string>();
			int invalidCount = 0;
			
			try
			{
				int pos = 0;
				
				while (pos < headContent.Length)
				{
					// Find next element
					var nextElement = headContent.Slice(pos).IndexOf('<');
					if (nextElement == -1)
					{
						sb.Append(headContent.Slice(pos));
						break;
					}
					
					nextElement += pos;
					
					// Append text before element
					sb.Append(headContent.Slice(pos, nextElement - pos));
					
					int tagEnd;
					ReadOnlySpan<char> tag;
					ReadOnlySpan<char> tagName;
					bool isValidElement;
					bool shouldRemove;

					// Check for comment
					if (IsComment(headContent.Slice(nextElement)))
					{
						var commentEndPos = headContent.Slice(nextElement).IndexOf(CommentEnd, StringComparison.Ordinal);
						if (commentEndPos != -1)
						{
							sb.Append(headContent.Slice(nextElement, commentEndPos + 3));
							pos = nextElement + commentEndPos + 3;
							continue;
						}
					}
					
					// Find tag end
					tagEnd = headContent.Slice(nextElement).IndexOf('>');
					if (tagEnd == -1) break;
					
					tagEnd += nextElement;
					
					// Extract tag and determine validity
					tag = headContent.Slice(nextElement, tagEnd - nextElement + 1);
					tagName = ExtractTagName(tag);
					
					if (tagName.IsEmpty)
					{
						sb.Append(tag);
						pos = tagEnd + 1;
						continue;
					}
					
					// A name counts as valid when a listed head name matches at index 0, compared
					// case-insensitively; a name that merely contains one later does not qualify.
					isValidElement = tagName.IndexOfAny(ValidHeadElements) == 0;
					shouldRemove = false;
					
					if (isValidElement)
					{
						// Check optional removal
						if (options.RemoveStyleTags && tagName.Equals("style".AsSpan(), StringComparison.OrdinalIgnoreCase))
						{
							shouldRemove = true;
						}
						else if (options.RemoveNoscriptTags && tagName.Equals("noscript".AsSpan(), StringComparison.OrdinalIgnoreCase))
						{
							shouldRemove = true;
						}
						else if (options.RemoveJavaScriptScriptTags && tagName.Equals("script".AsSpan(), StringComparison.OrdinalIgnoreCase) && IsJavaScriptTag(tag))
						{
							shouldRemove = true;
						}
					}
					else
					{
						// Invalid head element
						if (options.RemoveInvalidHeadElements)
						{
							shouldRemove = true;
						}
						// Invalid elements are counted and their names recorded whether or not
						// they are removed.
						invalidCount++;
						invalidTypes.Add(tagName.ToString());
					}
					
					if (shouldRemove)
					{
						// Skip element
						if (tag[tag.Length - 2] != '/') // not self-closing
						{
							var closingTag = GetClosingTag(tagName);
							var closingPos = headContent.Slice(tagEnd + 1).IndexOf(closingTag.AsSpan(), StringComparison.OrdinalIgnoreCase);
							if (closingPos != -1)
							{
								pos = tagEnd + 1 + closingPos + closingTag.Length;
							}
							else
							{
								// If no closing tag is found, only the opening tag is dropped and
								// any following content stays.
								pos = tagEnd + 1;
							}
						}
						else
						{
							pos = tagEnd + 1;
						}
						continue;
					}
					
					// Handle different element types
					if (tagName.Equals("script".AsSpan(), StringComparison.OrdinalIgnoreCase))
					{
						// Find matching close tag
						var contentStart = tagEnd + 1;
						// Text after a valid head element that has no closing tag is left for the
						// next pass of the loop, and only the opening tag is appended.
						var scriptEnd = headContent.Slice(contentStart).IndexOf(ScriptEndTag, StringComparison.OrdinalIgnoreCase);
						if (scriptEnd != -1)
						{
							sb.Append(tag);
							sb.Append(headContent.Slice(contentStart, scriptEnd));
							sb.Append(ScriptEndTag);
							pos = contentStart + scriptEnd + ScriptEndTag.Length;
							continue;
						}
					}
					else if (tagName.Equals("style".AsSpan(), StringComparison.OrdinalIgnoreCase))
					{
						var contentStart = tagEnd + 1;
						var styleEnd = headContent.Slice(contentStart).IndexOf(StyleEndTag, StringComparison.OrdinalIgnoreCase);
						if (styleEnd != -1)
						{
							sb.Append(tag);
							sb.Append(headContent.Slice(contentStart, styleEnd));
							sb.Append(StyleEndTag);
							pos = contentStart + styleEnd + StyleEndTag.Length;
							continue;
						}
					}
					else if (tagName.Equals("title".AsSpan(), StringComparison.OrdinalIgnoreCase))
					{
						var contentStart = tagEnd + 1;
						var titleEnd = headContent.Slice(contentStart).IndexOf(TitleEndTag, StringComparison.OrdinalIgnoreCase);
						if (titleEnd != -1)
						{
							sb.Append(tag);
							sb.Append(headContent.Slice(contentStart, titleEnd));
							sb.Append(TitleEndTag);
							pos = contentStart + titleEnd + TitleEndTag.Length;
							continue;
						}
					}
					else if (tagName.Equals("noscript".AsSpan(), StringComparison.OrdinalIgnoreCase))
					{
						var contentStart = tagEnd + 1;
						var noscriptEnd = headContent.Slice(contentStart).IndexOf(NoscriptEndTag, StringComparison.OrdinalIgnoreCase);
						if (noscriptEnd != -1)
						{
							sb.Append(tag);
							sb.Append(headContent.Slice(contentStart, noscriptEnd));
							sb.Append(NoscriptEndTag);
							pos = contentStart + noscriptEnd + NoscriptEndTag.Length;
							continue;
						}
					}
					else if (tagName.Equals("template".AsSpan(), StringComparison.OrdinalIgnoreCase))
					{
						var contentStart = tagEnd + 1;
						var templateEnd = headContent.Slice(contentStart).IndexOf(TemplateEndTag, StringComparison.OrdinalIgnoreCase);
						if (templateEnd != -1)
						{
							sb.Append(tag);
							sb.Append(headContent.Slice(contentStart, templateEnd));
							sb.Append(TemplateEndTag);
							pos = contentStart + templateEnd + TemplateEndTag.Length;
							continue;
						}
					}
					else if (!isValidElement && tag[tag.Length - 2] != '/')
					{
						// Invalid element: include if not self-closing
						var closingTag = GetClosingTag(tagName);
						var closingPos = headContent.Slice(tagEnd + 1).IndexOf(closingTag.AsSpan(), StringComparison.OrdinalIgnoreCase);
						if (closingPos != -1)
						{
							sb.Append(tag);
							sb.Append(headContent.Slice(tagEnd + 1, closingPos));
							sb.Append(closingTag);
							pos = tagEnd + 1 + closingPos + closingTag.Length;
							continue;
						}
					}
					
					// Append just the tag
					sb.Append(tag);
					pos = tagEnd + 1;
				}
				
				return (sb.ToString(), invalidCount, invalidTypes);
			}
			finally
			{
				sb.Clear();
				StringBuilderPool.ReturnToPool(sb);
			}
		}

		/// <summary>
		/// Process body content handling optional removal of style, script, and noscript elements.
		/// </summary>
		private static string ProcessBodyContent(ReadOnlySpan<char> bodyContent, HtmlSanitizationOptions options)
		{
			var sb = StringBuilderPool.Obtain();
			
			try
			{
				int pos = 0;
				
				while (pos < bodyContent.Length)
				{
					// Handle structured optional removal if any options are enabled
					if (options.RemoveStyleTags || options.RemoveJavaScriptScriptTags || options.RemoveNoscriptTags)
					{
						// Find the nearest optional removal element
						var nextOptionalTag = FindNextOptionalRemovalTag(bodyContent, pos, options, out var tagType, out var tagEnd);
						
						// A candidate is used only when its closing tag exists. Unclosed style,
						// noscript or script elements are left in place.
						if (nextOptionalTag != -1 && nextOptionalTag < bodyContent.Length)
						{
							// Append everything before the optional removal element
							sb.Append(bodyContent.Slice(pos, nextOptionalTag - pos));
							
							// Skip the optional removal element entirely
							pos = tagEnd;
							continue;
						}
					}
					
					// No more optional removal elements found or options disabled - append rest
					sb.Append(bodyContent.Slice(pos));
					break;
				}
				
				return sb.ToString();
			}
			finally
			{
				sb.Clear();
				StringBuilderPool.ReturnToPool(sb);
			}
		}

		/// <summary>
		/// Find the next optional removal tag (style, script, noscript) and return its position and end.
		/// </summary>
		private static int FindNextOptionalRemovalTag(ReadOnlySpan<char> content, int startPos, HtmlSanitizationOptions options, out string tagType, out int tagEnd)
		{
			tagType = string.Empty;
			tagEnd = startPos;
			int earliestPos = int.MaxValue;
			string earliestType = string.Empty;
			int earliestEnd = startPos;
			
			// Find style tags
			if (options.RemoveStyleTags)
			{
				var stylePos = content.Slice(startPos).IndexOf(StyleTag, StringComparison.OrdinalIgnoreCase);
				// earliestPos - startPos cannot overflow because startPos is never negative; the
				// comparison keeps only a match earlier than the best found so far.
				if (stylePos != -1 && stylePos < earliestPos - startPos)
				{
					var styleEndPos = content.Slice(startPos + stylePos).IndexOf(StyleEndTag, StringComparison.OrdinalIgnoreCase);
					if (styleEndPos != -1)
					{
						earliestPos = startPos + stylePos;
						earliestType = "style";
						earliestEnd = startPos + stylePos + styleEndPos + StyleEndTag.Length;
					}
				}
			}
			
			// Find noscript tags (only if options.RemoveNoscriptTags is true)
			if (options.RemoveNoscriptTags)
			{
				var noscriptPos = content.Slice(startPos).IndexOf(NoscriptTag, StringComparison.OrdinalIgnoreCase);
				if (noscriptPos != -1 && noscriptPos < earliestPos - startPos)
				{
					var noscriptEndPos = content.Slice(startPos + noscriptPos).IndexOf(NoscriptEndTag, StringComparison.OrdinalIgnoreCase);
					if (noscriptEndPos != -1)
					{
						earliestPos = startPos + noscriptPos;
						earliestType = "noscript";
						earliestEnd = startPos + noscriptPos + noscriptEndPos + NoscriptEndTag.Length;
					}
				}
			}
			
			// Find script tags (only JavaScript variants, and only if options.RemoveJavaScriptScriptTags is true)
			if (options.RemoveJavaScriptScriptTags)
			{
				var scriptPos = content.Slice(startPos).IndexOf(ScriptTag, StringComparison.OrdinalIgnoreCase);
				while (scriptPos != -1 && scriptPos < earliestPos - startPos)
				{
					var scriptTagEnd = content.Slice(startPos + scriptPos).IndexOf('>');
					if (scriptTagEnd == -1)
					{
						break;
					}
					var scriptTag = content.Slice(startPos + scriptPos, scriptTagEnd + 1);
					// Scripts with a non-JavaScript type, such as JSON-LD or importmap, are
					// skipped as candidates and stay in the body.
					if (IsJavaScriptTag(scriptTag))
					{
						var scriptEndPos = content.Slice(startPos + scriptPos + scriptTagEnd + 1).IndexOf(ScriptEndTag, StringComparison.OrdinalIgnoreCase);
						if (scriptEndPos != -1)
						{
							earliestPos = startPos + scriptPos;
							earliestType = "script";
							// The end covers the opening tag, the body and "</script>", so pos
							// jumps past the whole element.
							earliestEnd = startPos + scriptPos + scriptTagEnd + 1 + scriptEndPos + ScriptEndTag.Length;
						}
						break;
					}
					var nextScriptPos = content.Slice(startPos + scriptPos + scriptTagEnd + 1).IndexOf(ScriptTag, StringComparison.OrdinalIgnoreCase);
					scriptPos = nextScriptPos == -1 ? -1 : scriptPos + scriptTagEnd + 1 + nextScriptPos;
				}
			}
			
			if (earliestPos != int.MaxValue)
			{
				tagType = earliestType;
				tagEnd = earliestEnd;
				return earliestPos;
			}
			
			return -1;
		}

		/// <summary>
		/// Remove all elements except </html> using optimized parsing.
		/// </summary>
		private static (string Content, int Count) RemoveAllElementsExceptHtmlClose(ReadOnlySpan<char> content)
		{
			var sb = StringBuilderPool.Obtain();
			int count = 0;
			
			try
			{
				int pos = 0;
				
				while (pos < content.Length)
				{
					// Find next '<'
					var nextOpenTag = content.Slice(pos).IndexOf('<');
					if (nextOpenTag == -1)
					{
						sb.Append(content.Slice(pos));
						break;
					}
					
					nextOpenTag += pos;
					
					// Append text before tag
					if (nextOpenTag > pos)
					{
						sb.Append(content.Slice(pos, nextOpenTag - pos));
					}
					
					int tagEnd;
					ReadOnlySpan<char> tag;
					bool isSelfClosing;

					// Check for comment
					if (IsComment(content.Slice(nextOpenTag)))
					{
						// Find comment end
						var commentEndPos = content.Slice(nextOpenTag).IndexOf(CommentEnd, StringComparison.Ordinal);
						if (commentEndPos != -1)
						{
							// Keep comment
							sb.Append(content.Slice(nextOpenTag, commentEndPos + 3));
							pos = nextOpenTag + commentEndPos + 3;
							continue;
						}
					}
					
					// Find tag end
					tagEnd = content.Slice(nextOpenTag).IndexOf('>');
					if (tagEnd == -1)
					{
						// Malformed - stop processing
						break;
					}
					
					tagEnd += nextOpenTag;
					
					// Check if this is the HTML closing tag
					tag = content.Slice(nextOpenTag, tagEnd - nextOpenTag + 1);
					// Only an exact "</html>" is kept; any other spelling of the closing html tag
					// is removed and counted like other tags.
					if (tag.Equals(HtmlCloseTag, StringComparison.OrdinalIgnoreCase))
					{
						// Keep </html> (don't count this as removed)
						sb.Append(tag);
						pos = tagEnd + 1;
					}
					else
					{
						// Remove this element
						bool isClosingTag = nextOpenTag + 1 < content.Length && content[nextOpenTag + 1] == '/';
						isSelfClosing = tagEnd > 0 && content[tagEnd - 1] == '/';

						if (!isClosingTag && !isSelfClosing)
						{
							var tagName = ExtractTagName(tag);
							if (!tagName.IsEmpty)
							{
								var closingTag = GetClosingTag(tagName);
								var closingPos = content.Slice(tagEnd + 1).IndexOf(closingTag.AsSpan(), StringComparison.OrdinalIgnoreCase);
								if (closingPos != -1)
								{
									// As in RemoveAllElements, tagEnd is moved to the last
									// character of the closing tag so the element and its contents
									// are dropped together.
									tagEnd = tagEnd + 1 + closingPos + closingTag.Length - 1;
								}
							}
						}
						
						count++;
						pos = tagEnd + 1;
					}
				}
				
				return (sb.ToString(), count);
			}
			finally
			{
				sb.Clear();
				StringBuilderPool.ReturnToPool(sb);
			}
		}

		/// <summary>
		/// Extract tag name from opening or closing tag, returns empty span if not HTML element.
		/// </summary>
		private static ReadOnlySpan<char> ExtractTagName(ReadOnlySpan<char> tag)
		{
			// Must start with < 
			if (tag.Length < 2 || tag[0] != '<')
				return ReadOnlySpan<char>.Empty;
				
			// Skip comments and DOCTYPE
			if (tag.Length >= 4 && tag[1] == '!' && tag[2] == '-' && tag[3] == '-')
				return ReadOnlySpan<char>.Empty;
			// Any "<!" form, including the doctype, yields an empty name, so callers pass it
			// through as is instead of treating it as an element.
			if (tag.Length >= 2 && tag[1] == '!')
				return ReadOnlySpan<char>.Empty;
				
			// Extract tag name (everything up to space, >, /, or attributes), skipping the slash of closing tags
			int tagStart = tag[1] == '/' ? 2 : 1;
			int tagEnd = tagStart;
			
			while (tagEnd < tag.Length && tag[tagEnd] != ' ' && tag[tagEnd] != '>' && tag[tagEnd] != '\t' && tag[tagEnd] != '\r' && tag[tagEnd] != '\n' && tag[tagEnd] != '/')
			{
				tagEnd++;
			}
			
			return tag.Slice(tagStart, tagEnd - tagStart);
		}

		/// <summary>
		/// Determine if a script tag is a JavaScript script tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsJavaScriptTag(ReadOnlySpan<char> scriptTag)
		{
			// Look for type attribute
			var typePos = scriptTag.IndexOf(TypeAttribute, StringComparison.OrdinalIgnoreCase);
			// A script with no type attribute is treated as JavaScript, matching the HTML default.
			if (typePos == -1)
			{
				// No type attribute - default to JavaScript
				return true;
			}

			// Find equals sign
			var equalsPos = scriptTag.Slice(typePos).IndexOf('=');
			if (equalsPos == -1)
			{
				// Malformed - default to JavaScript
				return true;
			}
			
			equalsPos += typePos;
			var valuePart = scriptTag.Slice(equalsPos + 1).TrimStart();
			
			if (valuePart.IsEmpty)
			{
				return true;
			}

			// Handle quoted values
			char quote = valuePart[0];
			int valueStart = 0;
			int valueEnd;
			if (quote == '"' || quote == '\'')
			{
				valueStart = 1;
				valueEnd = valuePart.Slice(1).IndexOf(quote);
				if (valueEnd == -1)
				{
					// Malformed quote, default to JavaScript
					return true;
				}
				// valueEnd becomes relative to valuePart and points at the closing quote, so the
				// slice below excludes both quotes.
				valueEnd += 1;
			}
			else
			{
				// Unquoted value - use SearchValues for efficient whitespace/bracket detection
				valueEnd = valuePart.IndexOfAny(WhitespaceAndBracket);
				// An unquoted value that runs to the end of the tag text is taken whole.
				if (valueEnd == -1) valueEnd = valuePart.Length;
			}

			// Extract type value and trim any whitespace within the quotes/value
			var typeValue = valuePart.Slice(valueStart, valueEnd - valueStart).Trim();
			
			if (typeValue.IsEmpty)
			{
				return true;
			}
			
			// Check against non-JavaScript types
			return !typeValue.Equals(ApplicationLdJson, StringComparison.OrdinalIgnoreCase) &&
				   !typeValue.Equals(ApplicationJson, StringComparison.OrdinalIgnoreCase) &&
				   !typeValue.Equals(TextTemplate, StringComparison.OrdinalIgnoreCase) &&
				   !typeValue.Equals(TextHtml, StringComparison.OrdinalIgnoreCase) &&
				   !typeValue.Equals(Importmap, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Append content with simple string replacement for < characters.
		/// </summary>
		private static void AppendWithSimpleReplacement(StringBuilder sb, ReadOnlySpan<char> content)
		{
			// Simple, fast replacement - just replace all < with \x3c regardless of context
			int lastWritten = 0;
			int pos = 0;
			
			while (pos < content.Length)
			{
				// Find next < character
				var nextLt = content.Slice(pos).IndexOf('<');
				if (nextLt == -1)
				{
					// No more < characters, append rest
					sb.Append(content.Slice(lastWritten));
					break;
				}
				
				nextLt += pos;
				
				// Append content before <
				if (nextLt > lastWritten)
				{
					sb.Append(content.Slice(lastWritten, nextLt - lastWritten));
				}
				
				// Replace < with \x3c
				sb.Append("\\x3c");
				
				pos = nextLt + 1;
				// lastWritten trails pos, so the text between two '<' characters is appended once
				// and the '<' itself never is.
				lastWritten = pos;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsComment(ReadOnlySpan<char> tag) 
			=> tag.Length >= 4 && tag[0] == '<' && tag[1] == '!' && tag[2] == '-' && tag[3] == '-';

		/// <summary>
		/// A closing tag for any name is built when it is not a fixed or cached one, so every name
		/// gets a tag to search for, for example "&lt;/custom-el&gt;".
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static string GetClosingTag(ReadOnlySpan<char> tagName)
		{
			// Optimize for the most common cases
			if (tagName.Equals("div".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "</div>";
			if (tagName.Equals("span".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "</span>";
			if (tagName.Equals("p".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "</p>";
			if (tagName.Equals("img".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "</img>";
			if (tagName.Equals("a".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "</a>";
			if (tagName.Equals("iframe".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "</iframe>";
			
			// Fallback for other tags - use cache
			var tagString = tagName.ToString();
			
			// The cached entries return a shared string, so no new closing-tag string is built for
			// these common names.
			if (CachedClosingTags.TryGetValue(tagString, out var cached))
				return cached;
			
			// Not in cache, create and return
			return "</" + tagString + ">";
		}
	}
}
