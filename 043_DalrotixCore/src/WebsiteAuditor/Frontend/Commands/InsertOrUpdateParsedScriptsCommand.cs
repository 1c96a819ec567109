/*
 * Binds the shared insert-or-update code-coverage command to ParsedScript rows by passing the
 * collection to the base.
 */
using System.Collections.Generic;
using Dalrotix.Core.Frontend;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Commands
{
    public sealed class InsertOrUpdateParsedScriptsCommand : InsertOrUpdateCodeCoverageRowsCommand<ParsedScript>
    {
        public InsertOrUpdateParsedScriptsCommand(ICollection<ParsedScript> parsedScripts) : base(parsedScripts) { }
    }
}
