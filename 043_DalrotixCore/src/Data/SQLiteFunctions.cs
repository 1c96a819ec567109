/*
 * Defines custom SQLite functions: five aggregates that feed each group's values to MathNet
 * statistics, and a scalar REGEXP. The aggregates share one pattern. SQLite calls Step once per
 * row with the same contextData slot for the whole group, and the first call creates the list of
 * values. Final then turns that list into a double, or into SQL NULL when nothing was collected.
 */
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Data
{
    /// <summary>
    /// The attribute sets the SQL name, the argument count and the aggregate kind used when SQL
    /// calls Median(column).
    /// </summary>
    [SQLiteFunction(Arguments = 1, FuncType = FunctionType.Aggregate, Name = "Median")]
    internal class MedianFunction : SQLiteFunction
    {
        public override void Step(object[] args, int stepNumber, ref object contextData)
        {
            List<double> resultSet = null;
            // Null on the first row of a group; the new list is stored back through the ref
            // parameter so later rows of that group reuse it.
            if (contextData == null)
            {
                contextData = resultSet = new List<double>();
            }
            else
            {
                resultSet = contextData as List<double>;
            }

            if (!Convert.IsDBNull(args[0]))
            {
                resultSet.Add(Convert.ToDouble(args[0]));
            }
        }

        public override object Final(object contextData)
        {
            var values = contextData as List<double>;

            // A null context means Step never ran because there were no rows, and an empty list
            // means every row was NULL. Either way the result is SQL NULL.
            if (values == null || values.Count == 0)
            {
                return null;
            }

            // For an even count the two middle values are averaged: 1, 2, 3, 4 gives 2.5.
            return Statistics.Median(values.ToArray());
        }
    }

    [SQLiteFunction(Arguments = 1, FuncType = FunctionType.Aggregate, Name = "LowerQuartile")]
    internal class LowerQuartileFunction : SQLiteFunction
    {
        public override void Step(object[] args, int stepNumber, ref object contextData)
        {
            List<double> resultSet = null;
            if (contextData == null)
            {
                contextData = resultSet = new List<double>();
            }
            else
            {
                resultSet = contextData as List<double>;
            }

            if (!Convert.IsDBNull(args[0]))
            {
                resultSet.Add(Convert.ToDouble(args[0]));
            }
        }

        public override object Final(object contextData)
        {
            var values = contextData as List<double>;

            if (values == null || values.Count == 0)
            {
                return null;
            }

            // Collection and empty handling are the same as for Median; only this statistics call
            // differs.
            return Statistics.LowerQuartile(values.ToArray());
        }
    }

    [SQLiteFunction(Arguments = 1, FuncType = FunctionType.Aggregate, Name = "UpperQuartile")]
    internal class UpperQuartileFunction : SQLiteFunction
    {
        public override void Step(object[] args, int stepNumber, ref object contextData)
        {
            List<double> resultSet = null;
            if (contextData == null)
            {
                contextData = resultSet = new List<double>();
            }
            else
            {
                resultSet = contextData as List<double>;
            }

            if (!Convert.IsDBNull(args[0]))
            {
                resultSet.Add(Convert.ToDouble(args[0]));
            }
        }

        public override object Final(object contextData)
        {
            var values = contextData as List<double>;

            if (values == null || values.Count == 0)
            {
                return null;
            }

            return Statistics.UpperQuartile(values.ToArray());
        }
    }

    [SQLiteFunction(Arguments = 1, FuncType = FunctionType.Aggregate, Name = "StandardDeviation")]
    internal class StandardDeviationFunction : SQLiteFunction
    {
        public override void Step(object[] args, int stepNumber, ref object contextData)
        {
            List<double> resultSet = null;
            if (contextData == null)
            {
                contextData = resultSet = new List<double>();
            }
            else
            {
                resultSet = contextData as List<double>;
            }

            if (!Convert.IsDBNull(args[0]))
            {
                resultSet.Add(Convert.ToDouble(args[0]));
            }
        }

        public override object Final(object contextData)
        {
            var values = contextData as List<double>;

            if (values == null || values.Count == 0)
            {
                return null;
            }

            // The population form divides by the count, not count minus one. Values 2 and 4 have
            // mean 3 and squared deviations 1 and 1, so the variance is 2 / 2 = 1 and the
            // deviation is 1.
            return Statistics.PopulationStandardDeviation(values.ToArray());
        }
    }

    [SQLiteFunction(Arguments = 1, FuncType = FunctionType.Aggregate, Name = "Variance")]
    internal class VarianceFunction : SQLiteFunction
    {
        public override void Step(object[] args, int stepNumber, ref object contextData)
        {
            List<double> resultSet = null;
            if (contextData == null)
            {
                contextData = resultSet = new List<double>();
            }
            else
            {
                resultSet = contextData as List<double>;
            }

            if (!Convert.IsDBNull(args[0]))
            {
                resultSet.Add(Convert.ToDouble(args[0]));
            }
        }

        public override object Final(object contextData)
        {
            var values = contextData as List<double>;

            if (values == null || values.Count == 0)
            {
                return null;
            }

            // This is the square of the StandardDeviation result: values 1 and 3 give (1 + 1) / 2
            // = 1.
            return Statistics.PopulationVariance(values.ToArray());
        }
    }

    /// <summary>
    /// SQLite rewrites X REGEXP Y as REGEXP(Y, X), so args[0] is the pattern and args[1] the text
    /// being tested.
    /// </summary>
    [SQLiteFunction(Name = "REGEXP", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal class RegExSQLiteFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            try
            {
                // Matching is case-insensitive and unanchored, so pattern 'ab' matches 'xABy'.
                return Regex.IsMatch(Convert.ToString(args[1]), Convert.ToString(args[0]), RegexOptions.IgnoreCase);
            }
            catch
            {
                // Any exception, such as one from an invalid pattern, yields false instead of an
                // SQL error, so that row simply does not match.
                return false;
            }
        }
    }
}
