/*
 * Plain data holder for an operation outcome: success flag, error text, dry-run flag and affected
 * row count.
 */
namespace Dalrotix.Core.Data
{
    public class FixResults
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public bool DryRun { get; set; }
        public int AffectedRows { get; set; }
        public string TicketRef { get; set; }
    }
}
