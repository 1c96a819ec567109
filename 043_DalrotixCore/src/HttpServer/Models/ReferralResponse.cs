/*
 * Response listing referral records with sent and activated counts; each record holds referrer and
 * referree user ids, contact details, status text, a unique id and a license id.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.HttpServer.Models;

public class ReferralResponse
{
    public IEnumerable<Referral> Referrals { get; set; }

    public int Sent { get; set; }

    public int Activated { get; set; }
}

public class Referral
{
    public int Id { get; set; }
    public int ReferrerUserId { get; set; }
    public int ReferreeUserId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string EmailAddress { get; set; }
    public string Status { get; set; }
    public string StatusDescription { get; set; }
    public string UniqueId { get; set; }
    /// <summary>
    /// The three timestamps are nullable, so each may be absent independently of the others.
    /// </summary>
    public DateTime? DateCreated { get; set; }
    public DateTime? DateActivated { get; set; }
    public DateTime? DateSent { get; set; }
    public int SubscriptionLicenseId { get; set; }
}
