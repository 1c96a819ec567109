using Dalrotix.Analysers.Html.DuplicateContent;
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Text;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.HtmlParser.TextExtraction;

using System.Text.RegularExpressions;

namespace Dalrotix.Analysers.Html;

/// <summary>
/// Runs every page analysis in a fixed order and folds failures into the results object, so a
/// single bad page never throws out of Analyse or AnalyseBasic.
/// </summary>
public sealed class HtmlDocumentAnalyser : IHtmlDocumentAnalyser
{
	internal const string AnalyseFailedTemplate = "Error extracting text from HTML document {Url}";

	internal const string DuplicateContentHashesFailedTemplate = "Error generating duplicate content hashes for {Url}";

	internal const string GoogleTagManagerCodesFailedTemplate = "Error parsing Google Analytics and Tag Manager codes for {Url}";

	/// <summary>
	/// The lookbehind demands a quote, backtick or equals sign right before the code, and the
	/// lookahead a quote, backtick, ampersand or end of input right after it. A code inside a
	/// longer word such as xG-ABCDEFGH is not matched.
	/// </summary>
	private static readonly Regex GoogleAnalytics4Code = new("(?<=[='\"`])G-[A-Z0-9]{8,12}(?=[\"'`&]|$)", RegexOptions.Compiled);

	/// <summary>
	/// Same boundary rules as the GA4 pattern. The body after the GTM- prefix must be 6 to 10
	/// uppercase letters or digits, so gtm-abc123 in lower case never matches.
	/// </summary>
	private static readonly Regex GoogleTagManagerCode = new("(?<=[='\"`])GTM-[A-Z0-9]{6,10}(?=[\"'`&]|$)", RegexOptions.Compiled);

	private readonly Serilog.ILogger _logger;
	private readonly Analysers.Html.HtmlDocumentAnalyserOptions _options;
	private readonly RepeatedEventLog _repeatedEvents;
	private readonly MinHashWordTokeniser _minHashTokeniser;
	private HeadAnalyser _headAnalyser;
	private ImageElementAnalyser _imageAltTextAnalyser;
	private TextAnalyser _textAnalyser;
	private TextExtractor _textExtractor;
	private SpellingChecker _spellingChecker;
	private ReadabilityAnalyser _readabilityAnalyser;

	public Analysers.Html.HtmlDocumentAnalyserOptions Options
	{
		get { return _options; }
	}

	/// <summary>
	/// Every sub-analyser is built once here from the options, so changing options after
	/// construction has no effect on them. The spell analyser stays null when its check is off,
	/// and the image analyser when both its check and SEO data are off.
	/// </summary>
	public HtmlDocumentAnalyser(Serilog.ILogger logger, HtmlDocumentAnalyserOptions options, RepeatedEventLog repeatedEvents = null)
	{
		ArgumentNullException.ThrowIfNull(logger);
		ArgumentNullException.ThrowIfNull(options);
		_logger = logger.ForContext(GetType());
		_options = options;
		_repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
		// A null repeatedEvents becomes RepeatedEventLog.None, so the catch blocks can call
		// ShouldLog without a null check.
		_minHashTokeniser = new MinHashWordTokeniser(_logger, _repeatedEvents);
		InitHeadAnalyser();
		InitImageAltTextAnalyser();
		InitTextAnalyser();
		InitTextExtractor();
		InitReadabilityAnalyser();
		InitSpellChecker();
	}

	/// <summary>
	/// Optional tracing hook, invoked after each analysis phase. Takes the name of the phase just completed. When a phase throws an exception, it IS NOT invoked. CPU profile attribution only.
	/// </summary>
	internal Action<string> StepCompleted { get; set; }

