/*
 * Binds the shared insert-or-update code-coverage command to ParsedStyleSheet rows by passing the
 * collection straight to the base.
 */
using System.Collections.Generic;
using Dalrotix.Core.Frontend;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Commands
{
    public sealed class InsertOrUpdateParsedStyleSheetsCommand : InsertOrUpdateCodeCoverageRowsCommand<ParsedStyleSheet>
    {
        public InsertOrUpdateParsedStyleSheetsCommand(ICollection<ParsedStyleSheet> parsedStyleSheets) : base(parsedStyleSheets) { }
    }
}
