/*
 * Builds Technology records from a result.value object whose entries each describe one technology.
 * It also accepts a string holding that JSON, which it parses and handles recursively.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dalrotix.Core.Chrome;

public static class WappalyzerJsonExtensions
{
	private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
	{
		PropertyNameCaseInsensitive = true
	};

	public static List<Technology> ToTechnologies(this JsonElement element)
	{
		if (element.ValueKind == JsonValueKind.String)
		{
			string? valueOrDefault = element.GetString();
			if (!string.IsNullOrWhiteSpace(valueOrDefault))
			{
				using JsonDocument jsonDocument = JsonDocument.Parse(valueOrDefault);
				return ToTechnologies(jsonDocument.RootElement);
			}
		}

		// A missing result or value, or a value that is not an object, gives an empty list.
		if (!element.TryGetProperty("result", out var property) || !property.TryGetProperty("value", out var property2) || property2.ValueKind != JsonValueKind.Object)
		{
			return new List<Technology>();
		}

		List<Technology> list = new List<Technology>();
		foreach (JsonProperty item in property2.EnumerateObject())
		{
			Technology technology = item.Value.Deserialize<Technology>(Options);
			if (technology != null)
			{
				// A blank name is filled from the entry's key, so "React": {} gives Name "React".
				if (string.IsNullOrWhiteSpace(technology.Name))
				{
					technology = technology with
					{
						Name = item.Name
					};
				}

				list.Add(technology);
			}
		}

		return list;
	}
}
