/*
 * Writes serialized hint statistics for a batch of HtmlTemplate rows, keyed by Id. Only columns
 * that hold a non-empty value are written, so an empty value never overwrites a stored one. A
 * failure on one row is caught and may be logged, and the loop moves on to the remaining rows.
 * RepeatedEventLog limits how often the same error is logged, and LogSuppressedCounts is called in
 * a finally block once the batch ends.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Serilog;
using Dalrotix.Common.Logging;

namespace Dalrotix.Core.HtmlTemplates.Commands;

public sealed class UpdateHtmlTemplateHintStatisticsCommand(IList<HtmlTemplate> htmlTemplates) : DatabaseCommandBase
{
    private readonly IList<HtmlTemplate> _htmlTemplates = htmlTemplates;
    /// <summary>
    /// The logger is bound to this type's context.
    /// </summary>
    private readonly ILogger _logger = Dalrotix.Core.Logging.LoggerInstance.LokiLogger.ForContext(typeof(UpdateHtmlTemplateHintStatisticsCommand));

    /// <summary>
    /// The same template text is passed both to ShouldLog and to the Error call.
    /// </summary>
    internal const string UpdateFailedTemplate =
        "Error updating HTML template statistics for {TemplateNumber}";

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A null or empty batch returns before a RepeatedEventLog is created.
        if (_htmlTemplates is null || _htmlTemplates.Count == 0)
        {
            return;
        }

        // Collapse the duplicate error events and keep the log volume
        // proportional to the variety of things that went wrong.
        var repeatedEvents = new RepeatedEventLog();
        try
        {
            UpdateTemplates(connection, transaction, repeatedEvents);
        }
        finally
        {
            // Runs even when UpdateTemplates throws.
            repeatedEvents.LogSuppressedCounts();
        }
    }

    private void UpdateTemplates(
        IDbConnection connection,
        IDbTransaction transaction,
        RepeatedEventLog repeatedEvents)
    {
        foreach (var htmlTemplate in _htmlTemplates)
        {
            try
            {
                // Only write the serialized hint statistics that are present.
                if (!string.IsNullOrEmpty(htmlTemplate.SerializedHintStatistics) &&
                    !string.IsNullOrEmpty(htmlTemplate.SerializedPreviousHintStatistics))
                {
                    // Both values present: both columns are set in one statement. Dapper binds @Id
                    // and the two statistics from the HtmlTemplate's properties.
                    connection.Execute(
                        @"UPDATE HtmlTemplate
                              SET SerializedHintStatistics = @SerializedHintStatistics,
                                  SerializedPreviousHintStatistics = @SerializedPreviousHintStatistics
                                  WHERE Id = @Id", htmlTemplate, transaction);
                }
                else if (!string.IsNullOrEmpty(htmlTemplate.SerializedHintStatistics) &&
                         string.IsNullOrEmpty(htmlTemplate.SerializedPreviousHintStatistics))
                {
                    // Only the current statistics are present, so the stored previous value is
                    // kept.
                    connection.Execute(
                        @"UPDATE HtmlTemplate
                              SET SerializedHintStatistics = @SerializedHintStatistics
                              WHERE Id = @Id", htmlTemplate, transaction);
                }
                else if (string.IsNullOrEmpty(htmlTemplate.SerializedHintStatistics) &&
                         !string.IsNullOrEmpty(htmlTemplate.SerializedPreviousHintStatistics))
                {
                    // Only the previous statistics are present. When both are empty, no statement
                    // runs for the row.
                    connection.Execute(
                        @"UPDATE HtmlTemplate
                              SET SerializedPreviousHintStatistics = @SerializedPreviousHintStatistics
                              WHERE Id = @Id", htmlTemplate, transaction);
                }
            }
            catch (Exception e)
            {
                // When ShouldLog returns false, the error is not logged here and the loop simply
                // continues.
                if (repeatedEvents.ShouldLog(_logger, UpdateFailedTemplate, e))
                {
                    _logger.Error(e, UpdateFailedTemplate, htmlTemplate.TemplateNumber);
                }
            }
        }
    }
}
