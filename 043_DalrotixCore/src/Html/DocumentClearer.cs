/*
 * Prepares raw HTML for parsing and removes boilerplate from a parsed CsQuery document.
 * StripSuperfluousHtml first drops any text before the DOCTYPE or first tag. It then runs a fixed
 * chain of string passes: style bodies become byte counts, long script bodies are escaped and
 * wrapped in CDATA markers, input tags are deleted, SVG bodies are emptied and, when ParseTables
 * is false, tables are removed. RemoveDomElements works on a document that is already parsed: it
 * strips the first body element's attributes, then deletes everything the boilerplate selector
 * matches. The static ParseTables flag is shared by every caller.
 */
using Dalrotix.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CsQuery;
using CsQuery.ExtensionMethods.Internal;

namespace Dalrotix.Core.Html
{
    internal class DocumentClearer
    {
        /// <summary>
        /// Prefix tests such as [id^='nav'] and substring tests such as [id*='cookie'] catch
        /// containers by naming convention; for example class="footer-links" matches both
        /// [class^='footer'] and [class*='links']. Only [class='advert'] requires the whole
        /// attribute value to match exactly.
        /// </summary>
        private const string BoilerPlateElementsSelector = "header, footer, aside, nav, input, textarea, noscript, [id^='header'], [id^='footer'], [id^='nav'], [id^='menu'], [id^='bread'], [id^='share'], [id^='social'],[id^='sidebar'],[id^='address'],[id^='company'],[id^='date'],[id^='author'], [class^='header'], [class^='footer'], [class^='nav'], [class^='menu'], [class^='bread'], [id^='share'], [id^='social'],[class^='sidebar'],[class^='address'],[class^='company'],[class^='date'],[class^='author'], [id*='banner'], [id*='cookie'], [id*='term'], [id*='policy'], [id*='relate'], [id*='advert'], [id*='ad-'], [id*='recommend'], [id*='tags'],[id*='copyright'],[id*='links'], [class*='trademark'], [class*='cookie'], [class*='condition'], [class*='policy'], [class*='relate'], [class='advert'], [class*='ad-'], [class*='recommend'], [class*='copyright'],[class*='links']";