	/// <summary>
	/// Analyses the document in great detail, for example text extraction, image and duplicate content analysis. This
	/// performs analysis of a <seealso cref="IHtmlDocument" /> that has been loaded. This may also be actively rendered
	/// or the HTML response only.
	/// </summary>
	/// <param name="htmlDocument">The document.</param>
	/// <returns>HTML document analyser results.</returns>
	public HtmlDocumentAnalyserResults Analyse(IQueryableHtmlDocument htmlDocument)
	{
		ArgumentNullException.ThrowIfNull(htmlDocument);

		var results = new HtmlDocumentAnalyserResults();

		try
		{
			// Must run before the empty check below. An empty head or body ends the analysis early
			// with InvalidHtml and HasError set.
			GetHeadAndBody(htmlDocument, results);

			StepCompleted?.Invoke("headAndBody");

			if (results.EmptyHead || results.EmptyBody)
			{
				results.InvalidHtml = true;
				results.HasError = true;
				return results;
			}

			// Read here because the spell checker later takes its language from the document as
			// well.
			results.Lang = htmlDocument.Lang;

			results.HeadAnalyserResults = _headAnalyser?.Analyse(htmlDocument);

			StepCompleted?.Invoke("headAnalyser");
			// Runs before text extraction and outside CheckSeoData, so tag codes are found even on
			// pages whose text extraction fails.
			GetGoogleTagManagerCodes(results, htmlDocument);
			StepCompleted?.Invoke("googleTagManager");

			results.TextExtractorResults = _textExtractor?.ExtractText(htmlDocument);

			StepCompleted?.Invoke("textExtractor");

			// Without extracted text, the text, readability, duplicate, image, pagination and
			// spell steps are all skipped, and HasError stays false.
			if (results.TextExtractorResults == null)
			{
				_logger.Warning("Text extraction failed for {Url}", htmlDocument.Uri);
				return results;
			}

			if (_options.CheckSeoData)
			{
				results.TextAnalyserResults = _textAnalyser?.Analyse(results.TextExtractorResults, htmlDocument.Uri);

				StepCompleted?.Invoke("textAnalyser");

				// Readability only runs inside CheckSeoData. Unlike the other analysers it is
				// called without a null check; it is always built in the constructor.
				if (_options.CheckReadability)
				{
					results.ReadabilityAnalyserResults = _readabilityAnalyser.Analyse(results.TextExtractorResults, htmlDocument);

					StepCompleted?.Invoke("readability");
				}

				if (_options.CheckDuplicateContent)
				{
					// Must follow the text analyser, because the Header1 hash reads
					// TextAnalyserResults.
					results.DuplicateContentHashes = GenerateDuplicateContentHashes(results, htmlDocument);
					StepCompleted?.Invoke("duplicateContentHashes");
				}

				if (_options.CheckImageAltText)
				{
					results.ImageAnalyserResults = _imageAltTextAnalyser?.Analyse(htmlDocument);

					StepCompleted?.Invoke("imageAltText");
				}
			}

			GetPagination(results, htmlDocument);

			StepCompleted?.Invoke("pagination");

			if (_options.CheckSpellings && _spellingChecker != null)
			{
				// Falls back to reading title and description from the document when the head
				// analyser gave no value.
				results.SpellCheckResults = _spellingChecker.Check(new SpellCheckerDocument
				{
					LanguageCode = htmlDocument.Lang,
					Title = results.HeadAnalyserResults?.Title ?? htmlDocument.Title(),
					MetaDescription = results.HeadAnalyserResults?.MetaDescription ?? htmlDocument.Meta("description", "content"),
					Text = results.TextExtractorResults.Text
				});
			}
		}
		catch (Exception ex)
		{
			// We don't care about this particular exception, but we don't want to halt analysis.
			results.HasError = true;
			results.Error = ex.Message;

			if (_repeatedEvents.ShouldLog(_logger, AnalyseFailedTemplate, ex))
			{
				_logger.Warning(ex, AnalyseFailedTemplate, htmlDocument.Uri);
			}
		}

		return results;
	}

	/// <summary>
	/// NOTE, THIS IS JUST FOR RESPONSE ANALYSIS - DON'T USE FOR ACTIVE RENDER!! NO SEO DATA IS ANALYSED
	/// This performs analysis of a <seealso cref="IHtmlDocument" /> that has been loaded, with a very limited scope and
	/// only to facilitate non-indexable status and response only analysis. This may also be actively rendered or the HTML
	/// response only.
	/// </summary>
	/// <param name="htmlDocument">The document.</param>
	/// <returns>HTML document analyser results.</returns>
	public HtmlDocumentAnalyserResults AnalyseBasic(IQueryableHtmlDocument htmlDocument)
	{
		return AnalyseBasic(htmlDocument, false);
	}


