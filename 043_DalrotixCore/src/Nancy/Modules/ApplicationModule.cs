/*
 * Exposes HTTP endpoints under the Application route prefix that a local front end calls for
 * application chores: startup and shutdown signals, checks against a remote update service,
 * storing a default language, reporting the browser client's version, and copying a generated file
 * to a path the user picks. Every handler works through the shared Application instance injected
 * into the module, mostly its Settings, and UpdateSettings persists any change made to them. Both
 * update checks post JSON through HttpRequester, using a requester configuration built from those
 * settings. IsUpdateAvailable also caches the server's answer in Settings for twelve hours. Most
 * handlers answer with status 200 and carry any failure inside the JSON body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;

using Newtonsoft.Json;

using Dalrotix.Core.Chrome;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Demo;
using Dalrotix.Core.Http;
using Dalrotix.Core.Network;
using Dalrotix.Core.Nancy.Views;
using Dalrotix.Core.Nancy.Views.Common;
using Dalrotix.Core.Nancy.Views.Downloads;
using Dalrotix.Core.Nancy.Views.Settings;
using Dalrotix.Core.Serialization;
using Dalrotix.Core.Nancy.Models;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Sitemaps;
using Dalrotix.Core.Configuration.Database;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.CrawlTypes;
using Dalrotix.Core.Data;
using Dalrotix.Core.Data.Queries;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Logging;
using Dalrotix.Core.UrlProcessors;

using Dalrotix.Common.Licensing.Models;
using Dalrotix.Common.Licensing.Models.Response;
using Dalrotix.Common.Licensing.Models.Request;
using Dalrotix.Core.Export;
using Dalrotix.Core.Cloud.AmazonS3;
using HtmlAgilityPack;
using Dalrotix.Core.Cloud.GoogleDrive;
using Dalrotix.Core.ComparisonEngine.Models;
using Dalrotix.Core.ComparisonEngine.Queries;

using Dalrotix.Core.ComparisonEngine.Utility.Boosters;


using Dalrotix.Core.Cloud.Dropbox;
using System.Threading.Tasks;
using Dalrotix.Core.Data.Builders;
using Dalrotix.Core.Domain;
using Dalrotix.Core.ComparisonEngine.Entities;
using Dalrotix.Core.ComparisonEngine.Enums;
using Dalrotix.Core.SearchConsole;
using Dalrotix.Core.SearchConsole.Models;

namespace Dalrotix.Core.Nancy.Modules
{
    /// <summary>
    /// Nancy discovers this module and supplies both constructor arguments. The base path
    /// "Application" prefixes every route, so Init is served at /Application/Init.
    /// </summary>
    class ApplicationModule : NancyModule
    {
        private readonly Application _application;
        private readonly ILicenseClient _licenseClient;

        public ApplicationModule(Application application, ILicenseClient licenseClient) : base("Application")
        {
            _application = application;
            _licenseClient = licenseClient;

            // None of these routes capture parameters, so every handler ignores its dynamic
            // argument.
            Get["/Init"] = Init;
            Get["/Close"] = Close;
            Get["/UpdateAvailable"] = UpdateAvailable;
            Get["/IsUpdateAvailable"] = IsUpdateAvailable;
            Get["/UpdateLocale"] = UpdateLocale;
            Post["/SaveFile"] = SaveFile;
            Get["/GetChromeInfo"] = GetChromeInfo;
        }

        /// <summary>
        /// Returns the browser client's version and tries one restart if the client is missing or
        /// stopped. If the restart does not help, or any step throws, it returns a new
        /// ChromeBuildVersion with its flags left unset, so callers tell success from failure by
        /// Installed and Correct being true.
        /// </summary>
        private Response GetChromeInfo(dynamic o)
        {
            try
            {
                if (_application.ChromeClient == null || !_application.ChromeClient.IsRunning)
                {
                    _application.RestartChromeProcess();

                    // The client is checked again after the restart; if it still isn't running,
                    // the empty version object is the answer.
                    if (_application.ChromeClient == null || !_application.ChromeClient.IsRunning)
                    {
                        return Response.AsJson(new ChromeBuildVersion());
                    }
                }

                var info = _application.ChromeClient.GetCorrectVersion();
                // Both flags are set once a running client has answered GetCorrectVersion.
                info.Installed = true;
                info.Correct = true;

                return Response.AsJson(info);
            }
            catch
            {
                return Response.AsJson(new ChromeBuildVersion());
            }

        }

        /// <summary>
        /// Stores a default Accept-Language only once. If Settings is absent or a language is
        /// already stored, the request is acknowledged and nothing changes. For example, a stored
        /// "en-US" stays even when ?locale=de arrives.
        /// </summary>
        private Response UpdateLocale(dynamic o)
        {
            if (_application?.Settings == null ||
                _application.Settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
            {
                return new Response() { StatusCode = HttpStatusCode.OK };
            }

            // The query value is stored as sent, without validation.
            var locale = (string)Request.Query["locale"];

            _application.Settings.DefaultAcceptLanguage = locale;
            _application.UpdateSettings();

            return new Response() { StatusCode = HttpStatusCode.OK };
        }

        /// <summary>
        /// Answers from cached settings while the last successful check is under twelve hours old;
        /// otherwise it asks the update service and caches the reply.
        /// </summary>
        private Response IsUpdateAvailable(dynamic o)
        {
            if (_application.Settings.UpdateAvailableLastChecked != null)
            {
                // Example: last checked at 08:00 and now 19:30 gives 11.5 hours, so the cached
                // values are returned. At 20:01 it is about 12.02 hours, so a fresh request goes
                // out.
                if ((DateTime.Now - _application.Settings.UpdateAvailableLastChecked.Value).TotalHours < 12)
                {
                    var response = new Dalrotix.Core.Licensing.UpdateAvailableResponse
                    {
                        UpdateAvailable = _application.Settings.UpdateAvailable,
                        ForceUpdate = _application.Settings.ForceUpdate,
                        CustomerVersion = _application.Settings.CustomerVersion,
                        NewVersion = _application.Settings.NewVersion
                    };
                    return Response.AsJson(response, HttpStatusCode.OK);
                }
            }


            var updateUrl = GetApiUrl("IsUpdateAvailable");

            // A missing UserId or SubscriptionLicenseId is sent as its type's default through
            // GetValueOrDefault.
            var request = new UpdateAvailableRequest
            {
                UserId = _application.Settings.UserId.GetValueOrDefault(),
                Version = Application.GetVersion().ToString(),
                SubscriptionLicenseId = _application.Settings.SubscriptionLicenseId.GetValueOrDefault()
            };

            try
            {
                var requestJson = JsonConvert.SerializeObject(request);

                var webRequesterConfig = WebRequesterConfig.Create(_application.Settings);

                var httpWebPostResponse = HttpRequester.PostJson(UriUtilities.Create(updateUrl), webRequesterConfig, requestJson);

                // Only a 200 reply with a body updates the cache. Any other reply falls through to
                // the fallback without touching Settings, so the next call asks the service again.
                if (httpWebPostResponse.StatusCode == System.Net.HttpStatusCode.OK && httpWebPostResponse.Content.IsNotNullOrEmpty())
                {
                    var serverResponse = JsonConvert.DeserializeObject<Dalrotix.License.Abstractions.Updates.UpdateAvailableResponse>(httpWebPostResponse.Content);
                    var response = new Dalrotix.Core.Licensing.UpdateAvailableResponse
                    {
                        UpdateAvailable = serverResponse.UpdateAvailable,
                        ForceUpdate = serverResponse.ForceUpdate,
                        CustomerVersion = ThreePartVersionNumber(serverResponse.CustomerVersion),
                        NewVersion = ThreePartVersionNumber(serverResponse.NewVersion)
                    };

                    // The timestamp is written together with the values, so the twelve-hour window
                    // starts only from a successful check.
                    _application.Settings.UpdateAvailable = serverResponse.UpdateAvailable;
                    _application.Settings.ForceUpdate = serverResponse.ForceUpdate;
                    _application.Settings.CustomerVersion = ThreePartVersionNumber(serverResponse.CustomerVersion);
                    _application.Settings.NewVersion = ThreePartVersionNumber(serverResponse.NewVersion);
                    _application.Settings.UpdateAvailableLastChecked = DateTime.Now;
                    _application.UpdateSettings();


                    return Response.AsJson(response, HttpStatusCode.OK);
                }
            }
            catch
            {
            }
            // Used after a failed reply or an exception: it reports the running version as
            // CustomerVersion and leaves the remaining fields at their defaults.
            return Response.AsJson(new Dalrotix.License.Abstractions.Updates.UpdateAvailableResponse { CustomerVersion = request.Version });
        }

        private string ThreePartVersionNumber(string versionNumber)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(versionNumber, @"(^[0-9]+.[0-9]+.[0-9]+.[0-9]+$)"))
            {
                var i = versionNumber.LastIndexOf('.');
                if (i >= 0)
                {
                    versionNumber = versionNumber.Substring(0, i);

                }
            }
            return versionNumber;
        }

        /// <summary>
        /// A simpler yes/no check. It posts only the running version and returns a JSON boolean.
        /// One specific license type skips the request and answers false.
        /// </summary>
        private Response UpdateAvailable(dynamic o)
        {

            var licenseType = (int)(_application.Settings.LicenseType);


            if (licenseType == 9345866)
            {
                return Response.AsJson(false, HttpStatusCode.OK);
            }

            var updateUrl = GetApiUrl("UpdateAvailable");

            var request = new { Version = Application.GetVersion().ToString() };

            var requestJson = JsonConvert.SerializeObject(request);

            var webRequesterConfig = WebRequesterConfig.Create(_application.Settings);

            var httpWebPostResponse = HttpRequester.PostJson(UriUtilities.Create(updateUrl), webRequesterConfig, requestJson);

            // The body must be non-empty and at most five characters, which is room enough for
            // "true" or "false". Anything else answers false.
            if (httpWebPostResponse.StatusCode != System.Net.HttpStatusCode.OK || httpWebPostResponse.Content.IsNullOrEmpty() || httpWebPostResponse.Content.Length > 5)
            {
                return Response.AsJson(false, HttpStatusCode.OK);
            }

            // TryParse leaves the value false for unparsable text such as "yes".
            bool.TryParse(httpWebPostResponse.Content, out var isUpdateAvailable);
            return Response.AsJson(isUpdateAvailable, HttpStatusCode.OK);
        }

        /// <summary>
        /// Acknowledges the call only; no state is touched.
        /// </summary>
        private Response Init(dynamic o)
        {

            return new Response() { StatusCode = HttpStatusCode.OK };
        }

        private Response Close(dynamic o)
        {
            //If we are loading the browser on startup, there is no dialog to close.
            if (_application.Settings.LoadOnStartup)
            {
                return new Response() { StatusCode = HttpStatusCode.OK };
            }
            // Close runs on a background task, so the handler returns its 200 without waiting for
            // Close to finish.
            Task.Run(() => _application.Close());
            return new Response() { StatusCode = HttpStatusCode.OK };
        }

        /// <summary>
        /// Puts "Updates/" plus the action after the fixed API base; for example, action
        /// "UpdateAvailable" yields .../api/Updates/UpdateAvailable.
        /// </summary>
        private string GetApiUrl(string action)
        {
            return
                string.Format("https://api-v5.example/api/{0}", "Updates/" + action);
        }

        /// <summary>
        /// Copies a file the program produced to a path the user chose. The source must resolve
        /// inside the configured download roots; otherwise the reply carries IsError and "Access
        /// denied", and nothing is written. Any exception, such as a missing source or an
        /// unwritable target, is caught and its message returned, still with status 200.
        /// </summary>
        private Response SaveFile(dynamic o)
        {
            var request = this.Bind<SaveFileRequest>();

            var response = new SaveFileResponse();

            try
            {
                var saveFilePath = request.SaveFilePath;

                // The target path is echoed back even when the copy fails, so the caller can
                // report which path was involved.
                response.SaveFilePath = saveFilePath;

                // The file saved is one the program made (an export in its data, audit data or temp
                // folder); the user picks where it goes.
                if (!Dalrotix.Core.IO.PathSecurity.TryResolveWithinRoots(request.OriginalFilePath, Dalrotix.Core.IO.DownloadRoots.For(StaticServiceProvider.Common.DalrotixConfig.DataDirectories), out var originalFilePath))
                {
                    response.IsError = true;
                    response.ErrorMessage = "Access denied";
                    return Response.AsJson(response, HttpStatusCode.OK);
                }

                // FileShare.ReadWrite lets the copy open a source that another process still has
                // open for writing.
                using (var inputStream = new FileStream(originalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // FileMode.Create overwrites an existing target, truncating it first.
                    using (var outputStream = new FileStream(saveFilePath, FileMode.Create))
                    {

                        // The copy runs in 65,536-byte chunks, so a large file is never held in
                        // memory whole. A Read returning 0 marks the end of the file.
                        var buffer = new byte[64 * 1024];

                        int bytesRead;
                        while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            outputStream.Write(buffer, 0, bytesRead);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                response.IsError = true;
                response.ErrorMessage = exception.Message;
            }

            // The file was copied successfully, or an error was recorded in the catch; either way
            // the same JSON shape is returned.
            return Response.AsJson(response, HttpStatusCode.OK);
        }
    }
}
