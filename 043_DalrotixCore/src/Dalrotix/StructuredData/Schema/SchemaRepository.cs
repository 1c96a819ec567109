/*
 * Loads an embedded JSON-LD schema once, in the static constructor. It deserializes the data
 * through SchemaPropertyJsonConverter and sorts the entries, by exact runtime type, into lookup
 * dictionaries keyed by label. The public methods are static reads of those dictionaries, so first
 * use of any member triggers the whole load. GetSubTypes also fills the ClassSubTypes cache
 * lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Dalrotix.Common.Extensions;

namespace Dalrotix.StructuredData.Schema
{
	public class SchemaRepository
    {
		static SchemaRepository()
		{
			Classes = new Dictionary<string, SchemaClass>();
			Properties = new Dictionary<string, SchemaProperty>();
			PropertiesLowerCase = new Dictionary<string, SchemaProperty>();
			Enumeration = new Dictionary<string, SchemaEnumerationValue>();
			PropertyEnumerationIncludes = new Dictionary<string, List<string>>();
			ClassProperties = new Dictionary<string, List<SchemaProperty>>();
			ClassSubTypes = new Dictionary<string, string[]>();
	        
			var thisAssembly = typeof(SchemaRepository).Assembly;
	        var json = "Dalrotix.Core.StructuredData.Schema.all-layers.jsonld".EmbeddedResourceToString(thisAssembly);
			var list = JsonConvert.DeserializeObject<List<SchemaObject>>(json, new SchemaPropertyJsonConverter());
	        
			foreach (var item in list)
			{
				// The exact type comparison means an entry of any other type, including a
				// subclass, is skipped.
				if (typeof(SchemaClass) == item.GetType())
				{
					// Dictionary.Add throws on a duplicate label. Inside a static constructor that
					// surfaces as a TypeInitializationException on first use.
					Classes.Add(item.Label, item as SchemaClass);
				}
				else if (typeof(SchemaProperty) == item.GetType())
				{
					var p = item as SchemaProperty;
					
					foreach (var domain in p.DomainIncludes)
					{
						// The domain URI's path is stripped of its leading slashes, so a LocalPath
						// of "/Person" is keyed as "Person".
						var path = domain.LocalPath.TrimStart('/');
                        
						if (ClassProperties.ContainsKey(path))
						{
							ClassProperties[path].Add(p);
						}
						else
						{
							ClassProperties.Add(path, new List<SchemaProperty> {p});
						}
					}
					
					Properties.Add(item.Label, p);
					// Two labels that differ only in case would collide here and throw.
					PropertiesLowerCase.Add(item.Label.ToLower(), p);
				}
				else if (typeof(SchemaEnumerationValue) == item.GetType())
				{
					Enumeration.Add(item.Label, item as SchemaEnumerationValue);

					// The key is the first entry in Types, with "schema:" removed, so
					// "schema:DayOfWeek" becomes "DayOfWeek". An entry with an empty Types list
					// throws here.
					var propName = item.Types[0].Replace("schema:", string.Empty);
					
					if (PropertyEnumerationIncludes.ContainsKey(propName))
					{
						PropertyEnumerationIncludes[propName].Add(item.Label);
					}
					else
					{
						PropertyEnumerationIncludes.Add(propName, new List<string> { item.Label });
					}
				}
			}
		}
		
		#region static methods
		
		private static Dictionary<string, SchemaClass> Classes;
		private static Dictionary<string, SchemaProperty> Properties;
		private static Dictionary<string, SchemaProperty> PropertiesLowerCase;
		private static Dictionary<string, SchemaEnumerationValue> Enumeration;
		private static Dictionary<string, List<string>> PropertyEnumerationIncludes;
		private static Dictionary<string, List<SchemaProperty>> ClassProperties;
		/// <summary>
		/// Cache of GetSubTypes results, keyed by class label.
		/// </summary>
		private static Dictionary<string, string[]> ClassSubTypes;
        
		/// <summary>
		/// Gets a class by its name (or null).
		/// </summary>
		public static SchemaClass GetClass(string name)
		{
			if (Classes.TryGetValue(name, out SchemaClass item))
			{
				return item;
			}
            
			return null;
		}
      
		public static IEnumerable<SchemaProperty> GetProperties(string type)
		{
			// Scans every property on each call. A property matches when any domain's LocalPath
			// equals "/" + type, the same key form ClassProperties stores without the slash.
			return Properties.Values.Where(p => p.DomainIncludes.Any(u => u.LocalPath == "/" + type));
		}

		/// <summary>
		/// Gets a property by its name (or null).
		/// </summary>
		public static SchemaProperty GetProperty(string name)
		{
			if (Properties.TryGetValue(name, out var property))
			{
				return property;
			}
            
			return null;
		}
		
		/// <summary>
		/// Gets a property by its lowercase name (or null).
		/// </summary>
		public static SchemaProperty GetLowercaseProperty(string name)
		{
			// The name must already be lowercase; no conversion happens here.
			if (PropertiesLowerCase.TryGetValue(name, out var property))
			{
				return property;
			}

			return null;
		}

		/// <summary>
		/// Gets an enumeration by its name (or null).
		/// </summary>
		public static SchemaEnumerationValue GetEnumeration(string name)
		{
			Enumeration.TryGetValue(name, out var enumeration);
			return enumeration;
		}

		/// <summary>
		/// Gets a list of enumeration values for a property.
		/// </summary>
		public static List<string> PropertyEnumerationValues(string name)
		{
			PropertyEnumerationIncludes.TryGetValue(name, out var enums);
			// Returns null both for unknown names and for empty lists, never an empty list.
			return enums == null || enums.Count <= 0 ? null : enums;
		}
		
		/// <summary>
		/// Determines if the value is a valid enumeration for the property
		/// </summary>
		public static bool IsValidEnumeration(string name, string value)
		{
			if (PropertyEnumerationIncludes.TryGetValue(name, out var enums))
			{
				// The name lookup is case-sensitive, but the value is compared ignoring case.
				return enums.Any(s => s.Equals(value, StringComparison.OrdinalIgnoreCase));
			}
			
			return false;
		}
		
		public static bool IsEnumeration(string name)
		{
			return PropertyEnumerationIncludes.ContainsKey(name);
		}
		
		/// <summary>
		/// Returns the class label followed by the labels reached through SubClassOfIds,
		/// depth-first. If A has B as its SubClassOfId and B has C, the result is [A, B, C]. A
		/// class reachable by two routes appears twice. The cached array is returned as is, so
		/// changing it changes later results.
		/// </summary>
		public static string[] GetSubTypes(SchemaClass @class)
		{
			if (ClassSubTypes.TryGetValue(@class.Label, out var subTypes))
			{
				return subTypes;
			}

			var expectedTypes = new List<string> { @class.Label };
			SubTypes(expectedTypes, @class.SubClassOfIds);
			var types = expectedTypes.ToArray();
			ClassSubTypes.Add(@class.Label, types);

			return types;
		}
		
		private static void SubTypes(List<string> subTypes, List<Uri> subTypeOfIds)
		{
			foreach (var subTypeOfId in subTypeOfIds)
			{
				SubTypes(subTypes, subTypeOfId);
			}
		}

		private static void SubTypes(List<string> subTypes, Uri subTypeOfId)
		{
			// Removing every "/" from the absolute path gives the label. An id naming no loaded
			// class makes subClasses null, and the next line throws.
			var subClasses = GetClass(subTypeOfId.AbsolutePath.Replace("/", string.Empty));
			subTypes.Add(subClasses.Label);
			SubTypes(subTypes, subClasses.SubClassOfIds);
		}

		#endregion

	}
}
