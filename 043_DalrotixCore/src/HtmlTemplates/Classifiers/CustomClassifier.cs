/*
 * Labels pages using templates configured by the user, and turns the configured newline-separated
 * selector text into named selector arrays. Classify tries the templates in list order and returns
 * the name of the first one whose selectors match. It returns null when none match, so the caller
 * decides what happens to an unmatched page.
 */
using System.Collections.Generic;
using System;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using ZLinq;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class CustomClassifier : BaseClassifier
{
    private readonly List<TemplateSelectors> _customTemplateSelectors;

    public CustomClassifier(List<TemplateSelectors> customTemplateSelectors) : base("Custom")
    {
        _customTemplateSelectors = customTemplateSelectors;
    }

    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        foreach (var customTemplateSelector in _customTemplateSelectors)
        {
            // The template name doubles as the SavedClassifier cache key, so two configured
            // templates with the same name share one cached selector.
            if (IsTemplateByDomSelector(customTemplateSelector.Name, customTemplateSelector.Selectors, dom))
            {
                return customTemplateSelector.Name;

            }
        }
        
        return null;
    }

    public static List<TemplateSelectors> CreateTemplateSelectors(List<TemplateSelector> templateSelectors)
    {
        // When HasItems reports no items, the method returns null rather than an empty list.
        if (!templateSelectors.HasItems())
        {
            return null;
        }

        var result = new List<TemplateSelectors>();

        foreach (var templateSelector in templateSelectors)
        {
            // If building one entry throws, for example because its Selectors text is null, only
            // that entry is dropped and the rest are still returned.
            try
            {
                // The text is split on each character of Environment.NewLine, and empty or
                // whitespace-only pieces are removed. With a "\r\n" newline, "div.a\r\n\r\n
                // \r\nbody.b" becomes ["div.a", "body.b"]. Lines that are kept are not trimmed.
                var templateSelectorModel = new TemplateSelectors
                {
                    Name = templateSelector.Name,
                    Selectors = templateSelector.Selectors.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                        .AsValueEnumerable().Where(l => !StringExtensions.IsNullOrWhiteSpace(l)).ToArray()
                };

                result.Add(templateSelectorModel);
            }
            catch
            {
                // skip invalid selectors
            }
        }

        return result;
    }

    public class TemplateSelectors
    {
        public string Name { get; set; }
        public string[] Selectors { get; set; }
    }
}
