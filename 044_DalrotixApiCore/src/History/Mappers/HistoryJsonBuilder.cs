/*
 * Reshapes a historical audit data item into the JSON object returned by the history API. The item
 * is serialized as snake_case and parsed back, and internal keys are stripped. The url and dates
 * are lifted into an envelope. In detail mode, hint arrays are copied under "hints" with shorter
 * names, and detail-only keys are dropped otherwise. Listed metrics are nested into named group
 * objects. The static key lists drive every step: a field in none of them passes through at the
 * top level unchanged.
 */
using Dalrotix.Core.Api.Data;
using Dalrotix.Json;
using System.Text.Json.Nodes;

namespace Dalrotix.Api.Core.History.Mappers;

public static class HistoryJsonBuilder
{
    /// <summary>
    /// Removed in both modes; project_id is later written back from the caller's argument rather
    /// than the item's value.
    /// </summary>
    private static readonly string[] AlwaysStripKeys =
    [
        "project_id", "crawl_id", "project_name",
        "serialized_hint_statistics", "serialized_settings", "hint_statistics"
    ];

    /// <summary>
    /// These keys survive only when detail is true.
    /// </summary>
    private static readonly string[] DetailOnlyKeys =
    [
        "crawl_depth", "all_http_status_codes", "internal_http_status_codes",
        "external_http_status_codes", "resource_http_status_codes",
        "canonical_status", "indexable_status", "pagination_status", "isolated_urls",
        "rendered_title_status", "rendered_meta_description_status",
        "rendered_meta_robots_status", "rendered_canonical_status",
        "rendered_internal_links_status", "rendered_external_links_status",
        "header1_identification", "meta_description_identification", "title_identification",
        "header1_length", "meta_description_length", "title_length",
        "duplicate_content_by_type", "top_linked_urls",
        "performance_scores", "cls", "fcp", "lcp", "tbt", "ttfb", "tti",
        "structured_data_errors", "structured_data_formats", "hreflang", "html_lang"
    ];

    /// <summary>
    /// Always removed from the top level, after their contents have been copied into "hints" in
    /// detail mode.
    /// </summary>
    private static readonly string[] HintSourceKeys =
    [
        "audit_hints", "seo_hints", "performance_hints", "internal_hints", "links_hints",
        "accessibility_hints", "indexability_hints", "duplicate_content_hints",
        "social_hints", "on_page_hints", "security_hints", "mobile_friendly_hints",
        "amp_hints", "international_hints", "xml_sitemaps_hints", "traffic_hints"
    ];

    /// <summary>
    /// Each listed key present in the item moves into a nested object named NewKey, e.g. site_score
    /// and seo_score become "scores": {"site_score": …, "seo_score": …}.
    /// </summary>
    private static readonly (string NewKey, string[] Keys)[] Groups =
    [
        ("scores",
        [
            "site_score", "seo_score", "internal_urls_score", "indexability_score",
            "on_page_score", "duplicate_content_score", "social_score", "links_score",
            "security_score", "performance_score", "mobile_friendly_score",
            "international_score", "xml_sitemaps_score"
        ]),
        ("on_page",
        [
            "image_urls_with_alt_text", "image_urls_missing_alt_text", "urls_with_images_without_alt_text"
        ]),
        ("duplicate_content",
        [
            "urls_with_duplicate_content", "near_duplicate", "urls_with_duplicate_title",
            "urls_with_duplicate_meta_description", "urls_with_duplicate_title_and_meta_description",
            "duplicate_urls_with_same_path_and_query_string_in_different_order"
        ]),
        ("links",
        [
            "internal_links", "unique_internal_links", "internal_followed_links",
            "unique_internal_followed_links", "internal_nofollowed_links", "unique_internal_nofollowed_links",
            "internal_broken_links", "internal_unique_broken_links", "internal_success_links",
            "internal_unique_success_links", "internal_not_found_links", "internal_unique_not_found_links",
            "internal_redirect_links", "internal_unique_redirect_links", "internal_error_links",
            "internal_unique_error_links", "internal_forbidden_links", "internal_unique_forbidden_links",
            "internal_timeout_links", "internal_unique_timeout_links", "internal_not_crawled_links",
            "internal_unique_not_crawled_links", "internal_java_script_links", "unique_internal_java_script_links",
            "external_links", "unique_external_links", "external_followed_links", "unique_external_followed_links",
            "external_nofollowed_links", "unique_external_nofollowed_links", "external_broken_links",
            "external_unique_broken_links", "external_success_links", "external_unique_success_links",
            "external_not_found_links", "external_unique_not_found_links", "external_redirect_links",
            "external_unique_redirect_links", "external_error_links", "external_unique_error_links",
            "external_forbidden_links", "external_unique_forbidden_links", "external_timeout_links",
            "external_unique_timeout_links", "external_not_crawled_links", "external_unique_not_crawled_links",
            "external_java_script_links", "unique_external_java_script_links"
        ]),
        ("xml_sitemaps",
        [
            "sitemap_urls", "not_found_sitemap_urls", "error_sitemap_urls", "forbidden_sitemap_urls",
            "disallowed_sitemap_urls", "redirected_sitemap_urls", "indexable_sitemap_urls",
            "non_indexable_sitemap_urls", "noindexed_sitemap_urls", "canonicalized_sitemap_urls"
        ]),
        ("structured_data",
        [
            "urls_with_structured_data", "urls_without_structured_data",
            "urls_with_google_search_features", "urls_without_google_search_features",
            "urls_with_passed_schema_entities", "urls_with_failed_schema_entities",
            "urls_with_passed_google_search_features", "urls_with_failed_google_search_features"
        ]),
        ("traffic",
        [
            "total_organic_visits", "total_mobile_organic_visits", "total_desktop_organic_visits",
            "total_tablet_organic_visits", "urls_with_no_organic_search_traffic"
        ]),
        ("international",
        [
            "urls_with_hreflang_annotations", "urls_missing_hreflang_annotations",
            "unique_hreflang_annotations", "external_hreflang_urls"
        ]),
        ("performance",
        [
            "average_cls", "average_fcp", "average_lcp", "average_ttfb", "average_tbt", "average_tti"
        ])
    ];