	/// <summary>
	/// NOTE, THIS IS JUST FOR RESPONSE ANALYSIS - DON'T USE FOR ACTIVE RENDER!! NO SEO DATA IS ANALYSED
	/// This performs analysis of a <seealso cref="IHtmlDocument" /> that has been loaded, with a very limited scope and
	/// only to facilitate non-indexable status and response only analysis. This may also be actively rendered or the HTML
	/// response only.
	/// </summary>
	/// <param name="htmlDocument">The document.</param>
	/// <param name="countsOnly">Whether to count text and images only.</param>
	/// <returns>HTML document analyser results.</returns>
	public HtmlDocumentAnalyserResults AnalyseBasic(IQueryableHtmlDocument htmlDocument, bool countsOnly)
	{
		ArgumentNullException.ThrowIfNull(htmlDocument);

		var results = new HtmlDocumentAnalyserResults();

		try
		{
			// Nothing ever sets EmptyBody on this path, so the early return below never fires
			// unless GetHeadAndBody is added before it.
			results.HeadAnalyserResults = _headAnalyser?.AnalyseBasic(htmlDocument);

			StepCompleted?.Invoke("basic.headAnalyser");

			if (results.EmptyBody)
			{
				// don't need any more - may just be redirect any case
				return results;
			}

			results.TextExtractorResults = _textExtractor?.ExtractText(htmlDocument, countsOnly);

			StepCompleted?.Invoke("basic.textExtractor");

			if (results.TextExtractorResults == null)
			{
				_logger.Warning("Text extraction failed for basic response analysis of {Url}", htmlDocument.Uri);
				return results;
			}

			if (_options.CheckSeoData)
			{
				results.TextAnalyserResults = _textAnalyser?.Analyse(results.TextExtractorResults, htmlDocument.Uri);

				StepCompleted?.Invoke("basic.textAnalyser");

				// With countsOnly set, images are skipped and only text counts are produced.
				if (!countsOnly)
				{
					// This needed if we want simple images count.
					results.ImageAnalyserResults = _imageAltTextAnalyser?.Analyse(htmlDocument);

					StepCompleted?.Invoke("basic.imageAltText");
				}
			}
		}
		catch (Exception ex)
		{
			// We don't care about this particular exception, but we don't want to halt analysis.
			results.HasError = true;
			results.Error = ex.Message;

			if (_repeatedEvents.ShouldLog(_logger, AnalyseFailedTemplate, ex))
			{
				_logger.Warning(ex, AnalyseFailedTemplate, htmlDocument.Uri);
			}
		}

		return results;
	}

	private static void GetHeadAndBody(IQueryableHtmlDocument htmlDocument, HtmlDocumentAnalyserResults results)
	{
		// A missing head or body gives false for the empty flag. Only an element present with zero
		// child nodes counts as empty.
		var head = htmlDocument.Head ?? HeadExtensions.Head(htmlDocument);
		results.EmptyHead = head != null && head.ChildNodes.Length == 0;

		var body = htmlDocument.Body ?? DocumentExtensions.Body(htmlDocument);
		results.EmptyBody = body != null && body.ChildNodes.Length == 0;
	}

	private static void GetPagination(HtmlDocumentAnalyserResults results, IQueryableHtmlDocument htmlDocument)
	{
		var candidates = htmlDocument.FindPaginationCandidates();
		results.ContainPaginationHtmlElement = candidates.Count > 0;
		// The candidate list is only searched for links when at least one candidate exists.
		results.ContainPaginationHtmlElementWithLinks = candidates.Count > 0 && candidates.HasPaginationWithLinks();
		results.ContainPaginationCanonical = htmlDocument.HasNextPrevPagination();
	}

