/*
 * Loads an embedded apps.json once, in the static constructor, into static tables: applications
 * keyed by a hash of their name, categories keyed by integer id, and a fixed set of four pre-audit
 * categories. The public methods map stored name hashes back to application records and group
 * applications by category, either across every loaded category in priority order or across the
 * pre-audit set only. Because the tables are filled before first use, callers need no setup call.
 * Each public method swallows any exception and returns what it has built at that point.
 */
using Dalrotix.Common.Extensions.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Dalrotix.Common.Extensions; using Dalrotix.Common.Hashing;

namespace Dalrotix.Core.Wappalyzer;

public class WappalyzerClient
{

	public static Dictionary<int, WappalyzerCategory> Categories { get; set; } = new();
	public static Dictionary<int, string> PreAuditCategories { get; set; }
	public static Dictionary<long, WappalyzerApplication> Apps { get; set; } = new();
	public static Dictionary<string, Dictionary<string, WappalyzerApplication>> Headers { get; set; } = new(StringComparer.Ordinal);

	static WappalyzerClient()
	{
		var assembly = typeof(WappalyzerClient).Assembly;
		// A parse error or missing required property here escapes the static constructor, so the
		// first use of the class throws a TypeInitializationException.
		BuildAppsAndCategories("Dalrotix.Core.Wappalyzer.Assets.apps.json".EmbeddedResourceToString(assembly));
		BuildPreAuditCategories();
	}

	public static List<WappalyzerApplication> GetApplications(List<UrlWappalyzerApplication> applications)
	{
		var urlApplications = new List<WappalyzerApplication>();

		try
		{
			foreach (var application in applications)
			{
				// An unknown hash throws KeyNotFoundException, which ends the loop; for hashes [A,
				// unknown, B] only A is returned.
				var app = Apps[application.ApplicationNameHash];
				urlApplications.Add(app);
			}
		}
		catch (Exception ex)
		{
		}

		return urlApplications;
	}

	public static UrlApplications GetApplicationsForPreAudit(List<WappalyzerApplication> applications)
	{
		var urlApplications = new UrlApplications();

		try
		{
			var categories = new List<WappalyzerCategory>();

			foreach (var category in PreAuditCategories)
			{
				// An application listed under several pre-audit categories appears in each
				// matching group.
				var apps = applications
					.Where(a => a.CategoryIds.Contains(category.Key))
					.ToList();

				if (apps.HasItems())
				{
					categories.Add(new()
					{
						Name = category.Value,
						Applications = apps
					});
				}
			}

			urlApplications.Categories = categories;
		}
		catch (Exception ex)
		{

		}

		return urlApplications;
	}

	public static List<WappalyzerApplication> GetApplicationsForPreAudit2(List<WappalyzerApplication> applications)
	{
		var urlApplications = new List<WappalyzerApplication>();

		try
		{
			foreach (var category in PreAuditCategories)
			{
				var apps = applications
					.Where(a => a.CategoryIds.Contains(category.Key))
					.ToList();

				if (apps.HasItems())
				{
					// Applications are not deduplicated, so one with categories 1 and 12 is added
					// twice.
					urlApplications.AddRange(apps);
				}

			}
		}
		catch (Exception ex)
		{

		}

		return urlApplications;
	}

	public static UrlApplications GetApplicationsByCategory(List<WappalyzerApplication> applications)
	{
		var urlApplications = new UrlApplications();

		try
		{
			var categories = new List<WappalyzerCategory>();

			// OrderBy is stable, so categories with equal Priority keep their dictionary order;
			// ascending means lower numbers come first.
			foreach (var category in Categories.OrderBy(c => c.Value.Priority))
			{
				var apps = applications.Where(a => a.CategoryIds.Contains(category.Key)).ToList();
				if (apps.HasItems())
				{
					categories.Add(new()
					{
						Name = category.Value.Name,
						Applications = apps
					});
				}
			}

			urlApplications.Categories = categories;
		}
		catch (Exception ex)
		{

		}
		return urlApplications;
	}

	private static void BuildAppsAndCategories(string appJson)
	{
		using var doc = JsonDocument.Parse(appJson);
		var root = doc.RootElement;

		var apps = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(root.GetProperty("apps"));
		foreach (var key in apps.Keys)
		{
			var folder = apps[key];

			// The first key with a given hash wins; any later key with the same hash is skipped.
			var hash = StringHasher.Hash(key);
			if (Apps.ContainsKey(hash))
			{
				continue;
			}

			// These defaults apply when the entry has no icon or website property.
			var icon = "default.svg";
			var website = string.Empty;

			if (folder.TryGetProperty("icon", out var iconElement))
			{
				icon = iconElement.GetString();
			}

			if (folder.TryGetProperty("website", out var websiteElement))
			{
				website = websiteElement.GetString();
			}

			// GetProperty throws when "cats" is absent, which aborts the whole load.
			var cats = folder.GetProperty("cats");

			// Category ids may appear as strings in some files, for example:
			// "cats": [ "1" ],
			// "cats": [ "18" ] 

			var cat = new List<int>(); // main category

			foreach (var ca in cats.EnumerateArray())
			{
				if (ca.ValueKind == JsonValueKind.String)
				{
					// A string such as "18" becomes 18; strings that are not integers are dropped
					// without error.
					if (int.TryParse(ca.GetString(), CultureInfo.InvariantCulture, out var catId))
					{
						cat.Add(catId);
					}
				}
				else
				{
					// GetInt32 throws for non-integer numbers, again aborting the load.
					cat.Add(ca.GetInt32());
				}
			}

			var app = new WappalyzerApplication
			{
				Name = key,
				Icon = icon,
				Website = website,
				CategoryIds = cat.ToArray(),
			};

			Apps.Add(hash, app);
		}

		var categories = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(root.GetProperty("categories"));
		foreach (var key in categories.Keys)
		{
			var folder = categories[key];

			// Category keys that are not integers are skipped; the category name is read from its
			// "name" property, falling back to the key text when that is absent.
			if (!int.TryParse(key, CultureInfo.InvariantCulture, out var categoryId) || Categories.ContainsKey(categoryId))
			{
				continue;
			}

			var category = new WappalyzerCategory
			{
				Name = folder.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : key,
				Priority = folder.GetProperty("priority").GetInt32()
			};

			Categories.Add(categoryId, category);
		}
	}

	private static void BuildPreAuditCategories()
	{
		// These ids only match applications whose CategoryIds contain the same numbers from
		// apps.json.
		PreAuditCategories = new Dictionary<int, string>();
		PreAuditCategories.Add(1, "CMS");
		PreAuditCategories.Add(6, "Ecommerce");
		PreAuditCategories.Add(12, "JavaScript Framework");
		PreAuditCategories.Add(18, "Web Framework");
	}
}