    /// <summary>
    /// Renames each hint source key inside "hints", e.g. internal_hints is written as
    /// internal_urls.
    /// </summary>
    private static readonly (string NewKey, string SourceKey)[] HintCategories =
    [
        ("audit", "audit_hints"),
        ("seo", "seo_hints"),
        ("performance", "performance_hints"),
        ("internal_urls", "internal_hints"),
        ("links", "links_hints"),
        ("accessibility", "accessibility_hints"),
        ("indexability", "indexability_hints"),
        ("duplicate_content", "duplicate_content_hints"),
        ("social", "social_hints"),
        ("on_page", "on_page_hints"),
        ("security", "security_hints"),
        ("mobile_friendly", "mobile_friendly_hints"),
        ("amp", "amp_hints"),
        ("international", "international_hints"),
        ("xml_sitemaps", "xml_sitemaps_hints"),
        ("traffic", "traffic_hints")
    ];

    public static JsonObject Build(
        WebsiteAuditHistoricalDataItem item,
        string id,
        string auditId,
        string previousAuditId,
        bool hasPrevious,
        string projectId,
        bool detail)
    {
        // Round-tripping through snake_case serialization makes the keys match the lowercase names
        // in the lists above.
        var parsed = JsonNode.Parse(
            JsonHelper.Serialize(item, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions))
            .AsObject();

        foreach (var key in AlwaysStripKeys)
            parsed.Remove(key);

        var url = TakeString(parsed, "url");
        var startDate = Detach(parsed, "start_date");
        var endDate = Detach(parsed, "end_date");

        JsonObject? hints = null;
        if (detail)
        {
            // Source keys that are absent or JSON null are skipped; DeepClone is needed because
            // each node still belongs to parsed.
            hints = [];
            foreach (var (newKey, sourceKey) in HintCategories)
            {
                var node = parsed[sourceKey];
                if (node is not null)
                    hints[newKey] = node.DeepClone();
            }
        }

        // This must follow the copy into hints, or the hint arrays would be lost before they are
        // read.
        foreach (var key in HintSourceKeys)
            parsed.Remove(key);

        if (!detail)
        {
            foreach (var key in DetailOnlyKeys)
                parsed.Remove(key);
        }

        // Keys that are missing or null are left out. The group object is still added when empty,
        // so a summary with no traffic fields gets "traffic": {}.
        foreach (var (newKey, keys) in Groups)
        {
            var group = new JsonObject();
            foreach (var key in keys)
            {
                var node = parsed[key];
                if (node is null)
                    continue;
                // The node is cloned before its removal because it is still attached to parsed
                // when read.
                group[key] = node.DeepClone();
                parsed.Remove(key);
            }
            parsed[newKey] = group;
        }

        // Envelope keys first, so the data fields follow them on the wire.
        var response = new JsonObject
        {
            ["id"] = id,
            ["audit_id"] = auditId,
            ["previous_audit_id"] = previousAuditId,
            ["has_previous"] = hasPrevious,
            ["project_id"] = projectId,
            ["url"] = url,
            ["start_date"] = startDate,
            ["end_date"] = endDate
        };
        // The remaining keys are copied into a snapshot array, since removing them while
        // enumerating parsed itself would throw. Each node is removed before it is assigned,
        // because a JSON node can belong to only one parent. The data fields, group objects
        // included, end up after the envelope keys.
        foreach (var property in parsed.ToArray())
        {
            parsed.Remove(property.Key);
            response[property.Key] = property.Value;
        }
        // Hints go last, and only in detail mode.
        if (hints is not null)
            response["hints"] = hints;
        return response;
    }

    /// <summary>
    /// A missing or null key gives null, and the key is removed either way.
    /// </summary>
    private static string? TakeString(JsonObject flat, string key)
    {
        var value = flat[key]?.GetValue<string?>();
        flat.Remove(key);
        return value;
    }

    /// <summary>
    /// Returns a detached copy that can be placed in another object, or null when the key is
    /// absent.
    /// </summary>
    private static JsonNode? Detach(JsonObject flat, string key)
    {
        var node = flat[key];
        flat.Remove(key);
        return node?.DeepClone();
    }
}
