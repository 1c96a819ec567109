using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Analysers.StructuredData
{
    /// <summary>
    /// Represents an object such as a Schema.Org type with associated properties and metadata.
    /// </summary>
    public sealed class StructuredDataObject
    {
        public const string DefaultSchemaType = "Thing";

        /// <summary>
        /// Indicates whether the merge operation has been completed.
        /// This property is ignored during database migration.
        /// </summary>
        [MigrationIgnore]
        public bool IsMerged { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier for the entity, often represented by the `@id` attribute.
        /// This property is used to set an explicit identity value for the entity in structured data
        /// and is decorated with metadata for reporting purposes.
        /// </summary>
        [ReportColumn("@id", "Object", empty: "Not Found")]
        public string EntityId { get; set; }

        /// <summary>
        /// Indicates whether the identifier for the entity has been automatically generated.
        /// Typically used for entities that do not have an explicit ID assigned.
        /// Once an ID has been automatically created, it cannot be overwritten manually.
        /// This property provides control over whether an entity's identifier was generated automatically.
        /// </summary>
        public bool AutoEntityId { get; set; }

        /// <summary>
        /// Indicates whether the entity is part of a graph.
        /// This property is used to determine if the entity and its related properties
        /// are connected within a larger object graph.
        /// </summary>
        public bool IsGraph { get; set; }

        /// <summary>
        /// Indicates whether this instance represents a reference to another entity.
        /// This property is used to determine if the current entity is a reference rather than a concrete entity.
        /// </summary>
        public bool IsRef { get; set; }

        /// <summary>
        /// Gets or sets the hashed value of the URL associated with the structured data object.
        /// This hash is used to uniquely identify the page or resource where the structured data originates.
        /// </summary>
        public long? UrlHash { get; set; }

        /// <summary>
        /// Gets or sets the unique number used to identify this structured data object as coming from a Template.
        /// </summary>
        public long? TemplateNumber { get; set; }

        /// <summary>
        /// Gets or sets the specific identifier related to the structured data object type.
        /// This property is parent to any nested properties in the structured data object.
        /// </summary>
        public string Key
        {
            get
            {
                // The string form is made lazily and cached. A key of two zero halves means no key
                // has been set, so the getter returns null.
                var key = _key;
                if (key == null && (_keyHigh | _keyLow) != 0)
                {
                    key = StructuredDataKey.Format(_keyHigh, _keyLow);
                    _key = key;
                }

                return key;
            }
            // Setting a string discards the numeric halves, so an assigned key always takes
            // precedence over the random one.
            set
            {
                _key = value;
                _keyHigh = 0;
                _keyLow = 0;
            }
        }

        /// <summary>
        /// Parent key property, which contains the value of the key field for the parent object
        /// </summary>
        public string ParentKey { get; set; }

        /// <summary>
        /// Gets the collection of schema types associated with the structured data object.
        /// </summary>
        public List<string> SchemaTypes
        {
            get => _schemaTypes ??= new List<string>();
            set => _schemaTypes = value;
        }

        /// <summary>
        /// Gets or sets the name of the Google Search Features for this object.
        /// </summary>
        [ReportColumn("Search Feature", "Object", empty: "None")]
        public string GoogleSearchFeature { get; set; }

        /// <summary>
        /// Determines if this type is a Google search feature
        /// </summary>
        public bool IsGoogleFeature { get; set; }

        /// <summary>
        /// Gets or sets the number of google features.
        /// </summary>
        public int GoogleFeatures { get; set; }

        /// <summary>
        /// Gets or sets the number of schema entities.
        /// </summary>
        public int SchemaEntities { get; set; }

        /// <summary>
        /// Gets or sets the format specification that conveys the structured data format rules to follow.
        /// </summary>
        [ReportColumn("Format", "Object", empty: "Microdata")]
        public VocabularyFormat Format { get; set; }

        /// <summary>
        /// Gets or sets the error type associated with this instance.
        /// </summary>
        /// <remarks>
        /// This property is ignored by the migration process and should be used to identify errors in the structured data.
        /// </remarks>
        [ReportColumn("Error", "Object", empty: "")]
        [MigrationIgnore]
        public ErrorType? Error { get; set; }

        /// <summary>
        /// Gets or sets the number of Schema validation errors for the Object.
        /// </summary>
        [ReportColumn("Schema Errors", "Object", empty: 0)]
        public int SchemaValidationErrors { get; set; }

        /// <summary>
        /// Gets or sets the number of Google validation errors for the Object.
        /// </summary>
        [ReportColumn("Google Errors", "Object", empty: 0)]
        public int GoogleValidationErrors { get; set; }

        /// <summary>
        /// Gets or sets the number of Google validation warnings for the Object.
        /// </summary>
        [ReportColumn("Google Warnings", "Object", empty: 0)]
        public int GoogleValidationWarnings { get; set; }

        /// <summary>
        /// Gets or sets the number of Schema validation errors for the children Objects.
        /// </summary>
        [ReportColumn("Children Schema Errors", "Object", empty: 0)]
        public int ChildrenSchemaValidationErrors { get; set; }

        /// <summary>
        /// Gets or sets the number of Google validation errors for the children Objects.
        /// </summary>
        [ReportColumn("Children Google Errors", "Object", empty: 0)]
        public int ChildrenGoogleValidationErrors { get; set; }

        /// <summary>
        /// Gets or sets the number of Google validation warnings for the children Objects.
        /// </summary>
        [ReportColumn("Children Google Warnings", "Object", empty: 0)]
        public int ChildrenGoogleValidationWarnings { get; set; }

        /// <summary>
        /// Gets or sets the count of properties associated with the structured data object.
        /// </summary>
        public int PropertyCount { get; set; }

        /// <summary>
        /// Gets the collection of schema types associated with the structured data object.
        /// </summary>
        public List<string> TypeSubTypes
        {
            get
            {
                var typeSubTypes = _typeSubTypes;
                if (typeSubTypes is null)
                {
                    // Objects built with the parameterless constructor report null here instead of
                    // allocating an empty list. Objects built with a url hash, or with collections
                    // copied from such an object, get an empty list on first read.
                    if (!_hasSubTypeCollections)
                        return null;

                    typeSubTypes = _typeSubTypes = new List<string>();
                }

                return typeSubTypes;
            }
            set => _typeSubTypes = value;
        }

        /// <summary>
        /// Gets the collection of schema types associated with the structured data object.
        /// </summary>
        public Dictionary<string, IReadOnlyList<string>> SchemaTypeSubTypes
        {
            get
            {
                var byType = _schemaTypeSubTypes;
                if (byType is null)
                {
                    if (!_hasSubTypeCollections)
                        return null;

                    byType = _schemaTypeSubTypes = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
                }

                return byType;
            }
            set => _schemaTypeSubTypes = value;
        }

        /// <summary>
        /// Gets the collection of missing properties associated with the structured data object.
        /// </summary>
        public List<StructuredDataProperty> MissingProperties
        {
            get => _missingProperties ??= new List<StructuredDataProperty>();
            set => _missingProperties = value;
        }

        /// <summary>
        /// Gets or sets the schema type associated with the structured data object.
        /// </summary>
        [ReportColumn("Schema Type", "Object", empty: "Not Found")]
        public string SchemaType { get; set; } = DefaultSchemaType;

        /// <summary>
        /// Gets or sets a value indicating whether the entity has been validated.
        /// Used to mark whether validation checks have been completed against the structured data object.
        /// </summary>
        [MigrationIgnore]
        public bool IsValidated { get; set; }

        internal List<string> SchemaTypesOrNull => _schemaTypes;

        internal List<string> TypeSubTypesOrNull => _typeSubTypes;

        internal Dictionary<string, IReadOnlyList<string>> SchemaTypeSubTypesOrNull => _schemaTypeSubTypes;

        internal List<StructuredDataProperty> MissingPropertiesOrNull => _missingProperties;

        /// <summary>
        /// Gets or sets the collection of properties associated with the structured data object.
        /// </summary>
        public List<StructuredDataProperty> Properties { get; set; } = new();

        public StructuredDataObject()
        {
        }

        public StructuredDataObject(long urlHash)
            : this(urlHash, null, null)
        {
        }

        public StructuredDataObject(long urlHash, long? templateNumber)
            : this(urlHash, templateNumber, null)
        {
        }

        /// <summary>
        /// Only this constructor chain assigns a random key and turns on the sub-type collections.
        /// A parameterless object has a null Key until one is assigned.
        /// </summary>
        public StructuredDataObject(long urlHash, long? templateNumber, string parentPropertyKey)
        {
            UrlHash = urlHash;
            TemplateNumber = templateNumber;

            StructuredDataKey.NewRandom(out _keyHigh, out _keyLow);

            if (!string.IsNullOrEmpty(parentPropertyKey))
            {
                ParentKey = parentPropertyKey;
            }

            _hasSubTypeCollections = true;
        }

        private static Dictionary<string, IReadOnlyList<string>> NewSchemaTypeSubTypes()
        {
            return new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        }

        internal void AddSchemaTypeSubTypes(string schemaClassType, IReadOnlyList<string> subTypes)
        {
            (_typeSubTypes ??= new List<string>()).AddRange(subTypes);
            (_schemaTypeSubTypes ??= NewSchemaTypeSubTypes()).Add(schemaClassType, subTypes);
        }

        internal void AddMissingProperty(StructuredDataProperty property)
        {
            (_missingProperties ??= new List<StructuredDataProperty>()).Add(property);
        }

        /// <summary>
        /// Shares the source's collection instances rather than copying them, so a later change
        /// through either object is visible in both.
        /// </summary>
        internal void CopyTypeCollectionsFrom(StructuredDataObject source)
        {
            _hasSubTypeCollections = source._hasSubTypeCollections;
            _schemaTypes = source._schemaTypes;
            _typeSubTypes = source._typeSubTypes;
            _schemaTypeSubTypes = source._schemaTypeSubTypes;
        }

        /// <summary>
        /// Adds a new property to the structured data object.
        /// </summary>
        /// <param name="property">The property to be added to the structured data object.</param>
        public void AddProperty(StructuredDataProperty property)
        {
            // Both JSON-LD @id and microdata itemid count as explicit identity. An explicit id
            // clears AutoEntityId even if a generated id was assigned earlier, although a null
            // value leaves EntityId unchanged.
            if (property.Name.Equals("@id", StringComparison.OrdinalIgnoreCase) ||
                property.Name.Equals("itemid", StringComparison.OrdinalIgnoreCase))
            {
                AutoEntityId = false;

                if (property.Value != null)
                {
                    EntityId = property.Value.ToString();
                }
            }

            Properties.Add(property);

            PropertyCount = Properties.Count;
        }

        /// <summary>
        /// Retrieves a property by its name from the structured data object.
        /// </summary>
        /// <param name="name">The name of the property to retrieve.</param>
        /// <returns>The property with the specified name if found; otherwise, null.</returns>
        public StructuredDataProperty GetProperty(string name)
        {
            return FindProperty(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds a property in the structured data object by its name and comparison type.
        /// </summary>
        /// <param name="name">The name of the property to find.</param>
        /// <param name="comparison">The culture and case-sensitivity used for comparison; defaults to OrdinalIgnoreCase.</param>
        /// <returns>The matching property if found; otherwise, <c>null</c>.</returns>
        public StructuredDataProperty FindProperty(string name, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            var properties = Properties;
            if (properties is null)
                return null;

            foreach (var property in properties)
            {
                if (property.Name.Equals(name, comparison))
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// Determines whether a property with the specified name exists within the structured data object.
        /// </summary>
        /// <param name="name">The name of the property to search for.</param>
        /// <param name="comparison">The string comparison behavior used to match the property name. Defaults to OrdinalIgnoreCase.</param>
        /// <returns>True if a property with the specified name is found; otherwise, false.</returns>
        public bool HasProperty(string name, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            return FindProperty(name, comparison) != null;
        }

        /// <summary>
        /// Builds a unique identifier for the structured data object based on properties or its hash code.
        /// </summary>
        /// <remarks>
        /// This method determines whether the <c>EntityId</c> is already set.
        /// If it is null or empty, a new unique identifier is assigned using the object's hash code.
        /// The <c>AutoEntityId</c> property is set to true to indicate the identifier is generated automatically.
        /// </remarks>
        public void BuildUniqueIdentifier()
        {
            // An explicit or previously generated id is kept. The generated id comes from the hash
            // code, so it is not guaranteed unique, and two unrelated objects with equal hash
            // codes would be grouped together during merging.
            if (!string.IsNullOrEmpty(EntityId))
            {
                return;
            }

            AutoEntityId = true;
            EntityId = GetHashCode().ToString();
        }

        public void AddType(Uri uri)
        {
            AddType(uri.LocalPath);
        }

        public void AddType(string type)
        {
            SchemaType = SchemaHelper.NormaliseSchemaType(type);
            // Clearing before adding means the list holds only the latest normalised type.
            _schemaTypes?.Clear();
            if (!string.IsNullOrEmpty(SchemaType))
            {
                (_schemaTypes ??= new List<string>()).Add(SchemaType);
            }
        }

        public void AddTypeError(ErrorType error)
        {
            var typeProperty = FindProperty("@type");
            if (typeProperty == null)
            {
                // The structured data has forgotten to include a type so we shall add it in
                var property = new StructuredDataProperty(this)
                {
                    Error = error,
                    Name = "@type",
                    Value = DefaultSchemaType
                };
                Properties.Add(property);
            }
            else
            {
                typeProperty.Error = error;
            }
        }

        /// <summary>
        /// Properties on the merged object whose names the target lacks are moved over by reference
        /// and re-keyed to this object's Key. Name matching ignores case, and the target keeps its
        /// own value when both have one.
        /// </summary>
        public void Merge(StructuredDataObject @object)
        {
            @object.IsMerged = true; // mark as merged

            foreach (var propertyToMerge in @object.Properties)
            {
                var existingProperty = Properties.Find(p => p != null && p.Name != null && p.Name.Equals(propertyToMerge.Name, StringComparison.OrdinalIgnoreCase));
                if (existingProperty == null)
                {
                    propertyToMerge.ObjectKey = Key;
                    Properties.Add(propertyToMerge);
                }
            }
        }

        private bool _hasSubTypeCollections;
        private List<string> _schemaTypes;
        private List<string> _typeSubTypes;

        private Dictionary<string, IReadOnlyList<string>> _schemaTypeSubTypes;

        private List<StructuredDataProperty> _missingProperties;

        private string _key;
        private ulong _keyHigh;
        private ulong _keyLow;
    }
}
