using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Scoring;

/// <summary>
/// Per-URL Lighthouse performance scores, following Lighthouse's performance scoring model:
/// each metric (FCP, LCP, TBT, CLS, Speed Index) is scored against a log-normal distribution,
/// then combined with Lighthouse's weights into one 0–100 performance score.
/// </summary>
public static class LighthouseScore
{
  /// <summary>
  /// The pass/average/fail boundaries a metric score is clamped to.
  /// </summary>
  private const double MinPassingScore = 0.9;
  /// <summary>
  /// The largest double below 0.9, so an average score can never round up into the passing band.
  /// </summary>
  private const double MaxAverageScore = 0.8999999999999999;
  private const double MinAverageScore = 0.5;
  /// <summary>
  /// The largest double below 0.5, so a failing score stays below the average band.
  /// </summary>
  private const double MaxFailingScore = 0.49999999999999994;

  /// <summary>
  /// A metric's log-normal control points: the median and the 10th percentile.
  /// </summary>
  private readonly record struct ControlPoints(double Median, double P10);

  /// <summary>
  /// Weights are fractions of 1. TTI is listed with weight 0, so ArithmeticMean skips it.
  /// </summary>
  internal static IReadOnlyDictionary<string, double> Weights { get; } =
    new Dictionary<string, double>(StringComparer.Ordinal)
    {
      ["tbt"] = 0.30,
      ["lcp"] = 0.25,
      ["cls"] = 0.25,
      ["fcp"] = 0.10,
      ["si"] = 0.10,
      ["tti"] = 0,
    };

  /// <summary>
  /// The order the metrics are scored in before they are combined.
  /// </summary>
  private static readonly string[] MetricOrder = ["fcp", "lcp", "tbt", "cls", "si"];

  /// <summary>
  /// Speed Index estimated from FCP and LCP: the larger of FCP and the mean of FCP and LCP.
  /// </summary>
  internal static double EstimateSpeedIndex(double firstContentfulPaint, double largestContentfulPaint)
  {
    // For example, FCP 1000 and LCP 3000 give max(1000, 2000) = 2000. The estimate is never below
    // FCP.
    return Math.Max(firstContentfulPaint, (firstContentfulPaint + largestContentfulPaint) / 2);
  }

  /// <summary>
  /// Median and 10th percentile per metric, in milliseconds except CLS, which has no unit. The CLS
  /// points match the desktop table.
  /// </summary>
  private static readonly Dictionary<string, ControlPoints> MobileControlPoints =
    new(StringComparer.Ordinal)
    {
      ["cls"] = new(0.25, 0.1),
      ["fcp"] = new(3000, 1800),
      ["lcp"] = new(4000, 2500),
      ["si"] = new(5800, 3387),
      ["tbt"] = new(600, 200),
    };

  private static readonly Dictionary<string, ControlPoints> DesktopControlPoints =
    new(StringComparer.Ordinal)
    {
      ["cls"] = new(0.25, 0.1),
      ["fcp"] = new(1600, 934),
      ["lcp"] = new(2400, 1200),
      ["si"] = new(2300, 1311),
      ["tbt"] = new(350, 150),
    };

  /// <summary>
  /// Writes the per-URL Lighthouse performance score onto a <see cref="UrlResource"/>,
  /// or, when there is none, the reason it is missing.
  /// </summary>
  internal static void Apply(CrawledPage crawledPage, UrlResource urlResource, bool isMobile)
  {
    // A page with no observed LCP gets no performance score; its LCP is cleared and
    // the reason stored.
    if (crawledPage.PerformanceInsights is { LcpObserved: false })
    {
      // LCP is cleared along with the score, so a stale LCP value is not left beside a missing
      // score.
      urlResource.LargestContentfulPaint = null;
      urlResource.PerformanceScore = null;
      urlResource.PerformanceScoreMissingReason = MissingReason.NoLcp;
      return;
    }

    urlResource.PerformanceScore = Score(urlResource, isMobile);

    // A reason is stored only when no score could be computed. A computed score clears any earlier
    // reason.
    urlResource.PerformanceScoreMissingReason =
      urlResource.PerformanceScore.HasValue
        ? null
        : MissingReasonFor(crawledPage.PerformanceInsights);
  }

