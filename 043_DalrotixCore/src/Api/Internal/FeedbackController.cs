using System;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common;
using Dalrotix.Common.Configuration;
using Dalrotix.Core.Http;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;

namespace Dalrotix.Core.Api.Internal
{
    public sealed class FeedbackController : BaseController
    {
        /// <summary>
        /// Passes the UI's feedback to the licensing API with this user's and machine's ids. Always
        /// answers with a JSON boolean: the remote reply on HTTP 200, otherwise false. Failures are
        /// logged, not rethrown.
        /// </summary>
        [HttpPost]
        public IActionResult SubmitFeedback([FromBody] JsonObject request)
        {
            try
            {
                // A licence with no assigned user sends user id 0.
                request["UserId"] = License.AssignedUserId.GetValueOrDefault();
                request["MachineId"] = Settings.MachineId;

                var url = new Uri(new Uri(BackendEnvironment.DesktopApiBaseUrl), "api/Feedback/SubmitFeedback");
                var config = WebRequesterConfig.Create(Settings);

                var response = HttpRequester.PostJson(url, config, request.ToJsonString());

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // A body other than "true" or "false" yields false.
                    bool.TryParse(response.Content, out var x);

                    return Json(x);
                }

                // A non-200 body is read as an ErrorResponse and thrown, so the catch below logs
                // its message.
                var error = response.Content.Deserialize<ErrorResponse>();

                throw new Exception(error.Error);
            }
            catch (Exception ex)
            {
                Logger?.Fatal(ex, "Error occurred in SubmitFeedback for {MachineId}", Settings.MachineId);
            }

            return Json(false);
        }
    }
}
