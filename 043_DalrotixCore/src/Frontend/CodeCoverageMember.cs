namespace Dalrotix.Core.Frontend
{
    /// <summary>
    /// A URL whose content an owner entity's checks report on, persisted as its URL hash reference rather than the URL.
    /// </summary>
    public sealed class CodeCoverageMember
    {
        /// <summary>
        /// Stored as an int; its values are defined by the code that writes members.
        /// </summary>
        public int Kind { get; set; }

        public long EntityUrlHash { get; set; }

        public long MemberUrlHash { get; set; }
    }
}
