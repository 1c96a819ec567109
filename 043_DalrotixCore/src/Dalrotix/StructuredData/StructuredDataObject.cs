/*
 * Holds one parsed structured-data entity: its type names, its identifiers, its properties (which
 * may nest further objects) and the error and feature counters shown in reports. AddProperty adds
 * properties and also tracks the entity id. AddType and CleanTypeName reduce type names or URIs to
 * a bare name, with Thing as the default. Merge folds another object's unseen properties into this
 * one, and Clone makes a recursive copy of the property tree. The schema validator fills the
 * subtype collections, and Validator fills the counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.Reports;

namespace Dalrotix.StructuredData
{
    internal class StructuredDataObject
    {
        public const string DefaultSchemaType = "Thing";

        /// <summary>
        /// This constructor leaves SchemaTypes, TypeSubTypes and SchemaTypeSubTypes null. Clone
        /// uses it and assigns them afterwards, so any other caller must set them before
        /// validation.
        /// </summary>
        public StructuredDataObject()
        {
        }

        public StructuredDataObject(long urlHash)
            : this(urlHash, null)
        {
        }

        /// <summary>
        /// Key is a fresh GUID that properties and child objects point back to. ParentKey stays
        /// null when the given key is null or empty.
        /// </summary>
        public StructuredDataObject(long urlHash, string parentPropertyKey)
        {
            UrlHash = urlHash;
            Key = Guid.NewGuid().ToString();
            if (parentPropertyKey.IsNotNullOrEmpty())
            {
                ParentKey = parentPropertyKey;
            }

            SchemaTypes = new List<string>(10);
            TypeSubTypes = new List<string>();
            SchemaTypeSubTypes = new Dictionary<string, List<string>>();
        }

        [Ignore]
        public bool IsMerged { get; set; }

        [ReportColumn("@id", "Object", null, "Not Found", new ReportUrlScope[] { })]
        public string EntityId { get; set; }

        public bool AutoEntityId { get; set; }

        public bool IsGraph { get; set; }

        public bool IsRef { get; set; }

        public long? UrlHash { get; set; }

        public string Key { get; set; }

        public string ParentKey { get; set; }

        /// <summary>
        /// The type stays Thing until AddType or the schema validator replaces it.
        /// </summary>
        [ReportColumn("Schema Type", "Object", null, "Not Found", new ReportUrlScope[] { })]
        public string SchemaType { get; set; } = DefaultSchemaType;

        public List<string> SchemaTypes { get; set; }

        [ReportColumn("Search Feature", "Object", null, "None", new ReportUrlScope[] { })]
        public string GoogleSearchFeature { get; set; }

        public bool IsGoogleFeature { get; set; }

        public int GoogleFeatures { get; set; }

        public int SchemaEntities { get; set; }

        [ReportColumn("Format", "Object", null, "Microdata", new ReportUrlScope[] { })]
        public VocabularyFormat Format { get; set; }

        [Ignore]
        public Nullable<ErrorType> Error { get; set; }

        [ReportColumn("Schema Errors", "Object", null, 0, new ReportUrlScope[] { })]
        public int SchemaValidationErrors { get; set; }

        [ReportColumn("Google Errors", "Object", null, 0, new ReportUrlScope[] { })]
        public int GoogleValidationErrors { get; set; }

        [ReportColumn("Google Warnings", "Object", null, 0, new ReportUrlScope[] { })]
        public int GoogleValidationWarnings { get; set; }

        public List<StructuredDataProperty> Properties { get; set; } = new List<StructuredDataProperty>();

        /// <summary>
        /// These are collected during validation; Calculate moves them into Properties before it
        /// counts errors.
        /// </summary>
        public List<StructuredDataProperty> MissingProperties { get; set; } = new List<StructuredDataProperty>();

        [ReportColumn("Children Schema Errors", "Object", null, 0, new ReportUrlScope[] { })]
        public int ChildrenSchemaValidationErrors { get; set; }

        [ReportColumn("Children Google Errors", "Object", null, 0, new ReportUrlScope[] { })]
        public int ChildrenGoogleValidationErrors { get; set; }

        [ReportColumn("Children Google Warnings", "Object", null, 0, new ReportUrlScope[] { })]
        public int ChildrenGoogleValidationWarnings { get; set; }

        public int PropertyCount { get; set; }

        /// <summary>
        /// A flat list of subtype names gathered across all declared types, which the domain and
        /// range checks search by name.
        /// </summary>
        public List<string> TypeSubTypes { get; set; }

        /// <summary>
        /// Maps each declared type to its subtype names; a key being present marks that type as
        /// already resolved.
        /// </summary>
        public Dictionary<string, List<string>> SchemaTypeSubTypes { get; set; }

        public void AddProperty(StructuredDataProperty property)
        {
            if (property.Name.Equals("@id", StringComparison.OrdinalIgnoreCase)
                || property.Name.Equals("itemid", StringComparison.OrdinalIgnoreCase))
            {
                AutoEntityId = false;
                EntityId = property.Value?.ToString();
            }


            Properties.Add(property);
            PropertyCount = Properties.Count;
        }

        /// <summary>
        /// An existing id is kept. Otherwise the instance hash code becomes the id and AutoEntityId
        /// records that it was generated, so the id is tied to this instance rather than to its
        /// content.
        /// </summary>
        public void BuildUniqueIdentifier()
        {
            if (EntityId.IsNotNullOrEmpty())
            {
                return;
            }

            AutoEntityId = true;
            EntityId = this.GetHashCode().ToString();
        }

        /// <summary>
        /// Both overloads replace every declared type with the single cleaned name.
        /// </summary>
        public void AddType(Uri uri)
        {
            SchemaType = CleanTypeName(uri.LocalPath);
            SchemaTypes.Clear();
            SchemaTypes.Add(SchemaType);
        }

        public void AddType(string type)
        {
            SchemaType = CleanTypeName(type);
            SchemaTypes.Clear();
            SchemaTypes.Add(SchemaType);
        }

        /// <summary>
        /// Whitespace is filtered out first, and an empty result becomes Thing. A value starting
        /// with http or a slash keeps only the text after its last slash, so "/Recipe" gives
        /// "Recipe"; any other value is returned as it is.
        /// </summary>
        public static string CleanTypeName(string type)
        {
            string filtered = type.FilterWhiteSpaces();
            if (filtered.IsNullOrEmpty())
            {
                return DefaultSchemaType;
            }

            if (filtered.StartsWith("http")
                || filtered.StartsWith("/"))
            {
                return filtered.Substring(filtered.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);
            }

            return filtered;
        }

        public void AddTypeError(ErrorType error)
        {
            var prop = Properties.FirstOrDefault(p => p.Name.Equals("@type", StringComparison.OrdinalIgnoreCase));
            if (prop == null)
            {
                StructuredDataProperty type = new StructuredDataProperty(this);
                type.Error = error;
                type.Name = "@type";
                type.Value = DefaultSchemaType;
                Properties.Add(type);
            }
            else
                prop.Error = error;
        }

        /// <summary>
        /// Only properties whose names are absent here, compared ignoring case, are taken, so this
        /// object's values win when names clash. Taken property instances move over by reference
        /// and are re-pointed to this object's Key, and the source is flagged IsMerged.
        /// </summary>
        public void Merge(StructuredDataObject object_)
        {
            object_.IsMerged = true;
            foreach (StructuredDataProperty propertyToMerge in object_.Properties)
            {
                StructuredDataProperty property = Properties.FirstOrDefault(p => p != null
                                                                                            && p.Name != null
                                                                                            && p.Name.Equals(propertyToMerge.Name,
                                                                                                StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    propertyToMerge.ObjectKey = Key;
                    Properties.Add(propertyToMerge);
                }
            }
        }

        /// <summary>
        /// Returns null for null. Properties and nested objects are copied recursively.
        /// SchemaTypes, TypeSubTypes and SchemaTypeSubTypes are the same instances as the source's,
        /// so changing them changes both objects. The clone keeps the source Key, and its
        /// MissingProperties starts empty.
        /// </summary>
        public static StructuredDataObject Clone(StructuredDataObject object_)
        {
            if (object_ == null)
            {
                return null;
            }

            var clone = new StructuredDataObject();
            clone.AutoEntityId = object_.AutoEntityId;
            clone.ChildrenGoogleValidationErrors = object_.ChildrenGoogleValidationErrors;
            clone.ChildrenGoogleValidationWarnings = object_.ChildrenGoogleValidationWarnings;
            clone.ChildrenSchemaValidationErrors = object_.ChildrenSchemaValidationErrors;
            clone.EntityId = object_.EntityId;
            clone.Error = object_.Error;
            clone.Format = object_.Format;
            clone.GoogleFeatures = object_.GoogleFeatures;
            clone.GoogleSearchFeature = object_.GoogleSearchFeature;
            clone.GoogleValidationErrors = object_.GoogleValidationErrors;
            clone.GoogleValidationWarnings = object_.GoogleValidationWarnings;
            clone.IsGoogleFeature = object_.IsGoogleFeature;
            clone.IsGraph = object_.IsGraph;
            clone.IsMerged = object_.IsMerged;
            clone.IsRef = object_.IsRef;
            clone.Key = object_.Key;
            clone.ParentKey = object_.ParentKey;
            clone.PropertyCount = object_.PropertyCount;
            clone.SchemaEntities = object_.SchemaEntities;
            clone.SchemaType = object_.SchemaType;
            clone.SchemaTypes = object_.SchemaTypes;
            clone.SchemaTypeSubTypes = object_.SchemaTypeSubTypes;
            clone.SchemaValidationErrors = object_.SchemaValidationErrors;
            clone.TypeSubTypes = object_.TypeSubTypes;
            clone.UrlHash = object_.UrlHash;
            if (object_.Properties != null && object_.Properties.Count > 0)
            {
                clone.Properties = new List<StructuredDataProperty>();
                foreach (var prop in object_.Properties)
                {
                    // Each copied property gets a new Key from its constructor and takes its
                    // ObjectKey from the clone; Value is assigned as it is.
                    var clonedProp = new StructuredDataProperty(clone);
                    clonedProp.Error = prop.Error;
                    clonedProp.Format = prop.Format;
                    clonedProp.GoogleSearchFeature = prop.GoogleSearchFeature;
                    clonedProp.Name = prop.Name;
                    clonedProp.Object = StructuredDataObject.Clone(prop.Object);
                    clonedProp.SchemaType = prop.SchemaType;
                    clonedProp.UrlHash = prop.UrlHash;
                    clonedProp.Value = prop.Value;
                    if (clonedProp.Object != null)
                    {
                        // A cloned child points back to the clone's Key, which equals the source's
                        // Key.
                        clonedProp.Object.ParentKey = clone.Key;
                    }
                    clone.Properties.Add(clonedProp);
                }
            }

            return clone;
        }
    }
}
