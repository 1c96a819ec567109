/*
 * Registers one POST route that forwards user feedback to a remote licensing API and answers with
 * a JSON boolean. The handler binds the body, overwrites its user and machine ids from the current
 * licence, and posts it as JSON. A 200 OK body is parsed as a bool; any other outcome is logged
 * and yields false.
 */
using System;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Core.Data;
using Dalrotix.Core.Feedback;
using Dalrotix.Core.Http;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.Feedback.Modules
{
    internal class FeedbackModule : BaseModule
    {
        private readonly Application _application;

        public FeedbackModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "Feedback")
        {
            _application = application;

            Post["/SubmitFeedback"] = SubmitFeedback;
        }

        private Response SubmitFeedback(dynamic o)
        {
            // Binding runs outside the try, so a body that cannot be bound raises an error instead
            // of a false reply.
            var request = this.Bind<SubmitFeedbackRequest>();

            try
            {
                // Client-sent ids are replaced here; with no assigned user the id becomes its
                // type's default value.
                request.UserId = _application.SubscriptionLicense.AssignedUserId.GetValueOrDefault();
                request.MachineId = _application.MachineId;

                var data = JsonConvert.SerializeObject(request);
                var url = GetApiUrl("SubmitFeedback");
                var config = WebRequesterConfig.Create(_application.Settings);

                var response = HttpRequester.PostJson(UriUtilities.Create(url), config, data);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // A body other than true or false, in any letter case, leaves x false.
                    bool.TryParse(response.Content, out var x);

                    return Response.AsJson(x);
                }
                else
                {
                    // The error body is read as ErrorResponse and its message thrown, so the catch
                    // below logs it and the method returns false.
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);

                    throw new Exception(error.Error);
                }
            }
            catch(Exception ex)
            {
                Logger?.Fatal(ex, $"Error occurred in SubmitFeedback for {_application.SubscriptionLicense.MachineId}");
            }

            return Response.AsJson(false);
        }

        private string GetApiUrl(string action)
        {
            // The action name follows "Feedback/" on a fixed base, e.g. "SubmitFeedback" gives
            // ".../api/Feedback/SubmitFeedback".
            return string.Format("https://api-v5.licensing.example/api/{0}", $"Feedback/{action}");
        }
    }
}