  private static string? MissingReasonFor(Lighthouse.Capture.PerformanceInsightsResult? insights)
  {
    // If the metrics were never read, there is no specific reason to report, so the reason stays
    // null.
    if (insights is not { MetricsRead: true })
    {
      return null;
    }

    if (insights.FirstContentfulPaintMs == null)
    {
      return MissingReason.NoFcp;
    }

    // Missing FCP takes precedence over missing TBT. When both are present but the score is still
    // null, the reason is null.
    return insights.TotalBlockingTimeMs == null ? MissingReason.NoQuietWindow : null;
  }

  internal static int? Score(UrlResource urlResource, bool isMobile)
  {
    // Speed Index needs both FCP and LCP. If either is missing, SI is null and so is the whole
    // score.
    var speedIndex =
      urlResource.FirstContentfulPaint is { } fcp && urlResource.LargestContentfulPaint is { } lcp
        ? EstimateSpeedIndex(fcp, lcp)
        : (double?)null;

    // An LCP of 0 counts as not measured and scores 0, not 1. A CLS of 0 keeps its value only when
    // ClsSum has one, so a measured zero shift scores 1.
    return Score(
      isMobile,
      urlResource.FirstContentfulPaint,
      ZeroScoresNothing(urlResource.LargestContentfulPaint),
      urlResource.TotalBlockingTime,
      urlResource.ClsSum.HasValue
        ? urlResource.CumulativeLayoutShift
        : ZeroScoresNothing(urlResource.CumulativeLayoutShift),
      speedIndex);
  }

  /// <summary>
  /// A zero value scores as nothing (positive infinity) rather than as fast.
  /// </summary>
  private static double? ZeroScoresNothing(double? value)
  {
    // Infinity takes the log-normal path to a complementary percentile of 0, which falls in the
    // failing band and clamps to 0.
    return value == 0 ? double.PositiveInfinity : value;
  }

  internal static int? Score(
    bool isMobile,
    double? firstContentfulPaint,
    double? largestContentfulPaint,
    double? totalBlockingTime,
    double? cumulativeLayoutShift,
    double? speedIndex)
  {
    var controlPoints = isMobile ? MobileControlPoints : DesktopControlPoints;

    var metricValues =
      new Dictionary<string, double?>(StringComparer.Ordinal)
      {
        ["fcp"] = firstContentfulPaint,
        ["lcp"] = largestContentfulPaint,
        ["tbt"] = totalBlockingTime,
        ["cls"] = cumulativeLayoutShift,
        ["si"] = speedIndex,
      };

    // TTI is not scored; its weight is 0, so it would not change the mean.
    var items = new List<(double? Score, double Weight)>(MetricOrder.Length);
    // Every key in MetricOrder must exist in both control-point tables and in Weights, or the
    // indexer throws.
    foreach (var key in MetricOrder)
    {
      var values = controlPoints[key];
      double? score = metricValues[key] is { } value ? MetricScore(values, value) : null;
      // Weights are converted to whole percentage points, for example 0.30 becomes 30. Only their
      // ratios affect the mean.
      items.Add((score, Math.Round(Weights[key] * 100)));
    }

    var mean = ArithmeticMean(items);
    // A mean of 0.875 becomes 88. Any missing weighted metric makes the whole score null.
    return mean.HasValue ? (int)Math.Round(mean.Value * 100, MidpointRounding.AwayFromZero) : null;
  }

  private static double MetricScore(ControlPoints controlPoints, double value)
  {
    return ClampTo2Decimals(ComputeLogNormalScore(controlPoints.Median, controlPoints.P10, value));
  }

