/*
 * Holds one scheduler record linked to a website audit by WebsiteAuditId: its repeat interval,
 * next and last creation times, status and any error text. SchedulerService.CreateScheduledAudit
 * fills one in and stores it.
 */
using System;

namespace Dalrotix.Core.Scheduling
{
    class ScheduledAudit
    {
        public long Id { get; set; }
        public long WebsiteAuditId { get; set; }
        public string WebsiteAuditName { get; set; }
        public string WebsiteAuditUrl { get; set; }
        public Interval Interval { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime? NextRun { get; set; }
        public DateTime? LastCreated { get; set; }
        public DateTime Created { get; set; }
        public SchedulerStatus Status { get; set; }
    }
}
