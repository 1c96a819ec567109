namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

/// <summary>
/// A saved query that is also run per HTML template and segment: HtmlTemplateSavedQueryBuilder
/// builds every class of this kind with (int templateNumber, int segmentId) and stores its result.
/// </summary>
public interface ISavedSegmentDatabaseQuery<out TResult> : IDatabaseQuery<TResult>
{
}
