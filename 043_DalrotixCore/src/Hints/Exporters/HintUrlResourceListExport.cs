/*
 * Builds a spreadsheet catalog of every hint in HintsClient.Hints, one row per hint, with its id,
 * child id, section, title, type, warning type, columns, sort fields, sheet name and description.
 * It then saves the file to the given path and returns that path. Headers for UrlResource
 * properties marked with ReportColumnAttribute are written first, starting at column 4, and the
 * fixed headers for columns 1 to 10 follow. Generate returns null.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Hints.Exporters
{
    /// <summary>
    /// Produces the UrlResource Data Hint List
    /// </summary>
    public sealed class HintUrlResourceListExport : ExcelExporterBaseClosedXml
    {
        public HintUrlResourceListExport(ILogger logger) : base(logger)
        {
        }


        internal override string Export(string fileSavePath)
        {
            List<PropertyInfo> properties = typeof(UrlResource).GetProperties().ToList()
                .Where(prop => Attribute.IsDefined(prop, typeof(ReportColumnAttribute))).ToList();

            int columnNumber = 4;
            foreach (var prop in properties)
            {
                var attrs = prop.GetCustomAttributes(true);
                // Only the first custom attribute of each property is examined. The loop breaks
                // after it either way and adds a header only when that attribute is a
                // ReportColumnAttribute.
                foreach (var attr in attrs)
                {
                    if (!(attr is ReportColumnAttribute))
                        break;

                    AddColumnHeader(prop.Name, columnNumber);
                    columnNumber++;
                    break;
                }
            }

            AddColumnHeader("Id", 1);
            AddColumnHeader("ChildHintId", 2);
            AddColumnHeader("Section", 3);
            AddColumnHeader("Title", 4);
            AddColumnHeader("Type", 5);
            AddColumnHeader("WarningType", 6);
            AddColumnHeader("Columns", 7);
            AddColumnHeader("Sort", 8);
            AddColumnHeader("SheetName", 9);
            AddColumnHeader("Description", 10);

            //lets get the hint list
            var hints = HintsClient.Hints;

            // Row 1 holds the headers.
            int rowNumber = 2;

            //lets sort it nicely
            foreach (var hint in hints.OrderBy(h => h.Type).ThenBy(h => h.Section, StringComparer.Ordinal))
            {
                AddCellValue(rowNumber, 1, hint.Id);
                AddCellValue(rowNumber, 2, hint.ChildHintId);
                AddCellValue(rowNumber, 3, hint.Section);
                AddCellValue(rowNumber, 4, hint.Title);
                AddCellValue(rowNumber, 5, hint.Type);
                AddCellValue(rowNumber, 6, hint.WarningType);
                if (hint.Columns.HasItems())
                    AddCellValue(rowNumber, 7, String.Join(", ", hint.Columns));
                else
                    AddCellValue(rowNumber, 7, "");
                // Only the Field of each Sort entry is shown, joined with ", ". An empty Columns
                // or Sort list gets an empty string cell.
                if (hint.Sort.HasItems())
                    AddCellValue(rowNumber, 8, String.Join(", ", hint.Sort.Select(s => s.Field)));
                else
                    AddCellValue(rowNumber, 8, "");
                AddCellValue(rowNumber, 9, hint.SheetName);
                AddCellValue(rowNumber, 10, hint.Description);
                ++rowNumber;
            }
            Save(fileSavePath);
            return fileSavePath;
        }

        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            return null;
        }
    }
}
