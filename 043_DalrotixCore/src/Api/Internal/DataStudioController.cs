/*
 * Exposes the endpoints a Looker Studio (Data Studio) connector calls to get data, schemas and
 * project lists, and to build or refresh the historical data. Every action follows the same order:
 * ThrowExceptionIfExternalConnection, then IsAuthorised, which answers with Forbid when it fails,
 * then the work inside a try block. An exception inside that try is logged with the settings'
 * UserId and returned as a Problem response carrying the exception message. Data and Projects
 * query through MainDatabaseSession, while Build and Refresh call static HistoricalDataFetcher
 * methods and return JSON true when they finish.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Configuration;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Google.DataStudio;
using Dalrotix.Core.Google.DataStudio.Data;
using Dalrotix.Core.Google.DataStudio.Models.Requests;
using Dalrotix.Core.Google.DataStudio.Queries;
using Dalrotix.Core.Google.DataStudio.Schemas;
using Dalrotix.Json;

namespace Dalrotix.Core.Api.Internal;
/// <summary>
/// Data Studio Controller
/// </summary>
public sealed class DataStudioController : BaseController
{
    public DataStudioController()
    {
        this.Logger = this.Logger.ForContext(this.GetType());
    }

    /// <summary>
    /// Endpoint for Data Studio to consume the data
    /// </summary>
    [HttpPost]
    public IActionResult Data([FromBody] DataRequest request)
    {
        // This check runs before the try block, so any exception it throws is not turned into a
        // Problem response.
        this.ThrowExceptionIfExternalConnection();
        if (!this.IsAuthorised())
        {
            // Forbid returns a forbidden challenge result instead of a body.
            return this.Forbid();
        }

        try
        {
            var dataFetcher = new LookerStudioDataFetcher(
                this.Logger,
                this.MainDatabaseSession
            );

            var response = dataFetcher.FetchData(request);
            // The response is serialized by JsonHelper and returned as text, not through the
            // framework's JSON formatter.
            return this.TextResult(JsonHelper.Serialize(response));
        }
        catch (Exception ex)
        {
            this.Logger.Error(ex, "Data Studio Data endpoint failed for UserId {UserId}", this.Settings.UserId);
            // Problem produces a problem-details result, status 500 by default, with the exception
            // message as its detail.
            return this.Problem(ex.Message);
        }
    }

    /// <summary>
    /// Endpoint for Data Studio to consume the schema
    /// </summary>
    [HttpPost]
    public IActionResult Schema([FromBody] DataRequest request)
    {
        this.ThrowExceptionIfExternalConnection();
        if (!this.IsAuthorised())
        {
            return this.Forbid();
        }

        try
        {
            DataStudioSchema schemaBuilder;

            // Only the Audit report type gets the audit schema. Every other report type gets the
            // monitoring schema.
            if (request.GetReportType() == ReportType.Audit)
            {
                schemaBuilder = new AuditDataSchemaBuilder();
            }
            else
            {
                schemaBuilder = new MonitoringDataSchemaBuilder();
            }

            // The schema builder object itself is what gets serialized and sent back.
            return this.TextResult(JsonHelper.Serialize(schemaBuilder));
        }
        catch (Exception ex)
        {
            this.Logger.Error(ex, "Data Studio Schema endpoint failed for UserId {UserId}", this.Settings.UserId);
            return this.Problem(ex.Message);
        }
    }

    /// <summary>
    /// Endpoint for Data Studio to build the historical data
    /// </summary>
    [HttpPost]
    public IActionResult Build()
    {
        this.ThrowExceptionIfExternalConnection();
        if (!this.IsAuthorised())
        {
            return this.Forbid();
        }

        try
        {
            // The result is JSON true once the call returns. Any exception goes to the catch below
            // instead.
            HistoricalDataFetcher.BuildAllDataWithApiAccessEnabled();
            return this.Json(true);
        }
        catch (Exception ex)
        {
            this.Logger.Error(ex, "Data Studio Build endpoint failed for UserId {UserId}", this.Settings.UserId);
            return this.Problem(ex.Message);
        }
    }

    /// <summary>
    /// Endpoint for Data Studio to refresh the historical data
    /// </summary>
    [HttpPost]
    public IActionResult Refresh()
    {
        this.ThrowExceptionIfExternalConnection();
        if (!this.IsAuthorised())
        {
            return this.Forbid();
        }

        try
        {
            HistoricalDataFetcher.RefreshData();
            return this.Json(true);
        }
        catch (Exception ex)
        {
            this.Logger.Error(ex, "Data Studio Refresh endpoint failed for UserId {UserId}", this.Settings.UserId);
            return this.Problem(ex.Message);
        }
    }

    /// <summary>
    /// Endpoint for Data Studio to retrieve Projects
    /// </summary>
    [HttpPost]
    public IActionResult Projects([FromBody] DataRequest request)
    {
        this.ThrowExceptionIfExternalConnection();
        if (!this.IsAuthorised())
        {
            return this.Forbid();
        }

        try
        {
            var settings = this.GetCurrentSettings();
            // The current settings' EnableServerWideApiAccess flag is passed into the query that
            // selects which website audits are returned.
            var projects = this.MainDatabaseSession.Query(
                new FetchDataStudioWebsiteAuditsQuery(settings.EnableServerWideApiAccess)
            );
            
            return this.Json(projects);
        }
        catch (Exception ex)
        {
            this.Logger.Error(ex, "Data Studio Projects endpoint failed for UserId {UserId}", this.Settings.UserId);
            return this.Problem(ex.Message);
        }
    }
}
