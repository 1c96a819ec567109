/*
 * Pulls readable text out of a CsQuery-parsed HTML document, using per-language stop-word counts
 * to tell prose from menus and boilerplate. FindAndExtractText gathers p, h1–h6, li and td
 * elements, optionally only inside a CSS selection, drops navigation-like items, and appends what
 * survives to the result's Text and rebuilt Html builders along with a word count. ExtractOld
 * instead picks one container node through a chain of fallbacks and returns its inner HTML.
 * Candidate parents are scored by stop words, and those scores are kept as
 * gravityScore/gravityNodes attributes written onto the DOM nodes themselves. Stop-word sets load
 * once, in the static constructor, from embedded resources.
 */
using Dalrotix.Common.Extensions;
using CsQuery;
using CsQuery.ExtensionMethods;
using HtmlAgilityPack;
using LumenWorks.Framework.IO.Csv;
using Pluralize.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Extraction.Text
{
    /// <summary>
    /// Holds no instance state apart from the comment regex, so the static stop-word tables are
    /// shared by every instance.
    /// </summary>
    internal class TextExtractor
    {
        /// <summary>
        /// Maps a language code to its stop-word set; the inner dictionary serves only as a set,
        /// and its byte values are always 0.
        /// </summary>
        private static IDictionary<string, Dictionary<string, byte>> _stopWords;
        private static readonly Regex LinkParser;
        /// <summary>
        /// Characters stripped from both ends of a language code before lookup, so " en." or "(fr)"
        /// become "en" and "fr".
        /// </summary>
        private static char[] _trimmers;

        static TextExtractor()
        {
            _trimmers = new[] {' ', '.', '\'', '?', '/', '>', '<', '$', '!', '@', '%', '^', '*', '&', '+', ',', ';', ':', '"', '(', ')', '{', '}', '[', ']', '|', '-', '#'};
            LinkParser = new Regex(@"\b(?:https?://|www\.)\S+\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // The dictionary must exist before the stop-word files are read, because AddStopWords
            // adds into it.
            _stopWords = new Dictionary<string, Dictionary<string, byte>>();
            AddEnStopWords();
        }

        /// <summary>
        /// Registers each listed language in turn; a language whose resource fails to load is
        /// simply left out of _stopWords.
        /// </summary>
        private static void AddEnStopWords()
        {
            AddStopWords("ar");
            AddStopWords("da");
            AddStopWords("de");
            AddStopWords("en");
            AddStopWords("es");
            AddStopWords("fi");
            AddStopWords("fr");
            AddStopWords("hu");
            AddStopWords("id");
            AddStopWords("it");
            AddStopWords("ko");
            AddStopWords("nb");
            AddStopWords("nl");
            AddStopWords("no");
            AddStopWords("pl");
            AddStopWords("pt");
            AddStopWords("ru");
            AddStopWords("sv");
            AddStopWords("zh");
        }

        /// <summary>
        /// Reads the embedded file for one language and stores its words under that code, with one
        /// word per line.
        /// </summary>
        private static void AddStopWords(string lang)
        {
            try
            {
                // Splitting on '\n' alone leaves a trailing '\r' on Windows line endings; the Trim
                // below removes it.
                string[] lines = Dalrotix.Common.Extensions.EmbeddedResourceExtensions.EmbeddedResourceToString("Dalrotix.Core.Extraction.Text.Resources.stopwords-" + lang + ".txt", null).Split(new char[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);

                Dictionary<string, byte> stopWords = new Dictionary<string, byte>();

                for (int i = 0; i < lines.Length; i++)
                {
                    // Blank lines and repeated words are skipped, so a duplicate entry never makes
                    // Add throw.
                    string word = lines[i].Trim();
                    if (!word.IsNullOrEmpty() && !stopWords.ContainsKey(word))
                    {
                        stopWords.Add(word, 0);
                    }
                }
                // Lookups later lowercase each word first, so only lowercase entries in a file can
                // ever match.
                _stopWords.Add(lang, stopWords);
            }
            catch { }
        }

        /// <summary>
        /// Returns a fresh result object; when cssSelectors is non-empty, only the matching
        /// subtrees are scanned instead of the whole dom.
        /// </summary>
        public TextExtractorResults FindAndExtractText(CQ dom, string languageCode = "en", string cssSelectors = null)
        {
            TextExtractorResults contentExtractorResults = new TextExtractorResults();

            if (!string.IsNullOrEmpty(cssSelectors))
            {
                CQ nodeCss = dom.Select(cssSelectors);
                BuildContent(contentExtractorResults, nodeCss, languageCode);

                return contentExtractorResults;
            }
            
            BuildContent(contentExtractorResults, dom, languageCode);
            return contentExtractorResults;
        }

        /// <summary>
        /// Element collection must run first, because CleanAndExtract reads the element sets it
        /// stores on the result.
        /// </summary>
        private void BuildContent(TextExtractorResults contentExtractorResults, CQ document, string languageCode = "en")
        {
            ExtractTextElements(contentExtractorResults, document);
            CleanAndExtract(contentExtractorResults, document, languageCode);
        }

        /// <summary>
        /// Each property holds every matching descendant of the given nodes; nested matches, such
        /// as a p inside an li, appear in both sets.
        /// </summary>
        private void ExtractTextElements(TextExtractorResults contentExtractorResults, CQ document)
        {
            contentExtractorResults.Paragraphs = document.Select("p");
            contentExtractorResults.Header1s = document.Select("h1");
            contentExtractorResults.Header2s = document.Select("h2");
            contentExtractorResults.Header3s = document.Select("h3");
            contentExtractorResults.Header4s = document.Select("h4");
            contentExtractorResults.Header5s = document.Select("h5");
            contentExtractorResults.Header6s = document.Select("h6");
            contentExtractorResults.ListItems = document.Select("li");
            contentExtractorResults.TableCells = document.Select("td");
            contentExtractorResults.Header1s = document.Select("h1");
            contentExtractorResults.Header2s = document.Select("h2");
        }

        /// <summary>
        /// Builds Text, Html and ContentWordCount from the collected elements, or, when none exist,
        /// from the raw text of the document's root nodes. Any exception is swallowed, which leaves
        /// the results filled only as far as processing got.
        /// </summary>
        private void CleanAndExtract(TextExtractorResults contentExtractorResults, CQ document, string languageCode = "en")
        {
            try
            {
                if (languageCode.IsNullOrEmpty())
                {
                    languageCode = "en";
                }

                // Unlike ExtractOld, an unknown code is not replaced by "en" here, so
                // NumberOfStopWords answers 3 for every non-blank fragment and each one passes the
                // "> 2" stop-word test.
                string lang = languageCode.Trim().Trim(_trimmers);

                // Elements are grouped by tag, all paragraphs first, then h1 to h6, list items and
                // table cells, so output follows this order rather than document order.
                List<IDomElement> elements = new List<IDomElement>();
                if (contentExtractorResults.Paragraphs.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.Paragraphs.Elements);
                }

                if (contentExtractorResults.Header1s.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.Header1s.Elements);
                }

                if (contentExtractorResults.Header2s.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.Header2s.Elements);
                }

                if (contentExtractorResults.Header3s.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.Header3s.Elements);
                }

                if (contentExtractorResults.Header4s.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.Header4s.Elements);
                }

                if (contentExtractorResults.Header5s.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.Header5s.Elements);
                }

                if (contentExtractorResults.Header6s.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.Header6s.Elements);
                }

                if (contentExtractorResults.ListItems.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.ListItems.Elements);
                }

                if (contentExtractorResults.TableCells.Length > 0)
                {
                    elements.AddRange(contentExtractorResults.TableCells.Elements);
                }

                StringBuilder htmlBuilder = contentExtractorResults.Html;

                if (elements.Count > 0)
                {
                    // Walks the list by index, so element i is the i-th entry in the grouped order
                    // built above.
                    CQ contentElements = CQ.CreateFragment(elements);
                    for (int i = 0; i < contentElements.Length; i++)
                    {
                        IDomElement text = elements[i];
                        string name = text.NodeName;
                        string innerText = text.InnerText;

                        if (!string.IsNullOrEmpty(innerText))
                        {
                            // An li or td that wraps a paragraph is skipped because that
                            // paragraph's text is already collected on its own.
                            if ((name == "LI" || name == "TD") && text.GetDescendentElements().Any(e => e.NodeName == "P"))
                            {
                                continue;
                            }

                            // The same applies to any descendant whose tag name starts with "H",
                            // so heading text is not emitted twice.
                            if ((name == "LI" || name == "TD") && text.GetDescendentElements().Any(e => e.NodeName.StartsWith("H")))
                            {
                                continue;
                            }

                            // An li or td whose entire text is its first link's text is treated as
                            // a navigation entry and dropped.
                            if ((name == "LI" || name == "TD") && text.HasChildren &&
                                text.GetDescendentElements()?.Any(e => e.NodeName == "A") == true)
                            {
                                IDomElement text1 = text.GetDescendentElements()?.FirstOrDefault(e => e.NodeName == "A");
                                if (text1 != null && text1.InnerText == innerText)
                                {
                                    continue;
                                }
                            }

                            // Runs of whitespace are collapsed to single spaces, so the
                            // space-based word split below counts real words.
                            string value = innerText.ConvertWhitespaceToSpaces();

                            // try to work out whether this is a useful piece of content
                            int numStopWords = NumberOfStopWords(value, lang, out int wordCount);

                            // add to the main string builder
                            if (wordCount >= 2)
                            {
                                // URLs become a space before the text is stored, while word and
                                // stop-word counts were taken with the URLs still present. Text
                                // receives every fragment of two or more words, even one that then
                                // fails the stop-word test for Html; a two-word list item with no
                                // stop words lands in Text but not in Html or the count.
                                value = LinkParser.Replace(value, " ");
                                contentExtractorResults.Text.Append(value);
                                contentExtractorResults.Text.Append(" ");

                                // if it was a heading, ignore the stop words criterion
                                if (name.StartsWith("H"))
                                {
                                    // NodeName is upper case, so "H2" becomes the tag "h2" in the
                                    // rebuilt markup.
                                    string tag = name.ToLower();
                                    htmlBuilder.Append("<");
                                    htmlBuilder.Append(tag);
                                    htmlBuilder.Append(">");
                                    htmlBuilder.Append(value);
                                    htmlBuilder.Append("</");
                                    htmlBuilder.Append(tag);
                                    htmlBuilder.Append(">");

                                    contentExtractorResults.ContentWordCount += wordCount;
                                }
                                else if (numStopWords > 2)
                                {
                                    // only count the 'words' if over the stop word threshold, to keep consistent with the score (prevents padded words to boost the word count)
                                    contentExtractorResults.ContentWordCount += wordCount;

                                    // Non-heading content is wrapped as a paragraph whatever its
                                    // original tag (li, td or p).
                                    htmlBuilder.Append("<p>");
                                    htmlBuilder.Append(value);
                                    htmlBuilder.Append("</p>");
                                }
                            }
                        }
                    }

                    elements.Clear();
                }
                else
                {
                    // Used only when no p, h1–h6, li or td exists, so the raw text of each root
                    // node is judged line by line.
                    for (int i = 0; i < document.Length; i++)
                    {
                        string text = document[i].InnerText;
                        if (text.IsNotNullOrEmpty())
                        {
                            // Splitting on each newline character separately yields empty pieces
                            // between "\r" and "\n", which the whitespace check below skips.
                            string[] splittedText = text.Split(Environment.NewLine.ToCharArray());

                            for (int j = 0; j < splittedText.Length; j++)
                            {
                                string single = splittedText[j];
                                if (!string.IsNullOrWhiteSpace(single))
                                {
                                    string trimmed = single.ConvertWhitespaceToSpaces();
                                    // try to work out whether this is a useful piece of content
                                    if (NumberOfStopWords(trimmed, lang, out int wordCount) > 2)
                                    {
                                        // On this path there is no two-word minimum and no URL
                                        // removal; only the more-than-two-stop-words test applies.
                                        contentExtractorResults.ContentWordCount += wordCount;
                                        contentExtractorResults.Text.Append(trimmed);
                                        contentExtractorResults.Text.Append(" ");

                                        htmlBuilder.Append("<p>");
                                        htmlBuilder.Append(trimmed);
                                        htmlBuilder.Append("</p>");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Picks one content node and returns the longest h1's outer HTML followed by that node's
        /// inner HTML, with HTML comments removed and whitespace collapsed. Any exception yields
        /// null.
        /// </summary>
        public string ExtractOld(CQ document, string languageCode = "en", string cssSelectors = null)
        {
            try
            {
                if (languageCode.IsNullOrEmpty())
                {
                    languageCode = "en";
                }

                string lang = languageCode.Trim().Trim(_trimmers);

                // An unknown language falls back to English, so the stop-word tests below stay
                // meaningful.
                if (!_stopWords.ContainsKey(lang))
                {
                    lang = "en";
                }

                // first of all pick out the h1 heading, these are often getting missed
                string header = GetHeader(document);

                if (lang.IsNullOrEmpty())
                {
                    lang = "en";
                }

                IDomObject bestNode = null;

                // Fallback order: the first ".sb-content" element, the first match of
                // cssSelectors, GetTopNode, GetTopNodeBySiblings, and finally the first body
                // element.
                CQ sbContent = document.Select(".sb-content");
                if (sbContent.Length > 0)
                {
                    bestNode = sbContent[0];
                }

                if (bestNode == null)
                {
                    bestNode = GetNodeFromCssSelector(document, cssSelectors);
                }

                if (bestNode == null)
                {
                    bestNode = GetTopNode(document, lang);
                }

                if (bestNode == null)
                {
                    bestNode = GetTopNodeBySiblings(document, lang);
                }

                if (bestNode == null)
                {
                    bestNode = document.Select("body")[0];
                }

                // The header comes from the whole document, so if the chosen node also holds that
                // h1, it appears twice.
                string content = header + bestNode?.InnerHTML;

                // try to strip out comments
                return _comments.Replace(content, string.Empty).ConvertWhitespaceToSpaces();
            }
            catch (Exception)
            {
            }
            // Reached only after an exception has been swallowed.
            return null;
        }


        /// <summary>
        /// Returns the first match in document order, or null when no selector is given or nothing
        /// matches.
        /// </summary>
        private IDomObject GetNodeFromCssSelector(CQ document, string cssSelectors = null)
        {
            if (string.IsNullOrEmpty(cssSelectors)) return null;
            var nodes = document.Select(cssSelectors);
            if (nodes.Length > 0) return nodes[0];
            return null;
        }

        /// <summary>
        /// The longest h1 by inner-text length wins; with "&gt;=" a later heading of equal length
        /// replaces an earlier one. With no h1 the result is empty.
        /// </summary>
        private string GetHeader(CQ document)
        {
            CQ headerNodesCQ = document.Select("h1");

            IDomObject bestNode = null;
            int longest = 0;
            for (int i = 0; i < headerNodesCQ.Length; i++)
            {
                IDomObject node = headerNodesCQ[i];
                var innerText = node.InnerText;
                if (innerText.Length >= longest)
                {
                    longest = innerText.Length;
                    bestNode = node;
                }
            }

            return bestNode?.OuterHTML ?? string.Empty;
        }

        /// <summary>
        /// The lazy "(\n|.)*?" lets one match span lines but stop at the first closing "--&gt;".
        /// </summary>
        private readonly Regex _comments = new Regex(@"<!--(\n|.)*?-->", RegexOptions.Multiline);


        /// <summary>
        /// Works like GetTopNode, except a candidate qualifies when its parent has at least two p,
        /// td, pre or li children. The gravityScore attributes written here add onto any left on
        /// the same nodes by an earlier GetTopNode call.
        /// </summary>
        public IDomObject GetTopNodeBySiblings(CQ document, string languageCode)
        {
            List<TextDomObject> topNodeCandidates = this.GetTopNodeCandidatesByContents(document, languageCode);

            List<IDomObject> nodeCandidates = new List<IDomObject>();

            for (int i = 0; i < topNodeCandidates.Count; i++)
            {
                TextDomObject topNodeCandidate = topNodeCandidates[i];
                if (IsOkBoostBySiblingss(topNodeCandidate, languageCode))
                {
                    double candidateScore = GetTopNodeCandidatesByScore(topNodeCandidate, i, topNodeCandidates.Count);
                    CalculateBestNodeCandidateScores(topNodeCandidate, candidateScore);
                    UpdateBestNodeCandidates(topNodeCandidate, nodeCandidates);
                }
            }

            // select the parent node of the top one
            return GetTopNodeByScore(nodeCandidates);
        }

        /// <summary>
        /// Scores the parents and grandparents of stop-word-rich text nodes and returns the best
        /// one, or null when the top score is under 20.
        /// </summary>
        public IDomObject GetTopNode(CQ document, string languageCode)
        {
            List<TextDomObject> topNodeCandidates = this.GetTopNodeCandidatesByContents(document, languageCode);

            List<IDomObject> nodeCandidates = new List<IDomObject>();

            for (int i = 0; i < topNodeCandidates.Count; i++)
            {
                TextDomObject topNodeCandidate = topNodeCandidates[i];
                if (IsOkBoost(topNodeCandidate, languageCode))
                {
                    double candidateScore = GetTopNodeCandidatesByScore(topNodeCandidate, i, topNodeCandidates.Count);
                    CalculateBestNodeCandidateScores(topNodeCandidate, candidateScore);
                    UpdateBestNodeCandidates(topNodeCandidate, nodeCandidates);
                }
            }

            // select the parent node of the top one
            return GetTopNodeByScore(nodeCandidates);
        }

        /// <summary>
        /// Records the candidate's parent and grandparent once each; duplicates are kept out by the
        /// linear Contains check.
        /// </summary>
        private void UpdateBestNodeCandidates(TextDomObject node, List<IDomObject> nodeCandidates)
        {
            IDomContainer bestNode = node.DomObject.ParentNode;
            if (bestNode != null)
            {
                if (!nodeCandidates.Contains(bestNode))
                {
                    nodeCandidates.Add(bestNode);
                }

                IDomContainer parent = bestNode.ParentNode;
                if (parent != null)
                {
                    if (!nodeCandidates.Contains(parent))
                    {
                        nodeCandidates.Add(parent);
                    }
                }
            }
        }


        /// <summary>
        /// Picks the highest scoring node candidate, or none if its score is too low
        /// </summary>
        /// <param name="nodes"></param>
        /// <returns></returns>
        private IDomObject GetTopNodeByScore(List<IDomObject> nodes)
        {
            IDomObject bestNode = null;

            double maxScore = 0;

            for (int i = 0; i < nodes.Count; i++)
            {
                IDomObject element = nodes[i];
                int score = this.GetScore(element);
                if (score > maxScore)
                {
                    bestNode = element;
                    maxScore = score;
                }

                if (bestNode == null)
                {
                    bestNode = element;
                }
            }

            // With scores 15, 30 and 30 the second node is chosen, because ties keep the earlier
            // one. If every score is 0 the first node is kept and then rejected, since 0 is below
            // 20.
            if (bestNode != null && GetScore(bestNode) < 20)
            {
                return null;
            }
            return bestNode;
        }

        /// <summary>
        /// The parent gains the full score and the grandparent half; with 53, the parent gets +53
        /// and the grandparent +26.5. Both also have their gravityNodes count raised by one.
        /// </summary>
        private void CalculateBestNodeCandidateScores(TextDomObject node, double upScore)
        {
            IDomContainer bestNode = node.DomObject.ParentNode;
            if (bestNode == null)
            {
                return;
            }

            this.UpdateScore(bestNode, upScore);
            this.UpdateNodeCount(bestNode, 1);

            IDomContainer parentNode = bestNode.ParentNode;
            if (parentNode == null)
            {
                return;
            }

            this.UpdateScore(parentNode, upScore / 2);
            this.UpdateNodeCount(parentNode, 1);
        }

        /// <summary>
        /// By default the score decays with rank, 50/(index+1): 50 at index 0, 25 at index 1, 10 at
        /// index 4. That value is added to the node's stop-word count, so a rank-0 node with 12
        /// stop words scores 62.
        /// </summary>
        private double GetTopNodeCandidatesByScore(TextDomObject node, int index, int totalNodes)
        {
            // evaluate how likely this node is to be the primary content node
            double score = 1.0 / (index + 1) * 50; // index starts at 0, so add 1

            // adjust boost, so only top 25% of nodes are targeted
            double boost = totalNodes * .25;

            if (totalNodes > 15 && totalNodes - 1 <= boost)
            {
                // Inside this branch the score is the negated square of (boost - (totalNodes -
                // index)), and any result larger than 40 in size is replaced by 5.
                score = Math.Pow((boost - (totalNodes - index)), 2) * -1;

                if (Math.Abs(score) > 40)
                {
                    score = 5;
                }
            }

            return node.StopWords + score;
        }

        /// <summary>
        /// Returns candidate nodes ordered by stop-word count, highest first; OrderByDescending is
        /// stable, so ties keep document order.
        /// </summary>
        private List<TextDomObject> GetTopNodeCandidatesByContents(CQ document, string languageCode)
        {
            // A div that contains these tags is matched along with them, so its text counts every
            // nested paragraph too.
            CQ textNodes = document.Select(@"p, td, pre, font, div");
            var stopWordsElements = new List<TextDomObject>();

            int wordCount = 0;

            for (int i = 0; i < textNodes.Length; i++)
            {
                IDomObject node = textNodes[i];
                if (IsHighLinkDensity(node))
                {
                    continue;
                }

                string content = node.InnerText.ConvertWhitespaceToSpaces();
                int stopWordsCount = NumberOfStopWords(content, languageCode, out wordCount);
                // The same more-than-two rule used in CleanAndExtract; the word count from this
                // call is not kept.
                if (stopWordsCount > 2)
                {
                    var element = new TextDomObject { DomObject = node, StopWords = stopWordsCount };
                    stopWordsElements.Add(element);
                }
            }

            return stopWordsElements.OrderByDescending(d => d.StopWords).ToList();
        }


        /// <summary>
        /// Counts the space-separated tokens that are stop words, returning the token total through
        /// wordCount. Tokens still carrying punctuation, such as "the,", do not match the entry
        /// "the".
        /// </summary>
        private int NumberOfStopWords(string text, string languageCode, out int wordCount)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                wordCount = 0;
                return 0;
            }

            // With no set for the language, the result is a fixed 3, just above the "> 2"
            // thresholds callers use, so any non-blank text counts as content.
            if (!_stopWords.ContainsKey(languageCode))
            {
                wordCount = text.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries).Length;
                return 3;
            }

            string[] words = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            wordCount = words.Length;
            int i = 0;
            for (int j = 0; j < words.Length; j++)
            {
                string word = words[j];
                if (_stopWords[languageCode].ContainsKey(word.ToLower()))
                {
                    i++;
                }
            }
            return i;
        }


        /// <summary>
        /// Checks the node's parent, so the node itself counts toward the two siblings it needs.
        /// </summary>
        private bool IsOkBoostBySiblingss(TextDomObject node, string languageCode)
        {
            IEnumerable<IDomElement> stepsAway = node.DomObject.ParentNode?.ChildElements;

            if (stepsAway == null)
            {
                return false;
            }

            int start = 0;

            foreach (IDomElement e in stepsAway)
            {
                if (e.NodeName == "P" || e.NodeName == "TD" || e.NodeName == "PRE" || e.NodeName == "LI")
                {
                    start++;
                }
            }

            if (start > 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks at the parent's first three p, li or strong children and succeeds as soon as one
        /// has more than five stop words. A fourth such child is never tested: the method returns
        /// false on reaching it.
        /// </summary>
        private bool IsOkBoost(TextDomObject node, string languageCode)
        {
            int wordsCount = 0;
            int sibling = 5;
            int maxSiblings = 3;
            IEnumerable<IDomElement> stepsAway = node.DomObject.ParentNode?.ChildElements;

            if (stepsAway == null)
            {
                return false;
            }

            int tempWordCount = 0;

            foreach (IDomElement e in stepsAway)
            {
                if (e.NodeName == "P" || e.NodeName == "LI" || e.NodeName == "STRONG")
                {
                    if (wordsCount >= maxSiblings)
                    {
                        return false;
                    }

                    string innerText = e.InnerText.ConvertWhitespaceToSpaces();

                    if (NumberOfStopWords(innerText, languageCode, out tempWordCount) > sibling)
                    {
                        return true;
                    }
                    wordsCount++;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns false for a node with no links, and true for one that has links but no words at
        /// all.
        /// </summary>
        public static bool IsHighLinkDensity(IDomObject node, decimal limit = 1.0m)
        {
            CQ links = node.Cq().Find("a");
            if (links.Length == 0)
            {
                return false;
            }

            string[] words = node.Cq().Text().ConvertWhitespaceToSpaces().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] linkWords = links.Text().ConvertWhitespaceToSpaces().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 0)
            {
                return true;
            }

            // The link-word share is multiplied by the number of links. 5 link words of 20 in 2
            // links gives 0.5, under the default 1.0; 10 of 20 in 3 links gives 1.5 and counts as
            // high density.
            decimal score = (decimal)linkWords.Length / (decimal)words.Length * (decimal)links.Length;
            if (score >= limit)
            {
                return true;
            }

            return false;
        }

        #region private object TextDomObject

        /// <summary>
        /// Pairs a DOM node with its stop-word count while candidates are ranked.
        /// </summary>
        private class TextDomObject
        {
            public IDomObject DomObject { get; set; }

            public int WordCount { get; set; }

            public int StopWords { get; set; }
        }

        #endregion private object TextDomObject

        /// <summary>
        /// Reads the accumulated score from the node's gravityScore attribute, which is 0 when the
        /// attribute is absent.
        /// </summary>
        private int GetScore(IDomObject node)
        {
            if (!node.HasAttribute("gravityScore"))
            {
                return 0;
            }

            // The stored value may have a fraction, but the result is truncated to an integer; a
            // stored 37.5 reads as 37.
            return (int)Convert.ToDouble(node.Attributes["gravityScore"]);
        }

        private void UpdateScore(IDomObject node, double scoreToAdd)
        {
            int score = this.GetScore(node);
            // Each update starts from the truncated value, so fractions do not add up across
            // calls: a stored 12.75 plus 25 is saved as "37".
            node.Attributes["gravityScore"] = (score + scoreToAdd).ToString();
        }

        /// <summary>
        /// Keeps a per-node count of scoring contributions in the gravityNodes attribute, starting
        /// from 0 when it is missing.
        /// </summary>
        private void UpdateNodeCount(IDomObject node, double countToAdd)
        {
            int gravityNodes = node.HasAttribute("gravityNodes") ? Convert.ToInt32(node.Attributes["gravityNodes"]) : 0;
            node.Attributes["gravityNodes"] = (gravityNodes + countToAdd).ToString();
        }
    }
}
