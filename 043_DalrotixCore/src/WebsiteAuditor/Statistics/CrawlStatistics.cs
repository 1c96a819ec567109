/*
 * Accumulates crawl-wide totals: one count of URLs plus nine sums of schema entities, Google
 * search features and their validation errors and warnings, taken from each page's UrlResource.
 * Every field is read and written only through Interlocked calls, so several crawler threads can
 * add to the same totals at once without a lock. Callers count each URL with IncrementUrls and add
 * a page's own counts with IncrementInternalHtmlCounts, while the setters overwrite a total
 * outright.
 */
using System.Threading;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Statistics;

public sealed class CrawlStatistics
{
    /// <summary>
    /// These are plain int fields so they can be passed by ref to Interlocked; reading or writing
    /// them directly would bypass the atomic access the properties rely on.
    /// </summary>
    private int _urls;
    private int _schemaValidationErrors;
    private int _schemaEntities;
    private int _googleSearchFeatureValidationWarnings;
    private int _googleSearchFeatureValidationErrors;
    private int _passedGoogleSearchFeatures;
    private int _passedSchemaEntities;
    private int _failedSchemaEntities;
    private int _failedGoogleSearchFeatures;
    private int _googleSearchFeatures;

    public int Urls
    {
        // CompareExchange with 0 and 0 is an atomic read: it stores 0 only when the value is
        // already 0, so nothing changes, and it returns the current value. Every getter below uses
        // the same pattern.
        get => Interlocked.CompareExchange(ref _urls, 0, 0);
        // Exchange replaces the whole total atomically and discards whatever had been counted so
        // far.
        set => Interlocked.Exchange(ref _urls, value);
    }
    
    public int PassedSchemaEntities
    {
        get => Interlocked.CompareExchange(ref _passedSchemaEntities, 0, 0);
        set => Interlocked.Exchange(ref _passedSchemaEntities, value);
    }
    
    public int FailedSchemaEntities
    {
        get => Interlocked.CompareExchange(ref _failedSchemaEntities, 0, 0);
        set => Interlocked.Exchange(ref _failedSchemaEntities, value);
    }
   
    public int GoogleSearchFeatures
    {
        get => Interlocked.CompareExchange(ref _googleSearchFeatures, 0, 0);
        set => Interlocked.Exchange(ref _googleSearchFeatures, value);
    }

    public int FailedGoogleSearchFeatures
    {
        get => Interlocked.CompareExchange(ref _failedGoogleSearchFeatures, 0, 0);
        set => Interlocked.Exchange(ref _failedGoogleSearchFeatures, value);
    }
    
    public int PassedGoogleSearchFeatures
    {
        get => Interlocked.CompareExchange(ref _passedGoogleSearchFeatures, 0, 0);
        set => Interlocked.Exchange(ref _passedGoogleSearchFeatures, value);
    }

    public int SchemaValidationErrors
    {
        get => Interlocked.CompareExchange(ref _schemaValidationErrors, 0, 0);
        set => Interlocked.Exchange(ref _schemaValidationErrors, value);
    }
    
    public int GoogleSearchFeatureValidationErrors
    {
        get => Interlocked.CompareExchange(ref _googleSearchFeatureValidationErrors, 0, 0);
        set => Interlocked.Exchange(ref _googleSearchFeatureValidationErrors, value);
    }

    public int GoogleSearchFeatureValidationWarnings
    {
        get => Interlocked.CompareExchange(ref _googleSearchFeatureValidationWarnings, 0, 0);
        set => Interlocked.Exchange(ref _googleSearchFeatureValidationWarnings, value);
    }
    
    public int SchemaEntities
    {
        get => Interlocked.CompareExchange(ref _schemaEntities, 0, 0);
        set => Interlocked.Exchange(ref _schemaEntities, value);
    }

    public void IncrementUrls()
    {
        Interlocked.Increment(ref _urls);
    }

    /// <summary>
    /// Each count is a nullable int, and a lifted comparison with null yields false, so only
    /// positive counts are added; that is also why .Value cannot throw. Example: SchemaEntities 3,
    /// FailedSchemaEntities 1 and PassedSchemaEntities null raise the entity total by 3 and the
    /// failed total by 1, and leave the passed total unchanged. The nine adds are separate, so a
    /// concurrent reader may see some of a page's counts added and not others.
    /// </summary>
    public void IncrementInternalHtmlCounts(UrlResource url)
    {
        if (url.SchemaEntities > 0)
        {
            Interlocked.Add(ref _schemaEntities, url.SchemaEntities!.Value);
        }

        if (url.FailedSchemaEntities > 0)
        {
            Interlocked.Add(ref _failedSchemaEntities, url.FailedSchemaEntities!.Value);
        }

        if (url.PassedSchemaEntities > 0)
        {
            Interlocked.Add(ref _passedSchemaEntities, url.PassedSchemaEntities!.Value);
        }

        if (url.GoogleSearchFeatures > 0)
        {
            Interlocked.Add(ref _googleSearchFeatures, url.GoogleSearchFeatures!.Value);
        }

        if (url.FailedGoogleSearchFeatures > 0)
        {
            Interlocked.Add(ref _failedGoogleSearchFeatures, url.FailedGoogleSearchFeatures!.Value);
        }

        if (url.PassedGoogleSearchFeatures > 0)
        {
            Interlocked.Add(ref _passedGoogleSearchFeatures, url.PassedGoogleSearchFeatures!.Value);
        }

        if (url.SchemaValidationErrors > 0)
        {
            Interlocked.Add(ref _schemaValidationErrors, url.SchemaValidationErrors!.Value);
        }

        if (url.GoogleSearchFeatureValidationErrors > 0)
        {
            Interlocked.Add(ref _googleSearchFeatureValidationErrors, url.GoogleSearchFeatureValidationErrors!.Value);
        }

        if (url.GoogleSearchFeatureValidationWarnings > 0)
        {
            Interlocked.Add(ref _googleSearchFeatureValidationWarnings, url.GoogleSearchFeatureValidationWarnings!.Value);
        }
    }
}