  /// <summary>
  /// The log-normal score, raised slightly above <see cref="MinPassingScore"/> and then
  /// floored to two decimals.
  /// </summary>
  internal static double ComputeLogNormalScore(double median, double p10, double value)
  {
    var score = GetLogNormalScore(median, p10, value);

    if (score > MinPassingScore)
    {
      // Scores above 0.9 get a 5% lift on the excess. For example, 0.96 becomes 0.963, then floors
      // to 0.96.
      score += 0.05 * (score - MinPassingScore);
    }

    // This floors, while MetricScore later rounds half away from zero, so the two roundings
    // differ.
    return Math.Floor(score * 100) / 100;
  }

  /// <summary>
  /// The log-normal score of a value against its median and 10th percentile, clamped
  /// to the pass/average/fail band the value falls in.
  /// </summary>
  internal static double GetLogNormalScore(double median, double p10, double value)
  {
    // Zero or negative values short-circuit to a perfect score before any log is taken.
    if (value <= 0)
    {
      return 1;
    }

    // double.Epsilon keeps Math.Log off zero when the ratio underflows.
    var standardizedValue = Math.Log(Math.Max(double.Epsilon, value / median));
    var standardizedP10 = -Math.Log(Math.Max(double.Epsilon, p10 / median));
    var standardizedX = standardizedValue * 0.9061938024368232 / standardizedP10;
    // A value equal to the median gives x = 0, erf 0, and so a score of 0.5. Larger values give
    // lower scores.
    var complementaryPercentile = (1 - LighthouseErf(standardizedX)) / 2;

    // Each clamp keeps the score inside the band the raw value falls in, whatever the erf
    // approximation returns.
    if (value <= p10)
    {
      return Math.Max(MinPassingScore, Math.Min(1, complementaryPercentile));
    }
    else if (value <= median)
    {
      return Math.Max(MinAverageScore, Math.Min(MaxAverageScore, complementaryPercentile));
    }
    else
    {
      return Math.Max(0, Math.Min(MaxFailingScore, complementaryPercentile));
    }
  }

  /// <summary>
  /// Weighted arithmetic mean. Items with no weight are skipped; a weighted item with no
  /// score makes the mean undefined.
  /// </summary>
  internal static double? ArithmeticMean(IReadOnlyList<(double? Score, double Weight)> items)
  {
    var totalWeight = 0d;
    var productSum = 0d;

    foreach (var (score, weight) in items)
    {
      // Zero-weight items are skipped before the null check, so an unscored TTI never voids the
      // mean.
      if (weight <= 0)
      {
        continue;
      }

      if (score == null)
      {
        return null;
      }

      totalWeight += weight;
      productSum += score.Value * weight;
    }

    // With no weighted items, 0/0 gives NaN, which the next line turns into 0.
    var result = productSum / totalWeight;

    // A NaN mean falls back to 0.
    return ClampTo2Decimals(double.IsNaN(result) ? 0 : result);
  }

  /// <summary>
  /// Rounds to two decimals, halves away from zero.
  /// </summary>
  private static double ClampTo2Decimals(double value)
  {
    return Math.Round(value * 100, MidpointRounding.AwayFromZero) / 100;
  }

  /// <summary>
  /// Abramowitz and Stegun 7.1.26 approximation of erf.
  /// </summary>
  private static double LighthouseErf(double x)
  {
    // A sign of 0 at x = 0 makes erf(0) exactly 0.
    var sign = x < 0 ? -1 : (x > 0 ? 1 : 0);
    x = Math.Abs(x);

    var a1 = 0.254829592;
    var a2 = -0.284496736;
    var a3 = 1.421413741;
    var a4 = -1.453152027;
    var a5 = 1.061405429;
    var p = 0.3275911;

    var t = 1 / (1 + p * x);
    var y = 1 - (((((a5 * t + a4) * t) + a3) * t + a2) * t + a1) * t * Math.Exp(-x * x);

    return sign * y;
  }

  /// <summary>Storage strings for <c>PerformanceScoreMissingReason</c>.</summary>
  internal static class MissingReason
  {
    /// <summary>
    /// These strings are stored as they are, so renaming one changes persisted values.
    /// </summary>
    public const string NoLcp = "NoLcp";
    public const string NoFcp = "NoFcp";
    public const string NoQuietWindow = "NoQuietWindow";
  }
}
