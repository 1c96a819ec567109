/*
 * Adds an AsHtml helper to Nancy's response formatter, wrapping a string as a text/html response.
 */
using Nancy;
using Nancy.Responses;

namespace Dalrotix.Core.Nancy
{
    internal static class FormatterExtensions
    {
        public static Response AsHtml(
            this IResponseFormatter formatter,
            string contents)
        {
            return new TextResponse(contents, "text/html");
        }
    }
}
