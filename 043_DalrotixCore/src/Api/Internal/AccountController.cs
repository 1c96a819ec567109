using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.HttpServer.Jwt;
using Dalrotix.License.Abstractions.Account;

namespace Dalrotix.Core.Api.Internal
{
    /// <summary>
    /// The account actions the UI calls before sign-in (see DesktopPreLoginEndpoints); they do what
    /// the Nancy-era AccountModule's Login, ResetPassword and CurrentSubscriptionLicense routes did.
    /// </summary>
    public sealed class AccountController : BaseController
    {
        public AccountController()
        {
            Logger = Logger.ForContext(GetType());
        }

        [HttpPost]
        public IActionResult DesktopLogin([FromBody] AccountLoginRequest request) => SignIn(request);

        [HttpPost]
        public IActionResult WebLogin([FromBody] AccountLoginRequest request) => SignIn(request);

        /// <summary>
        /// A non-blank answer from the licence client is returned as text; otherwise plain 200 OK.
        /// </summary>
        [HttpPost]
        public IActionResult ResetPassword([FromBody] PasswordResetRequest request)
        {
            var result = LicenseClient.ResetPassword(request);

            if (!string.IsNullOrWhiteSpace(result))
            {
                return TextResult(result);
            }

            return Ok();
        }

        [HttpGet]
        public IActionResult CurrentSubscriptionLicense() => Json(LicenseClientContext.GetSubscriptionLicense());

        /// <summary>
        /// Signs in through the licence client with this machine's id and name, keeps the account in
        /// the settings, syncs the licence and hands back the UI's JWT in Token. Any failure, bad
        /// credentials or no licensing service, becomes 503.
        /// </summary>
        private IActionResult SignIn(AccountLoginRequest request)
        {
            var settings = GetCurrentSettings();

            try
            {
                request.MachineId = settings.MachineId;
                request.MachineName = settings.MachineName;

                var result = LicenseClient.Login(request);
                if (result is null)
                {
                    return StatusCode(StatusCodes.Status503ServiceUnavailable);
                }

                settings.UserId = result.UserId;
                settings.UserAlreadyHadTrial = result.UserAlreadyHadTrial;
                settings.Email = result.Email;
                settings.FirstName = result.FirstName;
                settings.LastName = result.LastName;
                SaveSettingsToDatabase(settings);

                License = LicenseClientContext.SyncAndSaveSubscriptionLicense();
                if (License != null)
                {
                    result.Activated = License.Activated ?? false;
                    result.Type = License.Type.ToString();
                    result.SubscriptionId = License.SubscriptionId ?? default;
                    result.MachineId = License.MachineId;
                }

                result.Token = JwtToken.CreateJwtToken(
                    result.UserId, result.FirstName, result.LastName, result.Email, result.Activated, result.IsOwner).Token;

                return Json(result);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Sign-in failed for {Email}", request?.Email);
                return StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
        }
    }
}
