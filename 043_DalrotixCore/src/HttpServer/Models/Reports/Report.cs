/*
 * Base report model carrying only an application path string.
 */
namespace Dalrotix.Core.HttpServer.Models.Reports;

public class Report
{
    public string AppPath { get; set; }
}
