/*
 * Holds one website audit's stored state: identity, latest crawl progress, storage paths,
 * scheduling, export credentials and Shopify signature fields. Crawl settings and pre-audit
 * results live both as objects and as serialized strings. Serialize fills the strings from the
 * objects, while DeserializeAll rebuilds the objects from non-empty strings, normalizes the user
 * agent, then clears the strings. SetNextRunDateTime moves a set scheduled date on by the
 * recurrence interval, and any date it keeps is no earlier than tomorrow.
 */
using System;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Strings;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Auditing;
using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Core.WebsiteAuditor
{
	public sealed class WebsiteAudit
	{
		public long Id { get; set; }

		public string Uuid { get; set; }
		
		public string Name { get; set; }

		public string Description { get; set; }

		public string Error { get; set; }

		public bool IsFavorite { get; set; }

		public bool Archived { get; set; }

		public bool ApiAccess { get; set; }

		public long LatestWebsiteAuditCrawlId { get; set; }
		
		public WebsiteAuditorStatus LatestStatus { get; set; }
		
		public int LatestCompletionPercentage { get; set; }
		
		public int LatestNumberOfAuditedUrls { get; set; }
		
		public int LatestNumberOfQueuedUrls { get; set; }

		public int LatestTimeTaken { get; set; }

		public string DataDirectoryPath { get; set; }

		public bool DataDirectoryPathExists { get; set; }
		
		public string FileDirectoryPath { get; set; }

		public long? DataSize { get; set; }

		public string Url { get; set; }

		public int NumberOfCrawls { get; set; }

		public DateTime? LastCrawled { get; set; }

		public WebsiteAuditCrawlSettings Settings { get; set; }

		public string SerializedSettings { get; set; }

		public PreAuditResults PreAuditResults { get; set; }

		public string SerializedPreAuditResults { get; set; }

		public bool Imported { get; set; }

		public bool Scheduled { get; set; }

		public bool ScheduledStartNow { get; set; } = true;

		public DateTime? ScheduledDateTime { get; set; }

		public RecurrentAuditInterval? ScheduledInterval { get; set; }

		public string ScheduledErrorMessage { get; set; }

        public DateTime? ScheduledLastCreated { get; set; }

        public RecurrentAuditStatus ScheduledStatus { get; set; }

		public string CustomSpellings { get; set; }

		public AwsArchiveState AwsArchiveState { get; set; }

		public string AwsDirectoryPath { get; set; }
		
		public bool S3ExportEnabled { get; set; }
		
		public string S3ExportAccessKey { get; set; }

		public string S3ExportSecretKey { get; set; }

		public string S3ExportEndpoint { get; set; }

		public string S3ExportBucket { get; set; }

		/// <summary>
		/// True if we entered signatures.
		/// </summary>
		public bool HasShopifySignatures => this.HasShopifySignatureHeaders();
		
		public string ShopifySignatureInput { get; set; } = "";

		public string ShopifySignature { get; set; } = "";

		/// <summary>
		/// Non-empty default; HasShopifySignatureHeaders does not count this exact value as an
		/// entered signature.
		/// </summary>
		public string ShopifySignatureAgent { get; set; } = "\"https://shopify.com\"";

		public string ShopifyPassword { get; set; } = "";
		
		/// <summary>
		/// If we entered signatures, and they expired, return true.
		/// </summary>
		public bool ShopifySignaturesExpired
		{
			get
			{
				// False unless signatures were entered and an expiry date is set; the date is
				// compared with local time, so an audit with signatures but no expiry date never
				// counts as expired.
				if (this.HasShopifySignatureHeaders() &&
				    this.ShopifySignatureExpiresDate is { } d &&
				    d < DateTime.Now)
				{
					return true;
				}

				return false;
			}
		}

		public DateTime? ShopifySignatureExpiresDate { get; set; }

		/// <summary>
		/// A new audit gets a fresh UUID without hyphens, plus empty settings and pre-audit
		/// results, so both objects start non-null.
		/// </summary>
		public WebsiteAudit()
		{
			this.Uuid = UuidFactory.NewNoHyphens();
			this.Settings = new WebsiteAuditCrawlSettings();
			this.PreAuditResults = new PreAuditResults();
		}

		private bool HasShopifySignatureHeaders()
		{
			// ShopifySignatureAgent starts with a non-empty default, which on its own does not
			// count as an entered signature.
			return !string.IsNullOrEmpty(this.ShopifySignature) ||
			       !string.IsNullOrEmpty(this.ShopifySignatureInput) ||
			       (!string.IsNullOrEmpty(this.ShopifySignatureAgent) &&
			        this.ShopifySignatureAgent != "\"https://shopify.com\"");
		}

		/// <summary>
		/// A null object leaves its existing serialized string untouched rather than clearing it.
		/// </summary>
		public void Serialize()
		{
			if (this.Settings != null)
			{
				this.SerializedSettings = this.Settings.Serialize();
			}

			if (this.PreAuditResults != null)
			{
				this.SerializedPreAuditResults = this.PreAuditResults.Serialize();

			}
		}

		/// <summary>
		/// Each Create receives the whole audit and runs before EmptySerializedFields clears the
		/// strings. An empty or null string keeps the current object. Returns the same instance so
		/// calls can be chained.
		/// </summary>
		public WebsiteAudit DeserializeAll()
		{
			if (this.SerializedSettings.IsNotNullOrEmpty())
			{
				this.Settings = WebsiteAuditCrawlSettings.Create(this);
			}
			
			if (this.SerializedPreAuditResults.IsNotNullOrEmpty())
			{
				this.PreAuditResults = PreAuditResults.Create(this);
			}

			// Runs after Settings is rebuilt, so the normalized agent applies to the deserialized
			// settings.
			this.FixUserAgent();
			
			this.EmptySerializedFields();
			return this;
		}

		public void FixUserAgent()
		{
			// A user agent equal to "custom" in any letter case is kept exactly as entered.
			if (this.Settings != null && !this.Settings.UserAgentString.Equals(
				    "custom",
				    StringComparison.OrdinalIgnoreCase))
			{
				var fixedUserAgent = UserAgentFixer.FixAuditUserAgent(this.Settings.UserAgentString);

				// When the fixer gives no result, a default agent is chosen: the mobile string if
				// IsMobile is set, otherwise the desktop one.
				if (fixedUserAgent == null)
				{
					this.Settings.UserAgentString = this.Settings.IsMobile
						? "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com"
						: "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
				}
				else
				{
					this.Settings.UserAgentString = fixedUserAgent;
				}
			}
		}

		public void EmptySerializedFields()
		{
			this.SerializedPreAuditResults = null;
			this.SerializedSettings = null;
		}

        public void SetNextRunDateTime()
        {
			// Without a scheduled date there is nothing to advance, and the date stays null.
			if (this.ScheduledDateTime is null) return;

			var date = this.ScheduledDateTime.Value;
			
			// No interval, or a value outside the listed ones, clears the date, so the schedule
			// does not repeat.
			if (this.ScheduledInterval is { } interval)
			{
				switch (interval)
				{
					case RecurrentAuditInterval.Quarterly:
						// AddMonths clamps to the month's last day. For example, 30 Nov plus three
						// months gives 28 or 29 Feb.
						this.ScheduledDateTime = date.AddMonths(3);
						break;
					case RecurrentAuditInterval.Monthly:
						this.ScheduledDateTime = date.AddMonths(1);
						break;
					case RecurrentAuditInterval.Fortnightly:
						this.ScheduledDateTime = date.AddDays(14);
						break;
					case RecurrentAuditInterval.Weekly:
						this.ScheduledDateTime = date.AddDays(7);
						break;
					case RecurrentAuditInterval.Daily:
						this.ScheduledDateTime = date.AddDays(1);
						break;
					default:
						this.ScheduledDateTime = null;
						break;
				}
			}
			else
			{
				this.ScheduledDateTime = null;
			}

			// A date earlier than tomorrow is moved to tomorrow.
			if (this.ScheduledDateTime < DateTime.Today.AddDays(1))
			{
				// A cleared (null) date compares as false and stays null. A moved date becomes
				// midnight tomorrow, so its time of day is dropped. For example, a daily schedule
				// last set three days ago advances to two days ago and is then moved to tomorrow
				// at 00:00.
				var today = DateTime.Today;
				this.ScheduledDateTime = today.AddDays(1);
			}
		}
    }
}
