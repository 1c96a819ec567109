/*
 * Decides which audit hints a single crawled URL triggers by testing each hint's predicates, via
 * reflection, against the public properties of the URL object. A hint is triggered only when every
 * one of its predicates matches; a missing property, a null result or any false result marks it as
 * passed. Triggered and passed hints are grouped by section, and each group's hints are sorted by
 * descending importance and then by title. The response counts sections, not individual hints.
 */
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
    internal class UrlHintsClient
    {
        public static UrlSectionHintsResponse BuildHints(ProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, UrlResource url)
        {
            // Only entries of type Hint are evaluated. They are sorted by title here, before
            // placeholder titles are filled in further down.
            var allHints = HintsClient.FetchAll(websiteAuditCrawl.Id).Where(h => h.Type == HintType.Hint).OrderBy(h => h.Title);

            var failedHintSections = new Dictionary<string, List<Hint>>();
            var passedHintSections = new Dictionary<string, List<Hint>>();

            // The runtime type is used, so properties declared on a subclass of UrlResource can
            // also be matched by predicate fields.
            Type typeParameterType = url.GetType();

            HintStatistics hintStatistics = websiteAuditCrawl.HintStatistics;

            foreach (Hint hint in allHints)
            {
                // Hints rejected here land in neither dictionary and so are missing from the
                // response entirely.
                if (HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, hintStatistics, hint, false))
                {
                    // Stays null when a hint has no predicates, and such a hint ends up in the
                    // passed group.
                    bool? triggered = null;
                    foreach (Predicate predicate in hint.Predicates)
                    {
                        // The lookup is case-sensitive, so a predicate field must match the
                        // property name exactly. When no property matches, the hint counts as not
                        // triggered and its remaining predicates are skipped.
                        PropertyInfo property = typeParameterType.GetProperty(predicate.Field, BindingFlags.Instance | BindingFlags.Public);
                        if (property == null)
                        {
                            triggered = new bool?(false);
                            break;
                        }
                        Type propertyType = property.PropertyType;
                        // Unwraps Nullable<T>, for example an int? or a nullable enum, so that the
                        // enum checks below see the underlying type.
                        if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            propertyType = propertyType.GetGenericArguments()[0];
                        }
                        // A null predicate value is compared as an empty string.
                        string predicateValue = string.Empty;
                        if (predicate.Value != null)
                        {
                            predicateValue = predicate.Value.ToString();
                        }
                        object value = property.GetValue(url);
                        bool? matched = null;
                        // Empty and NotEmpty are tested before the null check, so a null property
                        // value counts as empty. Every other operator treats a null value as not
                        // matching.
                        if (predicate.PredicateOperator == PredicateOperator.Empty)
                            matched = new bool?(string.IsNullOrEmpty(value?.ToString()));
                        else if (predicate.PredicateOperator == PredicateOperator.NotEmpty)
                            matched = new bool?(!string.IsNullOrEmpty(value?.ToString()));
                        else if (value == null)
                        {
                            matched = new bool?(false);
                        }
                        else
                        {
                            string valueText = value.ToString();
                            switch (predicate.PredicateOperator)
                            {
                                case PredicateOperator.GreaterOrEqualTo:
                                    // Numeric comparisons go through the ToDecimal extension; for
                                    // example a value of "12" against a predicate of "10" gives
                                    // true for GreaterThan and GreaterOrEqualTo.
                                    matched = new bool?(valueText.ToDecimal()>=predicateValue.ToDecimal());
                                    break;
                                case PredicateOperator.GreaterThan:
                                    matched = new bool?(valueText.ToDecimal() > predicateValue.ToDecimal());
                                    break;
                                case PredicateOperator.LessOrEqualTo:
                                    matched = new bool?(valueText.ToDecimal() <= predicateValue.ToDecimal());
                                    break;
                                case PredicateOperator.LessThan:
                                    matched = new bool?(valueText.ToDecimal() < predicateValue.ToDecimal());
                                    break;
                                case PredicateOperator.Contain:
                                    // Contain, DoesNotContain, StartsWith and EndsWith all ignore
                                    // case.
                                    matched = new bool?(valueText.IndexOf(predicateValue, StringComparison.OrdinalIgnoreCase) > -1);
                                    break;
                                case PredicateOperator.DoesNotContain:
                                    matched = new bool?(valueText.IndexOf(predicateValue, StringComparison.OrdinalIgnoreCase) == -1);
                                    break;
                                case PredicateOperator.StartsWith:
                                    matched = new bool?(valueText.StartsWith(predicateValue, StringComparison.OrdinalIgnoreCase));
                                    break;
                                case PredicateOperator.EndsWith:
                                    matched = new bool?(valueText.EndsWith(predicateValue, StringComparison.OrdinalIgnoreCase));
                                    break;
                                case PredicateOperator.Between:
                                    // The range is written as "low-high", for example "10-20".
                                    // With RemoveEmptyEntries, any text that does not split into
                                    // exactly two parts leaves matched null, so the predicate
                                    // fails.
                                    string[] rangeBounds = predicateValue.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (rangeBounds.Length != 2)
                                    {
                                        break;
                                    }
                                    decimal low = rangeBounds[0].ToDecimal();
                                    decimal high = rangeBounds[1].ToDecimal();
                                    decimal number = valueText.ToDecimal();
                                    // Both bounds are inclusive: with "10-20", the values 10, 15
                                    // and 20 match, while 9 and 21 do not.
                                    matched = new bool?((number < low ? false : number <= high));
                                    break;
                                case PredicateOperator.In:
                                case PredicateOperator.NotIn:
                                    {
                                        // The list is comma-separated. Entries are trimmed, and
                                        // blank entries are dropped, so "1, 2,,3" yields three
                                        // entries.
                                        string[] listEntries = predicateValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (predicate.DataType == FieldDataType.Integer)
                                        {
                                            List<int> intList = new List<int>();
                                            // For enum properties the entries are parsed with
                                            // Enum.Parse, which accepts member names or numbers.
                                            // An entry it cannot parse throws, and this method
                                            // does not catch the exception.
                                            if (propertyType == typeof(Enum) || propertyType.BaseType == typeof(Enum))
                                            {
                                                foreach (string entry in listEntries)
                                                {
                                                    string name = entry.Trim();
                                                    if (!string.IsNullOrEmpty(name))
                                                    {
                                                        int enumValue = (int)Enum.Parse(propertyType, name);
                                                        intList.Add(enumValue);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                foreach (string entry in listEntries)
                                                {
                                                    string trimmed = entry.Trim();
                                                    int parsedInt = 0;
                                                    if (!string.IsNullOrEmpty(trimmed) && int.TryParse(trimmed, out parsedInt))
                                                    {
                                                        intList.Add(parsedInt);
                                                    }
                                                }
                                            }
                                            // In matches when the value's integer form is in the
                                            // list; NotIn is its negation.
                                            matched = (predicate.PredicateOperator != PredicateOperator.In ? new bool?(!intList.Contains(valueText.ToInt())) : new bool?(intList.Contains(valueText.ToInt())));
                                            break;
                                        }
                                        if (predicate.DataType == FieldDataType.Real)
                                        {
                                            List<decimal> decimalList = new List<decimal>();
                                            foreach (string entry in listEntries)
                                            {
                                                string trimmed = entry.Trim();
                                                decimal parsedDecimal = 0m;
                                                // Entries that do not parse as decimals are skipped
                                                // silently rather than failing the predicate.
                                                if (!string.IsNullOrEmpty(trimmed) && decimal.TryParse(trimmed, out parsedDecimal))
                                                {
                                                    decimalList.Add(parsedDecimal);
                                                }
                                            }
                                            predicateValue.ToDecimal();
                                            matched = (predicate.PredicateOperator != PredicateOperator.In ? new bool?(!decimalList.Contains(valueText.ToDecimal())) : new bool?(decimalList.Contains(valueText.ToDecimal())));
                                            break;
                                        }
                                        else
                                        {
                                            List<string> textList = new List<string>();
                                            foreach (string entry in listEntries)
                                            {
                                                string trimmed = entry.Trim();
                                                if (!string.IsNullOrEmpty(trimmed))
                                                {
                                                    textList.Add(trimmed);
                                                }
                                            }
                                            // Unlike the other text operators, this membership
                                            // test uses default string equality, so it is
                                            // case-sensitive.
                                            matched = (predicate.PredicateOperator != PredicateOperator.In ? new bool?(!textList.Contains(valueText)) : new bool?(textList.Contains(valueText)));
                                            break;
                                        }
                                    }
                                case PredicateOperator.Equal:
                                case PredicateOperator.DoesNotEqual:
                                    {
                                        // An empty value text fails both Equal and DoesNotEqual.
                                        if (string.IsNullOrEmpty(valueText))
                                        {
                                            matched = new bool?(false);
                                        }
                                        else if (predicate.DataType == FieldDataType.Integer)
                                        {
                                            if (propertyType == typeof(Enum) || propertyType.BaseType == typeof(Enum))
                                            {
                                                // The value text comes from the enum's ToString, so
                                                // it parses back to the same member. The predicate
                                                // value may be a member name or a number, and both
                                                // sides are compared as int.
                                                object targetEnum = Enum.Parse(propertyType, predicateValue);
                                                object pageEnum = Enum.Parse(propertyType, valueText);
                                                matched = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?((int)targetEnum == (int)pageEnum) : new bool?((int)targetEnum != (int)pageEnum));
                                            }
                                            else
                                            {
                                                matched = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?(valueText.ToInt() == predicateValue.ToInt()) : new bool?(valueText.ToInt() != predicateValue.ToInt()));
                                            }
                                        }
                                        else if (predicate.DataType == FieldDataType.Real)
                                        {
                                            matched = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?(valueText.ToDecimal() == predicateValue.ToDecimal()) : new bool?(valueText.ToDecimal() != predicateValue.ToDecimal()));
                                        }
                                        else if (predicate.DataType == FieldDataType.Boolean)
                                        {
                                            matched = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?(valueText.ToBool() == predicateValue.ToBool()) : new bool?(valueText.ToBool() != predicateValue.ToBool()));
                                        }
                                        else if (predicate.DataType == FieldDataType.Text)
                                        {
                                            // Text equality ignores case. When the DataType
                                            // matches none of these branches, matched stays null
                                            // and the predicate fails.
                                            matched = (predicate.PredicateOperator == PredicateOperator.Equal ? new bool?(valueText.Equals(predicateValue, StringComparison.OrdinalIgnoreCase)) : new bool?(!valueText.Equals(predicateValue, StringComparison.OrdinalIgnoreCase)));
                                        }
                                        break;
                                    }
                            }
                        }
                        // One unmatched predicate ends evaluation of this hint as not triggered.
                        // Otherwise triggered becomes true, so it remains true only if every
                        // predicate matched.
                        if (!matched.HasValue || !matched.GetValueOrDefault())
                        {
                            triggered = new bool?(false);
                            break;
                        }
                        else if (matched.HasValue && matched.GetValueOrDefault())
                        {
                            triggered = new bool?(true);
                        }
                    }

                    // Placeholder titles are set after the title sort above, so they affect only
                    // the ThenBy ordering inside the sections.
                    if (hint.Title.IsNullOrEmpty())
                    {
                        hint.Title = "NO TITLE FOR " + hint.Id;
                    }
                    // Hints whose result is null or false are treated as passed.
                    if (!triggered.HasValue || !triggered.Value)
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

            // Failed and Passed are incremented once per section. For example, three triggered
            // hints spread over two sections give Failed = 2.
            UrlSectionHintsResponse urlSectionHintsJson = new UrlSectionHintsResponse();
            foreach (KeyValuePair<string, List<Hint>> failedHintSection in failedHintSections)
            {
                urlSectionHintsJson.Failed += 1;
                // Within a section, hints are ordered with the most important first, and hints of
                // equal importance are ordered by title.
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
                // Passed sections are built the same way as the failed ones, so a section can
                // appear in both lists when some of its hints passed and others failed.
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