	private DuplicateContentHashes GenerateDuplicateContentHashes(HtmlDocumentAnalyserResults results, IQueryableHtmlDocument htmlDocument)
	{
		var hashes = new DuplicateContentHashes();

		try
		{
			// Body and MinHash hashes need at least 150 content words. A short page gets no body
			// hash, so it is never grouped as a duplicate, but title, description, H1 and HTML
			// hashes are still set below.
			if (results.TextExtractorResults?.Text != null && results.TextExtractorResults.Text.Count > 0 && results.TextExtractorResults.TotalContentWords >= 150)
			{
				// Let's not read the text and check the body hash if there isn't any text.
				// Did not include length check, because URLs can be included in the text and can
				// cause hash discrepencies, when URLs are extracted from the text.
				if (results.TextExtractorResults.Text.Count > 0)
				{
					hashes.BodyHash = results.TextExtractorResults.Text.Hash();
				}

				// MinHash signatures are only built when CheckSimilarContent is also on. Exact
				// duplicates use BodyHash alone.
				if (_options.CheckSimilarContent)
				{
					var wordIds = _minHashTokeniser.GetWordTokenIds(results.TextExtractorResults.Text);
					hashes.MinHash = MinHashGenerator.Instance.GetMinHashSignaturesAsString(wordIds);
				}
			}

			if (!string.IsNullOrEmpty(results.HeadAnalyserResults?.Title))
			{
				hashes.TitleHash = StringHasher.Hash(results.HeadAnalyserResults?.Title);
			}

			if (!string.IsNullOrEmpty(results.HeadAnalyserResults?.MetaDescription))
			{
				hashes.MetaDescriptionHash = StringHasher.Hash(results.HeadAnalyserResults?.MetaDescription);
			}

			if (!string.IsNullOrEmpty(results.TextAnalyserResults?.Header1))
			{
				hashes.Header1Hash = StringHasher.Hash(results.TextAnalyserResults?.Header1);
			}

			// Hashes the raw source span, so any change to the markup gives a different HtmlHash
			// even when the text is the same.
			hashes.HtmlHash = htmlDocument?.Document?.Source is { } source ? StringHasher.Hash(source.Memory.Span) : null;
		}
		catch (Exception ex)
		{
			// The error is only logged here. Hashes set before the failure are kept and returned.
			if (_repeatedEvents.ShouldLog(_logger, DuplicateContentHashesFailedTemplate, ex))
			{
				_logger.Warning(ex, DuplicateContentHashesFailedTemplate, htmlDocument.Uri);
			}
		}

		return hashes;
	}

	private void GetGoogleTagManagerCodes(HtmlDocumentAnalyserResults results, IQueryableHtmlDocument htmlDocument)
	{
		try
		{
			// Codes keep the order they first appear in, so the first and second entries below are
			// the earliest distinct codes in the source.
			var googleAnalyticsCodes = new List<string>(5);
			var googleTagManagerCodes = new List<string>(5);

			var source = htmlDocument.Document.Source;

			ExtractGoogleAnalyticsAndTagManagerCodes(source.Memory.Span, googleAnalyticsCodes, googleTagManagerCodes);

			AddGoogleAnalyticsAndTagManagerResults(results, googleTagManagerCodes, googleAnalyticsCodes);
		}
		catch (Exception ex)
		{
			if (_repeatedEvents.ShouldLog(_logger, GoogleTagManagerCodesFailedTemplate, ex))
			{
				_logger.Warning(ex, GoogleTagManagerCodesFailedTemplate, htmlDocument.Uri);
			}
		}
	}

	/// <summary>
	/// Only the first two distinct codes are kept, but the count covers every distinct code found.
	/// For example, three GTM codes give Count 3 with First and Second set.
	/// </summary>
	private static void AddGoogleAnalyticsAndTagManagerResults(
		HtmlDocumentAnalyserResults results,
		List<string> googleTagManagerCodes,
		List<string> googleAnalyticsCodes)
	{
		if (googleTagManagerCodes.Count > 0)
		{
			results.GoogleTagManagerCode = googleTagManagerCodes[0];
			results.GoogleTagManagerCodeCount = googleTagManagerCodes.Count;

			if (googleTagManagerCodes.Count > 1)
			{
				results.GoogleTagManagerCodeSecond = googleTagManagerCodes[1];
			}
		}

		if (googleAnalyticsCodes.Count > 0)
		{
			results.GoogleAnalyticsCode = googleAnalyticsCodes[0];
			results.GoogleAnalyticsCodeCount = googleAnalyticsCodes.Count;

			if (googleAnalyticsCodes.Count > 1)
			{
				results.GoogleAnalyticsCodeSecond = googleAnalyticsCodes[1];
			}
		}
	}

