namespace Dalrotix.Core.Http
{
    /// <summary>
    /// The numeric values may be persisted, so existing values should not be renumbered.
    /// </summary>
    public enum ContentType
    {
        Unknown = 0,
        HTML = 1,      // Not provided? https://developer.mozilla.org/en-US/docs/Web/HTTP/MIME_types/Common_types
        Image = 2,     // image/jpg etc
        SVG = 3,       // image/svg+xml
        CSS = 4,       // css
        Video = 5,     // video/mp4 etc
        Plugin = 6,
        Javascript = 7,// application/javascript https://developer.mozilla.org/en-US/docs/Web/HTTP/Basics_of_HTTP/MIME_types
        PDF = 8,       // application/pdf
        Zip = 9,       // application/zip
        Json = 10,     // application/json
        XML = 11,      // application/xml
        Excel = 12,    // application/vnd.ms-excel & application/vnd.openxmlformats-officedocument.spreadsheetml.sheet
        Word = 13,     // application/msword & application/vnd.openxmlformats-officedocument.wordprocessingml.document
        Text = 14,     // text/plain
        RichText = 15, // application/richtext
        Audio = 16,    // audio/aac etc
        Powerpoint = 17,   // application/vnd.ms-powerpoint & application/vnd.openxmlformats-officedocument.presentationml.presentation
        Book = 18,     // application/vnd.amazon.ebook or application/epub+zip
        Font = 19,     // application/x-font-ttf font/ttf etc
        Download = 20, // Generic download "Force Download" == application/force-download
        OpenDocument = 21, // application/vnd.odt
        Graphviz = 22,  // application/vnd.graphviz
        CommaSeperatedValues = 23, // text/csv
        TabSeperatedValues = 24,   // text/tab-separated-values
        Calendar = 25,  // text/calendar
        LayoutImage = 26, // When using the new layout engine, we want to try and store the images so that we can use as a source image.
        AMP = 27, // AMP HTML
        /// <summary>
        /// None is distinct from Unknown. None means not crawled, while Unknown means the type
        /// could not be determined.
        /// </summary>
        None = 28, // None i.e. not crawled
    }
}