        /// <summary>
        /// Matches on svg tags.
        /// </summary>
        private static readonly Regex Svg = new Regex(@"(?!['""])+(<\s*svg [^<]*(?:(?!<\/svg\s*>)<[^<]*)*<\s*\/\s*svg\s*>)+(?!['""])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches on simple svg tags.
        /// </summary>
        private static readonly Regex SimpleSvg = new Regex("<svg[^>]*>[\\s\\S]*?(<\\/svg>|<\\\\\\/svg>)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Case-sensitive, and only matches an id written in double quotes.
        /// </summary>
        private static readonly Regex ViewState = new Regex("<input[^>]*id=\"__VIEWSTATE\"[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Lazy, so each match ends at the first closing table tag after its opening tag.
        /// </summary>
        private static readonly Regex Table = new Regex("<table[^>]*>[\\s\\S]*?<\\/table>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Only matches a bare style tag with no attributes, and group 1 holds its body; the
        /// closing alternative also accepts an escaped slash, as in &lt;\/style&gt;.
        /// </summary>
        private static readonly Regex StyleReplace = new Regex("<style>([\\S\\s]*?)(<\\/style>|<\\\\\\/style>)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Group 2 captures the body of a bare script tag and group 3 the body of one typed
        /// text/javascript; script tags with other attributes are not matched.
        /// </summary>
        private static readonly Regex ScriptCDataReplaceRegex = new Regex("(<script>([\\s\\S]*?)<\\/script>|<script\\stype=\"text\\/javascript\">([\\s\\S]*?)<\\/script>)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex Input = new Regex("<input[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

        private static readonly Regex HtmlTag = new Regex("<[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

        public static bool ParseTables { get; set; } = true;

        public static string StripSuperfluousHtml(string html)
        {
            if (html.IsNullOrEmpty()) return string.Empty;

            // remove any spaces that might mean we have extra shite at the top
            html = html.Trim();

            // DOCTYPE is best starting point
            if (!html.StartsWith("<!DOCTYPE"))
            {
                // An exact-case DOCTYPE at the start needs no cut; otherwise a case-insensitive
                // search finds one further in, and everything before it is dropped.
                if (html.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    html = html.Substring(html.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // With no DOCTYPE the text is cut back to the first tag; if there is no '<' at
                    // all, IndexOf gives -1 and Math.Max keeps the whole string, so "abc<html>"
                    // becomes "<html>" while "abc" stays "abc".
                    html = html.Substring(Math.Max(0, html.IndexOf('<')));
                }
            }

            // Each pass takes the previous pass's output.
            html = EmptyStyleTags(html);
            html = AddCdata(html);
            html = RemoveViewstate(html);
            html = RemoveInput(html);
            html = RemoveSvgTags(html);
            html = RemoveTables(html);

            return html;
        }

        private static string RemoveTables(string html)
        {
            // Tables are only removed when ParseTables has been set to false.
            if (!ParseTables && html.IndexOf("<table", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                html = Table.Replace(html, string.Empty);
            }
            return html;
        }

        private static string EmptyStyleTags(string html)
        {
            if (html.IndexOf("<style", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                foreach (Match match in StyleReplace.Matches(html))
                {
                    if (match.Groups.Count >= 2)
                    {
                        string content = match.Groups[1].Value;
                        int byteCount = System.Text.Encoding.UTF8.GetByteCount(content);
                        // Every identical copy of the block is replaced with the UTF-8 byte size
                        // of its body, e.g. a body of "a{}" gives <style>3</style>.
                        html = html.Replace(match.Value, $"<style>{byteCount}</style>");
                    }
                }
            }
            return html;
        }

        private static string RemoveSvgTags(string html)
        {
            if (html.IndexOf("<svg", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                // The first pass collapses each svg element to an empty pair.
                html = SimpleSvg.Replace(html, "<svg></svg>");
            }

            // This check stays true after the first pass because the empty pairs begin with <svg;
            // the second pattern needs a space after svg, so those pairs are not matched again.
            if (html.IndexOf("<svg", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                html = Svg.Replace(html, "<svg></svg>");
            }

            return html;
        }

        private static string RemoveViewstate(string html)
        {
            if (html.IsNullOrEmpty()) return string.Empty;

            return ViewState.Replace(html, string.Empty);
        }

        private static string RemoveInput(string html)
        {
            if (html.IsNullOrEmpty()) return string.Empty;

            return Input.Replace(html, string.Empty);
        }

        /// <summary>
        /// Replaces scripts with a byte count for the script.
        /// </summary>
        private static string EmptyScriptTags(string html)
        {
            // Get out quick if we don't find script tags
            if (html.IndexOf("<script", StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                return html;
            }

            var matches = ScriptCDataReplaceRegex.Matches(html);

            for (int i = 0; i < matches.Count; i++)
            {
                var match = matches[i];

                if (match.Groups.Count >= 3)
                {
                    var group = match.Groups[2];

                    // Blank bodies, bodies already holding CDATA and typed script tags, whose text
                    // sits in group 3, are left unchanged.
                    if (!string.IsNullOrWhiteSpace(group.Value) && group.Value.IndexOf("CDATA", StringComparison.CurrentCulture) <= -1)
                    {
                        // get the length in bytes
                        var byteCount = System.Text.Encoding.UTF8.GetByteCount(group.Value);
                        // A body of "var a=1;" is 8 bytes and becomes //<![CDATA[8//]]>; Replace
                        // acts on every occurrence of that text in the document.
                        html = html.Replace(group.Value, $"//<![CDATA[{byteCount}//]]>");
                    }
                }
            }

            return html;
        }

        private static string AddCdata(string html)
        {
            var matches = ScriptCDataReplaceRegex.Matches(html);

            for (int i = 0; i < matches.Count; i++)
            {
                var match = matches[i];

                if (match.Groups.Count >= 3)
                {
                    var group = match.Groups[2];

                    // Only bare-script bodies of at least 25 characters change; typed script tags
                    // leave group 2 empty and are skipped.
                    if (!string.IsNullOrWhiteSpace(group.Value) && group.Value.Length >= 25)
                    {
                        if (group.Value.IndexOf("CDATA", StringComparison.CurrentCulture) > -1)
                        {
                            // Bodies that already carry CDATA only have their angle brackets
                            // escaped.
                            html = html.Replace(group.Value, group.Value.Replace(">", "&gt;").Replace("<", "&lt;") ?? "");
                        }
                        else
                        {
                            // Other bodies are escaped and then wrapped in comment-prefixed CDATA
                            // markers.
                            html = html.Replace(group.Value, @"//<![CDATA[" + group.Value.Replace(">", "&gt;").Replace("<", "&lt;") + @"//]]>");
                        }
                    }
                }
            }

            return html;
        }

        public static CQ RemoveDomElements(CQ dom)
        {
            // Any exception is swallowed and the same document is returned, possibly only partly
            // cleaned.
            try //catch any exceptions... 
            {
                //ensures that any references to the element 'body', get it from our cleaned up doc
                RemoveBodyTagAttributesToAidCleanUp(dom);

                // Deletes the elements matched by the boilerplate selector.
                dom[BoilerPlateElementsSelector].Remove(null);
                return dom;
            }
            catch { }

            return dom;
        }

        /// <summary>
        /// Without this step, a body whose id or class began with, say, header or nav would itself
        /// match the boilerplate selector, and the whole body would be removed.
        /// </summary>
        private static void RemoveBodyTagAttributesToAidCleanUp(CQ dom)
        {
            CQ bodyTags = dom.Select("body");

            if (bodyTags.Length == 0)
            {
                return;
            }

            // Only the first body element is stripped; any others keep their attributes.
            IDomObject firstBodyTag = bodyTags[0];

            if (!firstBodyTag.HasAttributes)
            {
                return;
            }

            // The loop walks the list returned by CloneList while attributes are removed from the
            // element itself.
            foreach (KeyValuePair<string, string> attribute in firstBodyTag.Attributes.CloneList())
            {
                firstBodyTag.RemoveAttribute(attribute.Key);
            }
        }
    }
}
