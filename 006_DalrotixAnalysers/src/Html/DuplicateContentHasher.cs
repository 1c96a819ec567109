/*
 * Produces the fingerprints used to compare pages: a hash of the extracted text, the hash of the
 * HTML source and, when similar-content analysis is enabled and the page is long enough, a MinHash
 * signature built from word tokens. The options and a single MinHash tokeniser are fixed at
 * construction and reused for every page.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Serilog;
using Dalrotix.Analysers.Html.DuplicateContent;
using Dalrotix.Common;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.TextExtraction;
using Dalrotix.WebsiteAuditor.Contracts;

namespace Dalrotix.Analysers.Html;

public sealed class DuplicateContentHasherOptions
{
    public bool AnalyserDuplicateContent { get; set; }
    public bool AnalyserSimilarContent { get; set; }
}

public sealed class DuplicateContentHasher
{
    /// <summary>
    /// Pages at or below this many content words get no MinHash: 150 words produce no signature,
    /// 151 words produce one.
    /// </summary>
    const int WordCountToTriggerDuplicateContent = 150;
    const string LoremIpsum = "Lorem ipsum";

    readonly ILogger _logger;
    readonly DuplicateContentHasherOptions _options;
    readonly MinHashWordTokeniser _minHashTokeniser;

    public DuplicateContentHasher(ILogger logger, DuplicateContentHasherOptions options)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(options);

        _logger = logger;
        _options = options;
        _minHashTokeniser = new MinHashWordTokeniser(_logger);
    }

    DuplicateContentHashes Hash(
        TextExtractorResults textExtractorResults, IQueryableHtmlDocument htmlDocument)
    {
        var result = new DuplicateContentHashes();

        if (_options.AnalyserSimilarContent)
        {
            var wordCount = textExtractorResults.TotalContentWords;
            if (wordCount > 0 && wordCount > WordCountToTriggerDuplicateContent)
            {
                var wordTokenIds = _minHashTokeniser.GetWordTokenIds(textExtractorResults.Text);
                result.MinHash =
                    MinHashGenerator.Instance.GetMinHashSignaturesAsString(wordTokenIds);
            }
        }

        // Both hashes are set whatever the options, so exact-duplicate comparison still works when
        // MinHash is skipped.
        result.ContentHash = textExtractorResults.Text.Hash();
        result.HtmlHash = htmlDocument.Document.Source.Hash;

        return result;
    }
}
