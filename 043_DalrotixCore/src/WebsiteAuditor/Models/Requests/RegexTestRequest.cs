/*
 * Holds input text, a regex pattern string and a group name string.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
    public class RegexTestRequest
    {
        public string Text { get; set; }

        public string Regex { get; set; }

        public string Group { get; set; }
    }
}
