/*
 * Extracts the links a crawled page exposes for further crawling: anchors, plus canonical,
 * next/prev, AMP, mobile-alternate and hreflang URLs, while every other resource kind comes back
 * empty. GetAnchorsValues hands anchor parsing to HtmlLinkParser.Instance and picks a basic or a
 * full pass from the audit settings. GetCanonicalValues reads the first non-empty Link-style HTTP
 * header, then AMP tags, then head link tags, and tags each ParsedUri with a UriSource naming
 * where it came from. Canonical and AMP tags come from the raw response DOM, the other link tags
 * from the rendered DOM, and the Has* predicates drop tags whose URL equals the page's own.
 * Configuration flags switch each category on or off.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Links;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Crawler
{
	internal class BasicHyperLinkParser : HyperLinkParser
	{
		/// <summary>
		/// Same object passed to the base constructor; its flags are read on every call, so each
		/// link category below is switched by configuration.
		/// </summary>
		private readonly IWebsiteAuditorConfiguration _configuration;

		public Uri RootUri { get; }

		public BasicHyperLinkParser(IWebsiteAuditorConfiguration configuration, UrlRewriter urlRewriter, ILogger logger)
			: base(configuration, urlRewriter, logger)
		{
			this._configuration = configuration;
		}

		protected override HtmlLinks GetAnchorsValues(CrawledPage crawledPage, Uri baseUri)
		{
			// External or subdomain URLs are parsed when either of the two settings is on.
			var parseExternal = this._configuration.ExternalUrls || this._configuration.SubDomainUrls;

			// The full pass below runs only when both SEO audit and link analysis are enabled; if
			// either is off, only the basic link pass runs.
			if (!this._configuration.DoSeoAudit || !this._configuration.LinkAnalysis)
			{
				return HtmlLinkParser.Instance.BasicLinks(crawledPage.UriHash, baseUri, crawledPage.RenderedDom, base.UrlRewriter);
			}

			return HtmlLinkParser.Instance.Links(crawledPage.UriHash, baseUri, crawledPage.RenderedDom, base.UrlRewriter, false, parseExternal);
		}

		protected override IEnumerable<ParsedUri> GetCanonicalValues(CrawledPage crawledPage, Uri baseUri)
		{
			var parsedUris = new List<ParsedUri>();

			var headers = crawledPage.HttpWebResponse.Headers;
			// Only head link elements with a non-blank rel and href are kept. This rendered-DOM
			// list feeds prev, next, alternate and hreflang, while the response-DOM list below
			// feeds AMP and canonical.
			List<CsQuery.IDomObject> links = crawledPage.RenderedDom.Select("head link").Where(e => this.HasRel(e) && this.HasHref(e)).ToList();
			List<CsQuery.IDomObject> linksResponse = crawledPage.ResponseDom.Select("head link").Where(e => this.HasRel(e) && this.HasHref(e)).ToList();

			#region Process http response headers for canonical, next, prev and alternate (hreflang) URLs

			// Header names are matched by substring, so any header name containing LINK in any
			// case qualifies.
			for (int i = 0; i < headers.Keys.Count; i++)
			{
				var key = headers.Keys[i];

				if (key.IndexOf("LINK", StringComparison.OrdinalIgnoreCase) != -1)
				{
					var linkString = headers[key];
					if (!linkString.IsNullOrEmpty())
					{
						var linkStringParts = linkString.Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries);
						foreach (var p in linkStringParts)
						{
							// Branch order matters: a part is tested for canonical, then next,
							// prev, hreflang and alternate, and only the first match is taken.
							// When canonical crawling is off, a canonical part falls through to
							// the later tests.
							if (!this._configuration.DontCrawlCanonicalUrls && p.IndexOf("canonical", StringComparison.OrdinalIgnoreCase) > -1)
							{
								string[] splitLinkString = p.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

								if (splitLinkString.Length == 0 || splitLinkString[0].IsNotNullOrEmpty() == false)
								{
									continue;
								}

								string val = splitLinkString[0].Trim().Trim(new[] { '<', '>' });
								// Invalid or relative values are skipped, so only absolute URLs
								// are recorded from headers.
								if (!HtmlLinkParser.IsValidSrcOrHref(val) || IsEmptyOrRelative(val))
								{
									continue;
								}

								var uri = GetUriWithoutFragment(crawledPage, val);
								if (this._configuration.IsStagingSite && this._configuration.RewriteStagingCanonicalUrls)
								{
									// Rewrite just to fix for comparison only - will do CN rewrite later on
									uri = UriUtilities.Create(baseUri.Scheme + "://" + baseUri.Authority + uri.PathAndQuery);
								}

								ParsedUri parsedUri = new ParsedUri
								{
									Source = UriSource.CanonicalHTTPHeader,
									Uri = uri
								};
								if (parsedUri.Uri != null)
								{
									parsedUris.Add(parsedUri);
								}
							}
							// Links with rel next and prev
							else if (p.IndexOf("next", StringComparison.OrdinalIgnoreCase) > -1)
							{
								// The address is the first segment before any comma or semicolon,
								// stripped of angle brackets, as in the canonical case.
								string val = p.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim().Trim(new[] { '<', '>' });
								if (!HtmlLinkParser.IsValidSrcOrHref(val) || IsEmptyOrRelative(val))
								{
									continue;
								}

								var uri = GetUriWithoutFragment(crawledPage, val);
								if (this._configuration.IsStagingSite && this._configuration.RewriteStagingCanonicalUrls)
								{
									// Rewrite just to fix for comparison only - will do CN rewrite later on
									uri = UriUtilities.Create(baseUri.Scheme + "://" + baseUri.Authority + uri.PathAndQuery);
								}

								ParsedUri parsedUri = new ParsedUri
								{
									Source = UriSource.CanonicalNextHTTPHeader,
									Uri = uri
								};
								if (parsedUri.Uri != null)
								{
									parsedUris.Add(parsedUri);
								}
							}
							else if (p.IndexOf("prev", StringComparison.OrdinalIgnoreCase) > -1)
							{
								// Same extraction as for next; a part containing both 'next' and
								// 'prev' is recorded as next only, because that test runs first.
								string val = p.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim().Trim(new[] { '<', '>' });
								if (!HtmlLinkParser.IsValidSrcOrHref(val) || IsEmptyOrRelative(val))
								{
									continue;
								}

								var uri = GetUriWithoutFragment(crawledPage, val);
								if (this._configuration.IsStagingSite && this._configuration.RewriteStagingCanonicalUrls)
								{
									// Rewrite just to fix for comparison only - will do CN rewrite later on
									uri = UriUtilities.Create(baseUri.Scheme + "://" + baseUri.Authority + uri.PathAndQuery);
								}

								ParsedUri parsedUri = new ParsedUri
								{
									Source = UriSource.CanonicalPreviousHTTPHeader,
									Uri = uri
								};
								if (parsedUri.Uri != null)
								{
									parsedUris.Add(parsedUri);
								}
							}
							// hreflang alternate links
							// Take into account link rel="alternate" media="only screen" hreflang="en-CA" etc.
							else if (this._configuration.InternationalAnalysis && p.IndexOf("hreflang", StringComparison.OrdinalIgnoreCase) > -1)
							{
								var hreflangLinkParts = p.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
								var val = string.Empty;
								ParsedUri parsedUri = new ParsedUri
								{
									Source = UriSource.HreflangHTTPHeader
								};
								for (int idx = 0; idx < hreflangLinkParts.Length; idx++)
								{
									var hreflangLinkPart = hreflangLinkParts[idx];
									// Segments with '=' that do not start with '<' are treated as
									// parameters, and the remaining segments are treated as the
									// address. For example, "hreflang=en-CA" splits into "hreflang"
									// and "en-CA".
									if (hreflangLinkPart.IndexOf("=", StringComparison.InvariantCultureIgnoreCase) > -1 &&
									    !hreflangLinkPart.Trim().StartsWith("<"))
									{
										var keyVal = hreflangLinkPart.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
										// A segment such as 'hreflang=' splits into a single piece
										// and leaves the language unset.
										if (keyVal.Length > 1)
										{
											if (keyVal[0]?.Trim().ToUpperInvariant() == "HREFLANG")
											{
												parsedUri.ExpectedLanguage = keyVal[1].Trim().ToLower();
											}
										}
									}
									else
									{
										val = hreflangLinkPart.Trim().TrimStart('<').TrimEnd('>');
										if (HtmlLinkParser.IsValidSrcOrHref(val) && !IsEmptyOrRelative(val))
										{
											parsedUri.Uri = GetUriWithoutFragment(crawledPage, val);
										}
									}
								}
								// An entry needs both an absolute address and a language; if
								// several address segments appear, the last valid one wins.
								if (parsedUri.Uri != null && parsedUri.ExpectedLanguage.IsNotNullOrEmpty())
								{
									parsedUris.Add(parsedUri);
								}
							}
							else if (!this._configuration.DontCrawlAlternateUrls && p.IndexOf("alternate", StringComparison.OrdinalIgnoreCase) > -1 && p.IndexOf("media", StringComparison.OrdinalIgnoreCase) > -1)
							{
								// Mobile alternates in following format:
								// "<http://m.example.com/page1>; rel="alternate"; media="only screen and (max-width: 640px)", <http://.example.com/dresses?page=2>; rel="alternate") }
								var mediaPageLinksSplitByComma = p.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

								foreach (var mediaPageLink in mediaPageLinksSplitByComma)
								{
									var linkSplitBySquare = mediaPageLink.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
									for (int j = 0; j < linkSplitBySquare.Length; j++)
									{
										string variation = linkSplitBySquare[j].Trim();
										// Only segments wrapped in angle brackets are addresses;
										// rel and media segments are skipped here, and each
										// address found is added as its own entry.
										if (!variation.StartsWith("<") || !variation.EndsWith(">"))
										{
											continue;
										}

										var val = linkSplitBySquare[j].Trim().TrimStart('<').TrimEnd('>');
										if (HtmlLinkParser.IsValidSrcOrHref(val) && !IsEmptyOrRelative(val))
										{
											ParsedUri parsedUri = new ParsedUri
											{
												Source = UriSource.AlternateHTTPHeader,
												Uri = GetUriWithoutFragment(crawledPage, val)
											};

											if (parsedUri.Uri != null)
											{
												parsedUris.Add(parsedUri);
											}
										}
									}
								}
							}
						}
						// Stops scanning headers after the first LINK header that has a value, so
						// any further Link headers are not read.
						break;
					}
				}
			}

			#endregion

			// AMP links
			if (this._configuration.CrawlAmpUrls)
			{
				// AMP canonicals as HtmlLink elements
				var ampHtmlLinks = linksResponse.Where(e => this.HasAmpHtmlPointingToDifferentUrl(e, crawledPage)).Select(e => e.Attributes["href"]);
				// AMP hrefs come from the response DOM and are added without a null check; the
				// filter at the end removes any null Uri.
				foreach (var ampHtmlLink in ampHtmlLinks)
				{
					if (HtmlLinkParser.IsValidSrcOrHref(ampHtmlLink) && !IsEmptyOrRelative(ampHtmlLink))
					{
						var parsedUri = new ParsedUri
						{
							Source = UriSource.AMP_HTML_Link,
							Uri = GetUriWithoutFragment(crawledPage, ampHtmlLink)
						};
						parsedUris.Add(parsedUri);
					}
				}
			}

			#region Process link tags for canonical, next, prev and alternate (hreflang) URLs

			// Response and rendered - canonical
			if (!this._configuration.DontCrawlCanonicalUrls)
			{
				// Canonical tags are read from the response DOM only, so a canonical present only
				// in the rendered DOM is not picked up here.
				var canonicalLinks = linksResponse.Where(e => this.HasRelCanonicalPointingToDifferentUrl(e, crawledPage)).Select(e => e.Attributes["href"]);
				foreach (var canonicalLink in canonicalLinks)
				{
					if (HtmlLinkParser.IsValidSrcOrHref(canonicalLink) && !IsEmptyOrRelative(canonicalLink))
					{
						var uri = GetUriWithoutFragment(crawledPage, canonicalLink);
						if (this._configuration.IsStagingSite && this._configuration.RewriteStagingCanonicalUrls)
						{
							// Rewrite just to fix for comparison only - will do CN rewrite later on
							uri = UriUtilities.Create(baseUri.Scheme + "://" + baseUri.Authority + uri.PathAndQuery);
						}

						var parsedUri = new ParsedUri
						{
							Source = UriSource.CanonicalLink,
							Uri = uri
						};
						parsedUris.Add(parsedUri);
					}
				}
				// Rel next/prev can potentially point at things OTHER than documents
				var previousLinks =
					links
						.Where(e => this.HasRelPreviousPointingToDifferentUrl(e, crawledPage)).Select(e => e.Attributes["href"]);
				// Prev and next tags sit inside the canonical flag check, so they are read only
				// when canonical crawling is enabled, and they come from the rendered DOM.
				foreach (var previousLink in previousLinks)
				{
					if (HtmlLinkParser.IsValidSrcOrHref(previousLink) && !IsEmptyOrRelative(previousLink))
					{
						var uri = GetUriWithoutFragment(crawledPage, previousLink);
						if (this._configuration.IsStagingSite && this._configuration.RewriteStagingCanonicalUrls)
						{
							// Rewrite just to fix for comparison only - will do CN rewrite later on
							uri = UriUtilities.Create(baseUri.Scheme + "://" + baseUri.Authority + uri.PathAndQuery);
						}

						var parsedUri = new ParsedUri
						{
							Source = UriSource.CanonicalPreviousLink,
							Uri = uri
						};
						parsedUris.Add(parsedUri);
					}
				}
				var nextLinks = links.Where(e => this.HasRelNextPointingToDifferentUrl(e, crawledPage)).Select(e => e.Attributes["href"]);
				foreach (var nextLink in nextLinks)
				{
					if (HtmlLinkParser.IsValidSrcOrHref(nextLink) && !IsEmptyOrRelative(nextLink))
					{
						var uri = GetUriWithoutFragment(crawledPage, nextLink);
						if (this._configuration.IsStagingSite && this._configuration.RewriteStagingCanonicalUrls)
						{
							// Rewrite just to fix for comparison only - will do CN rewrite later on
							uri = UriUtilities.Create(baseUri.Scheme + "://" + baseUri.Authority + uri.PathAndQuery);
						}

						var parsedUri = new ParsedUri
						{
							Source = UriSource.CanonicalNextLink,
							Uri = uri
						};
						parsedUris.Add(parsedUri);
					}
				}
			}

			// These are the media-based alternates without an hreflang attribute. Hreflang
			// alternates are handled in the next block, so no tag is counted in both.
			if (!this._configuration.DontCrawlAlternateUrls)
			{
				var alternateLinks = links.Where(e => this.HasRelAlternativePointingToDifferentUrl(e, crawledPage)).Select(e => e.Attributes["href"]);
				foreach (var alternateLink in alternateLinks)
				{
					if (HtmlLinkParser.IsValidSrcOrHref(alternateLink) && !IsEmptyOrRelative(alternateLink))
					{
						var parsedUri = new ParsedUri
						{
							Source = UriSource.AlternateLink,
							Uri = GetUriWithoutFragment(crawledPage, alternateLink)
						};
						parsedUris.Add(parsedUri);
					}
				}
			}

			// hreflang
			if (this._configuration.InternationalAnalysis)
			{
				// ExpectedLanguage is copied as written, without the lower-casing applied to
				// header values.
				var hreflangLinks = links.Where(e => this.HasRelHreflangPointingToDifferentUrl(e, crawledPage)).Select(e => new { Href = e.Attributes["href"], Hreflang = e.Attributes["hreflang"] });
				foreach (var item in hreflangLinks)
				{
					if (HtmlLinkParser.IsValidSrcOrHref(item.Href) && !IsEmptyOrRelative(item.Href))
					{
						var parsedUri = new ParsedUri
						{
							Source = UriSource.HreflangLink,
							Uri = GetUriWithoutFragment(crawledPage, item.Href),
							ExpectedLanguage = item.Hreflang
						};
						parsedUris.Add(parsedUri);
					}
				}
			}

			#endregion

			// Drops entries whose Uri is null, which the tag-based paths above do not check before
			// adding.
			return parsedUris.Where(p => p.Uri != null);
		}

		protected override IEnumerable<ParsedUri> GetIFrameValues(CrawledPage crawledPage, Uri baseUri)
		{
			// The media, script, style and plugin overrides all return empty lists, so this parser
			// yields only anchors, the related link URLs above and the base href.
			return new List<ParsedUri>();
		}

		protected override IEnumerable<ParsedUri> GetVideoValues(CrawledPage crawledPage, Uri baseUri)
		{
			return new List<ParsedUri>();
		}

		protected override IEnumerable<ParsedUri> GetImageValues(CrawledPage crawledPage, Uri baseUri)
		{
			return new List<ParsedUri>();
		}

		protected override IEnumerable<ParsedUri> GetCssValues(CrawledPage crawledPage, Uri baseUri)
		{
			return new List<ParsedUri>();
		}

		protected override IEnumerable<ParsedUri> GetJavaScriptValues(CrawledPage crawledPage, Uri baseUri)
		{
			return new List<ParsedUri>();
		}

		protected override IEnumerable<ParsedUri> GetAudioValues(CrawledPage crawledPage, Uri baseUri)
		{
			return new List<ParsedUri>();
		}

		protected override IEnumerable<ParsedUri> GetPictureValues(CrawledPage crawledPage, Uri baseUri)
		{
			return new List<ParsedUri>();
		}

		protected override IEnumerable<ParsedUri> GetPluginValues(CrawledPage crawledPage, Uri baseUri)
		{
			return new List<ParsedUri>();
		}

		protected override string GetBaseHrefValue(CrawledPage crawledPage)
		{
			// The base href is taken from the rendered DOM, not the raw response.
			return crawledPage.RenderedDom.BaseHref();
		}

		protected virtual bool HasRel(CsQuery.IDomObject e)
		{
			// Whitespace-only rel values count as missing.
			return e.HasAttribute("rel") && !string.IsNullOrWhiteSpace(e.GetAttribute("rel"));
		}

		protected virtual bool HasHref(CsQuery.IDomObject e)
		{
			return e.HasAttribute("href") && !string.IsNullOrWhiteSpace(e.GetAttribute("href"));
		}

		protected virtual bool HasAmpHtmlPointingToDifferentUrl(CsQuery.IDomObject e, CrawledPage crawledPage)
		{
			// The rel value must equal amphtml exactly, ignoring case; a multi-token rel such as
			// 'amphtml alternate' does not match.
			if (string.Equals(e.Attributes["rel"], "amphtml", StringComparison.OrdinalIgnoreCase))
			{
				var uri = this.GetUriWithoutFragment(crawledPage, e.GetAttribute("href"));

				// An ordinal comparison of full URLs keeps self-references out: an amphtml href
				// resolving to the page's own URL returns false.
				return !string.Equals(uri.ToFullUrl(), crawledPage.Uri.ToFullUrl(), StringComparison.Ordinal);
			}
			return false;
		}

		protected virtual bool HasRelPreviousPointingToDifferentUrl(CsQuery.IDomObject e, CrawledPage crawledPage)
		{
			// Only a rel of exactly 'prev' matches, so rel='previous' is not treated as a previous
			// link.
			if (string.Equals(e.Attributes["rel"], "prev", StringComparison.OrdinalIgnoreCase))
			{
				var uri = this.GetUriWithoutFragment(crawledPage, e.GetAttribute("href"));

				return !string.Equals(uri.ToFullUrl(), crawledPage.Uri.ToFullUrl(), StringComparison.Ordinal);
			}
			return false;
		}

		protected virtual bool HasRelNextPointingToDifferentUrl(CsQuery.IDomObject e, CrawledPage crawledPage)
		{
			if (string.Equals(e.Attributes["rel"], "next", StringComparison.OrdinalIgnoreCase))
			{
				var uri = this.GetUriWithoutFragment(crawledPage, e.GetAttribute("href"));

				return !string.Equals(uri.ToFullUrl(), crawledPage.Uri.ToFullUrl(), StringComparison.Ordinal);
			}
			return false;
		}

		protected virtual bool HasRelAlternativePointingToDifferentUrl(CsQuery.IDomObject e, CrawledPage crawledPage)
		{
			// Matches mobile-style alternates: rel alternate with a media attribute and no
			// hreflang attribute at all.
			if (string.Equals(e.Attributes["rel"], "alternate", StringComparison.OrdinalIgnoreCase) && !e.HasAttribute("hreflang") && e.HasAttribute("media"))
			{
				var uri = this.GetUriWithoutFragment(crawledPage, e.GetAttribute("href"));

				return !string.Equals(uri.ToFullUrl(), crawledPage.Uri.ToFullUrl(), StringComparison.Ordinal);
			}
			return false;
		}

		protected virtual bool HasRelHreflangPointingToDifferentUrl(CsQuery.IDomObject e, CrawledPage crawledPage)
		{
			// A blank hreflang value disqualifies the tag here, and the media-alternate check
			// above rejects it too because the attribute exists.
			if (string.Equals(e.GetAttribute("rel"), "alternate", StringComparison.OrdinalIgnoreCase) && e.HasAttribute("hreflang") &&
				!string.IsNullOrWhiteSpace(e.Attributes["hreflang"]))
			{
				var uri = this.GetUriWithoutFragment(crawledPage, e.GetAttribute("href"));

				return !string.Equals(uri.ToFullUrl(), crawledPage.Uri.ToFullUrl(), StringComparison.Ordinal);
			}
			return false;
		}

		protected virtual bool HasRelStyleSheet(CsQuery.IDomObject e, string orginalUrl)
		{
			return e.HasAttribute("rel") && string.Equals(e.GetAttribute("rel"), "stylesheet", StringComparison.OrdinalIgnoreCase);
		}

		protected virtual bool HasRelIcon(CsQuery.IDomObject e, string orginalUrl)
		{
			// Substring match, so 'shortcut icon' and 'apple-touch-icon' both qualify.
			return e.HasAttribute("rel") && e.GetAttribute("rel").IndexOf("icon", StringComparison.OrdinalIgnoreCase) > -1;
		}

		protected virtual bool HasRelNoFollow(CsQuery.IDomObject e)
		{
			// A rel containing nofollow, sponsored or ugc anywhere, compared without regard to
			// case, counts as no-follow.
			return e.HasAttribute("rel") && (e.GetAttribute("rel").IndexOf("nofollow", StringComparison.OrdinalIgnoreCase) > -1 || e.GetAttribute("rel").IndexOf("sponsored", StringComparison.OrdinalIgnoreCase) > -1 || e.GetAttribute("rel").IndexOf("ugc", StringComparison.OrdinalIgnoreCase) > -1);
		}
	}
}
