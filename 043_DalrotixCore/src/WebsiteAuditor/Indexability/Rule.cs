namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    /// <summary>
    /// Representation of a rule inside user agent section of robots.txt file.
    /// </summary>
    internal abstract class Rule
    {
        /// <summary>
        /// Order records where the rule sits in the file, counted from 1, for rules that must keep
        /// source order.
        /// </summary>
        public Rule(string userAgent, int order)
        {
            this.UserAgent = userAgent;
            this.Order = order;
        }

        public string UserAgent { get; private set; }

        public int Order { get; private set; }
    }
}
