/*
 * Settings for a browser-driven page load, held as plain properties. Every bool goes through
 * BooleanConverter, while the int, double and enum properties have no converter attribute. Only
 * LoadTimeout (60), DeviceName (IPhoneX) and EnableSessionIsolation (true) have non-default
 * starting values. Every other flag therefore starts false and every other number at zero, except
 * LifecycleTimeout, which starts null.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    public class ChromeSettings
    {
        public int LoadTimeout { get; set; } = 60;

        public int RenderTimeout { get; set; }

        public int HtmlRenderWaitMs { get; set; }

        /// <summary>
        /// Nullable, so an unset timeout stays null and can be told apart from an explicit 0.
        /// </summary>
        public int? LifecycleTimeout { get; set; }

        /// <summary>
        /// Enum with no initializer, so it starts at the member whose value is zero; the same holds
        /// for NetworkSpeed.
        /// </summary>
        public WaitUntilChromeNavigation WaitUntilNavigation { get; set; }

        public string DeviceName { get; set; } = "IPhoneX";

        [JsonConverter(typeof(BooleanConverter))] 
        public bool EnableSessionIsolation { get; set; } = true;

        [JsonConverter(typeof(BooleanConverter))] 
        public bool EmulateDevice { get; set; }

        public double CPUThrottlingRate { get; set; }

        public NetworkSpeed NetworkSpeed { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool EnableShadowDom { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool EnableIframes { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool CheckConsoleMessages { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool LoadBrowserResources { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool DoScreenCapture { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool DoDesktopScreenCapture { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool DoMobileScreenCapture { get; set; }

        /// <summary>
        /// No initializer, so it stays null until assigned.
        /// </summary>
        public string ScreenCapturePath { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool EnableServiceWorkers { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool EnableHeadfullChrome { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool LogRequests { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool LogResponses { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool AcceptAllRequests { get; set; }
    }
}
