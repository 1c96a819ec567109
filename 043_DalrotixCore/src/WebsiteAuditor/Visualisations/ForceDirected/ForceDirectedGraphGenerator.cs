/*
 * Produces force-directed graphs of a crawl, by page links or by directory, and caches each
 * whole-crawl graph as JSON in the crawl's data directory. Both entry points follow one flow. A
 * request rooted at a chosen URL goes straight to the database, and a crawl over the URL threshold
 * gets an empty Graph. Otherwise a usable cache file is returned as is, or the query runs and its
 * result is written back. Errors after the threshold check are logged and turn into a null return,
 * so callers can receive a filled graph, an empty Graph or null.
 */
using System.Text;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected;

public static class ForceDirectedGraphGenerator
{
    /// <summary>
    /// Limit on internal HTML URLs above which no whole-crawl graph is built;
    /// ExceedsMaximumUrlThreshold uses the same limit.
    /// </summary>
    public const int GraphGenerationUrlThreshold = 100000;

    public static Graph GenerateCrawlData(
        WebsiteAuditCrawl websiteAuditCrawl, 
        ForceDirectedSettings settings,
        IProcessDatabaseSession processDatabaseSession)
    {
        var logger = StaticServiceProvider.Common.Logger
            .ForContext(typeof(ForceDirectedGraphGenerator))
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
            .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
            .ForContext("WebsiteAuditUrl", websiteAuditCrawl.Url);
        
        // A graph rooted at a chosen page skips both the size limit and the file cache, so it is
        // queried fresh every time.
        if (settings.UrlId > 0)
        {
            return processDatabaseSession.Query(new ForceDirectGraphCrawledNodesQuery(settings));
        }
        
        if (websiteAuditCrawl.HintStatistics.InternalHtmlUrls > GraphGenerationUrlThreshold)
        {
            logger.Warning("Internal HTML URLs exceeds the maximum limit threshold ({UrlLimit}), some URLs may be omitted from the graph.", GraphGenerationUrlThreshold);
            return new Graph();
        }

        // The file name depends only on the sample flag and the graph type, so a cached file is
        // reused whatever MaxDepth or MaxNodeCount the caller passes.
        var filePath = GenerateFilePath(websiteAuditCrawl.DataDirectoryPath, settings.SampleData, "crawl");

        try
        {
            Graph graph;
            if (File.Exists(filePath))
            {
                logger?.Information("Loading cached crawl data from file {FilePath}", filePath);
                
                graph = JsonHelper.Deserialize<Graph>(File.ReadAllText(filePath, Encoding.UTF8).AsMemory(), DefaultJsonSerializerOptions.Default);
                
                // A cached graph with no URLs is treated as unusable: the file is deleted and the
                // graph rebuilt. A rebuilt graph is written even when it is empty, so an empty
                // crawl is regenerated on every call.
                if (graph.TotalUrls > 0)
                {
                    logger?.Information("Successfully loaded cached graph with {UrlCount} URLs", graph.TotalUrls);
                    return graph;
                }
                
                logger?.Warning("Cached file contains no URLs, deleting and regenerating {FilePath}", filePath);
                File.Delete(filePath);
            }

            logger?.Information("Querying database to generate new crawl graph");
            
            graph = processDatabaseSession.Query(new ForceDirectGraphCrawledNodesQuery(settings));
            
            File.WriteAllText(filePath, JsonHelper.Serialize(graph, DefaultJsonSerializerOptions.Default), Encoding.UTF8);
            
            logger?.Information("Successfully generated and cached crawl graph with {UrlCount} URLs", graph.TotalUrls);
            return graph;
        }
        catch (Exception ex)
        {
            // Read, parse, query and write failures all end here, and the method then returns null
            // rather than throwing.
            logger?.Error(ex, "An error occurred whilst creating crawl map json");
        }

        return null;
    }

    public static Graph GenerateDirectoryData(
        WebsiteAuditCrawl websiteAuditCrawl, 
        ForceDirectedSettings settings,
        IProcessDatabaseSession processDatabaseSession)
    {
        var logger = StaticServiceProvider.Common.Logger
            .ForContext(typeof(ForceDirectedGraphGenerator))
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
            .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
            .ForContext("WebsiteAuditUrl", websiteAuditCrawl.Url);
        
        if (settings.UrlId > 0)
        {
            return processDatabaseSession.Query(new ForceDirectGraphDirectoryNodesQuery(websiteAuditCrawl, settings));
        }
        
        if (websiteAuditCrawl.HintStatistics.InternalHtmlUrls > GraphGenerationUrlThreshold)
        {
            logger.Warning("Internal HTML URLs exceeds the maximum limit threshold ({UrlLimit}), some URLs may be omitted from the graph.", GraphGenerationUrlThreshold);
            return new Graph();
        }

        var filePath = GenerateFilePath(websiteAuditCrawl.DataDirectoryPath, settings.SampleData, "directory");

        try
        {
            Graph graph;

            if (File.Exists(filePath))
            {
                logger?.Information("Loading cached directory data from file {FilePath}", filePath);
                
                // The directory cache is read and written with null serializer options, while the
                // crawl cache uses DefaultJsonSerializerOptions.Default. Each file name is read
                // back only by the method that writes it.
                var graphCached = JsonHelper.Deserialize<Graph>(File.ReadAllText(filePath, Encoding.UTF8).AsMemory(), null);
                
                if (graphCached.TotalUrls > 0)
                {
                    logger?.Information("Successfully loaded cached graph with {UrlCount} URLs", graphCached.TotalUrls);
                    return graphCached;
                }
                
                logger?.Warning("Cached file contains no URLs, deleting and regenerating {FilePath}", filePath);
                File.Delete(filePath);
            }

            // Standardize depth will compare distance from which ever root they have and recalculate depth from that root
            processDatabaseSession.ExecuteCommand(new StandardizeDepthCommand(websiteAuditCrawl, Message, CancellationToken.None));

            logger?.Information("Querying database to generate new directory graph");
            
            graph = processDatabaseSession.Query(new ForceDirectGraphDirectoryNodesQuery(websiteAuditCrawl, settings));
            
            var json = JsonHelper.Serialize(graph, null);
            
            File.WriteAllText(filePath, json, Encoding.UTF8);
            
            logger?.Information("Successfully generated and cached directory graph with {UrlCount} URLs", graph.TotalUrls);
            return graph;
        }
        catch (Exception ex)
        {
            logger?.Error(ex, "An error occurred whilst creating directory map json");
        }

        return null;
    }

    /// <summary>
    /// Builds the cache path inside the data directory. For example, type "crawl" gives
    /// crawl_sampled.json with sampling on and crawl.json with it off.
    /// </summary>
    public static string GenerateFilePath(string dataDirectoryPath, bool sampledData, string type)
    {
        if (sampledData)
        {
            return Path.Combine(dataDirectoryPath, type + "_sampled.json");
        }

        return Path.Combine(dataDirectoryPath, type + ".json");
    }

    /// <summary>
    /// No-op callback handed to StandardizeDepthCommand, so whatever it reports is ignored.
    /// </summary>
    private static void Message(string s, int i, int arg3, int arg4)
    {
    }
    
    /// <summary>
    /// Same comparison as the guards above, so true here means both generators return an empty
    /// Graph unless UrlId is set.
    /// </summary>
    public static bool ExceedsMaximumUrlThreshold(WebsiteAuditCrawl websiteAuditCrawl)
    {
        return websiteAuditCrawl.HintStatistics.InternalHtmlUrls > GraphGenerationUrlThreshold;
    }
}
