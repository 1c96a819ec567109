/*
 * Describes the stored record for one fetched resource as read-write properties: its URL, HTTP
 * response details, meta and robots data, readability scores and element counts. Nullable members
 * can stay null when a value was not obtained. The non-nullable members default to zero or false.
 */
namespace Dalrotix.Core.Content
{
    internal interface IContent
    {
        // default properties
        int Id { get; set; }

        /// <summary>
        /// This flag and IsContenFinished are two separate booleans rather than one state value, so
        /// callers must keep them consistent themselves.
        /// </summary>
        bool IsContenProcessing { get; set; }

        bool IsContenFinished { get; set; }

        // Url //
        string Url { get; set; }

        /// <summary>
        /// Nullable here, unlike the non-nullable long UrlHash in IOnPageAnalyzerResults.
        /// </summary>
        long? UrlHash { get; set; }

        // Http //
        int? HttpStatus { get; set; }

        string ContentType { get; set; }

        string Charset { get; set; }

        string Encoding { get; set; }

        bool Skipped { get; set; }

        bool? Disavowed { get; set; }

        int? OriginalHttpStatus { get; set; }

        int? TotalLinks { get; set; }

        long? ContentLength { get; set; }

        // meta
        string Title { get; set; }

        string Header1 { get; set; }

        string Description { get; set; }

        string IabCategopry { get; set; }
        
        /// <summary>
        /// Keywords use ten fixed slots rather than a collection, so unused slots stay null.
        /// </summary>
        string KeywordWord1 { get; set; }

        string KeywordWord2 { get; set; }

        string KeywordWord3 { get; set; }

        string KeywordWord4 { get; set; }

        string KeywordWord5 { get; set; }

        string KeywordWord6 { get; set; }

        string KeywordWord7 { get; set; }

        string KeywordWord8 { get; set; }

        string KeywordWord9 { get; set; }

        string KeywordWord10 { get; set; }

        string Author { get; set; }

        string AuthorUrl { get; set; }

        bool? RobotsFileAllowed { get; set; }

        string RobotsMeta { get; set; }

        bool? RobotsNoindex { get; set; }

        bool? RobotsNofollow { get; set; }

        string RobotsHeader { get; set; }
        
        string CanonicalInHeader { get; set; }

        string CanonicalOnPage { get; set; }

        // content
        decimal AverageGradeLevel { get; set; }

        string ReadingTime { get; set; }

        int? ReadingAge { get; set; }
        
        decimal? ColemanLiauIndex { get; set; }

        decimal? FleschKincaidReadingEaseScore { get; set; }

        decimal? FleschKincaidGradeLevel { get; set;  }

        decimal? DaleChall { get; set; }

        decimal? GunningFogScore { get; set; }

        decimal? SmogIndex { get;  set; }

        /// <summary>
        /// The score and the label are separate: SentimentScore is an int and Sentiment is a
        /// string, not this namespace's Sentiment enum.
        /// </summary>
        int? SentimentScore { get; set; }

        string Sentiment { get; set; }

        /// <summary>
        /// HtmlBytes, TextBytes and HtmlTextRatio are non-nullable decimals, so they read 0 rather
        /// than null until they are set.
        /// </summary>
        decimal HtmlBytes { get; set; }

        decimal TextBytes { get; set; }

        decimal HtmlTextRatio { get; set; }

        int? WordCount { get; set; }

        int? HeaderCount { get; set; }

        int? ParagraphCount { get; set; }

        int? SentenceCount { get; set; }

        string Hash { get; set; }
        
        /// <summary>
        /// Images, ImagesWithAlt and ImagesWithoutAlt are independent nullable ints, so nothing
        /// here forces the two parts to add up to the total.
        /// </summary>
        int? Images { get; set; }

        int? ImagesWithAlt { get; set; }

        int? ImagesWithoutAlt { get; set; }

        int? Videos { get; set; }
    }
}
