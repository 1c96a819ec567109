/*
 * Extracts structured-data entities from an HTML page into one flat list of StructuredDataObject
 * trees. It reads three sources in a fixed order: app deep-link alternate links in the head,
 * JSON-LD script blocks, and microdata attributes. Parse resets the shared _entities list and each
 * builder appends its top-level objects to it, while nested values hang off their parent's
 * properties. Microdata is walked recursively from root itemscope elements, and SchemaRepository
 * is checked for each property's range to decide whether a value stays text or is wrapped in a
 * nested object. JSON-LD is deserialized with Newtonsoft and walked key by key with the same
 * nesting. Working state lives in instance fields rewritten on each Parse call, and an exception
 * stops the remaining builders but is returned through the out parameter alongside whatever was
 * already collected.
 */
using CsQuery;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.StructuredData.Parser.HtmlResolvers;
using Dalrotix.StructuredData.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalrotix.StructuredData.Parser
{
    /// <summary>
    /// Per-document working state is kept in fields that Parse and BuildMicrodataEntities reset,
    /// while the settings passed to the constructor stay fixed for the life of the instance.
    /// </summary>
    internal class HtmlParser
    {
        /// <summary>
        /// Each entry is compared with the LocalPath of a schema range Uri, so a range whose path
        /// is /Person matches; a match marks the property as taking an object rather than plain
        /// text.
        /// </summary>
        static string[] _baseThings = { "/Thing", "/Action", "/CreativeWork", "/Event", "/Intangible", "/MedicalEntity", "/Organization", "/Person", "/Place", "/Product" };

        static string[] _baseIntangibles = { "/ActionAccessSpecification", "/AlignmentObject", "/Audience", "/BedDetails", "/Brand", "/BroadcastChannel",
            "/BroadcastFrequencySpecification", "/Class", "/ComputerLanguage", "/DataFeedItem", "/DefinedTerm", "/Demand", "/DigitalDocumentPermission",
            "/EducationalOccupationalProgram", "/EntryPoint", "/Enumeration", "/GameServer", "/GeospatialGeometry", "/Grant", "/HealthInsurancePlan",
            "/HealthPlanCostSharingSpecification", "/HealthPlanFormulary", "/HealthPlanNetwork", "/Invoice", "/ItemList", "/JobPosting", "/Language",
            "/ListItem", "/MediaSubscription", "/MenuItem", "/Observation", "/Occupation", "/Offer", "/Order",
            "/OrderItem", "/ParcelDelivery", "/Permit", "/ProductReturnPolicy", "/ProgramMembership", "/Property", "/PropertyValueSpecification",
            "/Quantity", "/Rating", "/Reservation", "/Role", "/Schedule", "/Seat", "/Series", "/Service", "/ServiceChannel", "/SpeakableSpecification",
            "/StatisticalPopulation", "/StructuredValue", "/Ticket", "/Trip" };

        /// <summary>
        /// Order is priority: GetValueAndAttributeName takes the first of these attributes that is
        /// not blank, so on an element carrying both content and href the content value wins.
        /// </summary>
        static string[] _attributeNames = new string[] { "itemid", "content", "href", "src", "value" };

        static Regex _jsonTypePattern = new Regex("['|\"]@type['|\"](\\s:|:|:\\s|\\s:\\s)[' | \"]([A-Z]\\w+)['|\"]");

        /// <summary>
        /// Result list for the current Parse call; every builder appends top-level objects here,
        /// and nested objects are reached only through their parent's properties.
        /// </summary>
        List<StructuredDataObject> _entities;

        ValidatorSettings _validatorSettings;

        /// <summary>
        /// Number of elements carrying itemtype, set by FetchParentMicrodataEntites and used by
        /// TransverseMicrodata as a ceiling on typed objects.
        /// </summary>
        int _totalItemTypesFound;
        /// <summary>
        /// Typed microdata objects created so far in this document: one per root plus one per
        /// nested itemtype.
        /// </summary>
        int _totalItemTypesAdded;

        /// <summary>
        /// Root microdata elements chosen by FetchParentMicrodataEntites, each becoming one
        /// top-level object.
        /// </summary>
        List<IDomObject> _parents;

        public HtmlParser(ValidatorSettings validatorSettings)
        {
            _validatorSettings = validatorSettings;
        }

        public List<StructuredDataObject> ParseHtml(string html, out Exception exception)
        {
            // Parses the markup as a full document and drops comment nodes first, so commented-out
            // markup yields no entities.
            var document = CQ.Create(html, HtmlParsingMode.Document, HtmlParsingOptions.IgnoreComments);
            return Parse(document, out exception);
        }

        /// <summary>
        /// Entry point for a document CsQuery has already parsed; ParseHtml is the string entry
        /// point and delegates here.
        /// </summary>
        public List<StructuredDataObject> Parse(CQ document, out Exception exception)
        {
            // A new list per call, so results from a previous document never leak into this one;
            // the same list object is returned on every path.
            _entities = new List<StructuredDataObject>();
            exception = null;

            try
            {
                // An empty selection yields an empty list and no exception.
                if (document.Length == 0)
                {
                    return _entities;
                }

                // This order fixes the order of entities in the result: head links, then JSON-LD,
                // then microdata. An exception in one stage skips the stages after it.
                BuildHeadEntities(document);
                BuildJsonLdEntities(document);
                BuildMicrodataEntities(document);
            }
            catch (Exception e)
            {
                // Entities appended before the failure stay in the returned list, so the caller
                // gets partial results together with the exception.
                exception = e;
            }
            return _entities;
        }

        /// <summary>
        /// Builds ViewAction entities from android-app:// and ios-app:// alternate links in the head
        /// </summary>
        /// <param name="document"></param>
        void BuildHeadEntities(CQ document)
        {
            var matches = document.Select(@"head link[rel='alternate']")
                .Where(n => n.HasAttribute("href") && (n.GetAttribute("href").StartsWith("android-app://", StringComparison.OrdinalIgnoreCase) || n.GetAttribute("href").StartsWith("ios-app://", StringComparison.OrdinalIgnoreCase)));
            foreach (var match in matches)
            {
                // Builds ViewAction, then a target property, then a nested EntryPoint whose
                // urlTemplate is the href; the nested object receives the owning property's Key,
                // as nested objects do throughout.
                var @object = new StructuredDataObject(_validatorSettings.UrlHash);
                @object.AddType("ViewAction");
                @object.Format = VocabularyFormat.Link;
                var property = new StructuredDataProperty(@object) { Name = "target" };
                @object.AddProperty(property);
                var target = new StructuredDataObject(_validatorSettings.UrlHash, property.Key);
                property.Object = target;
                target.AddType("EntryPoint");
                target.Format = VocabularyFormat.Link;
                var targetUrlTemplate = new StructuredDataProperty(@object) { Name = "urlTemplate", Value = match.GetAttribute("href") };
                target.AddProperty(targetUrlTemplate);

                _entities.Add(@object);
            }
        }

        void BuildMicrodataEntities(CQ document)
        {
            _parents = FetchParentMicrodataEntites(document);
            // Reset before counting roots, because TransverseMicrodata compares this counter with
            // _totalItemTypesFound.
            _totalItemTypesAdded = 0;
            if (_parents == null)
                return;

            for (var i = 0; i < _parents.Count; i++)
            {
                var itemScope = _parents[i];
                // The object is added to the list before its subtree is walked, so if traversal
                // throws, the partly filled object still appears in the result Parse returns.
                var @object = new StructuredDataObject(_validatorSettings.UrlHash);
                _entities.Add(@object);

                // Every root comes from the *[itemtype] selection, so the attribute exists, though
                // its value can be any string.
                var type = itemScope.GetAttribute("itemtype");

                @object.AddType(type);
                @object.Format = VocabularyFormat.Microdata;
                _totalItemTypesAdded++;

                // Properties found beneath the root attach to this object, and nested itemtypes
                // become child objects under its properties.
                TransverseMicrodata(@object, itemScope, 0);
            }
        }

        List<IDomObject> FetchParentMicrodataEntites(CQ document)
        {
            // Every element carrying itemtype, at any depth, in document order.
            var items = document.Select(@"*[itemtype]")?.ToList();
            _totalItemTypesFound = items.Count;
            var entities = new List<IDomObject>();
            if (items == null)
            {
                return entities;
            }
            //filter object that are children so as only to choose the parents
            //the parents are the ones where there is no other itemscope above it so we need to exclude the children
            //we do this by first fetching all the descedants of the itemscopes, these are the children
            //we then remove the children by comparing the paths
            var paths = new HashSet<string>();
            //flag all children path
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Pass one: an itemscope with a blank itemprop is a root. Its own path and the
                // paths of its typed descendants are recorded so pass three will not pick them
                // again.
                if (item.HasAttribute("itemscope") && string.IsNullOrWhiteSpace(item.GetAttribute("itemprop")))//an item can have multiple itemcopes, the root item scopes does not have itemprop
                {
                    entities.Add(item);
                    paths.Add(item.Path);
                    // GetDescendents reaches all depths, so typed elements anywhere under a root
                    // are marked, whether or not they carry itemprop.
                    var descendents = item.GetDescendents()?.Where(d => d.HasAttribute("itemtype"));
                    foreach (var descedant in descendents)
                    {
                        paths.Add(descedant.Path);
                    }

                }
            }
            //compare path to the ones added above and only add rooot itemscopes
            var smallestPath = -1;
            for (var i = 0; i < items.Count; i++)
            {
                // Pass two finds the shortest Path string among all typed elements, not only among
                // the roots found in pass one.
                var pathLength = items[i].Path.Length;
                if (smallestPath == -1)
                {
                    smallestPath = pathLength;
                }
                else
                {
                    if (pathLength < smallestPath)
                    {
                        smallestPath = pathLength;
                    }

                }
            }

            // Pass three adds typed elements not recorded in pass one whose Path string is exactly
            // as long as that shortest one; for example, an element with itemtype but no
            // itemscope, not inside any root, is added when its Path length equals that minimum.
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var path = item.Path;
                if (!paths.Contains(path))
                {
                    var pathLength = path.Length;
                    if (smallestPath == pathLength)
                    {
                        entities.Add(item);
                    }
                }
            }
            items = null;
            return entities;
        }

        void TransverseMicrodata(StructuredDataObject @object, IDomObject node, int level)
        {
            var childNodes = node.ChildNodes;

            foreach (var childNode in childNodes)
            {
                // Only element nodes can carry microdata attributes, so text, comment and CDATA
                // children are passed over.
                if (childNode.NodeType != NodeType.TEXT_NODE && childNode.NodeType != NodeType.COMMENT_NODE && childNode.NodeType != NodeType.CDATA_SECTION_NODE)
                {
                    string itemProp = childNode.GetAttribute("itemprop");
                    //The property can appear anywhere on the node.
                    if (!string.IsNullOrWhiteSpace(itemProp))
                    {
                        var value = itemProp;
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            value = value.Trim();
                            var properties = new List<string>(2);
                            // A space-separated itemprop names several properties for one element:
                            // itemprop="name alternateName" gives two properties that each receive
                            // the same value. RemoveEmptyEntries drops repeated spaces.
                            if (value.IndexOf(" ") > -1)
                            {
                                var values = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                properties.AddRange(values);
                            }
                            else
                            {
                                properties.Add(value);
                            }
                            foreach (var property in properties)
                            {
                                // The first letter is lowered to match schema property names, so
                                // itemprop="Price" becomes price.
                                var structuredDataProperty = new StructuredDataProperty(@object) { Name = char.ToLower(property[0]) + property.Substring(1) };
                                @object.AddProperty(structuredDataProperty);

                                // An unknown name leaves both flags false, and any value found is
                                // then stored as plain text by AssignPropertyValue.
                                var schemaVocabulary = SchemaRepository.GetProperty(structuredDataProperty.Name);

                                bool isThing = false;
                                bool isText = false;
                                if (schemaVocabulary != null)
                                {
                                    foreach (var vocab in schemaVocabulary.RangeIncludes)
                                    {
                                        // isText means some range ends in Text, and isThing means
                                        // some range is one of _baseThings; both can be true for a
                                        // property whose range lists Text alongside a base type.
                                        if (!isText && vocab.AbsolutePath.EndsWith("Text"))
                                            isText = true;

                                        if (_baseThings.Contains(vocab.LocalPath))
                                        {
                                            isThing = true;
                                        }
                                    }
                                }

                                var childItemType = childNode.GetAttribute("itemtype");
                                if (!string.IsNullOrWhiteSpace(childItemType))
                                {
                                    // The property's own Value holds the itemtype string, while
                                    // the nested object built below holds the element's contents.
                                    structuredDataProperty.Value = childItemType;
                                    //don't handle nested item scopes that are not under an item prop
                                    if (_totalItemTypesAdded > _totalItemTypesFound)
                                        return;

                                    // Reached only while the counter is within
                                    // _totalItemTypesFound; the guard above returns from the whole
                                    // call, so it skips the node's remaining children as well as
                                    // this property.
                                    var nestedObject = new StructuredDataObject(_validatorSettings.UrlHash, structuredDataProperty.Key);
                                    nestedObject.Format = VocabularyFormat.Microdata;
                                    nestedObject.AddType(childItemType);
                                    structuredDataProperty.Object = nestedObject;
                                    _totalItemTypesAdded++;

                                    // {{hack}} some properties like url are nested
                                    var childItemId = childNode.GetAttribute("itemid");
                                    // An itemid on the nested element is kept as an @id property
                                    // of the nested object.
                                    if (!string.IsNullOrWhiteSpace(childItemId))
                                    {
                                        var idProperty = new StructuredDataProperty(nestedObject);
                                        idProperty.Name = "@id";
                                        idProperty.Value = childItemId;
                                        nestedObject.AddProperty(idProperty);
                                    }

                                    // A bare itemscope attribute counts here. With it, the nested
                                    // element's children fill the nested object and the loop moves
                                    // on without a value lookup. Without it, control falls through
                                    // and the nested object stays attached to the property.
                                    if (childNode.GetAttribute("itemscope") != null)
                                    {
                                        TransverseMicrodata(nestedObject, childNode, level + 1);
                                        continue;
                                    }
                                }
                                // CsQuery reports HTML element names in upper case, so this
                                // matches input elements; a named input is described as a
                                // PropertyValueSpecification whose valueName is the input's name.
                                if (childNode.NodeName == "INPUT")
                                {
                                    var inputValue = childNode.GetAttribute("name")?.FilterWhiteSpaces();
                                    if (!string.IsNullOrWhiteSpace(inputValue))
                                    {
                                        //use nested property instead
                                        var nestedObject = new StructuredDataObject(_validatorSettings.UrlHash, structuredDataProperty.Key);
                                        nestedObject.Format = VocabularyFormat.Microdata;
                                        nestedObject.AddType("PropertyValueSpecification");
                                        structuredDataProperty.Object = nestedObject;
                                        structuredDataProperty.Value = "https://schema.org/PropertyValueSpecification";
                                        var nestedNameProperty = new StructuredDataProperty(nestedObject) { Name = "valueName", Value = inputValue };
                                        structuredDataProperty.Object.AddProperty(nestedNameProperty);

                                        if (childNode.HasAttribute("required"))
                                        {
                                            var valueRequiredProperty = new StructuredDataProperty(nestedObject) { Name = "valueRequired" };
                                            var req = childNode.GetAttribute("required").FilterWhiteSpaces();
                                            // An empty attribute, or one containing true or
                                            // required in any case, sets True: required,
                                            // required="required" and required="TRUE" all give
                                            // True, while required="no" gives False.
                                            if (req == string.Empty || req.IndexOf("true", StringComparison.OrdinalIgnoreCase) > -1 || req.IndexOf("required", StringComparison.OrdinalIgnoreCase) > -1)
                                                valueRequiredProperty.Value = "True";
                                            else
                                                valueRequiredProperty.Value = "False";
                                            structuredDataProperty.Object.AddProperty(valueRequiredProperty);
                                        }
                                        // The input's own value attribute is not read; the nested
                                        // specification replaces any value lookup.
                                        continue;
                                    }
                                }

                                string attributeName;
                                // attributeName stays empty when the value came from inner text,
                                // which keeps such values out of the first branch below.
                                string objectValue = GetValueAndAttributeName(childNode, out attributeName);
                                // A text property whose value comes from an attribute is stored
                                // directly, as for a meta element with itemprop and content.
                                if (isText && !string.IsNullOrWhiteSpace(objectValue) && string.IsNullOrWhiteSpace(childItemType) && !string.IsNullOrWhiteSpace(attributeName))
                                {
                                    structuredDataProperty.Value = objectValue;
                                }
                                else if (!string.IsNullOrWhiteSpace(childItemType) && structuredDataProperty.Object == null)
                                {
                                    structuredDataProperty.Value = objectValue;
                                    TransverseMicrodata(@object, childNode, level + 1);
                                    continue;
                                }
                                else
                                {
                                    // Every descendant with itemprop, at any depth, is examined,
                                    // not only direct children.
                                    var children = childNode.GetDescendents().Where(n => n.HasAttribute("itemprop")); //where is child of this node
                                    var childNodeWalked = false;

                                    foreach (var child in children)
                                    {
                                        // A descendant that contains typed elements of its own is
                                        // left out here, so its contents are not flattened into
                                        // this object.
                                        var subItems = child.GetDescendents()?.Where(d => d.HasAttribute("itemtype"))?.ToList();
                                        //not a sub entity types so they should be contained in the nearesttype, the @entity should get updated

                                        // {{hack}} issue with multiple itemscope in one node
                                        if (subItems == null || subItems.Count == 0)
                                        {
                                            if (child.HasChildren)
                                            {
                                                // This recurses on childNode, not on child, and does
                                                // so at most once, however many matching descendants
                                                // have children.
                                                if (!childNodeWalked)
                                                {
                                                    childNodeWalked = true;
                                                    TransverseMicrodata(@object, childNode, level + 1);
                                                }
                                            }
                                            else
                                            {
                                                string name;
                                                // A leaf descendant is added directly under its raw
                                                // itemprop string, so neither lower-casing nor
                                                // splitting on spaces applies here.
                                                var val = GetValueAndAttributeName(child, out name);
                                                var propName = child.GetAttribute("itemprop");
                                                var prop = new StructuredDataProperty(@object);
                                                prop.Value = val;
                                                prop.Name = propName;
                                                @object.AddProperty(prop);
                                            }
                                        }
                                    }

                                    //this is different to the above code, it will assign the value for itemscope types
                                    //{{hack}} exclude itemscope types so they don't append names on the itemscope types
                                    if (string.IsNullOrWhiteSpace(childItemType) && isText && string.IsNullOrWhiteSpace(objectValue) && !string.IsNullOrWhiteSpace(childNode.InnerText))
                                    {
                                        // A text property with no attribute value and no itemtype
                                        // takes the element's whole inner text: for a span with
                                        // itemprop name holding Blue and a bold Shirt,
                                        // GetValueAndAttributeName returns null because of the
                                        // child element, and the value becomes "Blue Shirt".
                                        structuredDataProperty.Value = childNode.InnerText;
                                    }
                                    else if (!AssignPropertyValue(schemaVocabulary, @object, structuredDataProperty, objectValue, attributeName, isThing))
                                    {
                                        // AssignPropertyValue returned false, so the value was
                                        // blank or was stored as text. Value and Object are both
                                        // set only when the element had an itemtype without
                                        // itemscope; whatever Value holds is then moved into a
                                        // name property of the nested object, and Value is
                                        // cleared.
                                        if (isText && structuredDataProperty.Value != null && structuredDataProperty.Object != null)
                                        {
                                            //bad sitation, where microdata is invlaid, e.g. two textboxes have itemprop name <div itemprop="name">Text<div itemprop="name">invalid nested<div>
                                            var textNameProperty = new StructuredDataProperty(structuredDataProperty.Object);
                                            textNameProperty.Name = "name";
                                            textNameProperty.Value = structuredDataProperty.Value;
                                            structuredDataProperty.Value = null;
                                            structuredDataProperty.Object.AddProperty(textNameProperty);
                                        }
                                        else if (isText && objectValue.IsNullOrEmpty())
                                        {
                                            //empty value
                                            structuredDataProperty.Error = ErrorType.FieldMissingValue;
                                        }
                                    }
                                }
                            }
                            continue;//must continue, otherwise it'd run the traverse below
                        }
                    }
                    else if (childNode.Attributes.FirstOrDefault(a => a.Key == "itemtype").Key != null)
                        continue;

                    // Elements with neither itemprop nor itemtype, such as wrapper divs, are
                    // searched with the same object, so itemprops inside them still attach here;
                    // typed elements without itemprop are skipped by the branch above and are not
                    // merged.
                    TransverseMicrodata(@object, childNode, level + 1);
                }
            }
        }

        /// <summary>
        /// Assigns property value to an object
        /// </summary>
        /// <param name="schemaProperty">The IChemaProperty object used to describe this property</param>
        /// <param name="parentObject">The parent object that te property should be added to</param>
        /// <param name="property">The new property that needs to be added to the object</param>
        /// <param name="objectValue">The actual value to be assigned to the property</param>
        /// <param name="attributeName">The name of the attribute used to retrives the actual value</param>
        /// <param name="isThing">Indicates whether this property should be expanded (therefore not a Text property type)</param>
        bool AssignPropertyValue(SchemaProperty schemaProperty, StructuredDataObject parentObject, StructuredDataProperty property, string objectValue, string attributeName, bool isThing, string propertyName = null)
        {
            // Returns true only when it builds a nested object. A non-blank value for a property
            // that does not take a thing is stored as text and false is returned, and a blank
            // value changes nothing and also returns false; the caller relies on false to apply
            // its fallbacks.
            if (!string.IsNullOrWhiteSpace(objectValue))
            {
                if (isThing)
                {
                    // For thing-valued properties the value goes into a property of a new nested
                    // object rather than the property's own Value, and this replaces any Object
                    // already attached.
                    var nestedObject = new StructuredDataObject(_validatorSettings.UrlHash, property.Key);
                    nestedObject.Format = VocabularyFormat.Microdata;
                    property.Object = nestedObject;
                    var nestedProperty = new StructuredDataProperty(nestedObject);
                    if (propertyName != null)
                    {
                        // schemaProperty is dereferenced only when isThing is true, which the
                        // caller sets only after finding a vocabulary entry; the last listed range
                        // becomes the type.
                        nestedObject.AddType(schemaProperty.RangeIncludes.Last());//should be thing
                        nestedProperty.Name = propertyName;
                    }
                    else if (attributeName == "href" || attributeName == "itemid")
                    {
                        // A value taken from href or itemid is treated as a reference: the nested
                        // object gets @id set to the value and is typed with the last listed
                        // range.
                        nestedObject.AddType(schemaProperty.RangeIncludes.Last());//should be thing
                        nestedProperty.Name = "@id";
                    }
                    else
                    {
                        // Other values look up a resolver by the first listed range with its
                        // leading slash removed, so /Person gives Person. The resolver chooses the
                        // nested property name; without a resolver the value becomes the nested
                        // object's name.
                        var range = schemaProperty.RangeIncludes.First().LocalPath.TrimStart(new char[] { '/' });
                        var resolver = SchemaResolverFactory.GetResolver(range);
                        if (resolver != null)
                        {
                            nestedObject.AddType(range);
                            nestedProperty.Name = resolver.Resolve(objectValue);
                        }
                        else
                        {
                            nestedObject.AddType(schemaProperty.RangeIncludes.Last());//should be thing
                            nestedProperty.Name = "name";
                        }
                    }
                    nestedProperty.Value = objectValue;
                    property.Object.AddProperty(nestedProperty);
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
        /// Returns the varlue of te attribute from a <see cref="IDomObject"/> instance
        /// </summary>
        /// <param name="childNode"><see cref="IDomObject"/> that's being parsed</param>
        /// <param name="attributeName">The name of the attribute that retrives the value</param>
        /// <returns></returns>
        static string GetValueAndAttributeName(IDomObject childNode, out string attributeName)
        {
            // Tries itemid, content, href, src and value in that order and returns the first
            // non-blank one after FilterWhiteSpaces, reporting which attribute supplied it, so an
            // anchor with href "/p" gives href. Failing that, a time element falls back to
            // datetime, and only an element with no element children falls back to its inner text,
            // with attributeName left empty.
            string value = null;
            attributeName = string.Empty;
            for (var i = 0; i < _attributeNames.Length; i++)
            {
                attributeName = _attributeNames[i];
                var attr = childNode.GetAttribute(attributeName);
                if (string.IsNullOrWhiteSpace(attr))
                {
                    // Cleared on each miss, so a failed lookup never reports an attribute name.
                    attributeName = string.Empty;
                    continue;
                }
                value = attr.FilterWhiteSpaces();
                break;
            }
            if (value == null)
            {
                attributeName = string.Empty;
                if (childNode.NodeName == "TIME") //<time datetime=""/>
                {
                    var attr = childNode.GetAttribute("datetime")?.FilterWhiteSpaces();
                    if (attr != null)
                    {
                        attributeName = "datetime";
                        value = attr;
                    }
                }
                // An element that has child elements returns null here, leaving the caller to read
                // InnerText itself or walk the children.
                if (value == null && childNode.FirstElementChild == null)//if no innner node, e.g. <title>text</title> check for <res:response>False</res:response>
                    value = childNode.InnerText?.FilterWhiteSpaces();
            }
            return value;
        }

        void BuildJsonLdEntities(CQ document)
        {
            var script = document.Select(@"script[type='application/ld+json']");
            if (script == null)
                return;
            for (var i = 0; i < script.Length; i++)
            {
                var item = script[i];
                // Trims whitespace and then newline characters from both ends, so the CDATA check
                // below sees its markers at the very start and end.
                string json = item.InnerHTML?.Trim()?.Trim(Environment.NewLine.ToArray());
                // Strips an 11-character //<![CDATA[ prefix and, when present, a 5-character //]]>
                // suffix, leaving the JSON between them.
                if (json.StartsWith("//<![CDATA["))
                {
                    json = json.Substring(11);
                    if (json.EndsWith("//]]>"))
                        json = json.Substring(0, json.Length - 5);
                }
                if (!json.IsNullOrEmpty())
                {
                    //Try to parse the json content. 
                    //Always evaluate with the Microdata object to capture the propoer schema property object
                    try
                    {
                        // DateParseHandling.None keeps date-like strings as strings, so values
                        // such as datePublished reach the properties exactly as written.
                        var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
                        //if json is a dictionary validate each entry
                        if (json.StartsWith("["))
                        {
                            // A top-level array gives one root object per element, and each
                            // element must deserialize as a JSON object.
                            var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json, settings);
                            if (list != null)
                            {
                                foreach (var element in list)
                                {
                                    var @object = new StructuredDataObject(_validatorSettings.UrlHash);
                                    @object.Format = VocabularyFormat.JsonLD;
                                    _entities.Add(@object);
                                    JsonObject(element, @object);
                                }
                            }
                        }
                        else if (json.IndexOf("@graph") > -1)
                        {
                            //hack for @graph, we'll enumerate as many jsonld as possible. 
                            var dictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(json, settings);
                            // Any occurrence of @graph in the text, even inside a string value,
                            // selects this path. Only the @graph key is then read, each of its
                            // array elements becomes a root object, and other top-level keys are
                            // ignored; a @graph that is not an array adds nothing.
                            if (dictionary != null)
                            {
                                foreach (var key in dictionary.Keys)
                                {
                                    if (key != "@graph")
                                        continue;
                                    if (dictionary[key] is JArray)
                                    {
                                        var jarray = dictionary[key] as JArray;
                                        if (jarray != null)
                                        {
                                            foreach (var element in jarray)
                                            {
                                                var @object = new StructuredDataObject(_validatorSettings.UrlHash);
                                                @object.Format = VocabularyFormat.JsonLD;
                                                _entities.Add(@object);
                                                var orderDict = element.ToObject<Dictionary<string, object>>();
                                                JsonObject(orderDict, @object);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Otherwise the block is a single JSON object that produces one root.
                            var dictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(json, settings);
                            if (dictionary != null)
                            {
                                var @object = new StructuredDataObject(_validatorSettings.UrlHash);
                                @object.Format = VocabularyFormat.JsonLD;
                                _entities.Add(@object);
                                JsonObject(dictionary, @object);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Failures from deserializing or from JsonObject both land here. Objects
                        // already appended stay in the list. The regex then records the first
                        // @type it can find as a typed object flagged JsonBroken, and when none is
                        // found the block adds nothing more.
                        var matches = _jsonTypePattern.Matches(json);
                        if (matches.Count > 0)
                        {
                            var match = matches[0];
                            if (match.Groups.Count > 2)
                            {
                                var type = match.Groups[2].Value;
                                if (type.IsNotNullOrEmpty())
                                {
                                    var @object = new StructuredDataObject(_validatorSettings.UrlHash);
                                    @object.Format = VocabularyFormat.JsonLD;
                                    @object.AddType(type);
                                    @object.AddTypeError(ErrorType.JsonBroken);
                                    _entities.Add(@object);
                                }
                            }
                        }
                    }
                }
            }
        }

        void JsonObject(Dictionary<string, object> type, StructuredDataObject @object)
        {
            // Copies one JSON-LD object's keys into @object with the first letter of each key
            // lowered. Nested objects recurse into child objects, each string in an array becomes
            // its own property, and primitive values become plain properties; an empty dictionary
            // adds nothing.
            if (type.Keys.Count == 0)
                return;

            foreach (var key in type.Keys)
            {
                //skip over @context
                if (key == "@context")
                    continue;

                // Keys with null values are skipped entirely.
                if (type[key] != null && type[key] != default(object))
                {
                    // @type sets the object's type but does not skip the key: the value is also
                    // added as an @type property by the array branch or the primitive branch
                    // below.
                    if (key == "@type" || key == "type")
                    {
                        if (type[key] is string)
                            @object.AddType((string)type[key]);
                        else
                        {
                            var itemTypes = new List<string>();
                            if (type[key] is JArray && ((JArray)type[key])?.Count > 0)
                            {
                                foreach (var element in (JArray)type[key])
                                {
                                    if (element.Type == JTokenType.String)
                                    {
                                        var typeString = element.Value<string>();
                                        // Type strings are cleaned by RemoveSpecialCharacters and
                                        // Trim before use, and non-string array entries are
                                        // ignored.
                                        if (!typeString.IsNullOrEmpty())
                                            itemTypes.Add(typeString.RemoveSpecialCharacters().Trim());
                                    }
                                }
                            }
                            // When no string entry survives, the whole value's text is cleaned and
                            // used. If nothing remains the object gets MissingType, and return
                            // ends processing of this object, so keys after @type are dropped.
                            if (itemTypes.Count == 0)
                            {
                                var types = type[key].ToString().RemoveSpecialCharacters().Trim();
                                if (types.IsNotNullOrEmpty())
                                {
                                    @object.AddType(types);
                                }
                                else
                                    @object.AddTypeError(ErrorType.MissingType);
                                return;
                            }
                            else if (itemTypes.Count == 1)
                                @object.AddType(itemTypes[0]);
                            else
                            {
                                // Several types join into one composite name, so ["Product","Car"]
                                // gives Product/Car, while SchemaTypes keeps the separate list.
                                var compositeType = string.Join("/", itemTypes); //hack
                                @object.AddType(compositeType);
                                @object.SchemaTypes = itemTypes;
                            }
                        }
                    }

                    // Deserializing into Dictionary<string, object> leaves nested JSON as JArray
                    // and JObject values, so these two branches handle arrays and objects and the
                    // last branch handles primitives.
                    if (type[key] is JArray)
                    {
                        foreach (var element in (type[key] as JArray))
                        {
                            if (element.Type == JTokenType.String)
                            {
                                // Each string entry becomes its own property under the same name,
                                // so "sameAs": ["a","b"] gives two sameAs properties; numbers,
                                // booleans and nested arrays inside the array are ignored.
                                var prop = new StructuredDataProperty(@object) { Name = char.ToLower(key[0]) + key.Substring(1), Value = element.Value<string>() };
                                @object.AddProperty(prop);
                            }
                            else if (element.Type == JTokenType.Object)
                            {
                                var prop = new StructuredDataProperty(@object) { Name = char.ToLower(key[0]) + key.Substring(1) };
                                @object.AddProperty(prop);
                                // Each object in the array gets its own property and nested
                                // object, filled by recursion.
                                var nestedBbject = new StructuredDataObject(_validatorSettings.UrlHash, prop.Key);
                                nestedBbject.Format = VocabularyFormat.JsonLD;
                                prop.Object = nestedBbject;
                                var dics = element.ToObject<Dictionary<string, object>>();
                                JsonObject(dics, nestedBbject);
                            }
                        }
                    }
                    else if (type[key] is JObject)
                    {
                        // A single nested object becomes one property whose Object is filled by
                        // recursion, with the property's Key passed to the nested object.
                        var dics = ((JObject)type[key]).ToObject<Dictionary<string, object>>();
                        var prop = new StructuredDataProperty(@object) { Name = char.ToLower(key[0]) + key.Substring(1) };
                        var nestedBbject = new StructuredDataObject(_validatorSettings.UrlHash, prop.Key);
                        nestedBbject.Format = VocabularyFormat.JsonLD;
                        prop.Object = nestedBbject;
                        @object.AddProperty(prop);
                        JsonObject(dics, nestedBbject);
                    }
                    else
                    {
                        // A key such as Name becomes name; bare type and id keys are renamed to
                        // @type and @id below.
                        var prop = new StructuredDataProperty(@object) { Name = char.ToLower(key[0]) + key.Substring(1) };

                        //@id refers to either an url or entity
                        if (prop.Name == "type") // incorrect JSONLD property
                            prop.Name = "@type";
                        else if (prop.Name == "id")
                            prop.Name = "@id";

                        var schemaVocabulary = SchemaRepository.GetProperty(prop.Name);
                        if (schemaVocabulary != null)
                        {
                            bool isText = false;
                            foreach (var vocab in schemaVocabulary.RangeIncludes)
                            {
                                // The flag is set when any range is one of _baseThings. A
                                // primitive for such a property is wrapped in a nested Thing whose
                                // name holds the raw value, so a string location becomes a Thing
                                // named by that string when /Place is among its ranges.
                                if (_baseThings.Contains(vocab.LocalPath))
                                {
                                    isText = true;
                                    break;
                                }
                            }
                            if (isText)//sometimes it claims the range includes a text value, but a Json may contain an object type
                            {
                                @object.AddProperty(prop);

                                var textObject = new StructuredDataObject(_validatorSettings.UrlHash, prop.Key);
                                textObject.Format = VocabularyFormat.Microdata;
                                textObject.AddType("Thing");
                                prop.Object = textObject;
                                var textProperty = new StructuredDataProperty(textObject) { Name = "name" };
                                textProperty.Value = type[key];
                                prop.Object.AddProperty(textProperty);
                                // continue skips the @id handling and the plain property add
                                // below, because the property was already added above.
                                continue;
                            }
                        }


                        if (prop.Name == "@id" && type[key] != null)
                        {
                            // Ids starting with http, and every id when no page Uri is set, are
                            // kept as written. With a page Uri whose AbsoluteUri is P, "#org"
                            // becomes P#org and "org" also becomes P#org.
                            var value = type[key] as string;
                            if (value.StartsWith("http") || _validatorSettings.Uri == null)
                            {
                                prop.Value = type[key];
                            }
                            else if (value.StartsWith("#"))
                                prop.Value = $"{_validatorSettings.Uri.AbsoluteUri}{type[key]}";
                            else
                                prop.Value = $"{_validatorSettings.Uri.AbsoluteUri}#{type[key]}";
                        }
                        else
                            prop.Value = type[key];

                        // Numbers and booleans keep their deserialized type in Value, and strings
                        // stay as written.
                        @object.AddProperty(prop);
                    }
                }
            }
        }
    }
}
