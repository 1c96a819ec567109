/*
 * Settable options carried into validation: a nullable Print flag, UrlHash and Uri,
 * TemplateNumber, CollectGoogleRecommnedations and a RepeatedEventLog.
 */
using Dalrotix.Common.Logging;

namespace Dalrotix.Analysers.StructuredData.Validation;

public sealed class ValidatorSettings
{
    public bool? Print { get; set; }
    public long UrlHash { get; set; }
    public long? TemplateNumber { get; set; }
    public Uri? Uri { get; set; }
    public bool CollectGoogleRecommnedations { get; set; }
    public RepeatedEventLog? RepeatedEvents { get; set; }
}
