using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Util;
using Serilog.Core;

namespace Dalrotix.Core.Utilities
{
    internal static class HtmlUtilities
    {
        /// <summary>
        /// Passing null restores the default encoder.
        /// </summary>
        public static void SetHttpEncoder(HttpEncoder encoder = null)
        {
            HttpEncoder.Current = encoder ?? HttpEncoder.Default;
        }

        public static string StripHtml(string inputString)
        {
            // Each tag becomes a space, so "a<br>b" gives "a b" rather than "ab".
            string noTags = string.IsNullOrEmpty(inputString)
                ? string.Empty
                : Regex.Replace(inputString, @"<(.|\n)*?>", " ");

            if (string.IsNullOrWhiteSpace(noTags))
            {
                return noTags;
            }

            // Decoding comes after stripping, so the encoded text "&lt;b&gt;" survives as "<b>"
            // instead of being removed as a tag.
            return HttpUtility.HtmlDecode(noTags);
        }
    }

    internal class Resources
    {
    }
}
