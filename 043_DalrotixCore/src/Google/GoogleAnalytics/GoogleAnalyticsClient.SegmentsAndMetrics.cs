using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using System.Collections.Generic;
namespace Dalrotix.Core.Google.GoogleAnalytics;

public partial class GoogleAnalyticsClient : IGoogleAnalyticsClient {

    public List<GoogleAnalyticsSegment> FetchSegments() {
        dynamic? response = Get("https://www.googleapis.com/analytics/v3/management/segments");
        List<GoogleAnalyticsSegment> list = new List<GoogleAnalyticsSegment>();
        // A null or empty response yields an empty list, never null; callers can iterate without a
        // null check.
        if (response == null || response.Count == 0 || response.items == null) {
            return list;
        }

        foreach (dynamic item in response.items) {
            GoogleAnalyticsSegment googleAnalyticsSegment = new GoogleAnalyticsSegment {
                SegmentId = item.segmentId,
                Name = item.name,
                Type = (item.type.Equals("BUILT_IN") ? "Standard" : "Custom")
            };
            list.Add(googleAnalyticsSegment);
        }

        return list;
    }

    public List<GoogleAnalyticsMetricsGroup> FetchMetrics(int accountId, int profileId, string webPropertyId) {
        List<GoogleAnalyticsMetricsGroup> list = BuildMetrics();
        List<GoogleAnalyticsMetric> list2 = FetchGoalMetrics(accountId, profileId, webPropertyId);
        // Without goals the conversions group is left out entirely rather than added with no
        // items.
        if (list2.Count == 0) {
            return list;
        }

        GoogleAnalyticsMetricsGroup item = new GoogleAnalyticsMetricsGroup {
            Title = "Conversions",
            Items = list2
        };
        list.Add(item);
        return list;
    }

    internal List<GoogleAnalyticsMetric> FetchGoalMetrics(int accountId, int profileId, string webPropertyId) {
        List<GoogleAnalyticsGoal> list = FetchGoals(accountId, profileId, webPropertyId);
        List<GoogleAnalyticsMetric> list2 = new List<GoogleAnalyticsMetric>();
        // With no goals even the overall goal metrics are omitted, so an empty list here means "no
        // conversions group".
        if (list.Count == 0) {
            return list2;
        }

        // The three all-goal totals always come first, ahead of the per-goal metrics.
        GoogleAnalyticsMetric googleAnalyticsMetric = new GoogleAnalyticsMetric();
        googleAnalyticsMetric.Code = "ga:goalCompletionsAll";
        googleAnalyticsMetric.Name = "Goal Completion";
        googleAnalyticsMetric.Group = "Goal Conversions";
        list2.Add(googleAnalyticsMetric);
        GoogleAnalyticsMetric googleAnalyticsMetric2 = new GoogleAnalyticsMetric();
        googleAnalyticsMetric2.Code = "ga:goalValueAll";
        googleAnalyticsMetric2.Name = "Goal Value";
        googleAnalyticsMetric2.Group = "Goal Conversions";
        list2.Add(googleAnalyticsMetric2);
        GoogleAnalyticsMetric googleAnalyticsMetric3 = new GoogleAnalyticsMetric();
        googleAnalyticsMetric3.Code = "ga:goalConversionRateAll";
        googleAnalyticsMetric3.Name = "Goal Conversion Rate";
        googleAnalyticsMetric3.Group = "Goal Conversions";
        list2.Add(googleAnalyticsMetric3);
        // Each goal adds three metrics, so n goals give 3 + 3n items; for example, 2 goals give 9.
        for (int i = 0; i < list.Count; i++) {
            GoogleAnalyticsGoal googleAnalyticsGoal = list[i];
            GoogleAnalyticsMetric googleAnalyticsMetric4 = new GoogleAnalyticsMetric();
            // The goal Id is embedded directly in the metric code, so goal 4 becomes
            // "ga:goal4Completions".
            googleAnalyticsMetric4.Code = $"ga:goal{googleAnalyticsGoal.Id}Completions";
            // The display name keeps the goal's own name and adds the Id, so two goals with the
            // same name stay distinguishable.
            googleAnalyticsMetric4.Name = $"{googleAnalyticsGoal.Name} (Goal {googleAnalyticsGoal.Id} Completions)";
            googleAnalyticsMetric4.Group = "Goal Conversions";
            list2.Add(googleAnalyticsMetric4);
            GoogleAnalyticsMetric googleAnalyticsMetric5 = new GoogleAnalyticsMetric();
            googleAnalyticsMetric5.Code = $"ga:goal{googleAnalyticsGoal.Id}Value";
            googleAnalyticsMetric5.Name = $"{googleAnalyticsGoal.Name} (Goal {googleAnalyticsGoal.Id} Value)";
            googleAnalyticsMetric5.Group = "Goal Conversions";
            list2.Add(googleAnalyticsMetric5);
            GoogleAnalyticsMetric googleAnalyticsMetric6 = new GoogleAnalyticsMetric();
            googleAnalyticsMetric6.Code = $"ga:goal{googleAnalyticsGoal.Id}ConversionRate";
            googleAnalyticsMetric6.Name = $"{googleAnalyticsGoal.Name} (Goal {googleAnalyticsGoal.Id} Conversion Rate)";
            googleAnalyticsMetric6.Group = "Goal Conversions";
            list2.Add(googleAnalyticsMetric6);
        }

        return list2;
    }
}
