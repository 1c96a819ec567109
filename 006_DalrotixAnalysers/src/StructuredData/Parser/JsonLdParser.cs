/*
 * Turns a JSON-LD string into a list of StructuredDataObject entities. Parse strips an optional
 * CDATA wrapper, parses the text with JsonDocument and then picks a path by the root kind. A root
 * object goes through ParseSingleEntity, which follows @graph when present, and a root array goes
 * through ParseArrayOfEntities. TraverseObject fills each entity's properties and recurses through
 * nested objects and arrays, creating child entities that carry their parent's key. Entities
 * without a string schema.org @context are kept with a MissingContext error and only their type.
 * Any exception during the pass is logged and replaced by a single JsonBroken entity.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Serilog;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Core;

namespace Dalrotix.Analysers.StructuredData.Parser;

/// <summary>
/// JsonLD parser
/// </summary>
public sealed class JsonLdParser(ILogger logger)
{
	/// <summary>
	/// Shared by every Parse call, so comments, trailing commas and the depth limit apply
	/// uniformly.
	/// </summary>
	static readonly JsonDocumentOptions JsonDocumentOptions = InitJsonDocumentOptions();
	/// <summary>
	/// Markers are matched literally with their leading "//", so an unprefixed CDATA marker is left
	/// in place and reaches the JSON parser.
	/// </summary>
	const string CDataStart = "//<![CDATA[";
	const string CDataEnd = "//]]>";
	/// <summary>
	/// SchemaType given to the placeholder entity that stands for unparseable input.
	/// </summary>
	const string UnknownBrokenType = "Unknown";

	/// <summary>
	/// Tags every log event with this type as the source context.
	/// </summary>
	readonly ILogger _logger = logger.ForContext(typeof(JsonLdParser));

	/// <summary>
	/// Entry method for the parser.
	/// </summary>
	/// <param name="json">The JSON-LD string to parse</param>
	/// <param name="options">The `JsonLdParseOptions` object containing various parse configs.</param>
	/// <returns>A list of parsed structured data objects</returns>
	public List<StructuredDataObject>? Parse(ReadOnlyMemory<char> json, in JsonLdParserOptions options)    
	{
		// Empty input yields null, not an empty list; callers see null as "nothing found" on every
		// non-error path.
		if (json.Length == 0)
			return null;
		
		// Everything below, including GetDecimal on out-of-range numbers, depth-limit failures and
		// EnumerateArray on a non-array @graph, throws into the catch, which turns the whole input
		// into one broken entity.
		try
		{
			var cleanedJson = CleanJson(json);
			// Input that is only an empty CDATA block also returns null.
			if (cleanedJson.Length == 0)
				return null;

			// The document rents pooled buffers, so "using" returns them; elements must not
			// outlive this scope.
			using var document = JsonDocument.Parse(cleanedJson, JsonDocumentOptions);
			var rootElement = document.RootElement;
			
			switch (rootElement.ValueKind)
			{
				case JsonValueKind.Object:
					var entities = new List<StructuredDataObject>(1);
					// A false result and an empty list both collapse to null.
					return ParseSingleEntity(rootElement, entities, in options)
						? (entities.Count > 0 ? entities : null)
						: null;
					
				case JsonValueKind.Array:
					var arrayEntities = new List<StructuredDataObject>(rootElement.GetArrayLength());
					// Items at the top level of a root array each need their own schema.org
					// @context.
					return ParseArrayOfEntities(rootElement, arrayEntities, in options, checkContext: true)
						? (arrayEntities.Count > 0 ? arrayEntities : null)
						: null;
					
				// A string, number or other primitive root carries no entities.
				default:
					return null;
			}
		}
		catch (Exception e)
		{
			// Reached for any failure, not just malformed JSON, so the broken entity can also
			// stand for input that parsed but held an unreadable value.
			LogParsingError(e, in options);
			return [CreateBrokenEntity(in options)];
		}
	}

	/// <summary>
	/// This method is only ever called on error, so force compiler NOT to inline it - makes the hotter code path smaller
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	void LogParsingError(Exception e, in JsonLdParserOptions options)
	{
		// BaseUri is optional; without it the warning carries no Url.
		if (options.BaseUri.IsEmpty)
			_logger.Warning(e, "Error parsing json");
		else
			_logger.Warning(e, "Error parsing json for {Url}", options.BaseUri.ToString());
	}
	
	#region Internal parsing logic

	/// <summary>
	/// Cleans up JsonLD that has CData wrapping
	/// MUST return a slice because that's the only way to ensure JsonDocument gets the entire string
	/// </summary>
	static ReadOnlyMemory<char> CleanJson(ReadOnlyMemory<char> json)
	{
		var span = json.Span;
		
		// Only the first start marker counts; text before it is discarded along with the marker.
		var cDataStart = span.IndexOf(CDataStart.AsSpan());
		if (cDataStart < 0)
			return json;

		var start = cDataStart + CDataStart.Length;
		var afterStart = span.Slice(start);
		var cDataEnd = afterStart.IndexOf(CDataEnd.AsSpan());
		
		if (cDataEnd >= 0)
		{
			// Because cDataEnd is measured from afterStart, this length equals cDataEnd: for
			// "//<![CDATA[{}//]]>" start is 11, cDataEnd is 2, and the slice is "{}".
			var sliceLength = start + cDataEnd - start;
			return json.Slice(start, sliceLength);
		}

		// With no end marker, everything after the start marker is kept.
		return json.Slice(start);
	}

	bool ParseArrayOfEntities(JsonElement rootElement, List<StructuredDataObject> entities, in JsonLdParserOptions options, bool checkContext)
	{
		foreach (var element in rootElement.EnumerateArray())
		{
			// Strings, numbers and nested arrays at this level are skipped; only objects become
			// entities.
			if (element.ValueKind != JsonValueKind.Object)
				continue;

			var entity = CreateStructuredDataObject(in options);
			
			if (checkContext && !ValidateSchemaOrgContext(element))
			{
				// Entity is kept despite the failed context check so the error can be reported
				// against its type; Clear drops any properties before ParseTypeProperty records
				// the type.
				entity.Error = ErrorType.MissingContext;
				entity.Properties.Clear();
				ParseTypeProperty(element, entity);
				entities.Add(entity);
				continue;
			}

			// Objects with no non-null properties other than @context are dropped silently.
			if (TraverseObject(element, entity, in options))
			{
				entities.Add(entity);
				CleanEntitySchemaType(entity);
			}
		}
		// The count is taken over the whole list, so entities added earlier by the caller also
		// count.
		return entities.Count > 0;
	}
	
	bool ParseSingleEntity(JsonElement rootElement, List<StructuredDataObject> entities, in JsonLdParserOptions options)
	{
		// A @graph wrapper takes priority over validating the root's own @context.
		var (isGraph, graphElement) = CheckForGraphStructure(rootElement);
		
		if (isGraph)
		{
			if (graphElement.ValueKind == JsonValueKind.Array)
				entities.EnsureCapacity(graphElement.GetArrayLength());
			
			// Items inside @graph are not context-checked; the wrapper's context is assumed to
			// cover them.
			return ParseArrayOfEntities(graphElement, entities, in options, checkContext: false);
		}

		if (!ValidateSchemaOrgContext(rootElement))
		{
			var entity = CreateStructuredDataObject(in options);
			entity.Error = ErrorType.MissingContext;
			entity.Properties.Clear();
			ParseTypeProperty(rootElement, entity);
			entities.Add(entity);
			// True here marks that an error entity was produced, not that parsing succeeded.
			return true;
		}

		var mainEntity = CreateStructuredDataObject(in options);
		if (TraverseObject(rootElement, mainEntity, in options))
		{
			entities.Add(mainEntity);
			CleanEntitySchemaType(mainEntity);
			return true;
		}

		return false;
	}

	static (bool IsGraph, JsonElement GraphElement) CheckForGraphStructure(JsonElement rootElement)
	{
		foreach (var prop in rootElement.EnumerateObject())
		{
			// NameEquals compares the raw UTF-8 property name without allocating a string.
			if (prop.NameEquals("@graph"))
			{
				return (true, prop.Value);	
			}
		}

		return (false, default);
	}

	bool TraverseObject(JsonElement element, StructuredDataObject parentObject, in JsonLdParserOptions options)
    {
        // Counts properties seen with a non-null value, even when processing adds nothing, such as
        // a blank string, so an object like {"name":" "} still counts as traversed.
        var propertyCount = 0;
        
        foreach (var prop in element.EnumerateObject())
        {
            var propertyName = prop.Name;
            
            // @context is checked elsewhere and is never stored as a property.
            if (string.Equals(propertyName, "@context", StringComparison.Ordinal))
                continue;

            var value = prop.Value;
            
            switch (value.ValueKind)
            {
                case JsonValueKind.Undefined or JsonValueKind.Null:
                    continue;
                    
                case JsonValueKind.String:
                    ProcessStringProperty(value, propertyName, parentObject, in options);
                    propertyCount++;
                    break;
                    
                case JsonValueKind.Number:
                    ProcessNumberProperty(value, propertyName, parentObject);
                    propertyCount++;
                    break;
                    
                case JsonValueKind.True or JsonValueKind.False:
                    ProcessBooleanProperty(value, propertyName, parentObject);
                    propertyCount++;
                    break;
                    
                case JsonValueKind.Object:
                    ProcessObjectProperty(value, propertyName, parentObject, in options);
                    propertyCount++;
                    break;
                    
                case JsonValueKind.Array:
                    ProcessArrayProperty(value, propertyName, parentObject, in options);
                    propertyCount++;
                    break;
            }
        }
        
        return propertyCount > 0;
    }
    
    /// <summary>
    /// Handles the complex logic for adding a string property.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="propertyName"></param>
    /// <param name="parentObject"></param>
    /// <param name="options"></param>
    static void ProcessStringProperty(
	    JsonElement value,
	    string propertyName,
	    StructuredDataObject parentObject,
	    in JsonLdParserOptions options)
    {
        // The type check below uses the raw name, so both "type" and "@type" register a type as
        // well as a property.
        var normalizedName = NormalizePropertyName(propertyName);
        var sanitizedValue = value.GetString()?.Trim();

        // A value that is blank after trimming adds neither a type nor a property.
        if (sanitizedValue is null || sanitizedValue == string.Empty)
	        return;

		if (IsTypeProperty(propertyName))
			parentObject.AddType(sanitizedValue);

		var property = new StructuredDataProperty(parentObject)
		{
			Name = normalizedName,
            Value = ProcessIdPropertyValue(sanitizedValue, normalizedName, in options)
		};

		parentObject.AddProperty(property);
    }
    
    /// <summary>
    /// Normalizes property name (handles case conversion, etc)
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    static string NormalizePropertyName(string propertyName) => propertyName.Length switch
    {
	    0 => string.Empty,
	    4 when string.Equals(propertyName, "type", StringComparison.Ordinal) => "@type",
	    2 when string.Equals(propertyName, "id", StringComparison.Ordinal) => "@id",
	    _ => char.IsAsciiLetterUpper(propertyName[0]) 
		    ? string.Create(
			    propertyName.Length, 
			    propertyName, 
			    static (span, name) =>
			    {
				    name.AsSpan().CopyTo(span);
				    span[0] = char.ToLowerInvariant(span[0]);
			    })
		    : propertyName
    };
    
    static bool IsTypeProperty(string propertyName) =>
	    string.Equals(propertyName, "@type", StringComparison.Ordinal) ||
	    string.Equals(propertyName, "type", StringComparison.Ordinal);
    
    static string ProcessIdPropertyValue(string value, string propertyName, in JsonLdParserOptions options)
    {
        // propertyName is already normalised, so both "id" and "@id" reach the rewrite.
        if (!propertyName.Equals("@id", StringComparison.OrdinalIgnoreCase))
	        return value;
        
        // Any value starting with "http", in any case, is treated as absolute and kept.
        if (value.StartsWith("http", StringComparison.OrdinalIgnoreCase))
	        return value;
    
        if (options.BaseUri.IsEmpty)
	        return value;

        // value is non-empty here because blank strings were rejected earlier. With BaseUri "P",
        // "org" becomes "P#org" and "#org" becomes "P#org".
        if (value[0] != '#')
	        return string.Concat(options.BaseUri, "#".AsSpan(), value.AsSpan());
        
        return string.Concat(options.BaseUri, value.AsSpan());
    }
    
    static void ProcessNumberProperty(JsonElement value, string propertyName, StructuredDataObject parentObject)
    {
        var structuredDataProperty = new StructuredDataProperty(parentObject)
        {
            Name = NormalizePropertyName(propertyName),
            Value = value.GetDecimal()
        };

        parentObject.AddProperty(structuredDataProperty);
    }

    static void ProcessBooleanProperty(JsonElement value, string propertyName, StructuredDataObject parentObject)
    {
		var structuredDataProperty = new StructuredDataProperty(parentObject)
		{
			Name = NormalizePropertyName(propertyName),
			Value = value.GetBoolean()
		};

		parentObject.AddProperty(structuredDataProperty);
    }

    void ProcessObjectProperty(JsonElement value, string propertyName, StructuredDataObject parentObject, in JsonLdParserOptions options)
    {
        // The child takes the parent's Key, which links nested entities back to their owner.
        var newEntity = CreateStructuredDataObject(in options, parentObject.Key);
        if (TraverseObject(value, newEntity, in options))
        {
		    var structuredDataProperty = new StructuredDataProperty(parentObject)
		    {
			    Name = NormalizePropertyName(propertyName),
                Object = newEntity
            };

            parentObject.AddProperty(structuredDataProperty);
            // Runs after the child is attached, so it can clear the child's SchemaType when its
            // only property is not @id.
            CleanEntitySchemaType(newEntity);
        }
    }
    
    void ProcessArrayProperty(JsonElement value, string propertyName, StructuredDataObject parentObject, in JsonLdParserOptions options)
    {
        // Type arrays are merged into a single type instead of being expanded into repeated
        // properties.
        if (IsTypeProperty(propertyName))
        {
            ProcessMultiTypeArray(value, parentObject);
        }
        else
        {
            var normalizedPropertyName = NormalizePropertyName(propertyName);
            // Each array item becomes its own property under the same name, so an array of n
            // usable items yields up to n same-named properties.
            foreach (var element in value.EnumerateArray())
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String:
                        var elValue = element.GetString();
                        if (!string.IsNullOrEmpty(elValue))
                        {
	                        var stringProp = new StructuredDataProperty(parentObject)
	                        {
		                        Name = normalizedPropertyName,
		                        Value = elValue.Trim()
	                        };

	                        parentObject.AddProperty(stringProp);
                        }
                        break;
                        
                    case JsonValueKind.Number:
                        var numProp = new StructuredDataProperty(parentObject)
                        {
	                        Name = normalizedPropertyName,
	                        Value = element.GetDecimal()
                        };
                        parentObject.AddProperty(numProp);
                        break;
                        
                    case JsonValueKind.True or JsonValueKind.False:
                        var boolProp = new StructuredDataProperty(parentObject)
                        {
                            Name = normalizedPropertyName,
                            Value = element.GetBoolean()
                        };
                        parentObject.AddProperty(boolProp);
                        break;
                        
                    case JsonValueKind.Object:
                        var newEntity = CreateStructuredDataObject(in options, parentObject.Key);
                        if (TraverseObject(element, newEntity, in options))
                        {
                            var objProp = new StructuredDataProperty(parentObject)
                            {
	                            Name = normalizedPropertyName,
	                            Object = newEntity
                            };
                            parentObject.AddProperty(objProp);
                            CleanEntitySchemaType(newEntity);
                        }
                        break;
                        
                    case JsonValueKind.Array:
                        // Items of a nested array are stored under the outer property's name.
                        ProcessNestedArrayProperty(element, parentObject, normalizedPropertyName, in options);
                        break;
                }
            }
        }
    }
    
    void ProcessNestedArrayProperty(JsonElement arrayElement, StructuredDataObject parentObject, string normalizedPropertyName, in JsonLdParserOptions options)
    {
        foreach (var element in arrayElement.EnumerateArray())
        {
            // Within a nested array only objects are kept; strings, numbers, booleans and deeper
            // arrays are dropped.
            if (element.ValueKind == JsonValueKind.Object)
            {
                var newEntity = CreateStructuredDataObject(in options, parentObject.Key);
                if (TraverseObject(element, newEntity, in options))
                {
                    var objProp = new StructuredDataProperty(parentObject)
                    {
	                    Name = normalizedPropertyName,
	                    Object = newEntity
                    };

                    parentObject.AddProperty(objProp);
                    CleanEntitySchemaType(newEntity);
                }
            }
        }
    }
    
    /// <summary>
    /// Handles "@type" - can either be a single value or an array but we want single values.
    /// </summary>
    /// <param name="arrayElement"></param>
    /// <param name="parentObject"></param>
    static void ProcessMultiTypeArray(JsonElement arrayElement, StructuredDataObject parentObject)
    {
		var types = new List<string>(arrayElement.GetArrayLength());
		
	    foreach (var element in arrayElement.EnumerateArray())
	    {
		    if (element.ValueKind == JsonValueKind.String)
		    {
			    var schemaType = element.GetString();
			    if (!string.IsNullOrEmpty(schemaType))
			    {
				    var cleaned = schemaType.RemoveSpecialCharacters().Trim();
				    // Duplicates are removed ignoring case, and the first spelling seen is kept.
				    if (!types.Contains(cleaned, StringComparer.OrdinalIgnoreCase))
					    types.Add(cleaned);
			    }
		    }
	    }

	    // An array with no usable strings records a MissingType error on the entity and sets no
	    // type.
	    if (types.Count == 0)
	    {
		    parentObject.AddTypeError(ErrorType.MissingType);
		    return;
	    }

	    if (types.Count == 1)
	    {
		    parentObject.AddType(types[0]);
		    return;
	    }
	    
	    // With ["Course","LearningResource"], the list becomes LearningResource first and the
	    // combined type is "LearningResource/Course".
	    if (types.Contains("LearningResource", StringComparer.OrdinalIgnoreCase))
	    {
		    // Remove it and insert at the front
		    types.Remove("LearningResource");
		    types.Insert(0, "LearningResource");
	    }

	    var sb = ObjectPools.StringBuilderPool.Get();
	    
	    try
	    {
		    for (var i = 0; i < types.Count; i++)
		    {
			    if (i > 0)
				    sb.Append('/');

			    sb.Append(types[i]);
		    }

		    // Multiple types are stored as one slash-joined type, with the ordered list kept in
		    // SchemaTypes; a single type skips SchemaTypes.
		    parentObject.AddType(sb.ToString());
		    parentObject.SchemaTypes = types;
	    }
	    finally
	    {
		    // The builder goes back to the pool even when adding the type throws.
		    ObjectPools.Return(sb);
	    }
    }
    
    /// <summary>
    /// More performance efficient context validation using direct JSON traversal.
    /// </summary>
    /// <param name="element"></param>
    /// <returns></returns>
    static bool ValidateSchemaOrgContext(JsonElement element)
    {
	    // Only a string @context passes; an array or object context fails and yields
	    // MissingContext.
	    foreach (var prop in element.EnumerateObject())
	    {
		    if (prop.Value.ValueKind == JsonValueKind.String && prop.NameEquals("@context"))
		    {
			    var contextString = prop.Value.GetString();
			    if (contextString is not null)
				    return contextString.Contains("//schema.org", StringComparison.Ordinal);
		    }
	    }
	    
	    return false;
    }

    /// <summary>
    /// This method is only ever called on error, so force compiler NOT to inline it - makes the hotter code path smaller
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
	static void ParseTypeProperty(JsonElement element, StructuredDataObject parentObject)
	{
		// Takes only the first non-blank string type; an array-valued type is ignored here.
		foreach (var prop in element.EnumerateObject())
		{
			if (prop.Value.ValueKind != JsonValueKind.String)
				continue;
			
			if (!IsTypeProperty(prop.Name))
				continue;
			
			var schemaType = prop.Value.GetString()?.Trim();
			if (string.IsNullOrEmpty(schemaType))
				continue;
			
			parentObject.AddType(schemaType);
			break;
		}
	}
	
	/// <summary>
	/// This method is only ever called on error, so force compiler NOT to inline it - makes the hotter code path smaller
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	StructuredDataObject CreateBrokenEntity(in JsonLdParserOptions options)
	{
		var entity = CreateStructuredDataObject(in options);
		entity.Error = ErrorType.JsonBroken;
		entity.SchemaType = UnknownBrokenType;
		// Format is set again although CreateStructuredDataObject already sets JsonLD.
		entity.Format = VocabularyFormat.JsonLD;
		
		// The @type property repeats the JsonBroken error so consumers reading properties alone
		// can see it.
		var property = new StructuredDataProperty(entity)
		{
			Name = "@type",
			Value = entity.SchemaType,
			Error = ErrorType.JsonBroken
		};
		
		entity.AddProperty(property);
		return entity;
	}
	
	/// <summary>
	/// Clears the schema type of an entity whose only property is not "@id"
	/// </summary>
	/// <param name="entity"></param>
	static void CleanEntitySchemaType(StructuredDataObject entity)
	{
		// An entity holding only {"@type":"Person"} ends with SchemaType null, while one holding
		// only "@id" keeps it.
		if (entity.Properties.Count == 1 && 
		    !entity.Properties[0].Name.Equals("@id", StringComparison.OrdinalIgnoreCase))
			entity.SchemaType = null;
	}
	
	#endregion
	
	#region Helper Methods

	/// <summary>
	/// parentKey is null for top-level entities and the parent's Key for nested ones.
	/// </summary>
	public static StructuredDataObject CreateStructuredDataObject(in JsonLdParserOptions options, string? parentKey = null)
		=> new(options.UrlHash, options.TemplateNumber, parentKey)
		{
			Format = VocabularyFormat.JsonLD,
		};

	/// <summary>
	/// MaxDepth 64 makes deeper nesting throw, and Parse turns that into the broken entity.
	/// </summary>
	static JsonDocumentOptions InitJsonDocumentOptions() 
		=> new()
		{
			CommentHandling = JsonCommentHandling.Skip,
			MaxDepth = 64,
			AllowTrailingCommas = true
		};
	
	#endregion
}
