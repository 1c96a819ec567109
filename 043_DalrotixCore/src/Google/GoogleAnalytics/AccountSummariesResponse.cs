/*
 * One page of account summaries and the token for requesting the next page.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics;

public class AccountSummariesResponse
{
    public List<AccountSummary> AccountSummaries {get; set;}

    public string NextPageToken { get; set; }
}
