/*
 * Builds a path rule from an AcceptLanguage by copying its code and making its UrlPattern start
 * with a slash, so "en" becomes "/en" while null or empty stays unchanged.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Crawler
{
    class UrlPatternRule
    {
        public string  Path { get; private set; }
        
        public string  LanguageCode { get; private set; }

        public UrlPatternRule(AcceptLanguage language)
        {
            Path = language.UrlPattern;
            if (!string.IsNullOrEmpty(Path) && !Path.StartsWith("/"))
                Path = $"/{Path}";
            LanguageCode = language.Code;
        }
        
       
    }
}
