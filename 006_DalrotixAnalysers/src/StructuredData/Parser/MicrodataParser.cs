using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Serilog;
using Dalrotix.Analysers.StructuredData.Parser.HtmlResolvers;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Dom;

namespace Dalrotix.Analysers.StructuredData.Parser;

/// <summary>
/// Builds one top-level object per root microdata item and walks its itemprops into properties and
/// nested objects. An instance keeps its entity list and counters between calls, so use a new
/// parser for each document.
/// </summary>
public sealed class MicrodataParser
{
    internal const string ParseFailedTemplate = "Structured data microdata parser error for {Url}";

    /// <summary>
    /// Checked in this order; the first non-blank attribute supplies the value, so itemid wins over
    /// content, href, src and value.
    /// </summary>
    private static readonly string[] _attributeNames =
    [
        "itemid",
        "content",
        "href",
        "src",
        "value"
    ];

    private readonly List<StructuredDataObject> _entities;
    private List<IElement> _elementsWithSchemaEntities;
    private readonly ILogger _logger;
    private readonly MicrodataParserOptions _options;

    /// <summary>
    /// Counts objects created from itemtype elements. Once it passes _totalItemTypesFound, nested
    /// object creation stops, which bounds the walk even when one element is visited more than
    /// once.
    /// </summary>
    private int _totalItemTypesAdded;
    private int _totalItemTypesFound;

    public MicrodataParser(ILogger logger, MicrodataParserOptions options)
    {
        _logger = logger.ForContext(this.GetType());

        _options = options;
        _entities = [];
    }

    /// <summary>
    /// Returns null rather than throwing when parsing fails, and the failure is logged only when
    /// the repeated-event policy allows it. Callers must check for null.
    /// </summary>
    public ReadOnlyCollection<StructuredDataObject> Parse(IQueryableHtmlDocument document)
    {
        try
        {
            this.BuildMicrodataEntities(document);

            return _entities.AsReadOnly();
        }
        catch (Exception ex)
        {
            // A null RepeatedEvents setting falls back to RepeatedEventLog.None.
            if ((_options.RepeatedEvents ?? RepeatedEventLog.None)
                .ShouldLog(_logger, ParseFailedTemplate, ex, null))
            {
                _logger.Warning(ex, ParseFailedTemplate, _options.Uri?.AbsoluteUri);
            }
        }

        return null;
    }

    private void BuildMicrodataEntities(IQueryableHtmlDocument document)
    {
        _elementsWithSchemaEntities = this.FetchParentMicrodataEntities(document);

        int total = _elementsWithSchemaEntities.Count;

        if (total == 0)
        {
            return;
        }

        for (int i = 0; i < total; ++i)
        {
            IElement element = _elementsWithSchemaEntities[i];

            // Elements whose itemtype normalises to empty are skipped and produce no object.
            string schemaType = SchemaHelper.NormaliseSchemaType(element.GetAttribute("itemtype"));

            if (!string.IsNullOrEmpty(schemaType))
            {

                var parentObject = new StructuredDataObject(_options.UrlHash, _options.TemplateNumber);
                _entities.Add(parentObject);

                parentObject.AddType(schemaType);
                parentObject.Format = VocabularyFormat.Microdata;

                ++_totalItemTypesAdded;

                // Level starts at 0 and grows by one for each nested call. It is passed along but
                // nothing reads it.
                this.TransverseMicrodata(parentObject, element, 0);
            }
        }
    }

