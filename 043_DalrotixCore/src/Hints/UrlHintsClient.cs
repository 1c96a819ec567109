using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Hints
{
    /// <summary>
    /// Evaluates one crawled page against the crawl's rule set. Each rule lands in exactly one
    /// bucket, triggered or clear, grouped by its section.
    /// </summary>
    internal class UrlHintsClient
    {
        /// <summary>
        /// A rule counts as triggered only when it has at least one predicate and every predicate
        /// holds. A rule with no predicates, or with one that fails, is reported as clear.
        /// </summary>
        public static UrlSectionHintsResponse BuildHints(ProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, UrlResource url)
        {
            // Only rules of type Hint are evaluated, taken in title order, so within a section the
            // lists start out in title order before the final sort.
            var allHints = HintsClient.FetchAll(websiteAuditCrawl.Id).Where(h => h.Type == HintType.Hint).OrderBy(h => h.Title);

            var failedHintSections = new Dictionary<string, List<Hint>>();
            var passedHintSections = new Dictionary<string, List<Hint>>();

            // Predicates are resolved against the runtime type of the page object, so properties
            // of a derived page type can be matched too.
            Type typeParameterType = url.GetType();

            HintStatistics hintStatistics = websiteAuditCrawl.HintStatistics;

            foreach (Hint hint in allHints)
            {
                // Rules that the crawl's settings and statistics exclude are left out of both
                // buckets, not reported as clear.
                if (HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, hintStatistics, hint, false))
                {
                    // Null means no predicate has run yet. It stays null for a rule with no
                    // predicates, and that rule is then counted as clear.
                    bool? flag = null;
                    foreach (Predicate predicate in hint.Predicates)
                    {
                        PropertyInfo property = typeParameterType.GetProperty(predicate.Field, BindingFlags.Instance | BindingFlags.Public);
                        // A predicate naming a field the page type lacks makes the whole rule
                        // clear instead of throwing.
                        if (property == null)
                        {
                            flag = new bool?(false);
                            break;
                        }
                        Type propertyType = property.PropertyType;
                        // Nullable wrappers are removed so that the enum test below sees the
                        // underlying type, for example an enum held as a nullable enum.
                        if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            propertyType = propertyType.GetGenericArguments()[0];
                        }
                        // A missing predicate value is compared as an empty string.
                        string str = string.Empty;
                        if (predicate.Value != null)
                        {
                            str = predicate.Value.ToString();
                        }
                        object value = property.GetValue(url);
                        bool? nullable = null;
                        // Empty holds when the page value is null or renders as an empty string.
                        if (predicate.PredicateOperator == PredicateOperator.Empty)
                            nullable = new bool?(string.IsNullOrEmpty(value?.ToString()));
                        else if (predicate.PredicateOperator == PredicateOperator.NotEmpty)
                            nullable = new bool?(!string.IsNullOrEmpty(value?.ToString()));
                        else if (value == null)
                        {
                            // Every operator below needs a page value, so a null page value fails
                            // the predicate.
                            nullable = new bool?(false);
                        }
                        else
                        {
                            string str1 = value.ToString();
                            switch (predicate.PredicateOperator)
                            {
                                case PredicateOperator.GreaterOrEqualTo:
                                    nullable = new bool?(str1.ToDecimal()>=str.ToDecimal());
                                    break;
                                case PredicateOperator.GreaterThan:
                                    nullable = new bool?(str1.ToDecimal() > str.ToDecimal());
                                    break;
                                case PredicateOperator.LessOrEqualTo:
                                    nullable = new bool?(str1.ToDecimal() <= str.ToDecimal());
                                    break;
                                case PredicateOperator.LessThan:
                                    nullable = new bool?(str1.ToDecimal() < str.ToDecimal());
                                    break;
                                case PredicateOperator.Contain:
                                    nullable = new bool?(str1.IndexOf(str, StringComparison.OrdinalIgnoreCase) > -1);
                                    break;
                                case PredicateOperator.DoesNotContain:
                                    nullable = new bool?(str1.IndexOf(str, StringComparison.OrdinalIgnoreCase) == -1);
                                    break;
                                case PredicateOperator.StartsWith:
                                    nullable = new bool?(str1.StartsWith(str, StringComparison.OrdinalIgnoreCase));
                                    break;
                                case PredicateOperator.EndsWith:
                                    nullable = new bool?(str1.EndsWith(str, StringComparison.OrdinalIgnoreCase));
                                    break;
                                case PredicateOperator.Between:
                                    // The range is written as "low-high" and both ends are
                                    // inclusive. For "10-20", a value of 20 holds and 21 does not.
                                    // The value is split on '-', so a negative bound yields more
                                    // than two parts; the predicate is then left unset and the
                                    // rule is clear.
                                    string[] strArrays = str.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (strArrays.Length != 2)
                                    {
                                        break;
                                    }
                                    decimal @decimal = strArrays[0].ToDecimal();
                                    decimal num = strArrays[1].ToDecimal();
                                    decimal num1 = str1.ToDecimal();
                                    nullable = new bool?((num1 < @decimal ? false : num1 <= num));
                                    break;
                                case PredicateOperator.In:
                                case PredicateOperator.NotIn:
                                    {
                                        // The list is comma separated. Entries are trimmed and
                                        // blank entries are dropped, so "a, ,b" yields a and b.
                                        string[] strArrays1 = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (predicate.DataType == FieldDataType.Integer)
                                        {
                                            List<int> nums = new List<int>();
                                            // For enum fields the list holds member names, which
                                            // are converted to their integer values. Enum.Parse
                                            // throws on a name the enum does not define.
                                            if (propertyType == typeof(Enum) || propertyType.BaseType == typeof(Enum))
                                            {
                                                foreach (string str2 in strArrays1)
                                                {
                                                    string str3 = str2.Trim();
                                                    if (!string.IsNullOrEmpty(str3))
                                                    {
                                                        int num2 = (int)Enum.Parse(propertyType, str3);
                                                        nums.Add(num2);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                foreach (string str4 in strArrays1)
                                                {
                                                    string str5 = str4.Trim();
                                                    int num3 = 0;
                                                    // Entries that do not parse as integers are skipped,
                                                    // so they never match.
                                                    if (!string.IsNullOrEmpty(str5) && int.TryParse(str5, out num3))
                                                    {
                                                        nums.Add(num3);
                                                    }
                                                }
                                            }
                                            // The page value is compared as an integer against the
                                            // parsed list. NotIn is the negation of In.
                                            nullable = (predicate.PredicateOperator != PredicateOperator.In ? new bool?(!nums.Contains(str1.ToInt())) : new bool?(nums.Contains(str1.ToInt())));
                                            break;
                                        }
                                        if (predicate.DataType == FieldDataType.Real)
                                        {
                                            List<decimal> nums1 = new List<decimal>();
                                            foreach (string str6 in strArrays1)
                                            {
                                                string str7 = str6.Trim();
                                                decimal num4 = 0m;
                                                if (!string.IsNullOrEmpty(str7) && decimal.TryParse(str7, out num4))
                                                {
                                                    nums1.Add(num4);
                                                }
                                            }
                                            str.ToDecimal();
                                            nullable = (predicate.PredicateOperator != PredicateOperator.In ? new bool?(!nums1.Contains(str1.ToDecimal())) : new bool?(nums1.Contains(str1.ToDecimal())));
                                            break;
                                        }
                                        else
                                        {
                                            List<string> strs = new List<string>();
                                            foreach (string str8 in strArrays1)
                                            {
                                                string str9 = str8.Trim();
                                                if (!string.IsNullOrEmpty(str9))
                                                {
                                                    strs.Add(str9);
                                                }
                                            }
                                            // Text lists are matched exactly and case-sensitively,
                                            // unlike the other text operators, which ignore case.
                                            nullable = (predicate.PredicateOperator != PredicateOperator.In ? new bool?(!strs.Contains(str1)) : new bool?(strs.Contains(str1)));
                                            break;
                                        }
                                    }
                                case PredicateOperator.Equal:
                                case PredicateOperator.DoesNotEqual:
                                    {
                                        // An empty page value fails both Equal and DoesNotEqual.
                                        if (string.IsNullOrEmpty(str1))
                                        {
                                            nullable = new bool?(false);
                                        }
                                        else if (predicate.DataType == FieldDataType.Integer)
                                        {
                                            if (propertyType == typeof(Enum) || propertyType.BaseType == typeof(Enum))
                                            {
                                                // Both the rule value and the page value must be
                                                // names or numbers that the enum accepts, or
                                                // Enum.Parse throws.
                                                object obj = Enum.Parse(propertyType, str);
                                                object obj1 = Enum.Parse(propertyType, str1);
                                                nullable = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?((int)obj == (int)obj1) : new bool?((int)obj != (int)obj1));
                                            }
                                            else
                                            {
                                                nullable = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?(str1.ToInt() == str.ToInt()) : new bool?(str1.ToInt() != str.ToInt()));
                                            }
                                        }
                                        else if (predicate.DataType == FieldDataType.Real)
                                        {
                                            nullable = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?(str1.ToDecimal() == str.ToDecimal()) : new bool?(str1.ToDecimal() != str.ToDecimal()));
                                        }
                                        else if (predicate.DataType == FieldDataType.Boolean)
                                        {
                                            nullable = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?(str1.ToBool() == str.ToBool()) : new bool?(str1.ToBool() != str.ToBool()));
                                        }
                                        else if (predicate.DataType == FieldDataType.Text)
                                        {
                                            // Text equality ignores case, so "Index" equals
                                            // "index".
                                            nullable = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?(str1.Equals(str, StringComparison.OrdinalIgnoreCase)) : new bool?(!str1.Equals(str, StringComparison.OrdinalIgnoreCase)));
                                        }
                                        break;
                                    }
                            }
                        }
                        // Evaluation stops at the first predicate that fails or yields no result.
                        // A yielded result includes a Between value that is not in "low-high"
                        // form, or an Equal check whose data type matches none of the branches.
                        if (!nullable.HasValue || !nullable.GetValueOrDefault())
                        {
                            flag = new bool?(false);
                            break;
                        }
                        else if (nullable.HasValue && nullable.GetValueOrDefault())
                        {
                            flag = new bool?(true);
                        }
                    }

                    if (hint.Title.IsNullOrEmpty())
                    {
                        // Every rule gets a title before it is bucketed, so the title sort below
                        // always has a value to compare.
                        hint.Title = "NO TITLE FOR " + hint.Id;
                    }
                    if (!flag.HasValue || !flag.Value)
                    {
                        if (!passedHintSections.ContainsKey(hint.Section))
                        {
                            passedHintSections.Add(hint.Section, new List<Hint>());
                        }
                        passedHintSections[hint.Section].Add(hint);
                    }
                    else
                    {
                        if (!failedHintSections.ContainsKey(hint.Section))
                        {
                            failedHintSections.Add(hint.Section, new List<Hint>());
                        }
                        failedHintSections[hint.Section].Add(hint);
                    }
                }
            }

            UrlSectionHintsResponse urlSectionHintsJson = new UrlSectionHintsResponse();
            foreach (KeyValuePair<string, List<Hint>> failedHintSection in failedHintSections)
            {
                // Failed and Passed count sections, not rules.
                urlSectionHintsJson.Failed += 1;
                urlSectionHintsJson.FailedSectionHints.Add(new SectionHint()
                {
                    Name = failedHintSection.Key,
                    Hints = failedHintSection.Value
                                .OrderByDescending(h => h.Importance)
                                .ThenBy(h => h.Title)
                                .ToList()
                });
            }
            foreach (KeyValuePair<string, List<Hint>> passedHintSection in passedHintSections)
            {
                urlSectionHintsJson.Passed += 1;
                urlSectionHintsJson.PassedSectionHints.Add(new SectionHint()
                {
                    Name = passedHintSection.Key,
                    Hints = passedHintSection.Value
                                .OrderByDescending(h => h.Importance)
                                .ThenBy(h => h.Title)
                                .ToList()
                });
            }

            return urlSectionHintsJson;
        }
    }
}
