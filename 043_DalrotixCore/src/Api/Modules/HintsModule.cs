/*
 * Serves one JSON endpoint. It reads the shared hint catalogue from HintsClient, keeps only hints
 * of the generic type, and returns each hint's id, title, section and description.
 */
using Dalrotix.Core.Api.Responses.Hints;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Nancy;
using Nancy.ModelBinding;
using System.Collections.Generic;

namespace Dalrotix.Core.Api.Modules
{ 
    internal class HintsModule : BaseModule
    {
        public HintsModule(MainDatabaseSession mainDatabaseSession, Application application,
            ILogger logger) : base(mainDatabaseSession, logger, "Hints")
        {
            // The handler ignores its route argument, so the endpoint takes no parameters.
            Get["/FetchHintDescriptions"] = FetchHintDescriptions;
        }

        /// <summary>
        ///     Returns the descriptions of the generic hints
        /// </summary>
        private Response FetchHintDescriptions(object o)
        {
            var results = new FetchHintDescriptionsResponse();

            results.Hints = new List<FetchHintDescriptionsResponse.Hint>();

            foreach (var hint in HintsClient.Hints)
            {
                if(hint.Type == Audit.Common.Enums.HintType.Generic)
                    results.Hints.Add(new FetchHintDescriptionsResponse.Hint() { Description = hint.Description, HintId = hint.Id, Section = hint.Section, Title = hint.Title });
            }

            // Only the list is serialized, so clients receive a bare JSON array rather than the
            // response wrapper. The array is empty when no generic hints exist.
            return Response.AsJson(results.Hints);
        }
    }
}
