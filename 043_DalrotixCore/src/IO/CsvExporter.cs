/*
 * Declares CsvExporter as an empty class, so it holds no state or behavior.
 */
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.Reports;
using Dalrotix.Data.Cqrs.Queries;
using Dalrotix.Data.Sqlite;
using Dalrotix.WebsiteAuditor.Abstractions;

namespace Dalrotix.Core.IO;

public class CsvExporter
{
}