    /// <summary>
    /// The reason we need this is because there can be multiple independent schema items nested.
    /// I.e. two rows in a table, each with item scope. We need to grab all of them.
    /// There can also be multiple top level itemscopes in header/footer that are duplicated hero nav.
    /// </summary>
    private List<IElement> FetchParentMicrodataEntities(IQueryableHtmlDocument document)
    {
        // https://html.spec.whatwg.org/multipage/microdata.html#annotating-visible-data
        var allItemTypeChildNodes = document.QuerySelectorAll("*[itemtype]");

        // A null result from the selector is treated as zero matches.
        this._totalItemTypesFound = allItemTypeChildNodes?.Length ?? 0;

        var elementsWithSchemaEntities = new List<IElement>();

        if (this._totalItemTypesFound == 0)
        {
            return elementsWithSchemaEntities;
        }

        // Holds the element path of every root item and of every itemtype element inside one, so
        // the fallback pass below does not pick them up a second time.
        var nestedItems = new HashSet<string>(StringComparer.Ordinal);

        // Compares keys by reference, so each element's path is computed once and then reused by
        // GetPath.
        var paths = new Dictionary<IElement, string>(this._totalItemTypesFound, ReferenceEqualityComparer.Instance);

        for (int i = 0; i < this._totalItemTypesFound; ++i)
        {
            IElement element = allItemTypeChildNodes[i];

            // A root item has itemscope and no itemprop. An itemtype element that carries an
            // itemprop is a property value of some other item.
            if (element.HasAttribute("itemscope") && element.GetAttribute("itemprop").IsNullOrWhiteSpace())
            {
                elementsWithSchemaEntities.Add(element);

                nestedItems.Add(GetPath(element));

                foreach (var child in element.GetDescendantElements()
                    .Where(d => d.HasAttribute("itemtype")))
                {
                    nestedItems.Add(GetPath(child));
                }
            }
        }

        // Work out what is the smallest path for shortest complete DOM item
        int shortest = -1;

        // Finds the shortest path length among all itemtype elements; only paths of exactly this
        // length can be taken as extra roots.
        for (int i = 0; i < allItemTypeChildNodes.Length; ++i)
        {
            // A null path counts as length 0, so it becomes the shortest.
            int length = GetPath(allItemTypeChildNodes[i])?.Length ?? 0;

            if (shortest == -1)
            {
                shortest = length;
                continue;
            }

            if (length < shortest)
            {
                shortest = length;
            }
        }

        // Fallback for itemtype elements that lack itemscope or sit outside every root, for
        // example duplicated header and footer items. Of these, only the ones at the shallowest
        // path length are added.
        for (int i = 0; i < allItemTypeChildNodes.Length; ++i)
        {
            IElement element = allItemTypeChildNodes[i];
            string path = GetPath(element);

            if (nestedItems.Contains(path))
            {
                continue;
            }

            int length = path?.Length ?? 0;

            if (shortest == length)
            {
                elementsWithSchemaEntities.Add(element);
            }
        }

        allItemTypeChildNodes = null;

        return elementsWithSchemaEntities;

        string GetPath(IElement element)
        {
            if (!paths.TryGetValue(element, out var path))
            {
                path = element.GetElementPath();
                paths[element] = path;
            }
            return path;
        }
    }

    /// <summary>
    /// Treats every itemprop anywhere below the element as a flat property of the object, without
    /// creating nested objects.
    /// </summary>
    private static void TransverseSiteNavigationElementMicrodata(StructuredDataObject @object, IElement element)
    {
        if (@object == null)
        {
            return;
        }

        foreach (var node in element.GetDescendantElements())
        {
            if (node.NodeType == NodeType.Text ||
            node.NodeType == NodeType.Comment ||
            node.NodeType == NodeType.CdataSection)
            {
                continue;
            }

            var itemPropAttribute = node.GetAttribute("itemprop");
            if (string.IsNullOrEmpty(itemPropAttribute))
            {
                continue;
            }

            var prop = itemPropAttribute;
            List<string> props = new List<string>(2);
            // An itemprop holding several space-separated names creates one property per name,
            // each with the same value.
            if (prop.IndexOf(' ') > -1)
            {
                var splitPops = prop.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                props.AddRange(splitPops);
            }
            else
            {
                props.Add(prop);
            }

            foreach (var prop2 in props)
            {
                // Lowercases only the first letter, so "Name" becomes "name". This relies on each
                // split entry having at least one character.
                var newProperty = new StructuredDataProperty(@object) { Name = char.ToLower(prop2[0]) + prop2.Substring(1) };
                @object.AddProperty(newProperty);

                //determine whether the schema item value attribute is internally present or external.
                var schemaProp = SchemaOrg.SchemaRepository.GetProperty(newProperty.Name);
                bool hasHrefSchemaProp = false;
                if (schemaProp != null)
                {
                    foreach (var type in schemaProp.RangeIncludes)
                    {
                        if (!hasHrefSchemaProp)
                        {
                            // Here a range ending in Text or URL allows the attribute or text
                            // value to be kept. The general walk below checks only Text.
                            if (type.AbsolutePath.EndsWith("Text", StringComparison.Ordinal) || type.AbsolutePath.EndsWith("URL", StringComparison.Ordinal))
                            {
                                hasHrefSchemaProp = true;
                            }
                        }
                    }
                }
                string objectValue = GetValueAndAttributeName(node, out string attributeName);
                if (hasHrefSchemaProp && !objectValue.IsNullOrWhiteSpace())
                {
                    newProperty.Value = objectValue;
                }
            }
        }
    }

