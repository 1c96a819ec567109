using System.Text;

namespace Dalrotix.Robotstxt;

/// <summary>
/// Splits a robots.txt body into lines and hands each directive to the handler, as Google's
/// robots.txt parser does: a leading UTF-8 byte-order mark is skipped; lines end at LF, CR or CRLF;
/// text from '#' on is a comment; key and value are split at the first ':' or, when a line has
/// none, at whitespace if the line is exactly two words; keys match by case-insensitive prefix,
/// with the common typos of user-agent and disallow accepted; allow, disallow and unknown values
/// are percent-escaped (see RobotsTxtParser.MaybeEscapePattern). A line longer than
/// <see cref="MaxLineLength"/> bytes is cut there and reported as too long.
/// </summary>
internal ref struct RobotsTxtParser<THandler> where THandler : IRobotsParseHandler
{
	/// <summary>Google's kMaxLineLen (2083 * 8) less the terminator.</summary>
	internal const int MaxLineLength = 2083 * 8 - 1;

	private readonly ReadOnlySpan<byte> _body;
	private THandler _handler;

	public RobotsTxtParser(ReadOnlySpan<byte> body, THandler handler)
	{
		_body = body;
		_handler = handler;
	}

	public readonly THandler Handler => _handler;

	public void Parse()
	{
		_handler.HandleRobotsStart();

		var body = _body;
		ReadOnlySpan<byte> bom = [0xEF, 0xBB, 0xBF];
		var skip = 0;
		while (skip < bom.Length && skip < body.Length && body[skip] == bom[skip])
		{
			skip++;
		}

		body = body[skip..];
		var lineNum = 0;
		while (true)
		{
			var end = body.IndexOfAny((byte)'\n', (byte)'\r');
			var line = end < 0 ? body : body[..end];
			var tooLong = line.Length > MaxLineLength;
			ParseAndEmitLine(++lineNum, tooLong ? line[..MaxLineLength] : line, tooLong);

			if (end < 0)
			{
				break;
			}

			// CRLF ends one line, not two.
			var next = end + 1;
			if (body[end] == (byte)'\r' && next < body.Length && body[next] == (byte)'\n')
			{
				next++;
			}

			body = body[next..];
		}

		_handler.HandleRobotsEnd();
	}

	private void ParseAndEmitLine(int lineNum, ReadOnlySpan<byte> line, bool tooLong)
	{
		var hasComment = false;
		var comment = line.IndexOf((byte)'#');
		if (comment >= 0)
		{
			hasComment = true;
			line = line[..comment];
		}

		line = RobotsTxtParser.StripAsciiWhitespace(line);
		if (line.IsEmpty)
		{
			_handler.ReportLineMetadata(lineNum, new LineMetadata { IsComment = hasComment, IsEmpty = !hasComment, HasComment = hasComment, IsLineTooLong = tooLong });
			return;
		}

		var missingColon = false;
		var separator = line.IndexOf((byte)':');
		if (separator < 0)
		{
			// Accept whitespace for a forgotten colon, but only between exactly two words.
			separator = line.IndexOfAny((byte)' ', (byte)'\t');
			if (separator >= 0)
			{
				var rest = line[separator..].TrimStart(" \t"u8);
				if (rest.IndexOfAny((byte)' ', (byte)'\t') >= 0)
				{
					separator = -1;
				}
				else
				{
					missingColon = true;
				}
			}
		}

		var key = separator < 0 ? default : RobotsTxtParser.StripAsciiWhitespace(line[..separator]);
		if (key.IsEmpty)
		{
			_handler.ReportLineMetadata(lineNum, new LineMetadata { HasComment = hasComment, IsLineTooLong = tooLong });
			return;
		}

		var value = RobotsTxtParser.StripAsciiWhitespace(line[(separator + 1)..]);
		var typo = false;
		if (IsUserAgent(key, ref typo))
		{
			_handler.HandleUserAgent(lineNum, value);
		}
		else if (StartsWithIgnoreCase(key, "allow"u8))
		{
			_handler.HandleAllow(lineNum, RobotsTxtParser.MaybeEscapePattern(value));
		}
		else if (IsDisallow(key, ref typo))
		{
			_handler.HandleDisallow(lineNum, RobotsTxtParser.MaybeEscapePattern(value));
		}
		else if (StartsWithIgnoreCase(key, "sitemap"u8) || StartsWithIgnoreCase(key, "site-map"u8))
		{
			_handler.HandleSitemap(lineNum, value);
		}
		else
		{
			_handler.HandleUnknownAction(lineNum, key, RobotsTxtParser.MaybeEscapePattern(value));
		}

		_handler.ReportLineMetadata(lineNum, new LineMetadata
		{
			HasComment = hasComment,
			HasDirective = true,
			IsAcceptableTypo = typo,
			IsLineTooLong = tooLong,
			IsMissingColonSeparator = missingColon
		});
	}

	private static bool IsUserAgent(ReadOnlySpan<byte> key, ref bool typo)
	{
		if (StartsWithIgnoreCase(key, "user-agent"u8))
		{
			return true;
		}

		typo = StartsWithIgnoreCase(key, "useragent"u8) || StartsWithIgnoreCase(key, "user agent"u8);
		return typo;
	}

	private static bool IsDisallow(ReadOnlySpan<byte> key, ref bool typo)
	{
		if (StartsWithIgnoreCase(key, "disallow"u8))
		{
			return true;
		}

		typo = StartsWithIgnoreCase(key, "dissallow"u8) || StartsWithIgnoreCase(key, "dissalow"u8) ||
		       StartsWithIgnoreCase(key, "disalow"u8) || StartsWithIgnoreCase(key, "diasllow"u8) ||
		       StartsWithIgnoreCase(key, "disallaw"u8);
		return typo;
	}

	private static bool StartsWithIgnoreCase(ReadOnlySpan<byte> key, ReadOnlySpan<byte> prefix)
	{
		return key.Length >= prefix.Length && Ascii.EqualsIgnoreCase(key[..prefix.Length], prefix);
	}
}
