/*
 * Assigns each crawled page a template name and a numeric template key so that pages sharing a
 * layout can be grouped. Classify returns a fixed homepage result for root URLs. Otherwise it
 * hashes a CSS selector of the detected content element, or falls back to
 * BuildTemplateHashWithCssPath and then BuildTemplateHashUsingDomElements. The CMS and custom
 * classifiers prepared by BuildClassifiers then choose a name, whose hash is added to the number.
 * Until BuildClassifiers has run, no classifier is consulted and pages keep the default name.
 * StageProbe, when set, is told the label of each stage as it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.HtmlTemplates.Classifiers;
using Dalrotix.Core.RegularExpressions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Css;
using Dalrotix.HtmlParser.Dom;
using Dalrotix.HtmlParser.TextExtraction;
using ZLinq;

namespace Dalrotix.Core.HtmlTemplates;

public sealed class HtmlTemplateClassifier
{
	/// <summary>
	/// Hash of "Homepage", computed once in the constructor and reused for every root-URL result.
	/// </summary>
	private readonly int _homePageTemplateNumber;

	private readonly List<CustomClassifier.TemplateSelectors> _customTemplateSelectors;

	private readonly List<string> _cmsPlatforms;

	/// <summary>
	/// Stays null until BuildClassifiers runs. BuildTemplateHashUsingDomElements also reads it to
	/// decide how path segments are written.
	/// </summary>
	private List<IClassifier> _classifiers;
    /// <summary>
    /// Optional callback that receives a stage label after each step; when it is null, nothing is
    /// reported.
    /// </summary>
    internal Action<string> StageProbe;
    
    /// <summary>
    /// Matches one digit and is used to strip digits from ids and class names, so "post-12" and
    /// "post-345" both reduce to "post-".
    /// </summary>
    private static readonly Regex Number = new(@"\d", RegexOptions.Compiled, RegexHelper.DefaultTimeout);

    public const string UnclassifiedTemplateName = "Unclassified";

	public const string NotClassifiedTemplateName = "Not Classified";

	public const string DefaultTemplateName = "Template";

	/// <summary>
	/// Returned by the DOM-element fallback when no anchor element is found or when building the
	/// path throws.
	/// </summary>
	public const int DefaultTemplateNumber = -999999999;

	public const int NotClassifiedTemplateNumber = -999999998;

	public HtmlTemplateClassifier(WebsiteAuditCrawl websiteAuditCrawl)
	{
		// The settings selectors are converted once here. A non-empty result makes
		// BuildClassifiers append a CustomClassifier.
		_customTemplateSelectors = CustomClassifier.CreateTemplateSelectors(websiteAuditCrawl.Settings.TemplateSelectors);
		_cmsPlatforms = websiteAuditCrawl.Settings.CmsPlatforms;
		_homePageTemplateNumber = StringHasher.IntHash("Homepage");
	}

	public static void Init()
	{
	}

	/// <summary>
	/// Replaces any earlier list on each call. The custom classifier goes last, so it only matters
	/// when no CMS classifier returned a name other than "Template".
	/// </summary>
	public void BuildClassifiers()
	{
		_classifiers = GetClassifier();
		if (_customTemplateSelectors is { Count: > 0 })
		{
			CustomClassifier customClassifier = new CustomClassifier(_customTemplateSelectors);
			_classifiers.Add(customClassifier);
		}
	}

	public HtmlTemplateClassifierResult Classify(CrawledPage crawledPage, string htmlLanguage)
	{
		Uri uri = crawledPage.Uri;
		// "/" and queries such as "/?page=2" count as the homepage. This is checked before the
		// DOM, so such pages get a result even without a rendered DOM.
		if (string.Equals(uri.PathAndQuery, "/", StringComparison.Ordinal) || uri.PathAndQuery.StartsWith("/?", StringComparison.Ordinal))
		{
			return new HtmlTemplateClassifierResult
			{
				Name = "Homepage",
				TemplateNumber = _homePageTemplateNumber
			};
		}
		// Pages with no rendered DOM produce null rather than a result, and callers have to handle
		// that.
		if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
		{
			return null;
		}
		IQueryableHtmlDocument renderedDom = crawledPage.RenderedDom;
		string name = "Template";
		int templateNumber;
		IElement contentElement = HtmlContentElementExtractor.GetContentElement(renderedDom.Body);
		StageProbe?.Invoke("content-element-extract");
		// The content element is hashed with its attributes but without inline styles.
		if (contentElement != null)
		{
			CssSelectorBuilder cssSelectorBuilder = new CssSelectorBuilder(contentElement, includeInlineStyle: false, includeAttributes: true);
			templateNumber = cssSelectorBuilder.BuildHash();
			StageProbe?.Invoke("css-hash(content-element)");
		}
		else
		{
			templateNumber = BuildTemplateHashWithCssPath(renderedDom, htmlLanguage);
		}
		// With no classifiers, the raw structural hash is returned and no name hash is added. The
		// same page therefore gets a different number than it would with classifiers configured.
		if (_classifiers == null || _classifiers.Count == 0)
		{
			return new HtmlTemplateClassifierResult
			{
				Name = name,
				TemplateNumber = templateNumber
			};
		}
		// The first classifier returning a non-empty name other than "Template" wins. A "Template"
		// answer is kept but scanning continues, and null or empty answers are ignored.
		foreach (IClassifier classifier in _classifiers)
		{
			string text = classifier.Classify(uri, renderedDom);
			StageProbe?.Invoke(classifier.GetType().Name);
			if (!string.IsNullOrEmpty(text))
			{
				name = text;
				if (!string.Equals(name, "Template", StringComparison.Ordinal))
				{
					break;
				}
			}
		}
		// Adding the name hash keeps pages with the same structure but different names under
		// different numbers.
		templateNumber += StringHasher.IntHash(name);
		StageProbe?.Invoke("name-int-hash");
		return new HtmlTemplateClassifierResult
		{
			Name = name,
			TemplateNumber = templateNumber
		};
	}

	/// <summary>
	/// Platform names are matched ordinally and case-sensitively, so "wordpress" adds nothing. The
	/// list order is fixed here, whatever the order in the settings.
	/// </summary>
	private List<IClassifier> GetClassifier()
	{
		List<IClassifier> list = new List<IClassifier>();
		if (_cmsPlatforms == null || _cmsPlatforms.Count == 0)
		{
			return list;
		}
		if (_cmsPlatforms.Any((string c) => string.Equals(c, "WordPress", StringComparison.Ordinal)))
		{
			list.Add(new WordPressClassifier());
		}
		if (_cmsPlatforms.Any((string c) => string.Equals(c, "Magento 2", StringComparison.Ordinal)))
		{
			list.Add(new MagentoClassifier());
		}
		if (_cmsPlatforms.Any((string c) => string.Equals(c, "WooCommerce", StringComparison.Ordinal)))
		{
			list.Add(new WooCommerceClassifier());
		}
		if (_cmsPlatforms.Any((string c) => string.Equals(c, "Wix", StringComparison.Ordinal)))
		{
			list.Add(new WixClassifier());
		}
		if (_cmsPlatforms.Any((string c) => string.Equals(c, "Shopify", StringComparison.Ordinal)))
		{
			list.Add(new ShopifyClassifier());
		}
		if (_cmsPlatforms.Any((string c) => string.Equals(c, "PrestaShop", StringComparison.Ordinal)))
		{
			list.Add(new PrestaShopClassifier());
		}
		if (_cmsPlatforms.Any((string c) => string.Equals(c, "BigCommerce", StringComparison.Ordinal)))
		{
			list.Add(new BigCommerceClassifier());
		}
		if (_cmsPlatforms.Any((string c) => string.Equals(c, "Ghost", StringComparison.Ordinal)))
		{
			list.Add(new GhostClassifier());
		}
		return list;
	}

	/// <summary>
	/// Tries three tiers in turn: the first h1, h2 or article inside a content/main container, then
	/// the first h1 of the page, then the DOM-path hash.
	/// </summary>
	private int BuildTemplateHashWithCssPath(IQueryableHtmlDocument dom, string htmlLanguage)
	{
		IElement mainDomElement = null;
		// Matches "content" or "main" anywhere in a class or id, ignoring case, and the candidates
		// are scanned in the order returned.
		IHtmlCollection<IElement> htmlCollection = dom.QuerySelectorAll("[class*='content' i],[id*='content' i],[class*='main' i],[id*='main' i]");
		StageProbe?.Invoke("fb:content-elements-query");
		IHtmlCollection<IElement> htmlCollection2;
		if (htmlCollection.Length > 0)
		{
			foreach (IElement item in htmlCollection)
			{
				// Skips containers that have header, footer, navigation, search, filter or
				// side-like descendants.
				if (ExcludeDomElementBasedOnClassNameOrId(item))
				{
					continue;
				}
				if (!string.IsNullOrEmpty(item.ClassName) && (item.ClassName.Contains("header", StringComparison.InvariantCultureIgnoreCase) || item.ClassName.Contains("footer", StringComparison.InvariantCultureIgnoreCase)))
				{
					continue;
				}
				// An h1 is accepted only if a sibling looks like text content. Otherwise the same
				// container is tried for an h2, then an article, before moving to the next
				// container.
				mainDomElement = item.QuerySelectorAll("h1").FirstOrDefault();
				if (mainDomElement != null && HasTextElementSiblings(mainDomElement))
				{
					break;
				}
				mainDomElement = item.QuerySelectorAll("h2").FirstOrDefault();
				if (mainDomElement != null && !ExcludeDomElementBasedOnClassNameOrId(mainDomElement))
				{
					break;
				}
				mainDomElement = item.QuerySelectorAll("article").FirstOrDefault();
				if (mainDomElement != null && !ExcludeDomElementBasedOnClassNameOrId(mainDomElement))
				{
					break;
				}
			}
			StageProbe?.Invoke("fb:candidate-scan");
			if (mainDomElement != null)
			{
				CssSelectorBuilder cssSelectorBuilder = new CssSelectorBuilder(mainDomElement, includeInlineStyle: false, includeAttributes: true);
				int result = cssSelectorBuilder.BuildHash();
				StageProbe?.Invoke("fb:css-hash(main-element)");
				return result;
			}
		}
		// Reached when no container qualified, including when no content/main elements exist at
		// all.
		htmlCollection2 = dom.QuerySelectorAll("h1");
		StageProbe?.Invoke("fb:h1-query");
		if (htmlCollection2.Length > 0)
		{
			mainDomElement = htmlCollection2.FirstOrDefault();
			if (mainDomElement != null)
			{
				CssSelectorBuilder cssSelectorBuilder2 = new CssSelectorBuilder(mainDomElement, false, true, true);
				int result2 = cssSelectorBuilder2.BuildHash();
				StageProbe?.Invoke("fb:css-hash(h1)");
				return result2;
			}
		}
		int result3 = BuildTemplateHashUsingDomElements(dom, htmlLanguage);
		StageProbe?.Invoke("fb:dom-elements-hash");
		return result3;
	}

	/// <summary>
	/// Checks every child of the element's parent, including the element itself. The match is on a
	/// substring of the node name, so SPAN or SUP also satisfy "p".
	/// </summary>
	private static bool HasTextElementSiblings(IElement mainDomElement)
	{
		IHtmlCollection<IElement> htmlCollection = mainDomElement?.ParentElement?.Children;
		if (htmlCollection == null || htmlCollection.Length == 0)
		{
			return false;
		}
		return htmlCollection.AsValueEnumerable().Any((IElement e) => e.NodeName.Contains("p", StringComparison.InvariantCultureIgnoreCase) || e.NodeName.Contains("h2", StringComparison.InvariantCultureIgnoreCase) || e.NodeName.Contains("h3", StringComparison.InvariantCultureIgnoreCase) || e.NodeName.Contains("h4", StringComparison.InvariantCultureIgnoreCase));
	}

	/// <summary>
	/// Examines only the descendants, not the element itself. An element with a non-empty class is
	/// judged by its class alone, and its id is not checked. "side" also matches names such as
	/// "aside" or "sidebar".
	/// </summary>
	private static bool ExcludeDomElementBasedOnClassNameOrId(IElement mainDomElement)
	{
		return mainDomElement.GetDescendantElements().AsValueEnumerable().Any(delegate(IElement e)
		{
			if (string.IsNullOrEmpty(e.ClassName))
			{
				return !string.IsNullOrEmpty(e.Id) && (e.Id.Contains("header", StringComparison.InvariantCultureIgnoreCase) || e.Id.Contains("footer", StringComparison.InvariantCultureIgnoreCase) || e.Id.Contains("search", StringComparison.InvariantCultureIgnoreCase) || e.Id.Contains("filter", StringComparison.InvariantCultureIgnoreCase) || e.Id.Contains("menu", StringComparison.InvariantCultureIgnoreCase) || e.Id.Contains("side", StringComparison.InvariantCultureIgnoreCase) || e.Id.Contains("nav", StringComparison.InvariantCultureIgnoreCase));
			}
			return e.ClassName.Contains("header", StringComparison.InvariantCultureIgnoreCase) || e.ClassName.Contains("footer", StringComparison.InvariantCultureIgnoreCase) || e.ClassName.Contains("search", StringComparison.InvariantCultureIgnoreCase) || e.ClassName.Contains("filter", StringComparison.InvariantCultureIgnoreCase) || e.ClassName.Contains("menu", StringComparison.InvariantCultureIgnoreCase) || e.ClassName.Contains("side", StringComparison.InvariantCultureIgnoreCase) || e.ClassName.Contains("nav", StringComparison.InvariantCultureIgnoreCase);
		});
	}

	/// <summary>
	/// Picks an anchor element in priority order (h1, h2, header, a header-named element, article,
	/// main) and hashes a path built from it and its ancestors.
	/// </summary>
	private int BuildTemplateHashUsingDomElements(IQueryableHtmlDocument dom, string htmlLanguage)
	{
		IEnumerable<IElement> enumerable = null;
		IElement element = null;
		IHtmlCollection<IElement> htmlCollection = dom.QuerySelectorAll("h1");
		if (htmlCollection.Length > 0)
		{
			element = htmlCollection.FirstOrDefault();
			enumerable = element?.GetAncestors();
		}
		if (enumerable == null)
		{
			IHtmlCollection<IElement> htmlCollection2 = dom.QuerySelectorAll("h2");
			if (htmlCollection2.Length > 0)
			{
				element = htmlCollection2[0];
				enumerable = element.GetAncestors();
			}
			if (enumerable == null)
			{
				IHtmlCollection<IElement> htmlCollection3 = dom.QuerySelectorAll("header");
				if (htmlCollection3.Length > 0)
				{
					element = htmlCollection3[0];
					enumerable = element.GetAncestors();
				}
				if (enumerable == null)
				{
					IHtmlCollection<IElement> htmlCollection4 = dom.QuerySelectorAll("[class*='header' i],[id*='header' i]");
					if (htmlCollection4.Length > 0)
					{
						// Walks the header-named matches from last to first and takes the first
						// one that is not a generic container tag.
						foreach (IElement item in htmlCollection4.Reverse())
						{
							if (!string.Equals(item.NodeName, "div", StringComparison.Ordinal) && !string.Equals(item.NodeName, "ul", StringComparison.Ordinal) && !string.Equals(item.NodeName, "li", StringComparison.Ordinal) && !string.Equals(item.NodeName, "section", StringComparison.Ordinal) && !string.Equals(item.NodeName, "article", StringComparison.Ordinal) && !string.Equals(item.NodeName, "main", StringComparison.Ordinal))
							{
								element = item;
								enumerable = item.GetAncestors();
								break;
							}
						}
					}
					if (enumerable == null)
					{
						IHtmlCollection<IElement> htmlCollection5 = dom.QuerySelectorAll("article");
						if (htmlCollection5.Length > 0)
						{
							element = htmlCollection5[0];
							enumerable = element.GetAncestors();
						}
						if (enumerable == null)
						{
							IHtmlCollection<IElement> htmlCollection6 = dom.QuerySelectorAll("main");
							if (htmlCollection6.Length > 0)
							{
								element = htmlCollection6[0];
								enumerable = element.GetAncestors();
							}
						}
					}
				}
			}
		}
		if (enumerable == null)
		{
			return DefaultTemplateNumber;
		}
		// Whether classifiers exist changes how each segment is written, so the same page hashes
		// differently depending on the configured platforms.
		bool hasClassifiers = _classifiers != null && _classifiers.Count > 0;
		StringBuilder stringBuilder = ObjectPools.StringBuilderPool.Get();
		try
		{
			// A language prefix such as "en-" keeps identical structures in different languages
			// under different numbers.
			if (htmlLanguage.IsNotNullOrEmpty())
			{
				stringBuilder.Append(htmlLanguage);
				stringBuilder.Append('-');
			}
			AppendPathData(stringBuilder, element, hasClassifiers);
			foreach (IElement ancestor in enumerable)
			{
				// The walk stops at the html element, so the root never contributes a segment.
				if (string.Equals(ancestor.NodeName, "html", StringComparison.OrdinalIgnoreCase))
				{
					break;
				}
				AppendPathData(stringBuilder, ancestor, hasClassifiers);
			}
			return StringHasher.IntHash(stringBuilder.ToString().AsSpan());
		}
		catch
		{
			return DefaultTemplateNumber;
		}
		finally
		{
			// The pooled builder is returned after ToString has already copied its contents.
			Dalrotix.Core.ObjectPools.Return(stringBuilder);
		}
	}

	/// <summary>
	/// For a div with id "post-12" and class "entry big", the segment is "div-post--entry-" without
	/// classifiers and "div-entry-" with them.
	/// </summary>
	private static void AppendPathData(StringBuilder pathBuilder, IElement element, bool hasClassifiers)
	{
		pathBuilder.Append(element.NodeName);
		string attribute = element.GetAttribute("id");
		// Without classifiers, the digit-stripped id and the first class are both appended.
		if (!hasClassifiers)
		{
			if (!string.IsNullOrEmpty(attribute))
			{
				pathBuilder.Append('-');
				pathBuilder.Append(Number.Replace(attribute, string.Empty));
			}
			if (!string.IsNullOrEmpty(element.ClassName))
			{
				pathBuilder.Append('-');
				string firstClass = element.ClassName?.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
				if (!string.IsNullOrEmpty(firstClass))
				{
					firstClass = Number.Replace(firstClass, string.Empty);
					pathBuilder.Append(firstClass);
					pathBuilder.Append('-');
				}
			}
			return;
		}
		// With classifiers, the first class is preferred and the id is used only when the class
		// yields nothing. For a whitespace-only class, the '-' is still appended before falling
		// through to the id.
		if (!string.IsNullOrEmpty(element.ClassName))
		{
			pathBuilder.Append('-');
			string firstClass = element.ClassName?.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
			if (!string.IsNullOrEmpty(firstClass))
			{
				firstClass = Number.Replace(firstClass, string.Empty);
				pathBuilder.Append(firstClass);
				pathBuilder.Append('-');
				return;
			}
		}
		if (!string.IsNullOrEmpty(attribute))
		{
			pathBuilder.Append('-');
			pathBuilder.Append(Number.Replace(attribute, string.Empty));
		}
	}
}