    private void TransverseMicrodata(StructuredDataObject @object, IElement node, int level)
    {
        if (@object == null)
        {
            return;
        }

        // An object with no type, or with a type containing SiteNavigationElement, is flattened
        // instead of walked as nested items.
        if (string.IsNullOrEmpty(@object?.SchemaType) ||
            @object.SchemaType.IndexOf("SiteNavigationElement", StringComparison.OrdinalIgnoreCase) > -1)
        {
            TransverseSiteNavigationElementMicrodata(@object, node);
            return;
        }

        foreach (var childNode in node.Children)
        {
            if (childNode.NodeType == NodeType.Text ||
            childNode.NodeType == NodeType.Comment ||
            childNode.NodeType == NodeType.CdataSection)
            {
                continue;
            }

            var itemPropAttribute = childNode.GetAttribute("itemprop");

            if (!string.IsNullOrEmpty(itemPropAttribute))
            {
                // itemprop can have multiple values. Normal behaviour is to have
                // 1 property with multiple values, but when marking up itemprops inside
                // a list, for example, the author may want to pollute and create
                // multiple properties
                var prop = itemPropAttribute;
                List<string> props = new List<string>(2);
                if (prop.IndexOf(' ') > -1)
                {
                    var splitPops = prop.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    props.AddRange(splitPops);
                }
                else
                {
                    props.Add(prop);
                }

                foreach (var prop2 in props)
                {
                    var newProperty = new StructuredDataProperty(@object) { Name = char.ToLower(prop2[0]) + prop2.Substring(1) };
                    @object.AddProperty(newProperty);

                    //determine whether the schema item value attribute is internally present or external.
                    var schemaProp = SchemaOrg.SchemaRepository.GetProperty(newProperty.Name);
                    bool hasHrefSchemaProp = false;
                    bool isThing = false;
                    if (schemaProp != null)
                    {
                        foreach (var type in schemaProp.RangeIncludes)
                        {
                            if (!hasHrefSchemaProp)
                            {
                                if (type.AbsolutePath.EndsWith("Text", StringComparison.Ordinal))
                                {
                                    hasHrefSchemaProp = true;
                                }
                            }
                            // isThing marks a property whose range includes one of the base Thing
                            // types, so a plain value gets wrapped in an object by
                            // AssignPropertyValue.
                            if (SchemaTypes.BaseThings.Contains(type.LocalPath, StringComparer.Ordinal))
                            {
                                isThing = true;
                            }
                        }
                    }

                    var schemaType = SchemaHelper.NormaliseSchemaType(childNode.GetAttribute("itemtype"));

                    if (!string.IsNullOrEmpty(schemaType))
                    {
                        newProperty.Value = schemaType;

                        // Stops the walk of this object entirely, including any remaining
                        // children, once more objects exist than itemtype elements were found.
                        if (_totalItemTypesAdded > _totalItemTypesFound)
                        {
                            return;
                        }

                        var newObject = new StructuredDataObject(_options.UrlHash, _options.TemplateNumber, newProperty.Key)
                        {
                            Format = VocabularyFormat.Microdata
                        };
                        newObject.AddType(schemaType);

                        // Need to do this first, in case there are any exceptions!
                        newProperty.Object = newObject;

                        ++_totalItemTypesAdded;

                        var childItemId = childNode.GetAttribute("itemid");

                        if (!childItemId.IsNullOrWhiteSpace())
                        {
                            var property = new StructuredDataProperty(newObject) { Name = "@id", Value = childItemId };
                            newObject.AddProperty(property);
                        }

                        // Do transverse children check, or content/name attribute.
                        if (childNode.GetAttribute("itemscope") != null)
                        {
                            this.TransverseMicrodata(newObject, childNode, level + 1);
                            continue;
                        }
                    }

                    // An input element with a name becomes a PropertyValueSpecification carrying
                    // valueName, plus valueRequired when a required attribute is present.
                    if (childNode.NodeName.Equals("input", StringComparison.Ordinal))
                    {
                        var valueName = childNode.GetAttribute("name");

                        if (!valueName.IsNullOrWhiteSpace())
                        {
                            var valueObject = new StructuredDataObject(_options.UrlHash, _options.TemplateNumber, newProperty.Key)
                            {
                                Format = VocabularyFormat.Microdata
                            };
                            valueObject.AddType("PropertyValueSpecification");

                            newProperty.Object = valueObject;
                            newProperty.Value = "PropertyValueSpecification";

                            var newValueNameProperty = new StructuredDataProperty(valueObject) { Name = "valueName", Value = valueName };
                            newProperty.Object.AddProperty(newValueNameProperty);

                            if (!childNode.HasAttribute("required"))
                            {
                                continue;
                            }

                            var newValueRequiredProperty = new StructuredDataProperty(valueObject) { Name = "valueRequired" };
                            var required = childNode.GetAttribute("required");

                            // A bare required attribute (an empty value) counts as true, and so
                            // does any value containing "true" or "required". For example,
                            // required="no" gives "False".
                            if (string.IsNullOrEmpty(required)
                                || required.IndexOf("true", StringComparison.OrdinalIgnoreCase) > -1
                                || required.IndexOf("required", StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                newValueRequiredProperty.Value = "True";
                            }
                            else
                            {
                                newValueRequiredProperty.Value = "False";
                            }

                            newProperty.Object.AddProperty(newValueRequiredProperty);
                            continue;
                        }
                    }

                    string objectValue = GetValueAndAttributeName(childNode, out string attributeName);

                    // An attribute-sourced value is kept as is for text-range properties that have
                    // no itemtype of their own.
                    if (hasHrefSchemaProp && !objectValue.IsNullOrWhiteSpace() && schemaType.IsNullOrWhiteSpace()
                        && !attributeName.IsNullOrWhiteSpace())
                    {
                        newProperty.Value = objectValue;
                    }
                    else if (!schemaType.IsNullOrWhiteSpace() && newProperty.Object == null)
                    {
                        newProperty.Value = objectValue;

                        // Walks the child's contents as properties of the current object, not of a
                        // nested one.
                        this.TransverseMicrodata(@object, childNode, level + 1);
                    }
                    else
                    {
                        // Check to see whether we have children, if so, transverse children
                        // <span itemprop="Offers" itemscope="" itemtype="http://schema.org/Offer">
                        //    <link itemprop="eligibleRegion" itemscope="" itemtype="http://schema.org/Country"
                        //              href="http://ogp.me/ns/country.asp#filipino"/>    
                        // to be a child itemprop="priceCurrency" content="REPEAT-5-WORDS">
                        // Otherwise, extract value
                        foreach (var child in childNode.GetDescendantElements().Where(n => n.HasAttribute("itemprop")))
                        {
                            // Only descendant itemprops that contain no itemtype elements are read
                            // here. Nested items are left to their own walk.
                            if (
                                (child.GetDescendantElements()
                                    ?.Where(d => d.HasAttribute("itemtype"))
                                    .ToList()
                                    ?.Count ?? 0) == 0)
                            {
                                if (child.HasChildNodes)
                                {
                                    // Walks the whole childNode once, not just child, which reads
                                    // its itemprops, and then stops this loop.
                                    this.TransverseMicrodata(@object, childNode, level + 1);
                                    break;
                                }
                                else
                                {
                                    // We should always be passing the value attribute
                                    string val = GetValueAndAttributeName(child, out string _);

                                    // Retrieve the associated itemprop name and pass as argument
                                    var itemPropElementName = child.GetAttribute("itemprop");

                                    var newProperty1 = new StructuredDataProperty(@object)
                                    {
                                        Value = val,
                                        Name = itemPropElementName
                                    };

                                    @object.AddProperty(newProperty1);
                                }
                            }
                        }


                        // Falls back to the element's full text when a text-range property found
                        // nothing in attributes or in its first child element.
                        if (schemaType.IsNullOrWhiteSpace() && hasHrefSchemaProp
                            && objectValue.IsNullOrWhiteSpace()
                            && !childNode.TextContent.IsNullOrWhiteSpace())
                        {
                            newProperty.Value = childNode.TextContent;
                            continue;
                        }

                        // A false result means either that no object was built or that the value
                        // was blank.
                        if (!this.AssignPropertyValue(schemaProp, newProperty, objectValue, attributeName, isThing))
                        {
                            // We are expecting text, but we have an object
                            // e.g.
                            //<div itemscope itemtype="http://schema.org/Review/Quotation">
                            //<div itemprop="text">
                            //Person is an interesting take at the Iraq war from an ex-marine.
                            //</div>
                            //</div>
                            if (hasHrefSchemaProp && newProperty.Value != null && newProperty.Object != null)
                            {
                                // Moves a text value that ended up beside an object into a "name"
                                // property on that object.
                                var text = new StructuredDataProperty(newProperty.Object) { Name = "name", Value = newProperty.Value };

                                newProperty.Value = null;
                                newProperty.Object.AddProperty(text);
                            }
                            // Text could appear e.g. <link itemprop="address" href="http://schema.org/" class="link"/>
                            else if (hasHrefSchemaProp && objectValue.IsNullOrEmpty())
                            {
                                newProperty.Error = ErrorType.FieldMissingValue;
                            }
                        }
                    }

                }
                continue;
            }
            else
            {
                // Important: need to check for NO itemprop, and 
                // old-school URLs - <link rel="..." href="..."/>
                // If there is no itemtype, but children have itemprops, then we should transverse those children,
                // assuming they are not nested objects themselves
                bool foundItemType = false;
                // Attributes are read as tuples whose Item1 is the attribute name. The comparison
                // is ordinal and case-sensitive.
                if (childNode.Attributes != null)
                {
                    for (int i = 0; i < childNode.Attributes.Count; ++i)
                    {
                        var attribute = childNode.Attributes[i];
                        if (attribute.Item1.Equals("itemtype"))
                        {
                            foundItemType = true;
                            break;
                        }
                    }
                }

                // Descends into plain wrapper elements. An element with itemtype but no itemprop
                // is not entered here, because it was handled as a root of its own.
                if (!foundItemType)
                {
                    this.TransverseMicrodata(@object, childNode, level + 1);
                }
            }
        }
    }

    /// <summary>
    /// Each property name will have a certain RangeIncludes from Schema.org.
    /// Many of the Rangs are simple data types, however, some of the ranges are
    /// complex types with Values. We need to check if this is an Object type
    /// meaning that this is a ComplexType
    /// example: datePublished property with Range includes Text and Date meaning it 
    /// would have a simple string value
    /// example acousticProperty has Range includes AcousticFeature which is meant to be 
    /// a complex type with its own properties
    /// </summary>
    /// <param name="schemaProperty"></param>
    /// <param name="property"></param>
    /// <param name="objectValue"></param>
    /// <param name="attributeName"></param>
    /// <param name="isThing"></param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    private bool AssignPropertyValue(
        SchemaOrg.SchemaProperty schemaProperty,
        StructuredDataProperty property,
        string objectValue,
        string attributeName,
        bool isThing,
        string propertyName = null)
    {
        // Returns true only when a wrapper object was built. A non-Thing value is stored directly
        // and still returns false.
        if (!objectValue.IsNullOrWhiteSpace())
        {
            if (isThing)
            {
                // The value of newObject object should be empty as we will be assigning it a complextype of 
                // with properties such as Name, URL, Image etc
                // example: <div itemprop="publisher" itemscope itemtype="https://schema.org/Organization"></div>
                var newObject = new StructuredDataObject(_options.UrlHash, _options.TemplateNumber, property.Key)
                {
                    Format = VocabularyFormat.Microdata
                };
                property.Object = newObject;

                var newProperty = new StructuredDataProperty(newObject);

                if (propertyName != null)
                {
                    // RangeIncludes[^1] is the last range type and [0] the first; both indexes
                    // throw if the range list is empty.
                    newObject.AddType(schemaProperty.RangeIncludes[^1]);
                    newProperty.Name = propertyName;
                }
                else if (attributeName.Equals("href", StringComparison.Ordinal)
                    || attributeName.Equals("itemid", StringComparison.Ordinal))
                {
                    newObject.AddType(schemaProperty.RangeIncludes[^1]);
                    // An href or itemid value identifies the referenced entity, so it is stored as
                    // @id instead of name.
                    newProperty.Name = "@id";
                }
                else
                {
                    // The resolver is chosen by the first range type, for example EntryPoint,
                    // which maps the value to urlTemplate.
                    var type = schemaProperty.RangeIncludes[0].LocalPath.TrimStart('/');

                    // Example is a type of CreativeWork
                    IPropertyResolver resolver = StructuredDataResolverFactory.GetResolver(type);

                    if (resolver != null)
                    {
                        newObject.AddType(type);
                        newProperty.Name = resolver.Resolve(objectValue);
                    }
                    else
                    {
                        newObject.AddType(schemaProperty.RangeIncludes[^1]);
                        newProperty.Name = "name";
                    }
                }

                // An important addition as we are recycling childProperty between multiple transversal
                // and we need our child object to have a value on which to validate on
                newProperty.Value = objectValue;

                // Now add the property to the object
                property.Object.AddProperty(newProperty);
                return true;
            }
            else
            {
                property.Value = objectValue;
            }
        }
        return false;
    }

