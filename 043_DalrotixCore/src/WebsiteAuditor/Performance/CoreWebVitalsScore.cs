/*
 * Turns a page's performance metrics into one integer score from 0 to 100, using either a mobile
 * or a desktop table. The UrlResource overload maps absent metrics to -1 and calls the
 * WebVitalsResults overload. That overload derives Si from Fcp, Lcp and Tti, then sums six
 * weighted metric scores. Each score reads the value off a log-normal curve fixed by its row's
 * Medium and P10. Both tables are filled once by the static constructor and only read afterwards.
 */
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Performance
{
    public class CoreWebVitalsScore
    {
        private const double Sqrt2 = 1.4142135623730951;

        /// <summary>
        /// Before weighting, a value equal to Medium scores about 0.5 and a value equal to P10
        /// scores about 0.9; Weight is the row's share of the total.
        /// </summary>
        private class Scoring
        {
            public string Name { get; set; }
            public double Medium { get; set; }
            public double Weight { get; set; }
            public double P10 { get; set; }
        }

        private static IDictionary<string, Scoring> _mobileScoring;
        private static IDictionary<string, Scoring> _desktopSscoring;

        static CoreWebVitalsScore()
        {
            BuildMobileScoring();
            BuildDesktopScoring();
        }

        public int Score(UrlResource urlResource, bool isMobile)
        {
            var webVitals = new WebVitalsResults
            {
                Fcp = urlResource.FirstContentfulPaint ?? -1,
                Lcp = urlResource.LargestContentfulPaint ?? -1,
                Tti = urlResource.TimeToInteractive ?? -1,
                Tbt = urlResource.TotalBlockingTime ?? -1,
                Cls = urlResource.CumulativeLayoutShift ?? -1
            };

            // A zero Lcp or Cls counts as absent, so it earns 0 points instead of the full score a
            // zero would get on the curve.
            if (webVitals.Lcp == 0)
            {
                webVitals.Lcp = -1;
            }

            if (webVitals.Cls == 0)
            {
                webVitals.Cls = -1;
            }

            return Score(webVitals, isMobile);
        }

        public int Score(WebVitalsResults webVitals, bool isMobile)
        {
            try
            {
                // Si is written back onto the passed object. Example: Fcp 1500, Lcp 3000 and Tti
                // 4500 take the middle path, giving (1500 + 1500 + 2250) / 3 = 1750. An absent Fcp
                // of -1 takes the first branch, giving 1000.
                if (webVitals.Fcp <= 1000)
                {
                    webVitals.Si = 1000;
                }
                else if (webVitals.Fcp >= 2000)
                {
                    webVitals.Si = Math.Round((webVitals.Fcp + webVitals.Lcp + webVitals.Tti) / 3, 0);
                }
                else
                {
                    // When Fcp is between 1000 and 2000, an Lcp or Tti above 12000 caps Si at
                    // 12000.
                    if (webVitals.Fcp > 1000 && (webVitals.Lcp > 12000 || webVitals.Tti > 12000))
                    {
                        webVitals.Si = 12000;
                    }
                    else if (webVitals.Fcp > 1000 && webVitals.Fcp < 2000)
                    {
                        webVitals.Si = Math.Round((webVitals.Fcp + webVitals.Lcp / 2 + webVitals.Tti / 2) / 3, 0);
                    }
                }

                var scoring = isMobile ? _mobileScoring : _desktopSscoring;

                // Each table's weights sum to 1.0, so the total tops out at 100; the sum is
                // rounded half away from zero, so 84.5 becomes 85.
                var score = (int)Math.Round(
                    BuildScore(scoring["cls"], webVitals.Cls) +
                    BuildScore(scoring["fcp"], webVitals.Fcp) +
                    BuildScore(scoring["lcp"], webVitals.Lcp) +
                    BuildScore(scoring["si"], webVitals.Si) +
                    BuildScore(scoring["tbt"], webVitals.Tbt) +
                    BuildScore(scoring["tti"], webVitals.Tti)
                    , 0, MidpointRounding.AwayFromZero);

                return score;
            }
            catch (Exception)
            {
                // Any exception, such as a missing table key, makes the whole score 0.
                return 0;
            }
        }

        private static void BuildMobileScoring()
        {
            _mobileScoring = new Dictionary<string, Scoring>(StringComparer.Ordinal);
            _mobileScoring.Add("cls", new Scoring { Name = "Cumulative Layout Shift", Medium = 0.25, P10 = 0.1, Weight = 0.05 });
            _mobileScoring.Add("fcp", new Scoring { Name = "First Contentful Paint", Medium = 3000, P10 = 1800, Weight = 0.15 });
            _mobileScoring.Add("lcp", new Scoring { Name = "Largest Contentful Paint", Medium = 4000, P10 = 2500, Weight = 0.25 });
            _mobileScoring.Add("si", new Scoring { Name = "Speed Index", Medium = 5800, P10 = 3387, Weight = 0.15 });
            _mobileScoring.Add("tbt", new Scoring { Name = "Total Blocking Time", Medium = 600, P10 = 200, Weight = 0.25 });
            _mobileScoring.Add("tti", new Scoring { Name = "Time to Interactive", Medium = 7300, P10 = 3785, Weight = 0.15 });
        }

        private static void BuildDesktopScoring()
        {
            _desktopSscoring = new Dictionary<string, Scoring>(StringComparer.Ordinal);
            _desktopSscoring.Add("cls", new Scoring { Name = "Cumulative Layout Shift", Medium = 0.25, P10 = 0.1, Weight = 0.05 });
            _desktopSscoring.Add("fcp", new Scoring { Name = "First Contentful Paint", Medium = 1600, P10 = 934, Weight = 0.15 });
            _desktopSscoring.Add("lcp", new Scoring { Name = "Largest Contentful Paint", Medium = 2400, P10 = 1200, Weight = 0.25 });
            _desktopSscoring.Add("si", new Scoring { Name = "Speed Index", Medium = 2300, P10 = 1331, Weight = 0.15 });
            _desktopSscoring.Add("tbt", new Scoring { Name = "Total Blocking Time", Medium = 350, P10 = 150, Weight = 0.25 });
            _desktopSscoring.Add("tti", new Scoring { Name = "Time to Interactive", Medium = 4500, P10 = 2468, Weight = 0.15 });
        }

        /// <summary>
        /// The -1 marker contributes 0 points while the other weights stay unchanged; otherwise the
        /// curve value becomes a whole percentage times Weight.
        /// </summary>
        private double BuildScore(Scoring score, double value)
        {
            if (value == -1)
            {
                return 0;
            }

            // Example: a mobile Lcp of 2500 equals that row's P10, so the curve gives about 0.90,
            // which rounds to 90 and times 0.25 gives 22.5 points.
            return Math.Round(QuantitleAtValue(score, value) * 100) * score.Weight;
        }

        /// <summary>
        /// The result falls as value rises: at Medium z is 0 and the result is about 0.5, while a
        /// value of 0 sends Math.Log to negative infinity and the result to 1.
        /// </summary>
        private static double QuantitleAtValue(Scoring score, double value)
        {
            double podr = DerivePodrFromP10(score.Medium, score.P10);

            // then lognormal cache
            double mu = Math.Log(score.Medium);
            double sigma = Math.Log(podr / score.Medium);
            // For the mobile Lcp row, podr is about 2251, sigma about -0.575 and p11 about 0.367,
            // which matches the fraction computed in DerivePodrFromP10.
            double p11 = Math.Sqrt(1 - 3.0 * sigma - Math.Sqrt((sigma - 3.0) * (sigma - 3.0) - 8.0)) / 2.0;
            double erf = (Math.Log(value) - mu) / (Sqrt2 * p11);

            return (1 - InternalErf(erf)) / 2;
        }

        /// <summary>
        /// Math.Abs makes it irrelevant which side of the median P10 lies on, and a nonnegative
        /// fraction keeps the exponent term at or below 0, so the result never exceeds the median.
        /// </summary>
        private static double DerivePodrFromP10(double median, double p10)
        {
            double logMedian = Math.Log(median);
            double fraction = Math.Abs(Math.Log(p10) - logMedian) / 1.2815515655446006;

            double exponentSqrt = -3 * fraction - Math.Sqrt(4 + fraction * fraction);
            return Math.Exp(logMedian + fraction / 2 * exponentSqrt);
        }

        // An approximation of the error function.
        // Code adapted from Abramowitz and Stegun:
        // https://en.wikipedia.org/wiki/Error_function#Numerical_approximations
        private static double InternalErf(double x)
        {
            // Evaluates the polynomial for |x| and reapplies the sign, since erf is odd; an
            // infinite x, as from a zero value, yields exactly ±1.
            int signMultiple = x < 0 ? -1 : 1;
            x = Math.Abs(x);

            // constants
            const double a1 = 0.254829592;
            const double a2 = -0.284496736;
            const double a3 = 1.421413741;
            const double a4 = -1.453152027;
            const double a5 = 1.061405429;
            const double p = 0.3275911;

            double t = 1.0 / (1.0 + p * x);
            double y = t * (a1 + t * (a2 + t * (a3 + t * (a4 + t * a5))));
            return signMultiple * (1.0 - y * Math.Exp(-x * x));
        }
    }
}
