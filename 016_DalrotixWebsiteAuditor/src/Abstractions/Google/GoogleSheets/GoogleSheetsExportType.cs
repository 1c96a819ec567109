/*
 * Kinds of Google Sheets export, serialized through JsonStringEnumMemberConverter; values are
 * implicit from 0 in declaration order, so inserting a member renumbers every member after it.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

[JsonConverter(typeof(JsonStringEnumMemberConverter<GoogleSheetsExportType>))]
public enum GoogleSheetsExportType
{
	Export,
	Hint,
	HtmlTemplateExport,
	HtmlTemplateHint,
	SegmentExport,
	SegmentHint,
	Project,
	Template,
	CSV,
	IssueTemplate,
	TemplatesStarters,
	TemplatesSolutions,
	All,
	AuditReport,
	Historical,
	MoveContentDown,
	Evolving,
}
