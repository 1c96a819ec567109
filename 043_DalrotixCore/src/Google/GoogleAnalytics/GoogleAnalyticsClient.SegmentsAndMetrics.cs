/*
 * Gathers Google Analytics segments and the metric choices offered for a view. FetchSegments reads
 * the management segments endpoint through Get and maps each returned item to a segment.
 * FetchMetrics starts from the groups returned by BuildMetrics. It then appends a "Conversions"
 * group only when FetchGoalMetrics, which builds goal metric codes from the result of FetchGoals,
 * yields any metrics.
 */
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using System.Collections.Generic;
namespace Dalrotix.Core.Google.GoogleAnalytics;

public partial class GoogleAnalyticsClient : IGoogleAnalyticsClient {

    public List<GoogleAnalyticsSegment> FetchSegments() {
        dynamic? response = Get("https://www.googleapis.com/analytics/v3/management/segments");
        List<GoogleAnalyticsSegment> list = new List<GoogleAnalyticsSegment>();
        // An empty list, not null, is returned when the response is missing, has no entries or has
        // no items, so callers can always iterate the result.
        if (response == null || response.Count == 0 || response.items == null) {
            return list;
        }

        foreach (dynamic item in response.items) {
            // Only the exact type "BUILT_IN" becomes "Standard"; every other type value is
            // labelled "Custom".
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
        List<GoogleAnalyticsMetricsGroup> metricGroups = BuildMetrics();
        List<GoogleAnalyticsMetric> goalMetrics = FetchGoalMetrics(accountId, profileId, webPropertyId);
        // An empty goal list means the view has no goals, so no empty "Conversions" group is added
        // and the base groups are returned unchanged.
        if (goalMetrics.Count == 0) {
            return metricGroups;
        }

        GoogleAnalyticsMetricsGroup conversionsGroup = new GoogleAnalyticsMetricsGroup {
            Title = "Conversions",
            Items = goalMetrics
        };
        metricGroups.Add(conversionsGroup);
        return metricGroups;
    }

    internal List<GoogleAnalyticsMetric> FetchGoalMetrics(int accountId, int profileId, string webPropertyId) {
        List<GoogleAnalyticsGoal> goals = FetchGoals(accountId, profileId, webPropertyId);
        List<GoogleAnalyticsMetric> metrics = new List<GoogleAnalyticsMetric>();
        if (goals.Count == 0) {
            return metrics;
        }

        // Three aggregate metrics covering all goals come first, followed by three per goal. For
        // example, two goals give 3 + 2 × 3 = 9 metrics, all in the "Goal Conversions" group.
        GoogleAnalyticsMetric goalCompletionsAll = new GoogleAnalyticsMetric();
        goalCompletionsAll.Code = "ga:goalCompletionsAll";
        goalCompletionsAll.Name = "Goal Completion";
        goalCompletionsAll.Group = "Goal Conversions";
        metrics.Add(goalCompletionsAll);
        GoogleAnalyticsMetric goalValueAll = new GoogleAnalyticsMetric();
        goalValueAll.Code = "ga:goalValueAll";
        goalValueAll.Name = "Goal Value";
        goalValueAll.Group = "Goal Conversions";
        metrics.Add(goalValueAll);
        GoogleAnalyticsMetric goalConversionRateAll = new GoogleAnalyticsMetric();
        goalConversionRateAll.Code = "ga:goalConversionRateAll";
        goalConversionRateAll.Name = "Goal Conversion Rate";
        goalConversionRateAll.Group = "Goal Conversions";
        metrics.Add(goalConversionRateAll);
        for (int i = 0; i < goals.Count; i++) {
            GoogleAnalyticsGoal goal = goals[i];
            GoogleAnalyticsMetric goalCompletions = new GoogleAnalyticsMetric();
            // Per-goal codes embed the goal Id. An Id of 5 yields ga:goal5Completions,
            // ga:goal5Value and ga:goal5ConversionRate, and each display name pairs the goal's
            // name with that Id.
            goalCompletions.Code = $"ga:goal{goal.Id}Completions";
            goalCompletions.Name = $"{goal.Name} (Goal {goal.Id} Completions)";
            goalCompletions.Group = "Goal Conversions";
            metrics.Add(goalCompletions);
            GoogleAnalyticsMetric goalValue = new GoogleAnalyticsMetric();
            goalValue.Code = $"ga:goal{goal.Id}Value";
            goalValue.Name = $"{goal.Name} (Goal {goal.Id} Value)";
            goalValue.Group = "Goal Conversions";
            metrics.Add(goalValue);
            GoogleAnalyticsMetric goalConversionRate = new GoogleAnalyticsMetric();
            goalConversionRate.Code = $"ga:goal{goal.Id}ConversionRate";
            goalConversionRate.Name = $"{goal.Name} (Goal {goal.Id} Conversion Rate)";
            goalConversionRate.Group = "Goal Conversions";
            metrics.Add(goalConversionRate);
        }

        return metrics;
    }
}
