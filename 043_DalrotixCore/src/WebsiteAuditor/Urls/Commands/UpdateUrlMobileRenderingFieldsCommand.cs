/*
 * Writes the mobile-rendering scores and resource counts held on a UrlResource back to its
 * existing row, matched by UrlHash. Every column named in the statement is overwritten with
 * whatever the matching property holds.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands
{
    internal class UpdateUrlMobileRenderingFieldsCommand : DatabaseCommandBase
    {
        private const string UpdateSql = "UPDATE UrlResource SET DoNotUseFramesScore = @DoNotUseFramesScore, DoNotUsePluginsScore = @DoNotUsePluginsScore, SetMobileViewportScore = @SetMobileViewportScore, UseLegibleFontSizesScore = @UseLegibleFontSizesScore, DoNotUseImageMapsScore = @DoNotUseImageMapsScore, DoNotUseInlineStyleElementsScore = @DoNotUseInlineStyleElementsScore, UnsecuredResourceCount = @UnsecuredResourceCount, ScaledImageCount = @ScaledImageCount, PrintCssFileCount = @PrintCssFileCount, JavaScriptAsyncFileCount = @JavaScriptAsyncFileCount, JavaScriptSyncFileCount = @JavaScriptSyncFileCount, MakeSurePageFitsDevice = @MakeSurePageFitsDevice WHERE UrlHash = @UrlHash";
        private readonly UrlResource _urlResource;

        public UpdateUrlMobileRenderingFieldsCommand(UrlResource urlResource)
        {
            _urlResource = urlResource;
        }


        /// <summary>
        /// A single UPDATE runs without an explicit transaction. A UrlHash that matches no row
        /// updates nothing, and no exception is raised.
        /// </summary>
        public override void Execute(IDbConnection connection)
        {
            connection.Execute(UpdateSql, _urlResource);
        }

        public override void Validate()
        {
        }
    }
}
