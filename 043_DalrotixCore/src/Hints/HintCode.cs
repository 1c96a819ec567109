using System.Text.Json;

namespace Dalrotix.Core.Hints
{
	/// <summary>
	/// Maps a built-in hint id (e.g. "UrlPercentileOfOrganicVisits") to the stable snake_case code
	/// the API and MCP tools expose as urlFilterId (e.g. "url_percentile_of_organic_visits").
	/// </summary>
	public static class HintCode
	{
		public static string ToApi(string id)
		{
			return JsonNamingPolicy.SnakeCaseLower.ConvertName(id);
		}
	}
}