	/// <summary>
	/// Helper to extract GA and GTM codes from a ReadOnlySpan.
	/// </summary>
	/// <param name="textToSearch">The text content to search.</param>
	/// <param name="googleAnalyticsCodes">Set of found GA Codes.</param>
	/// <param name="googleTagManagerCodes">Set of found GTM Codes.</param>
	internal static void ExtractGoogleAnalyticsAndTagManagerCodes(ReadOnlySpan<char> textToSearch, List<string> googleAnalyticsCodes, List<string> googleTagManagerCodes)
	{
		// We only allow codes that immediately follow an opening quote or equals, so `"` `'` `` ` `` `=`
		// And also immediately precede a closing quote, ampersand or end of string, so `"` `'` `` ` `` `&`
		foreach (var match in GoogleAnalytics4Code.EnumerateMatches(textToSearch))
		{
			var result = textToSearch.Slice(match.Index, match.Length).ToString();

			// List.Contains keeps each code once. This is a linear search, fine for the handful of
			// codes a page holds.
			if (!googleAnalyticsCodes.Contains(result))
			{
				googleAnalyticsCodes.Add(result);
			}
		}

		// We only allow codes that immediately follow an opening quote or equals, so `"` `'` `` ` `` `=`
		// And also immediately precede a closing quote, ampersand or end of string, so `"` `'` `` ` `` `&`
		foreach (var match in GoogleTagManagerCode.EnumerateMatches(textToSearch))
		{
			var result = textToSearch.Slice(match.Index, match.Length).ToString();

			if (!googleTagManagerCodes.Contains(result))
			{
				googleTagManagerCodes.Add(result);
			}
		}
	}


	private void InitHeadAnalyser()
	{
		var options = new HeadAnalyserOptions();
		_headAnalyser = new HeadAnalyser(_logger, options, _repeatedEvents);
	}

	private void InitImageAltTextAnalyser()
	{
		// When the check and SEO data are both off, the analyser stays null, and the ?. calls in
		// Analyse and AnalyseBasic leave the results null.
		if (!_options.CheckImageAltText && !_options.CheckSeoData)
		{
			return;
		}

		// Alt text is always analysed once built: with it off the analyser returns null, and the
		// basic image count needs its results.
		var options = new ImageElementOptions
		{
			AnalyseAltText = true
		};

		_imageAltTextAnalyser = new ImageElementAnalyser(_logger, options, _repeatedEvents);
	}

	private void InitTextAnalyser()
	{
		var options = new TextAnalyserOptions();
		options.CheckReadability = _options.CheckReadability;
		options.Soft404Phrases = _options.Soft404Phrases;

		_textAnalyser = new TextAnalyser(_logger, options, _repeatedEvents);
	}

	private void InitTextExtractor()
	{
		var options = new TextExtractorOptions
		{
			ContentCssSelector = _options.ContentAreaCssSelector,
			ExcludedSelectors = _options.ContentAreaExclusionCssSelector?.SplitCommas()?.ToList() ?? []
		};

		_textExtractor = new TextExtractor(_logger, options, _repeatedEvents);
	}

	private void InitReadabilityAnalyser()
	{
		var options = new ReadabilityAnalyserOptions
		{
			CheckSentiment = true, // we don't have an option for this, so we'll just set it
			CheckReadingTime = true, // we don't have an option for this, so we'll just set it
			CheckKincaidReadingEase = true, // we don't have an option for this, so we'll just set it
		};

		_readabilityAnalyser = new ReadabilityAnalyser(_logger, options, _repeatedEvents);
	}

	private void InitSpellChecker()
	{
		if (!_options.CheckSpellings)
		{
			return;
		}

		// With no dictionary path, the checker stays null and Analyse skips spelling, even with
		// CheckSpellings on.
		if (string.IsNullOrEmpty(_options.SpellingDictionaryDirectoryPath))
		{
			_logger.Error("Spelling dictionary directory path is missing {Directory}", _options.SpellingDictionaryDirectoryPath);
			return;
		}

		var options = new SpellingCheckerOptions
		{
			GlobalIgnores = _options.SpellingGlobalIgnoresWords,
			UseHtmlDocumentLangForSpellings = _options.UseHtmlDocumentLangForSpellings
		};

		// A fixed language code is only set when the document language is not used. Otherwise it
		// is left unset.
		if (!_options.UseHtmlDocumentLangForSpellings)
		{
			options.LanguageCode = _options.SpellingsLanguageCode;
		}

		_spellingChecker = new SpellingChecker(_logger, options, _repeatedEvents);
	}
}
