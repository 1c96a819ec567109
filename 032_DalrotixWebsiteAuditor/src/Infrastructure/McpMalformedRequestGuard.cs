using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Dalrotix.WebsiteAuditor.Infrastructure
{
	/// <summary>
	/// Turns a structurally malformed JSON-RPC payload sent to the MCP endpoint into a standard JSON error response
	/// (using the status of a <see cref="BadHttpRequestException" /> when one is present, otherwise 400) instead of a
	/// framework fault, provided the response has not started yet.
	/// </summary>
	public sealed class McpMalformedRequestGuard
	{
		private static readonly PathString McpPath = new PathString("/mcp");

		private readonly RequestDelegate _next;

		public McpMalformedRequestGuard(RequestDelegate next)
		{
			this._next = next;
		}

		public async Task InvokeAsync(HttpContext context)
		{
			if (!context.Request.Path.StartsWithSegments(McpPath))
			{
				await this._next(context);
				return;
			}

			try
			{
				await this._next(context);
			}
			catch (Exception exception) when (!context.Response.HasStarted && IsMalformedPayload(exception))
			{
				context.Response.StatusCode = FindBadHttpRequestStatus(exception) ?? 400;
				context.Response.ContentType = "application/json";

				await JsonSerializer.SerializeAsync(context.Response.Body, new
				{
					error = "invalid_request",
					message = "The request body is not a valid JSON-RPC message.",
				}, cancellationToken: context.RequestAborted);
			}
		}

		private static int? FindBadHttpRequestStatus(Exception exception)
		{
			for (var current = exception; current != null; current = current.InnerException)
			{
				if (current is BadHttpRequestException badHttpRequestException)
				{
					return badHttpRequestException.StatusCode;
				}
			}

			return null;
		}

		private static bool IsMalformedPayload(Exception exception)
		{
			for (var current = exception; current != null; current = current.InnerException)
			{
				if (current is JsonException || current is FormatException || current is BadHttpRequestException)
				{
					return true;
				}

				if (current is AggregateException aggregate && aggregate.InnerExceptions.Any(IsMalformedPayload))
				{
					return true;
				}
			}

			return false;
		}
	}
}
