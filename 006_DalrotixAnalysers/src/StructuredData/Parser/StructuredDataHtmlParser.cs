/*
 * Collects structured data objects from an HTML document into one list in three passes: app deep
 * links in the head, JSON-LD script blocks, then microdata through MicrodataParser. Each Parse
 * call starts a fresh list, and the build methods append to it through the shared field. An
 * exception thrown by a pass stops the later passes and is handed back through the out parameter,
 * together with the entities gathered so far. A failing JSON-LD script is logged, subject to
 * repeated-event throttling, and does not stop the other scripts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.Analysers.StructuredData.Parser;

public sealed class StructuredDataHtmlParser
{
    internal const string JsonLdEntitiesFailedTemplate = "Error parsing json entities for {Url}";

    private List<StructuredDataObject> _entities;
    private readonly ILogger _logger;

    private readonly ValidatorSettings _validatorSettings;

    private readonly RepeatedEventLog _repeatedEvents;

    public StructuredDataHtmlParser(ILogger logger, ValidatorSettings validatorSettings)
    {
        _logger = logger.ForContext(this.GetType());

        _validatorSettings = validatorSettings;

        // Falls back to RepeatedEventLog.None when the settings supply no throttle.
        _repeatedEvents = validatorSettings.RepeatedEvents ?? RepeatedEventLog.None;
    }

    public List<StructuredDataObject> ParseHtml(string html, out Exception exception)
    {
        var document = html.AsMemory().ToQueryableHtmlDocument(_logger);

        return this.Parse(document, out exception);
    }

    public List<StructuredDataObject> Parse(IQueryableHtmlDocument document, out Exception exception)
    {
        // Each call gets a new list, so a list returned by an earlier call is not changed by later
        // calls.
        _entities = new List<StructuredDataObject>();

        exception = null;

        try
        {
            if (document == null)
            {
                // A null document yields an empty list and a null exception.
                return _entities;
            }

            // This order sets the order of entities in the result: head links first, then JSON-LD,
            // then microdata.
            this.BuildHeadEntities(document);

            this.BuildJsonLdEntities(document);

            this.BuildMicrodataEntities(document);
        }
        catch (Exception ex)
        {
            // The entities added before the failure are still returned.
            exception = ex;
        }

        return _entities;
    }

    private void BuildMicrodataEntities(IQueryableHtmlDocument document)
    {
        var parserOptions = new MicrodataParserOptions
        {
            Uri = _validatorSettings.Uri,
            UrlHash = _validatorSettings.UrlHash,
            TemplateNumber = _validatorSettings.TemplateNumber,
            RepeatedEvents = _validatorSettings.RepeatedEvents
        };

        var microdataParser = new MicrodataParser(_logger, parserOptions);

        var entities = microdataParser.Parse(document);

        // MicrodataParser.Parse logs its own failures and returns null, so in that case this pass
        // adds nothing.
        if (entities != null)
        {
            _entities.AddRange(entities);
        }
    }

    private void BuildHeadEntities(IQueryableHtmlDocument document)
    {
        foreach (var link in document
            ?.QuerySelectorAll("head link[rel='alternate' i][href]")
            .Where(n => n.GetAttribute("href").StartsWith("android-app://", StringComparison.OrdinalIgnoreCase)
            || n.GetAttribute("href").StartsWith("ios-app://", StringComparison.OrdinalIgnoreCase)) ?? new List<IElement>())
        {
            // Each link becomes a ViewAction whose "target" property points to a child EntryPoint
            // object holding the href as urlTemplate.
            var parentObject = new StructuredDataObject(_validatorSettings.UrlHash, _validatorSettings.TemplateNumber);
            parentObject.AddType("ViewAction");
            parentObject.Format = VocabularyFormat.Link;

            var targetProperty = new StructuredDataProperty(parentObject) { Name = "target" };
            parentObject.AddProperty(targetProperty);

            // Passing the property's Key ties the child object to the property that owns it.
            var targetObject = new StructuredDataObject(_validatorSettings.UrlHash, _validatorSettings.TemplateNumber, targetProperty.Key);
            targetProperty.Object = targetObject;
            targetObject.AddType("EntryPoint");
            targetObject.Format = VocabularyFormat.Link;

            var urlTemplateProperty = new StructuredDataProperty(parentObject) { Name = "urlTemplate", Value = link.GetAttribute("href") };
            targetObject.AddProperty(urlTemplateProperty);

            _entities.Add(parentObject);
        }
    }

    private void BuildJsonLdEntities(IQueryableHtmlDocument document)
    {
        var scripts = document?.QuerySelectorAll("script[type='application/ld+json' i]");

        // Without a page Uri there is no base URI for the JSON-LD parser, so every script is
        // skipped.
        if (scripts is null || _validatorSettings.Uri is null)
        {
            return;
        }

        var options = new JsonLdParserOptions
        {
            BaseUri = _validatorSettings.Uri.AbsoluteUri.AsSpan(),
            UrlHash = _validatorSettings.UrlHash,
            TemplateNumber = _validatorSettings.TemplateNumber
        };

        // One parser and one options value serve all scripts.
        var parser = new JsonLdParser(_logger);

        for (int i = 0; i < scripts.Length; i++)
        {
            try
            {
                var json = scripts[i].TextContent.AsMemory();

                // IsEmpty only checks length, so a whitespace-only body still reaches the parser.
                if (json.IsEmpty)
                {
                    continue;
                }

                var entities = parser.Parse(json, in options);

                if (entities != null)
                {
                    _entities.AddRange(entities);
                }
            }
            catch (Exception ex)
            {
                // Throttled through ShouldLog. The loop then moves on to the next script.
                if (_repeatedEvents.ShouldLog(_logger, JsonLdEntitiesFailedTemplate, ex, null))
                {
                    _logger.Warning(ex, JsonLdEntitiesFailedTemplate, _validatorSettings.Uri?.AbsoluteUri);
                }
            }
        }
    }
}
