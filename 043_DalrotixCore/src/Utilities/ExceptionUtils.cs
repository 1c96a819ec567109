/*
 * Turns exceptions into short messages for users. Known browser-automation failures, found on the
 * exception or its direct inner exception, map to fixed text; anything else falls back to the
 * first line of the message, cut to 200 characters.
 */
using PuppeteerSharp;

namespace Dalrotix.Core.Utilities;

public static class ExceptionUtils
{
	private const int MaxMessageLength = 200;

	/// <summary>
	/// Copies the inner exceptions into a new list in their original order; nested aggregates are
	/// not flattened.
	/// </summary>
	public static List<Exception> AggregateExceptions(AggregateException aggregateException)
	{
		var items = new List<Exception>();

		foreach (var innerException in aggregateException.InnerExceptions)
		{
			items.Add(innerException);
		}

		return items;
	}

	/// <summary>
	/// Only one level of inner exception is inspected, and it is tried before the outer one, so a
	/// known inner cause wins over the wrapper's text.
	/// </summary>
	public static string GetUserFriendlyMessage(Exception exception)
	{
		if (exception == null)
		{
			return null;
		}

		// Check inner exceptions first for known wrapper types
		if (exception.InnerException != null)
		{
			var innerMessage = GetUserFriendlyMessageForKnownTypes(exception.InnerException);
			if (innerMessage != null)
			{
				return innerMessage;
			}
		}

		// Check for known types and provide friendly messages
		var knownMessage = GetUserFriendlyMessageForKnownTypes(exception);
		if (knownMessage != null)
		{
			return knownMessage;
		}

		// Fallback: use the actual service message (truncated if needed)
		return TruncateMessage(GetFirstLine(exception.Message));
	}

	private static string GetUserFriendlyMessageForKnownTypes(Exception exception)
	{
		// Tested before the general PuppeteerException branch so this case keeps its own text.
		if (exception is TargetClosedException)
		{
			return "The Chrome Crawler failed to process the URL. The browser session was closed unexpectedly. This may be due to a slow server response or network issues. Please try again.";
		}

		// Any PuppeteerException yields a non-null message, so the caller's own fallback is never
		// reached for one; the patterns are matched case-insensitively in order.
		if (exception is PuppeteerException puppeteerException)
		{
			// Check for specific PuppeteerException patterns
			var puppeteerMessage = puppeteerException.Message;

			if (puppeteerMessage.Contains("net::ERR_NAME_NOT_RESOLVED", StringComparison.OrdinalIgnoreCase))
			{
				return "The domain name could not be resolved. Please check the URL is correct.";
			}

			if (puppeteerMessage.Contains("net::ERR_CONNECTION_REFUSED", StringComparison.OrdinalIgnoreCase))
			{
				return "The connection was refused by the server.";
			}

			if (puppeteerMessage.Contains("net::ERR_CONNECTION_TIMED_OUT", StringComparison.OrdinalIgnoreCase))
			{
				return "The connection timed out while trying to reach the server.";
			}

			if (puppeteerMessage.Contains("net::ERR_SSL", StringComparison.OrdinalIgnoreCase) ||
				puppeteerMessage.Contains("net::ERR_CERT", StringComparison.OrdinalIgnoreCase))
			{
				return "There was an SSL/certificate error connecting to the server.";
			}

			// Return actual Puppeteer message if no specific pattern matched
			return TruncateMessage(GetFirstLine(puppeteerMessage));
		}

		return null;
	}

	/// <summary>
	/// Cuts the message at the earliest of a newline, " at " or "Close reason:"; a marker at index
	/// 0 is ignored. E.g. "Navigation failed at X\nY" becomes "Navigation failed".
	/// </summary>
	private static string GetFirstLine(string message)
	{
		if (string.IsNullOrEmpty(message))
		{
			return message;
		}

		// Find the earliest occurrence of common detail markers
		var newlinePos = message.IndexOf('\n');
		var atPos = message.IndexOf(" at ", StringComparison.Ordinal);
		var closeReasonPos = message.IndexOf("Close reason:", StringComparison.Ordinal);

		// Find the minimum valid position (earliest marker)
		var cutPos = message.Length;
		if (newlinePos > 0 && newlinePos < cutPos)
		{
			cutPos = newlinePos;
		}
		if (atPos > 0 && atPos < cutPos)
		{
			cutPos = atPos;
		}
		if (closeReasonPos > 0 && closeReasonPos < cutPos)
		{
			cutPos = closeReasonPos;
		}

		return message[..cutPos].Trim();
	}

	private static string TruncateMessage(string message)
	{
		if (string.IsNullOrEmpty(message) || message.Length <= MaxMessageLength)
		{
			return message;
		}

		// A 250-character message becomes its first 200 characters plus "...", 203 in all.
		return $"{message[..MaxMessageLength]}...";
	}
}
