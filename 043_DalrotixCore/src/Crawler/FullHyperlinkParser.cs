/*
 * Collects resource URIs from a crawled page's rendered DOM by overriding the per-type extraction
 * hooks of BasicHyperLinkParser. The hooks cover iframes, video, images and icons, stylesheets,
 * scripts, audio, picture sources and plugins. Each hook selects elements with CsQuery and, in
 * most cases, leaves out those nested inside a script element. It checks each candidate attribute
 * with HtmlLinkParser.IsValidSrcOrHref, resolves it through GetUriWithoutFragment, and drops
 * results that resolve to null. Values written as "//..." are flagged as protocol-relative. On AMP
 * pages, extra passes over amp-* elements run after the standard ones, and
 * configuration.ShouldCrawlSrcsets decides whether srcset lists are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CsQuery;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler.Metrics;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Validators;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.Crawler
{
    class FullHyperlinkParser : BasicHyperLinkParser
    {
        /// <summary>
        /// Kept in its own field so the overrides can read ShouldCrawlSrcsets.
        /// </summary>
        private readonly IWebsiteAuditorConfiguration _configuration;

        public FullHyperlinkParser(UrlRewriter urlRewriter, IWebsiteAuditorConfiguration configuration, ILogger logger) 
            : base(configuration, urlRewriter, logger)
        {
            // This check runs after the base constructor has already received the same argument.
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            _configuration = configuration;
        }

        protected override IEnumerable<ParsedUri> GetIFrameValues(CrawledPage crawledPage, Uri baseUri)
        {
            var uriValues = new List<ParsedUri>();

            // Not("script iframe") removes iframe elements that have a script ancestor.
            var linkElements = crawledPage.RenderedDom.Select("iframe").Not("script iframe");

            for (var i = 0; i < linkElements.Length; i++)
            {
                var iframeSrc = linkElements[i].GetAttribute("src");

                if (HtmlLinkParser.IsValidSrcOrHref(iframeSrc))
                {
                    var uri = new ParsedUri
                    {
                        Source = UriSource.Iframe,
                        Uri = GetUriWithoutFragment(crawledPage, iframeSrc)
                    };

                    // A src that GetUriWithoutFragment cannot resolve gives a null Uri and adds no
                    // entry.
                    if (uri.Uri == null)
                    {
                        continue;
                    }

                    // The flag depends only on the raw attribute text, not on the resolved Uri.
                    if (iframeSrc.StartsWith("//"))
                    {
                        uri.IsProtocolRelative = true;
                    }

                    uriValues.Add(uri);
                }
            }

            return uriValues;
        }

        /// <summary>
        /// For each video, the src, the poster and the src of each direct child element are
        /// gathered as separate VideoTag entries, each checked on its own. A video with src, poster
        /// and two source children gives four entries.
        /// </summary>
        protected override IEnumerable<ParsedUri> GetVideoValues(CrawledPage crawledPage, Uri baseUri)
        {
            var uriValues = new List<ParsedUri>();

            var linkElements = crawledPage.RenderedDom.Select("video").Not("script video");

            for (var i = 0; i < linkElements.Length; i++)
            {
                var linkElement = linkElements[i];
                var videoSrc = linkElement.GetAttribute("src");

                if (HtmlLinkParser.IsValidSrcOrHref(videoSrc))
                {
                    var uri = new ParsedUri
                    {
                        Source = UriSource.VideoTag,
                        Uri = GetUriWithoutFragment(crawledPage, videoSrc)
                    };

                    if (uri.Uri != null)
                    {
                        if (videoSrc.StartsWith("//"))
                        {
                            uri.IsProtocolRelative = true;
                        }

                        uriValues.Add(uri);
                    }
                }

                // poster
                var posterSrc = linkElement.GetAttribute("poster");
                // Poster is checked whether or not src was usable, so a video without src still
                // contributes its poster.
                if (HtmlLinkParser.IsValidSrcOrHref(posterSrc))
                {
                    var posterUri = new ParsedUri
                    {
                        Source = UriSource.VideoTag,
                        Uri = GetUriWithoutFragment(crawledPage, posterSrc)
                    };

                    if (posterUri.Uri != null)
                    {
                        if (posterSrc.StartsWith("//"))
                        {
                            posterUri.IsProtocolRelative = true;
                        }

                        uriValues.Add(posterUri);
                    }
                }

                // child elements                 
                if (linkElement.HasChildren)
                {
                    // ChildElements covers direct children only; deeper descendants are not
                    // visited.
                    foreach (var child in linkElement.ChildElements)
                    {
                        var sourceSrc = child.GetAttribute("src");
                        if (HtmlLinkParser.IsValidSrcOrHref(sourceSrc))
                        {
                            var uri = new ParsedUri
                            {
                                Source = UriSource.VideoTag,
                                Uri = GetUriWithoutFragment(crawledPage, sourceSrc)
                            };

                            if (uri.Uri != null)
                            {
                                if (sourceSrc.StartsWith("//"))
                                {
                                    uri.IsProtocolRelative = true;
                                }

                                uriValues.Add(uri);
                            }
                        }
                    }
                }
            }


            // extend for AMP
            if (!crawledPage.RenderedDom.IsAmp())
            {
                // Pages that are not AMP stop here, so amp-video elements on them are never read.
                return uriValues;
            }

            // Unlike the video pass, this selection has no Not("script ...") filter. Each
            // amp-video adds its src, poster, artwork and child sources as AMPVideoTag entries.
            var ampLinkElements = crawledPage.RenderedDom.Select("amp-video");

            for (var i = 0; i < ampLinkElements.Length; i++)
            {
                var linkElement = ampLinkElements[i];
                var videoSrc = linkElement.GetAttribute("src");

                if (HtmlLinkParser.IsValidSrcOrHref(videoSrc))
                {
                    var uri = new ParsedUri
                    {
                        Source = UriSource.AMPVideoTag,
                        Uri = GetUriWithoutFragment(crawledPage, videoSrc)
                    };

                    if (uri.Uri != null)
                    {
                        if (videoSrc.StartsWith("//"))
                        {
                            uri.IsProtocolRelative = true;
                        }

                        uriValues.Add(uri);
                    }
                }

                // poster
                var posterSrc = linkElement.GetAttribute("poster");
                if (HtmlLinkParser.IsValidSrcOrHref(posterSrc))
                {
                    var posterUri = new ParsedUri
                    {
                        Source = UriSource.AMPVideoTag,
                        Uri = GetUriWithoutFragment(crawledPage, posterSrc)
                    };

                    if (posterUri.Uri != null)
                    {
                        if (posterSrc.StartsWith("//"))
                        {
                            posterUri.IsProtocolRelative = true;
                        }

                        uriValues.Add(posterUri);
                    }
                }

                // artwork
                var artworkSrc = linkElement.GetAttribute("artwork");
                // Artwork is read only for amp-video; the standard video pass above has no artwork
                // step.
                if (HtmlLinkParser.IsValidSrcOrHref(artworkSrc))
                {
                    var artworkUri = new ParsedUri
                    {
                        Source = UriSource.AMPVideoTag,
                        Uri = GetUriWithoutFragment(crawledPage, artworkSrc)
                    };

                    if (artworkUri.Uri != null)
                    {
                        if (artworkSrc.StartsWith("//"))
                        {
                            artworkUri.IsProtocolRelative = true;
                        }

                        uriValues.Add(artworkUri);
                    }
                }

                // child elements                 
                if (linkElement.HasChildren)
                {
                    foreach (var child in linkElement.ChildElements)
                    {
                        var sourceSrc = child.GetAttribute("src");
                        if (HtmlLinkParser.IsValidSrcOrHref(sourceSrc))
                        {
                            var uri = new ParsedUri
                            {
                                Source = UriSource.AMPVideoTag,
                                Uri = GetUriWithoutFragment(crawledPage, sourceSrc)
                            };

                            if (uri.Uri != null)
                            {
                                if (sourceSrc.StartsWith("//"))
                                {
                                    uri.IsProtocolRelative = true;
                                }

                                uriValues.Add(uri);
                            }
                        }
                    }
                }
            }

            return uriValues;
        }

        /// <summary>
        /// Each img is read in stages. If data-src is present, it is taken first. If a
        /// comma-containing data-srcset is also present and srcsets are enabled, its candidates are
        /// added and the element's src, data-original and srcset are skipped. Otherwise src,
        /// data-original and, when enabled, srcset follow. Head icon links come next for every
        /// page, and amp-img elements last, only on AMP pages.
        /// </summary>
        protected override IEnumerable<ParsedUri> GetImageValues(CrawledPage crawledPage, Uri baseUri)
        {
            var uriValues = new List<ParsedUri>();

            var linkElements = crawledPage.RenderedDom.Select("img").Not("script img");

            for (var i = 0; i < linkElements.Length; i++)
            {
                var linkElement = linkElements[i];

                // data-src
                var dataSrc = linkElement.GetAttribute("data-src");
                // data-srcset is looked at only inside this branch, so an img without data-src
                // never has its data-srcset read.
                if (dataSrc.IsNotNullOrEmpty())
                {

                    if (HtmlLinkParser.IsValidSrcOrHref(dataSrc))
                    {
                        var uri = new ParsedUri
                        {
                            Source = UriSource.ImageTag,
                            Uri = GetUriWithoutFragment(crawledPage, dataSrc)
                        };

                        if (uri.Uri != null)
                        {
                            if (dataSrc.StartsWith("//"))
                            {
                                uri.IsProtocolRelative = true;
                            }

                            // alt text becomes the entry's Text for data-src, src, data-original
                            // and amp-img entries; srcset entries carry no Text.
                            uri.Text = linkElement.GetAttribute("alt");
                            uriValues.Add(uri);
                        }
                    }

                    var dataSrcset = linkElement.GetAttribute("data-srcset");
                    // A data-srcset without any comma fails this test and is not parsed. The
                    // method then falls through to src, so "a.jpg 1x" alone is ignored.
                    if (_configuration.ShouldCrawlSrcsets && dataSrcset.IsNotNullOrEmpty() && dataSrcset.IndexOf(",", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        // split
                        var srcsetImages = dataSrcset.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var setImage in srcsetImages)
                        {
                            var srcsetSrc = setImage.Trim();
                            var vals = srcsetSrc.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                            if (vals.Length == 0)
                            {
                                continue;
                            }

                            // Removes commas or spaces left at either end of the URL token, e.g.
                            // "b.jpg," becomes "b.jpg".
                            var srcsetImg = vals[0].Trim(new[] { ',', ' ' });
                            if (HtmlLinkParser.IsValidSrcOrHref(srcsetImg))
                            {
                                var srcsetUri = new ParsedUri
                                {
                                    Source = UriSource.ImageSrcSet,
                                    Uri = GetUriWithoutFragment(crawledPage, srcsetImg)
                                };

                                if (srcsetUri.Uri != null)
                                {
                                    if (srcsetSrc.StartsWith("//"))
                                    {
                                        srcsetUri.IsProtocolRelative = true;
                                    }

                                    uriValues.Add(srcsetUri);
                                }
                            }
                        }

                        // Moves to the next img, so an element whose data-srcset was used adds
                        // nothing from src, data-original or srcset.
                        continue;
                    }
                }

                // src
                var src = linkElement.GetAttribute("src");
                if (HtmlLinkParser.IsValidSrcOrHref(src))
                {
                    var uri = new ParsedUri
                    {
                        Source = UriSource.ImageTag,
                        Uri = GetUriWithoutFragment(crawledPage, src)
                    };

                    if (uri.Uri != null)
                    {
                        if (src.StartsWith("//"))
                        {
                            uri.IsProtocolRelative = true;
                        }

                        uri.Text = linkElement.GetAttribute("alt");
                        uriValues.Add(uri);
                    }
                }

                // data-original
                var dataOriginal = linkElement.GetAttribute("data-original");
                // data-original is read in addition to src. When both hold the same address, two
                // identical entries are added, since no duplicates are removed here.
                if (HtmlLinkParser.IsValidSrcOrHref(dataOriginal))
                {
                    var uri = new ParsedUri
                    {
                        Source = UriSource.ImageTag,
                        Uri = GetUriWithoutFragment(crawledPage, dataOriginal)
                    };

                    if (uri.Uri != null)
                    {
                        if (dataOriginal.StartsWith("//"))
                        {
                            uri.IsProtocolRelative = true;
                        }

                        uri.Text = linkElement.GetAttribute("alt");
                        uriValues.Add(uri);
                    }
                }

                if (_configuration.ShouldCrawlSrcsets)
                {
                    // srcset
                    var srcset = linkElement.GetAttribute("srcset");

                    // continue ends work on this img and moves to the next one. srcset is the last
                    // step for an element, so nothing is skipped.
                    if (string.IsNullOrEmpty(srcset) || srcset.IndexOf(",", StringComparison.OrdinalIgnoreCase) <= -1)
                    {
                        continue;
                    }

                    // split
                    var srcsetImages = srcset
                        .ConvertWhitespaceToSpaces()
                        .Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var setImage in srcsetImages)
                    {
                        var srcsetSrc = setImage.Trim();
                        var vals = srcsetSrc.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                        if (vals.Length == 0)
                        {
                            continue;
                        }

                        var srcsetImg = vals[0].Trim(new[] { ',', ' ' });
                        if (!HtmlLinkParser.IsValidSrcOrHref(srcsetImg))
                        {
                            continue;
                        }

                        var srcsetUri = new ParsedUri
                        {
                            Source = UriSource.ImageSrcSet,
                            Uri = GetUriWithoutFragment(crawledPage, srcsetImg)
                        };

                        if (srcsetUri.Uri == null)
                        {
                            continue;
                        }

                        if (srcsetSrc.StartsWith("//"))
                        {
                            srcsetUri.IsProtocolRelative = true;
                        }

                        uriValues.Add(srcsetUri);
                    }
                }
            }

            // HasRelIcon is the only filter here. Each matching href is added as an IconImage
            // entry with whatever GetUriWithoutFragment returns, without the IsValidSrcOrHref,
            // null-Uri or protocol-relative steps used elsewhere. This runs before the AMP check,
            // so icons are gathered for every page.
            var iconElements = crawledPage.RenderedDom.Select("head link").Where(e => HasRelIcon(e, crawledPage.Uri.ToString())).Select(e => e.Attributes["href"]);
            uriValues.AddRange(iconElements.Select(href => new ParsedUri
            {
                Source = UriSource.IconImage,
                Uri = GetUriWithoutFragment(crawledPage, href)
            }));

            // extend for AMP
            if (!crawledPage.RenderedDom.IsAmp())
            {
                return uriValues;
            }

            // amp-img entries take only src and alt; no srcset is read and no protocol-relative
            // flag is set.
            var ampImgElements = crawledPage.RenderedDom.Select("amp-img").Not("script amp-img");

            for (var i = 0; i < ampImgElements.Length; i++)
            {
                var ampImgElement = ampImgElements[i];
                var src = ampImgElement.GetAttribute("src");
                if (!HtmlLinkParser.IsValidSrcOrHref(src))
                {
                    continue;
                }

                var uri = new ParsedUri
                {
                    Source = UriSource.AMPImageTag,
                    Uri = GetUriWithoutFragment(crawledPage, src)
                };

                if (uri.Uri == null)
                {
                    continue;
                }

                uri.Text = ampImgElement.GetAttribute("alt");
                uriValues.Add(uri);
            }

            return uriValues;
        }

        /// <summary>
        /// Stylesheet links anywhere in the document, not only in head, are kept when
        /// HasRelStyleSheet accepts them for the page URI.
        /// </summary>
        protected override IEnumerable<ParsedUri> GetCssValues(CrawledPage crawledPage, Uri baseUri)
        {
            var uriValues = new List<ParsedUri>();

            var linkElements = crawledPage.RenderedDom.Select("link").Where(e => HasRelStyleSheet(e, crawledPage.Uri.ToString()));

            foreach (var linkElement in linkElements)
            {
                // Links that carry an attribute literally named preload are skipped.
                if (linkElement.HasAttribute("preload"))
                {
                    continue;
                }

                if (!linkElement.HasAttribute("href"))
                {
                    continue;
                }

                // The href is trimmed first, so leading spaces do not hide a "//" prefix from the
                // check further down.
                var href = linkElement.Attributes["href"]?.Trim();

                if (!HtmlLinkParser.IsValidSrcOrHref(href))
                {
                    continue;
                }

                var uri = new ParsedUri
                {
                    Source = UriSource.StyleSheet,
                    Uri = GetUriWithoutFragment(crawledPage, href, UriSource.StyleSheet)
                };

                if (uri.Uri == null)
                {
                    continue;
                }

                if (href.StartsWith("//"))
                {
                    uri.IsProtocolRelative = true;
                }

                // InHead is true only when the direct parent is the head element; CsQuery reports
                // the node name in upper case, hence "HEAD".
                uri.InHead = linkElement.ParentNode?.NodeName == "HEAD";

                if (linkElement.HasAttribute("media"))
                {
                    // IsPrint is true when media contains "print" anywhere, e.g. "screen, print";
                    // without a media attribute the default is kept.
                    uri.IsPrint = linkElement.Attributes["media"]?.IndexOf("print", StringComparison.OrdinalIgnoreCase) > -1;
                }

                uriValues.Add(uri);
            }

            return uriValues;
        }

        /// <summary>
        /// Every script element is visited, and only those whose src passes IsValidSrcOrHref give
        /// an entry, tagged with InHead, IsAsync and IsDeferred.
        /// </summary>
        protected override IEnumerable<ParsedUri> GetJavaScriptValues(CrawledPage crawledPage, Uri baseUri)
        {
            var uriValues = new List<ParsedUri>();

            var linkElements = crawledPage.RenderedDom.Select("script");

            for (var i = 0; i < linkElements.Length; i++)
            {
                var linkElement = linkElements[i];

                var src = linkElement.GetAttribute("src");

                if (!HtmlLinkParser.IsValidSrcOrHref(src))
                {
                    continue;
                }

                var uri = new ParsedUri
                {
                    Source = UriSource.Javascript,
                    Uri = GetUriWithoutFragment(crawledPage, src, UriSource.Javascript)
                };

                if (uri.Uri == null)
                {
                    continue;
                }

                if (src.StartsWith("//"))
                {
                    uri.IsProtocolRelative = true;
                }

                uri.InHead = linkElement.ParentNode?.NodeName == "HEAD";
                // Both flags come from attribute presence alone, so async="false" still sets
                // IsAsync.
                uri.IsAsync = linkElement.HasAttribute("async");
                uri.IsDeferred = linkElement.HasAttribute("defer");

                uriValues.Add(uri);
            }

            return uriValues;
        }

        /// <summary>
        /// Collects the src of each audio element and of its direct children, then, on AMP pages,
        /// of amp-audio elements and their children.
        /// </summary>
        protected override IEnumerable<ParsedUri> GetAudioValues(CrawledPage crawledPage, Uri baseUri)
        {
            var uriValues = new List<ParsedUri>();

            var audioElements = crawledPage.RenderedDom.Select("audio").Not("script audio");

            for (var i = 0; i < audioElements.Length; i++)
            {
                var audioElement = audioElements[i];
                var audioSrc = audioElement.GetAttribute("src");

                if (HtmlLinkParser.IsValidSrcOrHref(audioSrc))
                {
                    var uri = new ParsedUri
                    {
                        Source = UriSource.AudioTag,
                        Uri = GetUriWithoutFragment(crawledPage, audioSrc)
                    };

                    if (uri.Uri != null)
                    {
                        if (audioSrc.StartsWith("//"))
                        {
                            uri.IsProtocolRelative = true;
                        }

                        uriValues.Add(uri);
                    }
                }

                // child elements                 
                if (audioElement.HasChildren)
                {
                    foreach (var child in audioElement.ChildElements)
                    {
                        var sourceSrc = child.GetAttribute("src");
                        if (HtmlLinkParser.IsValidSrcOrHref(sourceSrc))
                        {
                            var uri = new ParsedUri
                            {
                                Source = UriSource.AudioTag,
                                Uri = GetUriWithoutFragment(crawledPage, sourceSrc)
                            };

                            if (uri.Uri != null)
                            {
                                if (sourceSrc.StartsWith("//"))
                                {
                                    uri.IsProtocolRelative = true;
                                }

                                uriValues.Add(uri);
                            }
                        }
                    }
                }
            }

            // extend for AMP
            if (!crawledPage.RenderedDom.IsAmp())
            {
                // On pages that are not AMP, amp-audio elements are never read.
                return uriValues;
            }

            // An amp-audio's own src is tagged AudioTag, while its child sources are tagged
            // AMPAudioTag.
            var ampAudioElements = crawledPage.RenderedDom.Select("amp-audio").Not("script amp-audio");

            for (var i = 0; i < ampAudioElements.Length; i++)
            {
                var ampImgElement = ampAudioElements[i];
                var src = ampImgElement.GetAttribute("src");

                if (HtmlLinkParser.IsValidSrcOrHref(src))
                {
                    var uri = new ParsedUri
                    {
                        Source = UriSource.AudioTag,
                        Uri = GetUriWithoutFragment(crawledPage, src)
                    };

                    if (uri.Uri != null)
                    {
                        if (src.StartsWith("//"))
                        {
                            uri.IsProtocolRelative = true;
                        }

                        uriValues.Add(uri);
                    }
                }

                // child elements                 
                if (ampImgElement.HasChildren)
                {
                    foreach (var child in ampImgElement.ChildElements)
                    {
                        var sourceSrc = child.GetAttribute("src");
                        if (HtmlLinkParser.IsValidSrcOrHref(sourceSrc))
                        {
                            var uri = new ParsedUri
                            {
                                Source = UriSource.AMPAudioTag,
                                Uri = GetUriWithoutFragment(crawledPage, sourceSrc)
                            };

                            if (uri.Uri != null)
                            {
                                if (sourceSrc.StartsWith("//"))
                                {
                                    uri.IsProtocolRelative = true;
                                }

                                uriValues.Add(uri);
                            }
                        }
                    }
                }
            }

            return uriValues;
        }

        /// <summary>
        /// Only direct children of picture are read. An IMG child contributes its src and alt. Any
        /// other child contributes srcset, or data-original-set when srcset is empty, and only when
        /// srcsets are enabled.
        /// </summary>
        protected override IEnumerable<ParsedUri> GetPictureValues(CrawledPage crawledPage, Uri baseUri)
        {
            var uriValues = new List<ParsedUri>();

            var linkElements = crawledPage.RenderedDom.Select("picture").Not("script picture");

            for (var i = 0; i < linkElements.Length; i++)
            {
                var linkElement = linkElements[i];
                if (linkElement.HasChildren)
                {
                    foreach (var child in linkElement.ChildElements)
                    {
                        // img elements inside picture are also matched by the "img" selection in
                        // GetImageValues, so their src is collected by both methods.
                        if (child.NodeName == "IMG")
                        {
                            var src = child.GetAttribute("src");
                            if (HtmlLinkParser.IsValidSrcOrHref(src))
                            {
                                var uri = new ParsedUri
                                {
                                    Source = UriSource.ImageTag,
                                    Uri = GetUriWithoutFragment(crawledPage, src)
                                };

                                if (uri.Uri != null)
                                {
                                    if (src.StartsWith("//"))
                                    {
                                        uri.IsProtocolRelative = true;
                                    }

                                    uri.Text = child.GetAttribute("alt");
                                    uriValues.Add(uri);
                                }
                            }

                            // IMG children never reach the srcset branch, so an img's own srcset
                            // is not read by this method.
                            continue;
                        }

                        if (!_configuration.ShouldCrawlSrcsets)
                        {
                            continue;
                        }

                        // srcset 
                        var srcset = child.GetAttribute("srcset");

                        // fall back to `data-original-set` when `srcset` is missing
                        if (string.IsNullOrEmpty(srcset))
                        {
                            srcset = child.GetAttribute("data-original-set");
                        }

                        if (string.IsNullOrEmpty(srcset))
                        {
                            continue;
                        }

                        // split
                        var srcsetImages = srcset
                            .ConvertWhitespaceToSpaces()
                            .Split(new[] { ", ", ",\r\n", ",\n" }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (var setImage in srcsetImages)
                        {
                            var srcsetSrc = setImage.Trim();
                            var vals = srcsetSrc.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                            if (vals.Length == 0)
                            {
                                continue;
                            }

                            // Only spaces are trimmed here; unlike GetImageValues, stray commas
                            // are kept on the token.
                            var srcsetImg = vals[0].Trim();
                            if (!HtmlLinkParser.IsValidSrcOrHref(srcsetImg))
                            {
                                continue;
                            }

                            var srcsetUri = new ParsedUri
                            {
                                Source = UriSource.PictureSrcSet,
                                Uri = GetUriWithoutFragment(crawledPage, srcsetImg)
                            };

                            if (srcsetUri.Uri == null)
                            {
                                continue;
                            }

                            if (srcsetSrc.StartsWith("//"))
                            {
                                srcsetUri.IsProtocolRelative = true;
                            }

                            uriValues.Add(srcsetUri);
                        }

                    }
                }
            }

            return uriValues;
        }

        /// <summary>
        /// Plugin URIs come from object elements (data, or code as a fallback) and embed elements
        /// (src, or code as a fallback), all tagged PluginTag.
        /// </summary>
        protected override IEnumerable<ParsedUri> GetPluginValues(CrawledPage crawledPage, Uri baseUri)
        {
            var uriValues = new List<ParsedUri>();

            var objectElements = crawledPage.RenderedDom.Select("object").Not("script object");

            for (var i = 0; i < objectElements.Length; i++)
            {
                var linkElement = objectElements[i];
                // data is preferred; code is used only when data is missing or empty, and elements
                // with neither are skipped.
                var src = linkElement.GetAttribute("data");

                // data or code
                if (string.IsNullOrEmpty(src))
                {
                    src = linkElement.GetAttribute("code");

                    if (string.IsNullOrEmpty(src))
                    {
                        continue;
                    }
                }

                if (!HtmlLinkParser.IsValidSrcOrHref(src))
                {
                    continue;
                }

                var uri = new ParsedUri
                {
                    Source = UriSource.PluginTag,
                    Uri = GetUriWithoutFragment(crawledPage, src)
                };

                if (uri.Uri == null)
                {
                    continue;
                }

                if (src.StartsWith("//"))
                {
                    uri.IsProtocolRelative = true;
                }

                uriValues.Add(uri);
            }

            var embedElements = crawledPage.RenderedDom.Select("embed").Not("script embed");

            for (var i = 0; i < embedElements.Length; i++)
            {
                var linkElement = embedElements[i];
                // embed reads src where object reads data, and falls back to code in the same way.
                var src = linkElement.GetAttribute("src");

                if (string.IsNullOrEmpty(src))
                {
                    src = linkElement.GetAttribute("code");

                    if (string.IsNullOrEmpty(src))
                    {
                        continue;
                    }
                }

                if (!HtmlLinkParser.IsValidSrcOrHref(src))
                {
                    continue;
                }

                var uri = new ParsedUri
                {
                    Source = UriSource.PluginTag,
                    Uri = GetUriWithoutFragment(crawledPage, src)
                };

                if (uri.Uri == null)
                {
                    continue;
                }

                if (src.StartsWith("//"))
                {
                    uri.IsProtocolRelative = true;
                }

                uriValues.Add(uri);
            }

            return uriValues;
        }

    }
}