    /// <summary>
    /// This returns item id, content, href, src, and value attribute if present and valid.
    /// </summary>
    private static string GetValueAndAttributeName(IElement childNode, out string attributeName)
    {
        // Null rather than empty signals that no attribute supplied a value, so the time and text
        // fallbacks can take over.
        string objectValue = null;

        attributeName = string.Empty;
        for (int i = 0; i < _attributeNames.Length; ++i)
        {
            attributeName = _attributeNames[i];
            string value = childNode.GetAttribute(attributeName);

            if (value.IsNullOrWhiteSpace())
            {
                attributeName = string.Empty;
                continue;
            }
            objectValue = value;
            break;
        }

        if (objectValue == null)
        {
            attributeName = string.Empty;
            if (childNode.NodeName.Equals("time", StringComparison.Ordinal))
            {
                string datetime = childNode.GetAttribute("datetime");
                // An empty datetime attribute is still taken, because only null is rejected here.
                if (datetime != null)
                {
                    attributeName = "datetime";
                    objectValue = datetime;
                }
            }

            if (objectValue == null)
            {
                // Without child elements the full text is used, whitespace included. With child
                // elements only the first child element's text is used and the rest is dropped.
                if (childNode.FirstElementChild == null)
                {
                    // <div itemprop="description">
                    //         12x36 INCH LIGHT GREY BERBER SAMPLE RUG
                    // </div>
                    // https://developers.google.com/search/docs/guides/intro-structured-data-visually-impaired
                    // Ignore spaces pros
                    objectValue = childNode.TextContent;
                }
                else
                {
                    //<p itemprop="description">
                    //        <!-- For situations where you need to include additional<br />
                    //             text beyond what is in the structured data, but would<br />
                    //             like to have it included in any visible caption it prefix<br />
                    //             it with '|' so that it doesn't get read in as part of the<br />
                    //             structured data -->
                    //        | This article will walk you through implementing<br />
                    //        structured data for your review snippets.
                    //</p>
                    // which would come out as:
                    // ... <!-- For situations where you need to include additional<br />
                    //             text beyond what is in the structured data, but would<br />
                    //             like to have it included in any visible caption it prefix<br />
                    //             it with '|' so that it doesn't get read in as part of the<br />
                    //             structured data --> | This article will walk you through implementing<br />
                    //        structured data for your review snippets.
                    // https://search.google.com/structured-data/visually-impaired
                    // we should use the FirstChild and ignore everything after which requires the <br /> 
                    // to be handled

                    //<span itemprop="contentLocation">
                    //New York
                    //<!-- Original Text Text -->
                    //</span>
                    objectValue = childNode.FirstElementChild.TextContent;
                }
            }
        }
        return objectValue;
    }


}
